namespace Syderio.Modules.FloDrive.Services;

// Stops Resilio Sync: every Resilio process is asked to close, given time to
// do so, and only then what is left is stopped by force.
internal sealed record ResilioStopResult(bool Stopped, bool Forced, IReadOnlyList<string> StoppedServices);

internal static class FloDriveResilioStopper
{
    // How long Resilio gets to close, how often that is checked, and how long
    // a force gets. ForcedLogLine is the start of the line logged for a force.
    public static readonly TimeSpan GracefulWait = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PollEvery = TimeSpan.FromMilliseconds(500);
    public static readonly TimeSpan ForcedWait = TimeSpan.FromSeconds(5);
    public const string ForcedLogLine = "Resilio did not close in 30 s and was stopped by force";

    // runtime is any process host, so the whole decision is testable with a fake.
    // Every Resilio found is given a chance to close; gracefulWait overrides
    // GracefulWait.
    public static ResilioStopResult Stop(IResilioStopRuntime rt, Action<string> log, TimeSpan? gracefulWait = null)
    {

        IReadOnlyList<IResilioProcessHandle> all;
        try
        {
            all = rt.FindResilio();
        }
        catch (Exception ex)
        {
            log("Resilio could not be listed: " + ex.Message);
            return new ResilioStopResult(false, false, Array.Empty<string>());
        }

        // With nothing to stop, the result is success with no force.
        if (all.Count == 0)
            return new ResilioStopResult(true, false, Array.Empty<string>());

        var stopped = new List<string>();
        try
        {
            // Ask each process to close; each is allowed to answer 'no'.
            foreach (var p in all)
            {
                try
                {
                    var asked = p.AskToClose();
                    // A service name is recorded once, and only when stopping it was accepted.
                    if (asked && !string.IsNullOrEmpty(p.ServiceName) &&
                        !stopped.Contains(p.ServiceName!, StringComparer.OrdinalIgnoreCase))
                        stopped.Add(p.ServiceName!);
                    if (!asked)
                        log("Resilio (process " + p.Id + ") could not be asked to close" +
                            (p.ServiceName is null ? "" : " (service " + p.ServiceName + ")") + ".");
                }
                catch (Exception ex)
                {
                    log("Resilio (process " + p.Id + ") could not be asked to close: " + ex.Message);
                }
            }

            // Every process is asked before the wait starts, so all share one graceful window.
            var wait = WaitAll(rt, all, gracefulWait ?? GracefulWait);
            if (wait)
            {
                log("Resilio closed by itself.");
                return new ResilioStopResult(true, false, stopped);
            }

            // The wait text says 30 s even when gracefulWait overrides it.
            var remaining = all.Where(p => !Exited(p)).ToList();
            log("Resilio did not close in 30 s and was stopped by force (process " +
                string.Join(", ", remaining.Select(p => p.Id)) + ").");
            foreach (var p in remaining)
            {
                try { p.Kill(); }
                catch (Exception ex)
                {
                    log("Resilio (process " + p.Id + ") could not be stopped by force: " + ex.Message);
                }
            }

            // All handles are waited on again, not only the forced ones; Stopped is false if any
            // is still alive after five seconds.
            var gone = WaitAll(rt, all, ForcedWait);
            return new ResilioStopResult(gone, true, stopped);
        }
        finally
        {
            // Handles are disposed on every path, including the forced one.
            foreach (var p in all)
            {
                try { p.Dispose(); }
                catch { }
            }
        }
    }

    static bool Exited(IResilioProcessHandle p)
    {
        // A process that cannot be queried counts as exited, so it never blocks the wait.
        try { return p.HasExited; }
        catch { return true; }
    }

    static bool WaitAll(IResilioStopRuntime rt, IReadOnlyList<IResilioProcessHandle> processes, TimeSpan wait)
    {
        // The time is checked after the exit test, so a zero wait still reports processes that are
        // already gone.
        var until = rt.UtcNow + wait;
        for (; ; )
        {
            if (processes.All(Exited)) return true;
            if (rt.UtcNow >= until) return false;
            rt.Sleep(PollEvery);
        }
    }
}
