namespace Syderio.Modules.FloSync.Services;

// Reads whether a PC is paused from one hub snapshot. The snapshot's Hold is the truth the page, the tray and
// the timer all read, so this answers off it.
public static class FloSyncPausedPcs
{
    // The UC ids of the PCs the snapshot says are paused, compared the way every other id is: upper case.
    public static IReadOnlySet<string> Of(FloSyncSnapshot s, DateTime nowUtc) =>
        (from d in s.Devices where FloSyncHoldMark.Effective(d.Hold, nowUtc) is not null select d.DeviceId.ToUpperInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);

    // The instant one PC's pause ends, or null when it is not paused now.
    public static DateTime? UntilOf(FloSyncDeviceView? d, DateTime nowUtc) => FloSyncHoldMark.Effective(d?.Hold, nowUtc)?.UntilUtc;

    // The PCs the snapshot's entries say are paused, the same answer off the entries themselves.
    public static IReadOnlySet<string> OfEntries(IEnumerable<FloSyncDeviceEntry> entries, DateTime nowUtc) =>
        (from e in entries where FloSyncHoldMark.Effective(e.Hold, nowUtc) is not null select e.DeviceId.ToUpperInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
