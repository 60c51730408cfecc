using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Syderio.Modules.FloSync.Services;

// Runs syncthing itself, so the user never has to install or start anything: first run generates
// and provisions its config, afterwards syncthing is kept alive in a loop. One Windows user on the
// PC owns the engine, through a named system mutex.

public sealed class SyncthingHost : IDisposable
{
    /// The default mutex name - a GLOBAL object, so it is one instance per Windows computer; a second
    /// Windows user finds the mutex taken and leaves syncthing to the first.
    public const string DefaultMutexName = @"Global\Syderio.FloSync.Syncthing";
    private readonly string _exe;              // the bundled syncthing.exe (FloSyncSite)
    private readonly string _home;             // --home: the config dir
    private readonly string _apiAddress;       // host:port
    private readonly string _mutexName;        // one instance per Windows computer
    private CancellationTokenSource? _cts;
    private Thread? _thread;
    private Process? _proc;
    private KillOnCloseJob? _job;
    private volatile bool _owned;
    public string ApiKey { get; private set; } = "";
    public string BaseUrl { get; }
    public bool Owned => _owned;                 // this instance owns THIS computer's syncthing
    public bool OwnedByAnotherUser { get; private set; } // another Windows user on the PC owns the (computer-wide) syncthing process
    public bool Running => _proc is { HasExited: false };
    private readonly object _gate = new();

    public SyncthingHost(string exe, string home, string apiAddress = "127.0.0.1:8385", string mutexName = DefaultMutexName)
    {
        _exe = exe; _home = home; _apiAddress = apiAddress; _mutexName = mutexName;
        BaseUrl = "http://" + apiAddress;
    }

    public SyncthingHost(FloSyncSite site)
        : this(site.ExePath, site.HomeFolder, "127.0.0.1:8385", DefaultMutexName)
    {
    }

    public static string DefaultHome => Path.Combine(FloSyncStateRoot.Folder, "home");

    private static string RandomToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    // --- First run: generate config.xml, then provision it; afterwards read the API key. ---
    public void Prepare() // throws on failure
    {
        Directory.CreateDirectory(_home);
        string confPath = Path.Combine(_home, "config.xml");
        if (!File.Exists(confPath))
        {
            // The API key is generated here and passed on standard input; the GUI user gets a
            // random suffix so two installs don't share a name.
            RunToEnd("generate --home \"" + _home + "\" --no-port-probing --gui-user=syderio-" + RandomToken(4) + " --gui-password=-", RandomToken(24), TimeSpan.FromSeconds(60));
            if (!File.Exists(confPath)) throw new InvalidOperationException("syncthing generate did not create config.xml");
            // Provisioning rewrites the freshly generated config once; on later runs an existing
            // config.xml is left untouched and only read.
            File.WriteAllText(confPath, SyncthingConfigPlanner.ProvisionConfigXml(File.ReadAllText(confPath), _apiAddress));
            FloSyncLog.WriteInfo("[FloSync] config generated and provisioned.");
        }
        ApiKey = SyncthingConfigPlanner.ReadApiKey(File.ReadAllText(confPath)) ?? "";
        // Without a key no REST call can authenticate, so an empty key fails Prepare instead of
        // surfacing later as 403s.
        if (ApiKey.Length == 0) throw new InvalidOperationException("config.xml has no API key");
    }

