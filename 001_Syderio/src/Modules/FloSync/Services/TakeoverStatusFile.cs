using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One device's stake in a folder takeover, as it appears in the shared status file. A device
/// writes its own file and reads every other device's, which is how the grid on the takeover
/// dialog fills in: each person sees where everyone else's pull is up to.
/// </summary>
public sealed record TakeoverStatusFile(
    string DeviceId,
    string Machine,
    string UserName,
    string FolderId,
    TakeoverPhase Phase,
    long Checked,
    long Total,
    long Files,
    IReadOnlyList<TakeoverClash> Clashes,
    string Problem,
    DateTime UpdatedUtc,
    int ClashTotal = 0,
    JoinActivity Activity = JoinActivity.None,
    int ScanPercent = -1,
    string Reason = "",
    long LocalOnlyFiles = 0,
    bool? ResilioShare = null,
    StaleCopyNote? StaleCopy = null,
    SetAsideNote? SetAside = null,
    string? SyncState = null,
    DateTime? SyncStateSinceUtc = null,
    DateTime? NothingNeededSinceUtc = null,
    long? NeedFiles = null,
    long? NeedDeletes = null,
    int? PendingClashCopies = null)
{
    /// <summary>A pull that's ground to a halt, one way or the other: finished, or not here at all.</summary>
    public bool IsDone => Phase is TakeoverPhase.Done or TakeoverPhase.NotHere;

    /// <summary>How many clashes this device holds: the stored count, or the ones still listed, which is larger only for files written before the count was stored.</summary>
    public int ClashCount => Math.Max(ClashTotal, Clashes.Count);
}
