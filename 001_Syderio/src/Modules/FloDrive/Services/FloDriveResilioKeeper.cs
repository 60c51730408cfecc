using System.IO;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

// The Resilio Keeper: Resilio Sync keeps syncing the shares FloSync has not
// taken over, so it has to stay running for them.
//
// While the drive is healthy and FloSync is not paused, this checks at most
// every five minutes:
//   Resilio process running (by process name) -> nothing
//   not running                               -> start the install that
//                                                was found
// After ShowAfterFails failures in a row the tray is told once.
//
// Pure decisions live here; the Resilio process and files live in
// FloDriveResilioKeeperRuntime below.
internal sealed class FloDriveResilioKeeper
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(5);
    public const int ShowAfterFails = 3;

    private readonly IResilioKeeperRuntime _rt;
    private readonly Action<string> _log;
    private readonly Action<string> _tray;

    DateTimeOffset? _lastCheck;
    bool _startedLastTime;
    int _fails;
    bool _trayShown;

    public FloDriveResilioKeeper(
        IResilioKeeperRuntime runtime, Action<string> log, Action<string> tray, Action? afterStart = null)
    {
        _rt = runtime;
        _log = log;
        _tray = tray;
        _afterStart = afterStart ?? (() => { });
    }

    // Called right after this keeper has started Resilio.
    private readonly Action _afterStart;

    // Failures in a row (trying to start Resilio, Resilio not running again).
    public int Fails => _fails;

    // The caller passes:
    //   driveHealthy    - the drive has no unresolved problem
    //   protectivePause - FloSync is paused
    // Runs when both are clear and at least five minutes have passed since the
    // last check. Returns true only when Resilio was started.
    public bool Tick(bool driveHealthy, bool protectivePause)
    {
        // The keeper never acts while running as SYSTEM; an identity that cannot be read counts as
        // SYSTEM.
        if (!driveHealthy || protectivePause || _rt.IsSystem)
            return false;

        var now = _rt.UtcNow;
        // The first call always checks. The timestamp is set before any early return below, so a
        // missing install or unreadable config also waits five minutes.
        if (_lastCheck is { } last && now - last < Every)
            return false;
        _lastCheck = now;

        var install = _rt.InstallPath();
        if (string.IsNullOrWhiteSpace(install))
            return false;

        // "FloSync has not taken over": a share that is still in use by
        // Resilio. An unreadable config reads as null: nothing is known, so
        // nothing is concluded.
        var shares = _rt.Shares();
        // Null (unknown) leaves the failure count as it is, unlike an empty list, which resets it.
        if (shares is null)
            return false;
        var notTakenOver = shares.Where(s => !_rt.TakenOverOrGone(s)).ToList();
        if (notTakenOver.Count == 0)
        {
            // Nothing is left for Resilio here, so there is nothing to keep
            // running and no failure to count.
            _startedLastTime = false;
            _fails = 0;
            return false;
        }

        if (_rt.RunningInMySession())
        {
            // The recovery line is logged only when the tray was likely told, matching the
            // threshold below.
            if (_fails >= ShowAfterFails)
                _log("FloDrive: Resilio Sync is running again.");
            _startedLastTime = false;
            _fails = 0;
            _trayShown = false;
            return false;
        }

        // Not running: a start made last time did not take, it failed.
        if (_startedLastTime)
            _fails++;

        var started = _rt.Start(install);
        _startedLastTime = started;
        if (started)
        {
            try
            {
                // A failing callback must not turn a successful start into a failure.
                _afterStart();
            }
            catch
            {
            }
        }
        if (started)
            _log("FloDrive: Resilio Sync was not running and was started (" +
                 notTakenOver.Count + " Resilio share" + (notTakenOver.Count == 1 ? "" : "s") +
                 " not taken over by FloSync, for example " +
                 Path.GetFileName(notTakenOver[0].TrimEnd('\\')) + ").");
        else
        {
            _fails++;
            _log("FloDrive: Resilio Sync is not running and could not be started.");
        }

        // The tray is told once per failure streak; only a running Resilio clears _trayShown, so
        // the no-shares reset does not re-arm it.
        if (_fails >= ShowAfterFails && !_trayShown)
        {
            _trayShown = true;
            _tray("Resilio Sync is not running on this PC and Syderio could not start it. Files in your Resilio folders (such as General) are not syncing. Start Resilio Sync from the Start menu.");
        }
        return started;
    }
}

internal sealed class FloDriveResilioKeeperRuntime : IResilioKeeperRuntime
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Null unless the found path exists as a file now.
    /// </summary>
    public string? InstallPath()
    {
        var status = FloDriveResilioInspector.Inspect();
        return status.IsInstalled && File.Exists(status.InstallPath)
            ? status.InstallPath
            : null;
    }

    // True when a Resilio process runs in this user session or in session 0
    // (a service).
    public bool RunningInMySession()
    {
        int session;
        try
        {
            using var me = System.Diagnostics.Process.GetCurrentProcess();
            session = me.SessionId;
        }
        catch
        {
            return false;
        }


        System.Diagnostics.Process[] all;
        try
        {
            all = System.Diagnostics.Process.GetProcesses();
        }
        catch
        {
            return false;
        }

        // Only a Resilio process (by name, any path) of this session or of
        // session 0 counts.
        bool running = false;
        foreach (var p in all)
        {
            try
            {
                if (running || !FloDriveResilioInspector.IsResilioProcessName(p.ProcessName)) continue;

                // Session 0 is accepted so a Resilio service also counts; a Resilio in another
                // user's session does not.
                if (p.SessionId == session || p.SessionId == 0) running = true;
            }
            catch { }
            finally { p.Dispose(); }
        }

        return running;
    }

    public IReadOnlyList<string>? Shares()
    {
        var dat = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Resilio Sync", "sync.dat");
        // No sync.dat means no shares, so the keeper has nothing to keep alive.
        if (!File.Exists(dat)) return Array.Empty<string>();

        // When sync.dat cannot be read, the last good copy is tried.
        var data = TakeoverEngine.ReadResilioFile(dat);
        if (data is null || data.Length == 0)
        {
            var old = dat + ".old";
            data = File.Exists(old) ? TakeoverEngine.ReadResilioFile(old) : null;
        }

        // Null only when neither sync.dat nor sync.dat.old could be read.
        return data is null ? null : ResilioLetGo.ActiveSharePaths(data);
    }

    // Only a share that is still in use by Resilio counts as not taken over;
    // any other state means nothing is left for Resilio to sync there.
    public bool TakenOverOrGone(string shareFolder)
        => ResilioLetGo.StateOf(shareFolder) != LetGoState.Syncing;

    public bool Start(string installPath)
    {
        try
        {
            // True means the launch was handed off, not that Resilio stays up; the keeper checks
            // that on the next tick.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installPath)
            {
                UseShellExecute = true,
            })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("FloDrive could not start Resilio Sync: " + ex.Message);
            return false;
        }
    }

    public bool IsSystem
    {
        get
        {
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                return id.IsSystem;
            }
            catch { return true; }
        }
    }
}