    private void RunToEnd(string args, string? stdin, TimeSpan timeout)
    {
        var psi = new ProcessStartInfo(_exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = stdin != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start syncthing");
        // Output is drained asynchronously so a chatty child can't fill the pipe buffer and block
        // before exiting.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (stdin != null) { p.StandardInput.WriteLine(stdin); p.StandardInput.Close(); }
        if (!p.WaitForExit((int)timeout.TotalMilliseconds))
        {
            // Kills the whole tree so a timed-out generate leaves no child running against the
            // home folder.
            try { p.Kill(true); } catch { /* best effort */ }
            throw new TimeoutException("syncthing " + args.Split(' ')[0] + " timed out");
        }
    }

    // The named engine mutex, created with an ACL that allows Everyone, so processes of other
    // accounts on the computer can open it.
    private static Mutex? OpenGlobalMutex(string name, out bool created)
    {
        var acl = new MutexSecurity();
        acl.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),          // S-1-1-0 = "Everyone"
            MutexRights.FullControl, AccessControlType.Allow));
        // Requests initial ownership while creating; "created" is false when another process
        // already made the mutex, and access denied means another account holds it.
        try { return MutexAcl.Create(true, name, out created, acl); }
        catch (UnauthorizedAccessException)
        { created = false; return null; }              // not ours to take - fail empty
    }

    // --- Start the supervisor thread. Returns true once THIS instance owns THIS computer's
    // syncthing (it acquired the engine mutex); false when another Windows user already owns it. ---
    public bool Start()
    {
        lock (_gate)
        {
            // A second Start while the thread is alive returns the earlier answer rather than
            // launching another supervisor.
            if (_thread is { IsAlive: true }) return _owned;
            _cts = new CancellationTokenSource();
            var acquired = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var ct = _cts.Token;
            _thread = new Thread(() => Run(acquired, ct)) { IsBackground = true, Name = "FloSyncSyncthingHost" };
            _thread.Start();
            // The thread decides quickly; the bound only guards a broken start. FAIL CLOSED: no documented success
            // means no ownership.
            bool ok = acquired.Task.Wait(TimeSpan.FromSeconds(15)) && acquired.Task.Result;
            OwnedByAnotherUser = !ok;
            if (!ok) FloSyncLog.WriteInfo("[FloSync] Syncthing already runs for another Windows user on this PC; not starting a second.");
            return ok;
        }
    }

    private void Run(TaskCompletionSource<bool> acquired, CancellationToken ct)
    {
        Mutex? engine = null;
        try
        {
            // One engine per COMPUTER: the first instance to create the mutex owns it.
            engine = OpenGlobalMutex(_mutexName, out bool created);
            // Opening an existing mutex is not ownership; only the creator supervises, so two
            // users never run two engines on one port.
            if (engine == null || !created) { acquired.TrySetResult(false); return; }
            _owned = true;
            acquired.TrySetResult(true);
            SuperviseAsync(ct).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] host thread failed: " + ex.Message);
            acquired.TrySetResult(false);
        }
        finally
        {
            // Cleared before the mutex is released so Owned never reports true for an engine no
            // longer held.
            _owned = false;
            try { engine?.ReleaseMutex(); } catch { /* no lock held */ }
            try { engine?.Dispose(); } catch { }
        }
    }

    // With backoff: 10s, 60s, 300s, reset after 10 minutes of uninterrupted uptime.
    private async Task SuperviseAsync(CancellationToken ct)
    {
        int[] backoff = { 10, 60, 300 };
        int crashes = 0;
        _job ??= TryCreateJob();
        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            try
            {
                // If something already answers on the API address (e.g. an engine left from a
                // previous run), a second process would fail to bind, so this waits and checks
                // again every 10 seconds.
                using (var pre = new SyncthingApiClient(BaseUrl, ApiKey, timeout: TimeSpan.FromSeconds(3)))
                    if (await pre.PingAsync(ct).ConfigureAwait(false))
                    {
                        FloSyncLog.WriteInfo("[FloSync] syncthing REST is already reachable; not starting a second instance.");
                        await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                        continue;
                    }
                var psi = new ProcessStartInfo(_exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,                      // never a window on the user's screen
                    WindowStyle = ProcessWindowStyle.Hidden         // don't flash a console window at the user at logon
                };
                foreach (string arg in new[]
                {
                    "serve", "--home", _home, "--no-browser", "--no-restart", "--no-upgrade",
                    "--log-file", Path.Combine(_home, "syncthing.log"), "--log-max-size", "5000000", "--log-max-old-files", "2"
                })
                    psi.ArgumentList.Add(arg);
                _proc = Process.Start(psi);
                // The job kills syncthing when this process dies, so the engine cannot outlive its
                // owner and keep the port.
                if (_proc != null && _job != null && !_job.Assign(_proc))
                    FloSyncLog.WriteWarn("[FloSync] could not place syncthing in the kill-on-close job.");
                FloSyncLog.WriteInfo("[FloSync] syncthing started (pid " + _proc?.Id + ").");
                if (_proc != null) await _proc.WaitForExitAsync(ct).ConfigureAwait(false);
                FloSyncLog.WriteWarn("[FloSync] syncthing exited with code " + _proc?.ExitCode + ".");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { FloSyncLog.WriteWarn("[FloSync] syncthing start failed: " + ex.Message); }

            // A run longer than 10 minutes resets the count; otherwise each quick exit or failed
            // start increases it.
            crashes = DateTime.UtcNow - started > TimeSpan.FromMinutes(10) ? 0 : crashes + 1;
            // crashes 0 or 1 waits 10s, 2 waits 60s, 3 or more wait 300s.
            int wait = backoff[Math.Min(Math.Max(crashes - 1, 0), backoff.Length - 1)];
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }

    private static KillOnCloseJob TryCreateJob()
    {
        try { return new KillOnCloseJob(); }
        catch (Exception ex) { FloSyncLog.WriteWarn("[FloSync] job object unavailable: " + ex.Message); return null!; }
    }

    // Shutdown: ask REST to shut down; then kill the process tree.
    public void Stop()
    {
        Thread? t; CancellationTokenSource? cts;
        bool owned;
        // Snapshot under the lock, then work outside it so a slow shutdown doesn't block Start
        // callers.
        lock (_gate) { t = _thread; cts = _cts; owned = _owned; }
        if (t == null) return;
        // Cancelling first stops the supervisor from restarting syncthing once it exits.
        try { cts?.Cancel(); } catch { }
        // Only the owner shuts the engine down; a non-owner must not stop another user's
        // syncthing.
        if (owned)
        {
            try
            {
                using (var api = new SyncthingApiClient(BaseUrl, ApiKey, timeout: TimeSpan.FromSeconds(5)))
                {
                    api.ShutdownAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(6));
                    // Wait until Syncthing actually stops answering REST before anything kills it.
                    // Keep the timeout bounded, but prove shutdown.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(12);
                    while (DateTime.UtcNow < deadline)
                    {
                        // Polls every 250 ms for at most 12 seconds; the first failed ping ends
                        // the wait.
                        if (!api.PingAsync(CancellationToken.None).GetAwaiter().GetResult()) break;
                        Thread.Sleep(250);
                    }
                }
            }
            catch { /* best effort */ }
            try
            {
                if (_proc is { HasExited: false })
                {
                    _proc.WaitForExit(500);
                    // Kill is the fallback only after REST shutdown and a short grace period.
                    if (!_proc.HasExited) _proc.Kill(true);
                }
            }
            catch { /* best effort */ }
        }
        try { t.Join(TimeSpan.FromSeconds(6)); } catch { }
        lock (_gate)
        {
            // Only clears the field if no newer Start replaced the thread meanwhile.
            if (ReferenceEquals(_thread, t))
                _thread = null;
        }
    }

    public void Dispose()
    {
        // Stop runs before the job is disposed, because closing the job kills any process still
        // assigned to it.
        Stop();
        try { _job?.Dispose(); } catch { }
        _job = null;
    }
}
