/*
 * Watches the configured Flo drive letter on a timer and, when the drive is missing, uncertain or
 * held by something else, pauses Resilio before anything else happens and records a health
 * snapshot. A mount task is requested only when the drive vanished outright and the pause was
 * confirmed. When the drive is healthy again, it restarts Resilio under a per-user named
 * semaphore, checks the drive once more, and only then clears the stored pause intent. The pause
 * intent is kept both on disk and in memory, so recovery can still find it if saving fails. Tray
 * text, balloons and snapshots are throttled so that repeated 30-second checks do not flood the
 * user.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;
using Forms = System.Windows.Forms;

namespace Syderio.Modules.FloDrive.Services;
public sealed class FloDriveHealthMonitor : IDisposable
{
    /// <summary>
    /// Counts the first inspection, so an uncertain probe gets at most two extra inspections 1 s
    /// apart before it is treated as a failure.
    /// </summary>
    internal const int UncertainProbeAttempts = 3;
    /// <summary>
    /// One poll per second, so 150 polls give the two and a half minutes quoted in the final
    /// remount warning.
    /// </summary>
    internal const int RecoveryPollAttempts = 150;

    private readonly FloDriveMachineState _state;
    private readonly Forms.NotifyIcon? _tray;
    private readonly IFloDriveHealthRuntime _runtime;
    private readonly System.Threading.Timer? _timer;
    private readonly FloDriveResilioKeeper? _keeper;
    private readonly FloDriveShrinkService? _shrink;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Reentrancy flag: 1 while a check runs, so timer ticks and CheckNow calls that overlap are
    /// dropped rather than queued.
    /// </summary>
    private int _checking;
    /// <summary>
    /// Set by Warn during an outage and cleared on a healthy check; it marks a healthy check as a
    /// recovery and keeps _lastFailureUtc at the start of the outage.
    /// </summary>
    private bool _notified;
    private bool _disposed;
    private DateTimeOffset? _lastBalloonUtc;
    private DateTimeOffset? _lastFailureUtc;
    private DateTimeOffset? _lastRecoveryUtc;
    private string _lastFailureDetail = "";
    private bool _healthyReported;
    private DateTimeOffset? _lastHealthyReportUtc;
    private bool? _lastReportedResilioRunning;
    private bool _criticalWarningShown;
    /// <summary>
    /// Fallback copy of the pause intent, used when saving to or loading from the runtime fails.
    /// </summary>
    private FloDriveResilioPauseIntent? _inMemoryPauseIntent;
    private DateTimeOffset? _lastLowPriorityCheckUtc;
    private DateTimeOffset? _lastDiskSpaceWarningUtc;

    /// <summary>
    /// Production wiring: the keeper reports through a tray balloon and the log, and the shrink
    /// service comes from the machine state.
    /// </summary>
    public FloDriveHealthMonitor(FloDriveMachineState state, Forms.NotifyIcon? tray)
        : this(state, tray, new FloDriveSystemHealthRuntime(), startTimer: true,
            new FloDriveResilioKeeper(
                new FloDriveResilioKeeperRuntime(),
                log: Logger.Info,
                tray: msg => tray?.ShowBalloonTip(
                    15000, "File syncing is not running", msg, Forms.ToolTipIcon.Warning),
                afterStart: EmptyFolderFiles.RequestCheck),
            FloDriveShrinkService.CreateDefault(state)) { }

    /// <summary>
    /// Tests can pass their own runtime and skip the timer; keeper and shrink are optional and
    /// skipped when null.
    /// </summary>
    internal FloDriveHealthMonitor(
        FloDriveMachineState state,
        Forms.NotifyIcon? tray,
        IFloDriveHealthRuntime runtime,
        bool startTimer,
        FloDriveResilioKeeper? keeper = null,
        FloDriveShrinkService? shrink = null)
    {
        _state = state; _tray = tray; _runtime = runtime;
        _keeper = keeper; _shrink = shrink;
        // First check after 10 s, then every 30 s; the callback discards the Task, and CheckAsync
        // catches its own exceptions.
        if (startTimer)
            _timer = new System.Threading.Timer(_ => CheckAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));
    }

    public void CheckNow() => CheckAsync();
    public Task CheckNowAsync() => CheckAsync();
    internal Task CheckNowForTestAsync() => CheckAsync();

    private async Task CheckAsync()
    {
        // Exchange sets the flag and returns its old value, so only the caller that saw 0 goes on;
        // the finally block resets it.
        if (_disposed || Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            var cancellationToken = _stop.Token;
        var status = _runtime.Inspect(_state);
        if (status.IsFloDrive)
        {
            await HandleHealthyAsync(status, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A mounted drive whose identity cannot be confirmed is probed again before the monitor
        // pauses syncing.
        if (IsUncertain(status))
        {
            status = await ConfirmUncertainProbeAsync(status, cancellationToken).ConfigureAwait(false);
            if (status.IsFloDrive)
            {
                await HandleHealthyAsync(status, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // Still uncertain after the retries: the monitor pauses but does not remount, because
        // something is mounted at the letter.
        if (IsUncertain(status))
        {
            await ProtectFilesAsync(status, requestMount: false,
                "Windows could not confirm the Flo drive after three checks. File syncing was paused as a precaution; Syderio will keep checking.",
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Nothing mounted at all, the only case where the first pass asks for a remount.
        if (!status.Mounted)
        {
            await ProtectFilesAsync(status, requestMount: true,
                "Your Flo drive disappeared. File syncing was paused while Windows remounts it."
                + BuildBitLockerHintSuffix(status),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Mounted but not the Flo drive: if clearing a stale alias frees the letter, the drive is
        // inspected again and may now be healthy or simply absent.
        if (_runtime.TryClearStaleAlias(_state.Letter))
        {
            status = _runtime.Inspect(_state);
            if (status.IsFloDrive)
            {
                await HandleHealthyAsync(status, cancellationToken).ConfigureAwait(false);
                return;
            }

            if (!status.Mounted)
            {
                await ProtectFilesAsync(status, requestMount: true,
                    "A leftover Q: alias pointed at a folder that no longer exists. Syderio cleared it and is remounting your Flo drive.",
                    cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // Something else holds the letter; the monitor only describes it and pauses syncing, and
        // never remounts over it.
        var occupant = FloDriveLiveDiagnostics.DescribeOccupant(_state.Letter);
        await ProtectFilesAsync(status, requestMount: false,
            "Q: is not the configured Flo drive. " + occupant
            + " Remove it or change its drive letter, then Syderio can restore the Flo drive. Syderio left the drive untouched and paused file syncing.",
            cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { Logger.Warn($"FloDrive health check failed: {ex.Message}"); }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    private async Task<FloVhdStatus> ConfirmUncertainProbeAsync(
        FloVhdStatus first,
        CancellationToken cancellationToken)
    {
        var status = first;
        // With UncertainProbeAttempts = 3 the loop runs for attempts 1 and 2, and ends early once
        // a result is certain either way.
        for (int attempt = 1;
            attempt < UncertainProbeAttempts && IsUncertain(status);
            attempt++)
        {
            await _runtime.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            status = _runtime.Inspect(_state);
        }
        return status;
    }

    private async Task ProtectFilesAsync(
        FloVhdStatus status,
        bool requestMount,
        string message,
        CancellationToken cancellationToken)
    {
        // The order matters: syncing must be confirmed stopped before any remount, or Resilio
        // could write into an empty letter.
        bool resilioStopConfirmed = PauseResilioIfNeeded();
        RecordFailure(status, message);
        Warn(message);

        if (!resilioStopConfirmed)
        {
            Warn("Syderio could not confirm that file syncing stopped. It will not remount Q: until syncing is safely paused.");
            return;
        }

        // Uncertain or foreign occupants get the pause and warning only.
        if (!requestMount) return;

        bool requested = _runtime.RequestMountTask();
        Logger.Warn($"FloDrive Q: disappeared; protected mount task requested={requested}.");

        // Polls until the drive is identified, a different certain volume appears, or the attempts
        // run out; Delay throws on cancellation, which CheckAsync absorbs during Dispose.
        for (int attempt = 0; attempt < RecoveryPollAttempts; attempt++)
        {
            await _runtime.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            var current = _runtime.Inspect(_state);
            if (current.IsFloDrive)
            {
                Logger.Info("FloDrive Q: remounted successfully.");
                await HandleHealthyAsync(current, cancellationToken).ConfigureAwait(false);
                return;
            }

            // A certain mount that is not the Flo drive ends polling without touching it;
            // uncertain mounts keep polling.
            if (current.Mounted && !IsUncertain(current))
            {
                RecordFailure(current, "Q: returned as a different drive. Syderio did not replace it.");
                Warn("Q: returned as a different drive. Syderio left it untouched and kept file syncing paused.");
                return;
            }
        }

        Warn("Your Flo drive could not be remounted after two and a half minutes. File syncing remains safely paused and Syderio will try again.");
    }

    private bool PauseResilioIfNeeded()
    {
        // The intent is looked up before the running check, but when Resilio is not running
        // nothing is changed and the pause counts as confirmed.
        var resilio = _runtime.InspectResilio();
        var intent = CurrentPauseIntent();
        if (!resilio.IsRunning) return true;

        // A new intent records the install path, time, machine and user so a later healthy check
        // can restart the same Resilio; an existing intent is kept and copied to memory.
        if (intent == null)
        {
            intent = new FloDriveResilioPauseIntent(resilio.InstallPath, _runtime.UtcNow,
                Environment.MachineName, Environment.UserName);
            _inMemoryPauseIntent = intent;
            try { _runtime.SavePauseIntent(intent); }
            catch (Exception ex)
            {
                Logger.Error("FloDrive could not persist the Resilio recovery instruction", ex);
                ShowCriticalOnce("Syderio could not save its automatic recovery instruction. It will still pause file syncing to protect your files, and will keep the recovery instruction in memory.");
            }
        }
        else _inMemoryPauseIntent = intent;

        // Stop is confirmed only if the call succeeds and a fresh inspection no longer sees
        // Resilio running.
        bool stopped = _runtime.StopResilio();
        bool runningAfterStop = _runtime.InspectResilio().IsRunning;
        Logger.Warn($"FloDrive requested a Resilio pause to protect shared files; stopConfirmed={stopped && !runningAfterStop}.");

        if (!stopped || runningAfterStop)
        {
            // Shown once per outage; the flag is reset in HandleHealthyAsync.
            ShowCriticalOnce("Syderio could not stop Resilio while Q: was unavailable. For safety, it has not tried to remount the drive. Please close Resilio if this warning remains visible.");
            return false;
        }
        return true;
    }

    private async Task HandleHealthyAsync(FloVhdStatus status, CancellationToken cancellationToken)
    {
        // Worked out before recovery, because a successful recovery clears the intent and this
        // value would then read false.
        bool recovered = _notified || CurrentPauseIntent() != null;
        // On failure the outage state is kept (notified, intent), so the next check tries recovery
        // again.
        if (!await RecoverResilioIfNeededAsync(cancellationToken).ConfigureAwait(false))
        {
            RecordFailure(status, "The Flo drive recovered, but Resilio could not be restarted yet.");
            Warn("Your Flo drive is ready, but file syncing could not restart. Syderio will keep trying.");
            return;
        }

        try
        {
            // Runs after recovery, so protectivePause is normally false here unless clearing the
            // intent left it in place.
            _keeper?.Tick(driveHealthy: true, protectivePause: CurrentPauseIntent() != null);
        }
        catch (Exception ex)
        {
            Logger.Warn($"FloDrive could not check that Resilio Sync runs: {ex.Message}");
        }

        _shrink?.Tick();

        if (_notified) Logger.Info("FloDrive recovered and is healthy at Q:.");
        _notified = false;
        _criticalWarningShown = false;
        // Lets the next outage show its balloon at once instead of waiting out the 5-minute
        // throttle.
        _lastBalloonUtc = null;                 // allow a fresh notice for a FUTURE outage
        SetTrayText("Syderio - Time Capture Assistant");
        // Read after recovery and the keeper tick, so the balloon and snapshot show the current
        // state.
        bool resilioRunning = _runtime.InspectResilio().IsRunning;
        if (recovered)
        {
            _lastRecoveryUtc = _runtime.UtcNow;
            _tray?.ShowBalloonTip(15000, "Flo drive recovered",
                resilioRunning ? "Q: is healthy and file syncing is running." : "Q: is available again, but file syncing is stopped.",
                Forms.ToolTipIcon.Info);
        }

        // Only persist when something meaningful changed (recovery, running-state flip,
        // first-ever report, or it has been 5+ minutes).
        bool reportedRunningChanged = _lastReportedResilioRunning != resilioRunning;
        // Example: last report at 10:00 and no change in running state; checks at 10:00:30 through
        // 10:04:30 are skipped, and the 10:05 check saves.
        bool longInterval = _lastHealthyReportUtc == null
            || _runtime.UtcNow - _lastHealthyReportUtc.Value >= TimeSpan.FromMinutes(5);
        if (recovered || !_healthyReported || reportedRunningChanged || longInterval)
        {
            string detail = recovered && !string.IsNullOrWhiteSpace(_lastFailureDetail)
                ? $"Recovered. Last failure: {_lastFailureDetail}"
                : status.Detail;
            // A stopped Resilio replaces the detail whether or not this was a recovery, and the
            // failure text is added only after a recovery.
            if (!resilioRunning)
                detail = $"Q: is available, but file syncing is stopped. {(recovered ? $"Last drive failure: {_lastFailureDetail}" : "")}";
            SaveSnapshot("Healthy", detail, false, resilioRunning, driveAvailable: true);
            _healthyReported = true;
            _lastHealthyReportUtc = _runtime.UtcNow;
            _lastReportedResilioRunning = resilioRunning;
        }

        // Skipped on a recovery pass, so the hourly checks run on a later steady pass.
        if (!recovered)
            RunLowPriorityHealthyChecks(status);
    }

    private void RunLowPriorityHealthyChecks(FloVhdStatus status)
    {
        var now = _runtime.UtcNow;
        // At most once per hour; the timestamp is set before the checks, so a throwing check is
        // not retried before the hour is up.
        if (_lastLowPriorityCheckUtc != null
            && (now - _lastLowPriorityCheckUtc.Value) < TimeSpan.FromHours(1)) return;
        _lastLowPriorityCheckUtc = now;

        try { CheckDiskSpace(status, now); }
        catch (Exception ex) { Logger.Warn($"FloDrive disk-space check failed: {ex.Message}"); }

        try { CheckCFloAlias(); }
        catch (Exception ex) { Logger.Warn($"FloDrive C:\\Flo alias check failed: {ex.Message}"); }
    }

    /// <summary>
    /// Warns when the disk holding the &lt;drive&gt;.vhdx storage file or the Flo
    /// drive ITSELF is nearly full. Shows at most one balloon per 23 hours.
    /// </summary>
    private void CheckDiskSpace(FloVhdStatus status, DateTimeOffset now)
    {
        // Check the backing disk (where the .vhdx file lives).
        var backingSpace = FloDriveLiveDiagnostics.TryGetFreeSpace(status.VhdPath);
        // Also check the mounted Flo drive itself if mounted.
        var driveSpace = FloDriveLiveDiagnostics.TryGetFreeSpace(_state.Letter + @":\");

        // Prefer the worst (lowest free bytes) of the two.
        (long freeBytes, string locationLabel)? worst = null;
        // The positional pattern matches only when the nullable result has a value, so a failed
        // lookup is skipped.
        if (backingSpace is (var bFree, var _))
            worst = (bFree, "The disk holding your Flo drive's storage file");
        if (driveSpace is (var dFree, var _))
        {
            // Strict less-than: on equal free space the backing-disk label is kept. Example:
            // backing 20 GB, drive 5 GB picks the drive letter.
            if (worst == null || dFree < worst.Value.freeBytes)
                worst = (dFree, _state.Letter + ":");
        }

        // Neither location could be measured, so there is nothing to report.
        if (worst == null) return;

        var severity = FloDriveDiskSpacePolicy.Classify(worst.Value.freeBytes);
        if (severity == FloDriveDiskSpaceSeverity.None) return;

        string message = FloDriveDiskSpacePolicy.BuildMessage(worst.Value.locationLabel, worst.Value.freeBytes, severity);
        // Logged on every hourly pass that finds low space; only the balloon is limited to one per
        // 23 hours.
        Logger.Warn($"FloDrive disk space: {message}");

        // Only show a balloon if no balloon was shown in the last 23 hours.
        if (_lastDiskSpaceWarningUtc != null && (now - _lastDiskSpaceWarningUtc.Value) < TimeSpan.FromHours(23))
            return;

        _lastDiskSpaceWarningUtc = now;
        _tray?.ShowBalloonTip(
            15000,
            "Flo drive disk space",
            message,
            severity == FloDriveDiskSpaceSeverity.Critical
                ? Forms.ToolTipIcon.Warning
                : Forms.ToolTipIcon.Info);
    }

    /// <summary>
    /// Periodic sanity check: logs a warning if C:\Flo is missing or is not
    /// pointing at the same VHD as Q:. No auto-repair; informational only.
    /// </summary>
    private void CheckCFloAlias()
    {
        // Each result is only logged; nothing on disk is changed here.
        var check = FloDriveLiveDiagnostics.CheckCFloAlias(_state.Letter);
        switch (check)
        {
            case FloDriveAliasCheck.Ok:
                break;
            case FloDriveAliasCheck.Missing:
                Logger.Warn($"FloDrive: C:\\Flo does not exist. It is a convenience folder for tools that can't browse a mounted drive; Create/repair Flo drive re-adds it.");
                break;
            case FloDriveAliasCheck.Mismatch:
                Logger.Warn($"FloDrive: C:\\Flo exists but does not point at the same Flo drive as {_state.Letter}:. It may be stale left-over content; Create/repair Flo drive will not overwrite it automatically while it holds real files.");
                break;
        }
    }

    private async Task<bool> RecoverResilioIfNeededAsync(CancellationToken cancellationToken)
    {
        Semaphore? resumeLease = null;
        // The cross-process lease applies only to the real system runtime; test runtimes recover
        // without it.
        if (_runtime is FloDriveSystemHealthRuntime)
        {
            try
            {
                // Keyed on the user SID when available, else the user name, in the Local namespace
                // so each signed-in user's instances share one lease.
                string identity = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
                    ?? Environment.UserName;
                resumeLease = new Semaphore(1, 1, "Local\\Syderio.FloDriveResume." + identity);
                // Zero timeout: if another instance holds the lease, this check reports failure
                // and retries on a later tick instead of blocking.
                if (!resumeLease.WaitOne(0))
                {
                    resumeLease.Dispose();
                    return false;
                }
            }
            catch (Exception ex)
            {
                resumeLease?.Dispose();
                Logger.Warn($"FloDrive resume coordination unavailable: {ex.Message}");
                return false;
            }
        }

        try
        {
            return await RecoverResilioWithLeaseAsync(cancellationToken).ConfigureAwait(false); }
        finally
        {
            if (resumeLease != null)
            {
                // Released only when this instance acquired it, since every path that fails to
                // acquire returns before the try.
                resumeLease.Release();
                resumeLease.Dispose();
            }
        }
    }

    private async Task<bool> RecoverResilioWithLeaseAsync(CancellationToken cancellationToken)
    {
        if (_runtime is FloDriveSystemHealthRuntime)
        {
            try
            {
                // While a pause receipt is present, recovery waits until the shared JSON file sets
                // resumeReady to true; a missing or false flag, or any read or parse error, blocks
                // recovery.
                if (FloDrivePauseReceipt.ReadCurrentToken() != null)
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(@"C:\ProgramData\Syderio\flodrive-resilio-paused-by-watchdog.json"));
                    if (!doc.RootElement.TryGetProperty("resumeReady", out var ready) || ready.ValueKind != JsonValueKind.True)
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        var intent = CurrentPauseIntent();
        var resilio = _runtime.InspectResilio();

        // No stored intent: at most one startup pass decides whether an earlier pause left Resilio
        // stopped.
        if (intent == null)
        {
            if (_runtime.IsInitialRecoveryComplete()) return true;
            // Nothing to restore if Resilio is missing or already running, so initial recovery is
            // marked done.
            if (!resilio.IsInstalled || resilio.IsRunning)
            {
                _runtime.MarkInitialRecoveryComplete();
                return true;
            }
            if (!_runtime.HasLegacyPauseEvidence())
            {
                _runtime.MarkInitialRecoveryComplete();
                return true;
            }
            // Restarted only when there is evidence of an older pause, and the drive must still be
            // healthy afterwards before recovery is marked complete.
            if (await StartAndConfirmResilioAsync(resilio.InstallPath, cancellationToken).ConfigureAwait(false)
                && await ConfirmDriveStillHealthyAsync(cancellationToken).ConfigureAwait(false))
            {
                _runtime.MarkInitialRecoveryComplete();
                return true;
            }
            return false;
        }

        // Resilio came back on its own: the drive is still checked before the intent is dropped.
        if (resilio.IsRunning)
        {
            if (!await ConfirmDriveStillHealthyAsync(cancellationToken).ConfigureAwait(false)) return false;
            if (!ClearPauseIntent()) return false;
            _runtime.MarkInitialRecoveryComplete();
            return true;
        }

        // The install path stored in the intent wins; a blank one falls back to the path found
        // now.
        if (!await StartAndConfirmResilioAsync(string.IsNullOrWhiteSpace(intent.InstallPath) ? resilio.InstallPath : intent.InstallPath, cancellationToken).ConfigureAwait(false))
            return false;
        if (!await ConfirmDriveStillHealthyAsync(cancellationToken).ConfigureAwait(false)) return false;
        // A failed clear returns false, so the intent stays and the next healthy check retries
        // cleanup.
        if (!ClearPauseIntent()) return false;
        _runtime.MarkInitialRecoveryComplete();
        return true;
    }

    private async Task<bool> ConfirmDriveStillHealthyAsync(CancellationToken cancellationToken)
    {
        var status = _runtime.Inspect(_state);
        // Same three-probe confirmation as the main check, so a brief uncertain reading does not
        // undo the restart.
        if (IsUncertain(status))
            status = await ConfirmUncertainProbeAsync(status, cancellationToken).ConfigureAwait(false);
        if (status.IsFloDrive) return true;

        Logger.Warn("FloDrive Q: changed while Resilio was restarting; file syncing is being paused again and the recovery instruction is retained.");
        // Returning false before ClearPauseIntent leaves the intent on disk for the next attempt.
        PauseResilioIfNeeded();
        return false;
    }

    private async Task<bool> StartAndConfirmResilioAsync(string installPath, CancellationToken cancellationToken)
    {
        if (!_runtime.StartResilio(installPath)) return false;
        // Waits up to about 10 s in 1 s steps for the process to show as running.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            await _runtime.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            if (_runtime.InspectResilio().IsRunning)
            {
                Logger.Info("FloDrive started Resilio; Q: will be verified once more before recovery completes.");
                return true;
            }
        }
        return false;
    }

    private string BuildBitLockerHintSuffix(FloVhdStatus status)
    {
        try
        {
            // Any error from the diagnostic is swallowed and leaves the hint empty.
            if (FloDriveLiveDiagnostics.BackingDriveLetterPresentButNotReady(status.VhdPath))
            {
                return " The disk holding the Flo drive may be locked (for example, by BitLocker) — unlock it in Explorer and the drive should come back by itself.";
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// True only for a mounted volume that is neither confirmed nor clearly foreign. Example:
    /// identity probe Unavailable with no volume info is uncertain, while Unavailable with volume
    /// info of the wrong shape is a certain mismatch.
    /// </summary>
    private static bool IsUncertain(FloVhdStatus status) =>
        status.Mounted && ((status.IdentityProbe == FloVhdIdentityProbe.Unavailable &&
            (!status.VolumeInfoAvailable || status.HasExpectedVolumeShape)) ||
            (status.IdentityProbe == FloVhdIdentityProbe.Match && !status.VolumeInfoAvailable));

    private void RecordFailure(FloVhdStatus status, string detail)
    {
        // Only the first failure of an outage sets the time, because Warn then sets _notified;
        // later failures update only the detail.
        if (!_notified) _lastFailureUtc = _runtime.UtcNow;
        _lastFailureDetail = detail + " " + status.Detail;
        // Forces the next healthy pass to save a snapshot, whatever the 5-minute interval says.
        _healthyReported = false;
        // Protected means something is mounted at the letter; Recovering means nothing is.
        SaveSnapshot(status.Mounted ? "Protected" : "Recovering", _lastFailureDetail,
            CurrentPauseIntent() != null, _runtime.InspectResilio().IsRunning, driveAvailable: status.IsFloDrive);
    }

    private FloDriveResilioPauseIntent? CurrentPauseIntent()
    {
        // The stored intent wins over the in-memory copy; the memory copy also covers load errors.
        try { return _runtime.LoadPauseIntent() ?? _inMemoryPauseIntent; }
        catch (Exception ex) { Logger.Warn($"FloDrive recovery instruction lookup failed: {ex.Message}"); return _inMemoryPauseIntent; }
    }

    private bool ClearPauseIntent()
    {
        try
        {
            if (!_runtime.ClearPauseIntent())
            {
                Logger.Warn("FloDrive recovery instruction remains on disk; cleanup will be retried.");
                return false;
            }
        }
        catch (Exception ex) { Logger.Warn($"FloDrive recovery instruction cleanup failed: {ex.Message}"); return false; }
        // The memory copy is dropped only after the stored one is cleared, so a failed clear keeps
        // both.
        _inMemoryPauseIntent = null;
        return true;
    }

    private void ShowCriticalOnce(string message)
    {
        // Only the first critical warning of an outage is shown until a healthy check resets the
        // flag.
        if (_criticalWarningShown) return;
        _criticalWarningShown = true;
        _runtime.ShowCriticalWarning(message);
    }

    private void Warn(string message)
    {
        Logger.Warn(message);
        _notified = true;
        // The tray text changes on every warning; only the balloon is throttled.
        SetTrayText("Syderio - Flo drive OFFLINE; file sync paused");
        var now = _runtime.UtcNow;
        // Low-priority heads-up; never spam. At most one balloon per 5 minutes.
        if (_lastBalloonUtc != null && (now - _lastBalloonUtc.Value) < TimeSpan.FromMinutes(5)) return;
        _lastBalloonUtc = now;
        _tray?.ShowBalloonTip(15000, "Flo drive needs attention", message, Forms.ToolTipIcon.Warning);
    }

    private void SaveSnapshot(string state, string detail, bool resilioPaused, bool resilioRunning, bool? driveAvailable = null)
    {
        // The pause flag, the last failure and recovery times, and the machine, user and version
        // context go with every snapshot.
        _runtime.SaveHealthSnapshot(new FloDriveHealthSnapshot(
            state, detail, _runtime.UtcNow, _lastFailureUtc, _lastRecoveryUtc,
            resilioPaused, resilioRunning, _state.VhdPath, Environment.MachineName,
            Environment.UserName, App.AppVersion, driveAvailable));
    }

    private void SetTrayText(string text)
    {
        if (_tray == null) return;
        // Truncated to 63 characters, and any error from the setter is ignored, so tray text never
        // stops a check.
        try { _tray.Text = text.Length <= 63 ? text : text.Substring(0, 63); }
        catch { }
    }

    public void Dispose()
    {
        // Safe to call twice; _disposed also makes later timer callbacks return at once.
        if (_disposed) return;
        _disposed = true;
        // Cancelling first ends any awaited Delay with OperationCanceledException, which
        // CheckAsync swallows while stopping.
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        _timer?.Dispose();
        try { _stop.Dispose(); } catch (ObjectDisposedException) { }
    }
}
