/*
 * Immutable records that carry per-device findings, alerts and per-share folder sets; only
 * ServerFolderList has behaviour, a lookup of one share by name.
 */
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

public sealed record EmptyFolderFileReport(
    string DeviceId,
    string Machine,
    string UserName,
    bool IsServer,
    string Root,
    IReadOnlyList<EmptyFolderFileFinding> Findings,
    DateTime UpdatedUtc);

public sealed record ServerShareFolders(
    string Name,
    bool Complete,
    IReadOnlySet<string> Folders);

public sealed record ServerFolderList(
    string DeviceId,
    string Machine,
    DateTime UpdatedUtc,
    IReadOnlyList<ServerShareFolders> Shares)
{
    /// <summary>
    /// Compares names ordinally, ignoring case, and returns the first match or null if none
    /// matches; if "Data" and "DATA" both exist, the one earlier in Shares is returned.
    /// </summary>
    public ServerShareFolders? ShareOf(string name) =>
        Shares.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
}


public sealed record EmptyFolderFileAlert(
    string DeviceId,
    string Machine,
    string Path,
    string Text,
    DateTime CheckedUtc);

public sealed record EmptyFolderFileScan(
    IReadOnlyList<EmptyFolderFileFinding> Findings,
    IReadOnlyList<ServerShareFolders> Folders);
