using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The facts one snapshot read works from: the registry, the links, the names and keep
/// marks, the folder list, access and holds, the clouds, the stops, the latest versions
/// and the computers removed from the list. A snapshot is worked out from these alone.
/// </summary>
public sealed record FloSyncFilesInput
{
    /// <summary>
    /// Taken once when the record is built, so every step of one snapshot read sees the same time.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
    /// <summary>The computer the server path is read from.</summary>
    public string ServerMachine { get; init; } = "";
    public string RootFolder { get; init; } = CompanyDrive.Current.ServerRoot;

    public IReadOnlyList<FloSyncDeviceEntry> Registry { get; init; } =
        Array.Empty<FloSyncDeviceEntry>();
    public IReadOnlyList<FloSyncLinkFile> Links { get; init; } = Array.Empty<FloSyncLinkFile>();
    /// <summary>
    /// Names and keep marks default to case-insensitive keys, so lookups match whatever case the
    /// machine name arrives in; a caller-supplied dictionary brings its own comparer instead.
    /// </summary>
    public IReadOnlyDictionary<string, FloSyncNameEntry> Names { get; init; } =
        new Dictionary<string, FloSyncNameEntry>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, FloSyncKeepAllEntry> KeepMarks { get; init; } =
        new Dictionary<string, FloSyncKeepAllEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// With no folder list handed in, the default reads as status Missing with an empty list and no
    /// messages, so a read that was never made is told apart from one that found no folders.
    /// </summary>
    public FolderListRead FolderList { get; init; } = new FolderListRead(
        Array.Empty<FloSyncFolder>(), FolderListStatus.Missing, Array.Empty<string>());
    public AccessRead Access { get; init; } = AccessRead.Missing;
    /// <summary>
    /// Unlike names and keep marks, the default holds map uses the default string comparer, so its
    /// keys match only in exact case.
    /// </summary>
    public IReadOnlyDictionary<string, AccessHolds.HoldsFile> Holds { get; init; } =
        new Dictionary<string, AccessHolds.HoldsFile>();
    public IReadOnlyList<FloSyncFilesCloud> Clouds { get; init; } =
        Array.Empty<FloSyncFilesCloud>();

    /// <summary>
    /// TAKEOVER — counts everyone's files up by who has them, per disk. Null when no
    /// counting was handed in.
    /// </summary>
    public Func<IReadOnlyList<(string Name, string Path, bool Removed, bool Online)>,
        Func<string, string, bool>, TakeoverSnapshot>? Takeover { get; init; }

    /// <summary>
    /// ON THIS DISK — does a path live under this server's own disk root. Null means the
    /// check could not be made.
    /// </summary>
    public Func<string, bool>? OnThisDisk { get; init; }
    public IReadOnlyList<FloSyncStop> Stops { get; init; } = Array.Empty<FloSyncStop>();
    public FloSyncLatestVersions Latest { get; init; } = FloSyncLatestVersions.Unknown;
    /// <summary>
    /// The computers the file list was told to leave out — the registry records that name
    /// the removed pc.
    /// </summary>
    public IReadOnlyList<FloSyncRemovedPc> RemovedPcs { get; init; } =
        Array.Empty<FloSyncRemovedPc>();
}

/// <summary>
/// Carries the snapshot alongside the access world, server id, company folders, set-up clouds and
/// keep-all list worked out from one input.
/// </summary>
public sealed record FloSyncFilesResult(
    FloSyncSnapshot Snapshot,
    AccessWorld World,
    string ServerId,
    IReadOnlyList<FloSyncFolder> Company,
    IReadOnlyList<string> CloudsSetUp,
    IReadOnlyList<string> KeepAll);
