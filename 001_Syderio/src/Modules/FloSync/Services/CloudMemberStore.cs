using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One device's entry, and how recently it was for the member it describes.</summary>
public sealed record CloudMember(
    CloudProvider Provider, string DeviceId, string Machine, string User,
    DateTime ConnectedUtc, DateTime UpdatedUtc, DateTime? LastRunUtc, string LastResult, long Files, long Bytes,
    DateTime? RunningUtc = null,
    CloudRunProgress? Progress = null,
    IReadOnlyList<CloudFolderResult>? Folders = null,
    CloudRunFolder? CurrentFolder = null)
{
    /// <summary>True while the member is in the middle of a sync: its current run began no longer ago than <see cref="CloudMemberStore.RunningFor"/>.</summary>
    public bool IsRunning(DateTime nowUtc)
    {
        // Within RunningFor of the start, the run counts as running whatever its progress says.
        if (RunningUtc == null) { return false; }
        if (nowUtc - RunningUtc.Value <= CloudMemberStore.RunningFor) { return true; }
        // A run that is still moving its reading forward is not dead, even past the usual allowance.
        return nowUtc - RunningUtc.Value <= CloudMemberStore.LongRunningFor && Progress is { } p && nowUtc - p.AtUtc <= CloudMemberStore.LongRunningFresh;
    }

    /// <summary>
    /// The counter the member is at right now, or <see langword="null"/> when there is not one worth showing.
    /// A member that has not written since the longest-running-run allowance is a run nothing is running against anymore.
    /// </summary>
    public CloudRunProgress? RecentProgress(DateTime nowUtc) => IsRunning(nowUtc) && Progress is { } p && nowUtc - p.AtUtc <= CloudMemberStore.LongRunningFresh && p.AtUtc - nowUtc <= TimeSpan.FromMinutes(5) ? Progress : null;

    /// <summary>
    /// Same as the two-argument form, using the default freshness allowance.
    /// </summary>
    public CloudRunProgress? LiveProgress(DateTime nowUtc) => LiveProgress(nowUtc, null);

    /// <summary>
    /// The same reading, measured within <paramref name="within"/>, or against the default allowance when none is given.
    /// </summary>
    public CloudRunProgress? LiveProgress(DateTime nowUtc, TimeSpan? within) => IsRunning(nowUtc) && Progress is { } p && p.IsFresh(nowUtc, within) ? Progress : null;

    /// <summary>True for a connection saved before it was known which device was behind it.</summary>
    public bool IsLegacy => DeviceId.Length == 0;

    /// <summary>
    /// Freshness depends on the entry's last update, not on when its run started.
    /// </summary>
    public bool IsFresh(DateTime nowUtc) => nowUtc - UpdatedUtc <= CloudMemberStore.FreshFor;

    /// <summary>
    /// True for the same person on the same machine, whether it is the same connection being set up again or a second one saved there.
    /// </summary>
    public bool IsSame(string machine, string user) => string.Equals(Machine, machine, StringComparison.OrdinalIgnoreCase) && string.Equals(User, user, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A sync folder's settled standing after a run has finished.
/// The values are kept as strings rather than reparsed so an entry shipped to a console that predates a value still renders instead of throwing.
/// </summary>
public sealed record CloudFolderResult(string FolderId, string Name, string Result, DateTime? LastRunUtc, long Files, long Bytes)
{
    public const string StillSyncingText = "waiting: the folder is still syncing";

    /// <summary>
    /// An exact, case-sensitive match. Any other text, including "OK", is not counted as ok.
    /// </summary>
    public bool IsOk => Result == "ok";
    public bool IsError => Result.StartsWith("error", StringComparison.OrdinalIgnoreCase);
    public bool IsWaiting => CloudRefusals.IsWaiting(Result);
    /// <summary>
    /// Matched exactly against StillSyncingText. Any other waiting text is not treated as still
    /// syncing.
    /// </summary>
    public bool IsStillSyncing => string.Equals(Result, StillSyncingText, StringComparison.Ordinal);

    /// <summary>Just the reason, for a row that is already labelled Ready or Not ready.</summary>
    public string Reason => IsError || IsWaiting ? CloudRefusals.ReasonOf(Result) : "";
}

public sealed record CloudPeerInfo(string MyDeviceId, IReadOnlySet<string> ConnectedDeviceIds)
{
    /// <summary>No device id known and no peer connected.</summary>
    public static CloudPeerInfo Unknown { get; } = new("", new HashSet<string>());
}
