namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which machine a cloud share bridges. Pure (clock and members in, choice out) so
/// it is unit-testable.
/// </summary>
public static class CloudBridgeElection
{
    /// <summary>
    /// A member connected longer than this without an "ok" run inside it counts as stalled.
    /// </summary>
    public static readonly TimeSpan StalledAfter = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Whether a member is stalled: connected for more than StalledAfter and without an "ok"
    /// run within StalledAfter.
    /// </summary>
    public static bool IsStalled(CloudMember m, DateTime nowUtc)
    {
        // Connected member that has not finished a run for 20 minutes is stalled — the bridge is
        // wedged rather than healthy-but-ageing.
        if (nowUtc - m.ConnectedUtc <= StalledAfter) return false;
        // A result other than exactly "ok", or a missing run time, counts as not ageing and
        // therefore as stalled.
        var ageing = m.LastResult == "ok" && m.LastRunUtc is not null
                     && nowUtc - m.LastRunUtc.Value <= StalledAfter;
        return !ageing;
    }

    /// <summary>
    /// The machine that should be bridging, by this preference order:
    /// 1) the one already running a sync — there must never be two at once;
    /// 2) otherwise the freshest member that is not stalled;
    /// 3) otherwise the freshest member at all.
    /// Legacy machine+user members are skipped entirely: they cannot run, and must not
    /// crown an invalid runner off stale fields.
    /// </summary>
    public static CloudMember? PickRunner(IEnumerable<CloudMember> members, DateTime nowUtc)
    {
        var runnable = members.Where(m => !m.IsLegacy).ToList();
        // If two members both claim to be running, the lowest DeviceId wins, so every machine
        // picks the same one.
        var running = runnable.Where(m => m.IsRunning(nowUtc))
                              .OrderBy(m => m.DeviceId, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        // A live runner always wins, even if another member looks healthier, so a run is never
        // split between two machines.
        if (running is not null) return running;
        var fresh = runnable.Where(m => m.IsFresh(nowUtc))
                            .OrderBy(m => m.DeviceId, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(m => m.Machine, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(m => m.User, StringComparer.OrdinalIgnoreCase).ToList();
        // Returns null only when no member is fresh; with at least one fresh member, some member
        // is always picked.
        return fresh.FirstOrDefault(m => !IsStalled(m, nowUtc)) ?? fresh.FirstOrDefault();
    }

    /// <summary>
    /// Only a Connected, unpaused Site may run: requested pauses must prevent new scheduled or
    /// manual runs immediately.
    /// </summary>
    public static IReadOnlySet<string> Runnable(IReadOnlySet<string> connectedDeviceIds,
                                                IReadOnlySet<string>? pausedDeviceIds)
    {
        // Returns the caller's own set when nothing is paused, so the result may be the same
        // instance that was passed in.
        if (pausedDeviceIds is null || pausedDeviceIds.Count == 0) return connectedDeviceIds;
        var runnable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in connectedDeviceIds)
            if (!pausedDeviceIds.Contains(id)) runnable.Add(id);
        return runnable;
    }

    /// <summary>
    /// Whether this machine should be the one running on its folder right now. The candidates
    /// are this machine and every fresh, non-legacy member on the share that has the same
    /// DeviceId or is a connected device. Ordered by DeviceId, then machine, then user, the
    /// first one that is not stalled runs - or the first at all when every one is stalled.
    /// </summary>
    public static bool ShouldRunHere(CloudMember me, IEnumerable<CloudMember> members,
                                    IReadOnlySet<string> connectedDeviceIds, DateTime nowUtc)
    {
        // An unregistered machine never runs, because its device id has no place in the shared
        // order.
        if (string.IsNullOrEmpty(me.DeviceId)) return false;
        var candidates = new List<CloudMember> { me };
        // A member counts only if it is fresh, not legacy and not this machine+user. Stale peers
        // drop out, so a dead peer cannot block this machine.
        foreach (var m in members)
            if (!m.IsLegacy && m.IsFresh(nowUtc) && !m.IsSame(me.Machine, me.User)
                && (string.Equals(m.DeviceId, me.DeviceId, StringComparison.OrdinalIgnoreCase)
                    || connectedDeviceIds.Contains(m.DeviceId)))
                candidates.Add(m);
        var ordered = candidates
            .OrderBy(m => m.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.Machine, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.User, StringComparer.OrdinalIgnoreCase).ToList();
        // This machine is always a candidate, so ordered[0] exists even when every candidate is
        // stalled.
        var runner = ordered.FirstOrDefault(m => !IsStalled(m, nowUtc)) ?? ordered[0];
        // Every machine applies the same ordering to the same shared files, so at most one of them
        // should answer true.
        return runner.IsSame(me.Machine, me.User);
    }
}
