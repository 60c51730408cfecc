namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// When to begin a pass, and whether an idle pass is worth running.
/// </summary>
public static class InPlaceSchedule
{
    /// <summary>
    /// With no disk gap given, a disk-only change waits just the debounce.
    /// </summary>
    public static TimeSpan DelayBeforePass(bool fromSyncthing, TimeSpan sinceLastPassEnded,
        TimeSpan lastPassDuration, TimeSpan debounce, TimeSpan minGap)
        => DelayBeforePass(fromSyncthing, sinceLastPassEnded, lastPassDuration, debounce, minGap, TimeSpan.Zero);

    /// <summary>
    /// A change from Syncthing waits until the minimum gap, or twice the last pass's
    /// duration when that is longer, has passed since the last pass ended; a
    /// disk-only change waits for the disk gap instead. Neither waits less than the
    /// debounce.
    /// </summary>
    public static TimeSpan DelayBeforePass(bool fromSyncthing, TimeSpan sinceLastPassEnded,
        TimeSpan lastPassDuration, TimeSpan debounce, TimeSpan minGap, TimeSpan minDiskGap)
    {
        if (!fromSyncthing)
        {
            // Example: disk gap 3 s, 1 s since the last pass, debounce 0.5 s: waits 2 s.
            var since = minDiskGap - sinceLastPassEnded;
            return since > debounce ? since : debounce;
        }
        // Example: minGap 2 s, last pass 1.5 s: needs 3 s; 1 s after the end, waits 2 s. A
        // negative wait falls back to the debounce.
        var needed = minGap > lastPassDuration + lastPassDuration
            ? minGap : lastPassDuration + lastPassDuration;
        var wait = needed - sinceLastPassEnded;
        return wait > debounce ? wait : debounce;
    }

    /// <summary>
    /// Whether an idle pass is due: the last pass was not complete, timed work is
    /// waiting, a quiet change was seen, or the full interval has passed.
    /// </summary>
    public static bool IdlePassDue(bool lastPassComplete, bool timedWorkWaiting, bool quietChange, TimeSpan sinceLastPassEnded, TimeSpan fullEvery)
        => !lastPassComplete || timedWorkWaiting || quietChange || sinceLastPassEnded >= fullEvery;

    /// <summary>
    /// Skipping idle passes is only used with a reconcile interval of at least a
    /// minute and a full pass less often than that.
    /// </summary>
    public static bool UsesIdleSkip(TimeSpan reconcileInterval, TimeSpan fullEvery) =>
        reconcileInterval >= TimeSpan.FromMinutes(1) && fullEvery > reconcileInterval;
}
