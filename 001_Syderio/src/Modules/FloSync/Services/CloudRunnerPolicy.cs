// CloudRunnerPolicy.cs - what one computer should do about a company's cloud sync,
// depending on company.json.
//
// Pure: nothing here reads a file, the clock, or the registry.

using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

public static class CloudRunnerPolicy
{
    /// <summary>
    /// Past this time since the runner last synced, the folder reads as stale.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(2);

    public static bool IsRunner(CloudAllocation? a, string myDeviceId) =>
        a is not null && !string.IsNullOrEmpty(myDeviceId)
        && string.Equals(a.RunnerDeviceId, myDeviceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this computer should sync here. With a pick it is that computer or nobody.
    /// Without one, the election decides.
    /// </summary>
    public static bool ShouldRunHere(CloudAllocation? a, string myDeviceId,
                                     bool fallbackElected, bool runnerPaused = false) =>
        a is null ? fallbackElected          // no pick: the election decides
        : runnerPaused ? (!IsRunner(a, myDeviceId) && fallbackElected)
        // Picked and running: it is that one's alone. Never an election that might disagree.
        : IsRunner(a, myDeviceId);

    /// <summary>Whether the picked runner is one the local policy has paused.</summary>
    public static bool RunnerPaused(CloudAllocation? a,
                                    IReadOnlySet<string> pausedPeers) =>
        a is not null && pausedPeers?.Any(p => string.Equals(
            p, a.RunnerDeviceId, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// A warning line when the chosen runner has not synced lately. Null when it has.
    /// Only a warning: it never blocks a sync.
    /// </summary>
    public static string? StaleProblem(CloudAllocation? a, string runnerName,
                                       CloudMember? runnerMember, DateTime nowUtc)
    {
        // The newest of the pick and the runner's last OK run.
        DateTime newest = a!.AllocatedUtc;
        // Only a successful run moves the time forward; a failed or missing run leaves the pick
        // time as the measure.
        if (runnerMember is not null && runnerMember.LastResult == "ok"
            && runnerMember.LastRunUtc is { } r && r > newest) newest = r;
        // With StaleAfter at two hours, a pick at 09:00 and no OK run reads as stale from just
        // after 11:00.
        return nowUtc - newest > StaleAfter ? $"Problem: {runnerName} has not synced since "
                                                 + FloSyncText.When(newest) : null;
    }

    /// <summary>
    /// Minutes since the running runner's status last changed, for one member card to
    /// show at a glance. Null while it is fresh or when there is nothing to judge.
    /// </summary>
    public static int? StatusAgeMinutes(CloudMember? runnerMember, DateTime nowUtc)
    {
        // With no running time, or one older than LongRunningFor, there is nothing fresh to judge
        // and no age is shown.
        if (runnerMember?.RunningUtc is not { } since || nowUtc - since > CloudMemberStore.LongRunningFor)
            return null;
        DateTime signal = since;
        // The newest of the start, the last update and the last progress stamp counts as the last
        // sign of life.
        if (runnerMember.UpdatedUtc > signal) signal = runnerMember.UpdatedUtc;
        if (runnerMember.Progress is { } p && p.AtUtc > signal) signal = p.AtUtc;
        TimeSpan quiet = nowUtc - signal;
        if (quiet <= CloudRunProgress.MemberStatusStaleAfter) return null;
        // Ages are whole minutes rounded down, so 90 seconds quiet shows as 1 minute once past
        // MemberStatusStaleAfter.
        return (int)Math.Floor(quiet.TotalMinutes);
    }

    /// <summary>The words a member card shows for an old status.</summary>
    public static string StatusAgeText(string runnerName, int minutes) =>
        $"Status from {runnerName} is {minutes} {(minutes == 1 ? "minute" : "minutes")} old";

    /// <summary>
    /// What to do about the hand token this computer already holds.
    ///   No pick              -> remove it only when the unlink note matches the handover
    ///                           saved here; otherwise keep it.
    ///   This computer is it  -> keep it.
    ///   The runner accepted the picked handover -> remove ours.
    /// The runner's acceptance has to name the picked handover (when one is recorded) and
    /// be stamped no earlier than five seconds before the pick.
    /// </summary>
    public static TokenAction TokenDecision(CloudAllocation? a, bool hasToken,
                                            HandoverMarker? marker,
                                            CloudUnlinkNote? unlinked, string myDeviceId,
                                            HandoverStatus? runnerStatus)
    {
        // Without a token there is nothing to remove, so Keep is always the answer.
        if (!hasToken) return TokenAction.Keep;
        if (a is null)
        {
            // Unlinked: remove it only when the unlink is for the handover saved here.
            if (marker is null || unlinked is null) return TokenAction.Keep;
            // With a recorded handover id only an exact match counts; without one, an unlink after
            // the token was saved counts as ours.
            bool isOurs = unlinked.HandoverId is not null
                ? string.Equals(unlinked.HandoverId, marker.HandoverId, StringComparison.Ordinal)
                : unlinked.UnlinkedUtc > marker.SavedUtc;
            return isOurs ? TokenAction.Remove : TokenAction.Keep;
        }
        // The runner keeps its own token even when the pick names a handover.
        if (IsRunner(a, myDeviceId)) return TokenAction.Keep;
        bool accepted = runnerStatus?.IsAccepted == true
            && (a.HandoverId is null || string.Equals(runnerStatus.HandoverId, a.HandoverId,
                                                      StringComparison.Ordinal))
            && runnerStatus.UpdatedUtc >= a.AllocatedUtc.AddSeconds(-5); // pre-pick status can't win
        return accepted ? TokenAction.Remove : TokenAction.Keep;
    }

    /// <summary>
    /// Whether a received baseline may be accepted here: only when this computer is the
    /// runner, and only for the picked handover (or when none is recorded).
    /// </summary>
    public static bool MayAccept(CloudAllocation? a, string myDeviceId, string? handoverId) =>
        IsRunner(a, myDeviceId)
        && (a!.HandoverId is null
            || string.Equals(a.HandoverId, handoverId, StringComparison.Ordinal));

    /// <summary>The first line for a handover that did not complete.</summary>
    public static string FailedText(string runnerName, string? reason) =>
        $"Handover to {runnerName} failed: "
        + (string.IsNullOrWhiteSpace(reason) ? "unknown problem" : reason!.TrimEnd('.'));

    /// <summary>The first line while the runner has accepted and is about to sync.</summary>
    public static string PendingText(string runnerName) =>
        $"Handover to {runnerName} is waiting for that computer";

    /// <summary>The line for who synced and when they last did.</summary>
    public static string SyncedByText(string runnerName, DateTime? lastOkUtc) =>
        lastOkUtc is { } t ? $"Synced by {runnerName}, last sync {FloSyncText.When(t)}"
                           : $"Synced by {runnerName}, first sync waiting";
}
