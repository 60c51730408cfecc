/*
 * Seven cloud copy states; an unset value reads as NotInstalled.
 */
namespace Syderio.Modules.FloSync.Services;

public enum CloudCopyState { NotInstalled, NotConnected, ConnectedHere, Syncing, Shared, Error, Waiting }
