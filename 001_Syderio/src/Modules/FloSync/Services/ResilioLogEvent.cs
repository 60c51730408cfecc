/*
 * One log entry: the file's full path, its UTC time and the peer.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record ResilioLogEvent(string FullPath, DateTime WhenUtc, string Peer);
