/*
 * Startup and shutdown helpers for the App class. They record why a Windows session ended, recover
 * and resend timesheet data in the background, bring the shell window forward after a delay, retry
 * a saved cloud sign-in, and sync the project catalogue, staff roster and project memberships.
 * Database reads and writes go through the UI dispatcher with Invoke, while network work runs on
 * thread-pool tasks. Each one-off recovery step is gated by a settings flag that is read before
 * the work starts and written back through a setFlagDone callback. Failures inside the background
 * tasks are logged as warnings rather than rethrown.
 */
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;
using Syderio.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace Syderio;

public partial class App : Application
{
    /// <summary>
    /// Records a logoff or shutdown exit marker when Windows ends the session. It records nothing
    /// if another handler has already cancelled the session end, and it swallows every error so the
    /// session end is never blocked.
    /// </summary>
    private void OnAppSessionEnding(object sender, SessionEndingCancelEventArgs ex)
    {
        try
        {
            if (ex.Cancel) return;
            // Only Logoff maps to WindowsLogoff; any other reason, including shutdown, is recorded
            // as WindowsShutdown.
            AppExitReason reason = ex.ReasonSessionEnding == System.Windows.ReasonSessionEnding.Logoff
                ? AppExitReason.WindowsLogoff
                : AppExitReason.WindowsShutdown;
            var store = new QuietMarkerStore(QuietMarkerStore.DefaultFolder());
            QuietMarkerRecorder.RecordExit(store, reason, DateTime.Now);
        }
        catch { }
    }

    private static DataFolderStatus CurrentDataFolderState() => DataFolderState;

    private static (string, string) ToNamedPair(KeyValuePair<string, string> kv) => (kv.Key, kv.Value);

    /// <summary>
    /// Returns a copy of the options whose Tune first applies any existing Tune (or leaves the
    /// options unchanged when Tune is null) and then forces KeepHeldAsPlaceholders to true, so the
    /// caller's tuning is kept rather than replaced.
    /// </summary>
    private static InPlaceHostOptions WithHeldPlaceholders(InPlaceHostOptions h)
        => h with { Tune = o => (h.Tune?.Invoke(o) ?? o) with { KeepHeldAsPlaceholders = true } };

    private static string LatestFloDriveMount() => FloDriveMountBreadcrumb.ReadLatest(null);

    /// <summary>
    /// Computes the drive letters to offer from the letters currently in use.
    /// </summary>
    private static IReadOnlyList<char> OfferedCompanyDriveLetters()
        => CompanyDrive.OfferedLetters(CompanyDriveBootstrap.LettersInUse(null));

    private static char? AskCompanyDriveLetter(IReadOnlyList<char> offered)
        => CompanyDriveLetterDialog.Ask(offered);

    /// <summary>
    /// Reads the recovery flags and a snapshot of all local time blocks on the dispatcher, then
    /// runs the recovery, cloud-retry, held-day, short-day, backfill and resend passes in that
    /// order on a background task. The method returns as soon as the task is queued. An exception
    /// in any pass skips every pass after it.
    /// </summary>
    private void RecoverTimesheetIfRequired(
        SyderioDatabase db,
        TimesheetSync sync,
        TimeEntriesCloudMirror? mirror,
        bool recoveryNeeded)
    {
        ProjectNameLookup? projectLookup = _projectNameLookup;
        System.Windows.Threading.Dispatcher dispatcher = Dispatcher;
        // Builds a fresh date-to-blocks dictionary keyed with an ordinal comparer. It is run
        // through dispatcher.Invoke so the database is only touched on the UI thread.
        Func<Dictionary<string, List<Syderio.Models.TimeBlock>>> readSnapshot = () =>
        {
            var blocks = new Dictionary<string, List<Syderio.Models.TimeBlock>>(StringComparer.Ordinal);
            foreach (string d in db.GetAllDatesWithBlocks())
                blocks[d] = db.GetBlocksForDate(d);
            return blocks;
        };
        string recoveryDoneSetting = dispatcher.Invoke(() => db.GetSetting("TimesheetRecovery_20261006_Done"));
        bool recoveryDone = string.Equals(recoveryDoneSetting, "true", StringComparison.OrdinalIgnoreCase);
        string cloudRecoveryDoneSetting = dispatcher.Invoke(() => db.GetSetting("TimesheetRecovery_20261009_CloudDone"));
        bool cloudRecoveryDone = string.Equals(cloudRecoveryDoneSetting, "true", StringComparison.OrdinalIgnoreCase);
        // The snapshot feeds the recovery and cloud-retry passes, and snapshotAll, read separately
        // after the held days are loaded, feeds the resend passes. Each is its own dictionary, so
        // neither pass sees changes made to the other.
        Dictionary<string, List<Syderio.Models.TimeBlock>> snapshot = dispatcher.Invoke(readSnapshot);
        // Without a mirror there are no held days, and the held-day reconcile below is skipped.
        IReadOnlyList<string> held = mirror?.LoadHeldDays() ?? Array.Empty<string>();
        Dictionary<string, List<Syderio.Models.TimeBlock>> snapshotAll = dispatcher.Invoke(readSnapshot);

        _ = Task.Run(async () =>
        {
            try
            {
                // The project name lookup is loaded before any pass runs, so names are available
                // when the passes need them.
                if (projectLookup != null)
                    await projectLookup.EnsureLoadedAsync().ConfigureAwait(false);

                var audit = new LocalWorkflowAudit();
                var recovery = new TimesheetRecovery(sync,
                    TimesheetRecovery.DefaultBackupFolder());
                // Writes one audit row per recovered amount, with a new 32-hex-digit id (format
                // "N") and the hours in the detail; 1.5 hours becomes "+1.50 h".
                void auditDecision(string month, string project, double hours, string dest)
                {
                    audit.TryRecordDecision(DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"),
                        out _, month: month, project: project,
                        eventType: "TIMESHEET_RECOVERY",
                        leftState: dest, detail: $"+{hours:F2} h");
                }
                // Writes a month-level audit row whose left state is the cloud hours with two
                // decimals, for example "12.00 h".
                void auditMonths(string month, string evt, double cloudHours, string detail)
                {
                    audit.TryRecordDecision(DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"),
                        out _, month: month,
                        eventType: evt,
                        leftState: $"{cloudHours:F2} h",
                        detail: detail);
                }

                // The recovery pass runs only when recovery is requested and its flag was not
                // already "true". getFlag returns the value captured before the task started, not
                // a fresh read.
                if (recoveryNeeded && !recoveryDone)
                {
                    // blocksForDate indexes the snapshot directly, which suits this call because
                    // the dates passed in are the snapshot's own keys.
                    TimesheetRecoveryResult result = await recovery.RunAsync(
                        snapshot.Keys,
                        blocksForDate: d => snapshot[d],
                        cloud: mirror,
                        getFlag: () => recoveryDoneSetting,
                        setFlagDone: v => dispatcher.Invoke(
                            () => db.SetSetting("TimesheetRecovery_20261006_Done", v)),
                        audit: auditDecision,
                        cloudMonthsAudit: auditMonths).ConfigureAwait(false);

                    Logger.Info($"[TimesheetRecovery] finished: {result.Status}, " +
                                $"+{result.HoursAdded:F2} h.");
                }
                // The cloud retry is gated only by its own flag, so it can run on the same start
                // as the first pass or on a later start after the first pass is already done.
                if (recoveryNeeded && !cloudRecoveryDone)
                {
                    TimesheetRecoveryResult result = await recovery.RunCloudRetryAsync(
                        snapshot.Keys,
                        blocksForDate: d => snapshot[d],
                        cloud: mirror,
                        getFlag: () => cloudRecoveryDoneSetting,
                        setFlagDone: v => dispatcher.Invoke(
                            () => db.SetSetting("TimesheetRecovery_20261009_CloudDone", v)),
                        audit: auditDecision,
                        cloudMonthsAudit: auditMonths).ConfigureAwait(false);

                    Logger.Info($"[TimesheetRecovery] cloud-retry finished: {result.Status}, " +
                                $"+{result.HoursAdded:F2} h, rejected {result.CloudRowsRejected}.");
                }

                // Held-day reconcile: days that did not resync stay held for the next run.
                if (mirror != null && held.Count > 0)
                {
                    // A held day with no local blocks gets an empty list. Cloud hours are the sum
                    // of this user's entries for that day, or 0 when the date string does not
                    // parse.
                    IReadOnlyList<TimesheetRecovery.HeldDayResult> heldOutcome =
                        await recovery.RunHeldDaysAsync(
                            held,
                            blocksForDate: d => snapshot.TryGetValue(d, out var b) ? b : new List<Syderio.Models.TimeBlock>(),
                            d => DateTime.TryParse(d, out DateTime day)
                                ? sync.GetTimeEntries(sync.UserName, day, day).Sum(e => e.Hours)
                                : 0d,
                            mirror).ConfigureAwait(false);
                    // Only days whose resync failed are passed back, so a day that resynced drops
                    // out of the held list, and an empty sequence is passed when every day
                    // succeeded.
                    mirror.SaveHeldDays(heldOutcome
                        .Where(r => !r.ResyncedOk)
                        .Select(r => r.Date));
                }

                var resend = new TimesheetResend(sync);
                // The short-day resend runs on every call, whatever recoveryNeeded is and even
                // when the mirror is null.
                await resend.RunShortDaysAsync(
                    snapshotAll.Keys,
                    blocksForDate: d => snapshotAll.TryGetValue(d, out var b) ? b : new List<Syderio.Models.TimeBlock>(),
                    mirror).ConfigureAwait(false);

                if (mirror != null)
                {
                    string unallocatedBackfillSetting = dispatcher.Invoke(
                        () => db.GetSetting("UnallocatedBackfill_20261009_Done"));
                    // The backfill receives the mirror's currently queued dates as a fresh list on
                    // each call of queuedDates.
                    resend.RunUnallocatedBackfill(
                        snapshotAll.Keys,
                        blocksForDate: d => snapshotAll.TryGetValue(d, out var b) ? b : new List<Syderio.Models.TimeBlock>(),
                        getFlag: () => unallocatedBackfillSetting,
                        setFlagDone: v => dispatcher.Invoke(
                            () => db.SetSetting("UnallocatedBackfill_20261009_Done", v)),
                        queuedDates: () => mirror.QueuedDates().ToList());

                    string redResendSetting = dispatcher.Invoke(
                        () => db.GetSetting("RedOnBookedResend_20261009_Done"));
                    // The same resend class serves two passes that differ only by tag, backup
                    // prefix and, for the meeting lane, an explicit list of days.
                    var redResend = new RedOnBookedResend(
                        sync,
                        RedOnBookedResend.DefaultBackupRoot(),
                        tag: "RedOnBookedResend",
                        prefix: "red-resend");
                    RedOnBookedResendResult rr = redResend.Run(
                        blocksForDate: d => snapshotAll.TryGetValue(d, out var b) ? b : new List<Syderio.Models.TimeBlock>(),
                        getFlag: () => redResendSetting,
                        setFlagDone: v => dispatcher.Invoke(
                            () => db.SetSetting("RedOnBookedResend_20261009_Done", v)));
                    Logger.Info($"[RedOnBookedResend] {rr.Status}: {rr.DaysResent} resent, " +
                                $"{rr.DaysLeft} left, {rr.DaysFailed} failed.");

                    // Meeting-lane resend: up to 31 days before today with this machine's meeting blocks.
                    string meetingLaneResendSetting = dispatcher.Invoke(
                        () => db.GetSetting("MeetingLaneResend_20261009_Done"));
                    // The whole meeting-lane block is skipped once its flag reads "true",
                    // case-insensitively.
                    if (!string.Equals(meetingLaneResendSetting, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        // Dates are compared as ordinal strings, which orders them by date because
                        // the keys and both bounds use the yyyy-MM-dd form.
                        string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        string from = RedOnBookedResend.MeetingLaneResendFrom
                            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        // A day qualifies if it falls in the range from "from" up to but not
                        // including today, and has a non-idle meeting-lane block whose machine is
                        // blank or equals this machine, ignoring case and surrounding spaces. The
                        // qualifying days are sorted oldest first and the first 31 are kept, so if
                        // 40 days qualify the 40 − 31 = 9 newest wait.
                        var meetingDays = snapshotAll
                            .Where(kv => string.CompareOrdinal(kv.Key, from) >= 0
                                         && string.CompareOrdinal(kv.Key, today) < 0
                                         && kv.Value.Any(b => !b.IsIdle
                                             && Syderio.Models.TimeBlockLane.IsMeeting(
                                                    Syderio.Services.TimeBlockPolicy.EffectiveLane(b))
                                             && (string.IsNullOrWhiteSpace(b.Machine)
                                                 || string.Equals(b.Machine.Trim(), sync.MachineName(), StringComparison.OrdinalIgnoreCase))))
                            .Select(kv => kv.Key)
                            .OrderBy(k => k, StringComparer.Ordinal)
                            .Take(31)
                            .ToList();
                        var meetingResend = new RedOnBookedResend(
                            sync,
                            RedOnBookedResend.DefaultBackupRoot(),
                            tag: "MeetingLaneResend",
                            prefix: "meeting-resend",
                            days: () => meetingDays);
                        RedOnBookedResendResult ml = meetingResend.Run(
                            blocksForDate: d => snapshotAll.TryGetValue(d, out var b) ? b : new List<Syderio.Models.TimeBlock>(),
                            getFlag: () => meetingLaneResendSetting,
                            setFlagDone: v => dispatcher.Invoke(
                                () => db.SetSetting("MeetingLaneResend_20261009_Done", v)));
                        // "NotListed" is the status checked here for the case of no listed days.
                        if (ml.Status == "NotListed")
                        {
                            // No listed days: nothing to resend, so the marker is set.
                            dispatcher.Invoke(() =>
                                db.SetSetting("MeetingLaneResend_20261009_Done", "true"));
                        }
                        Logger.Info($"[MeetingLaneResend] {ml.Status}: {ml.DaysResent} resent, " +
                                    $"{ml.DaysLeft} left, {ml.DaysFailed} failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[TimesheetRecovery] " + ex.Message);
            }
        });
    }

    /// <summary>
    /// On the UI thread, starts a one-shot 10-second timer that restores the shell window to normal
    /// size and brings it to the front. It swallows any error from scheduling.
    /// </summary>
    private void ScheduleShellWindowActivation()
    {
        try
        {
            Dispatcher.Invoke(() =>
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10)
                };
                timer.Tick += (s2, e2) =>
                {
                    // The timer is stopped on its first tick so activation happens once.
                    timer.Stop();
                    // The window field is read when the timer fires, not when it is scheduled; if
                    // it is null by then, nothing happens.
                    if (_shellWindow != null)
                    {
                        _shellWindow.WindowState = System.Windows.WindowState.Normal;
                        // Setting Topmost and clearing it straight after Activate lifts the window
                        // above others without leaving it pinned on top.
                        _shellWindow.Topmost = true;
                        _shellWindow.Activate();
                        _shellWindow.Topmost = false;
                    }
                };
                timer.Start();
            });
        }
        catch { }
    }

    /// <summary>
    /// Tries to restore the saved cloud session at once and then every 20 seconds on a thread-pool
    /// timer. The attempt counter is shared through the closure.
    /// </summary>
    private void StartSessionRestoreRetry()
    {
        int attempt = 0;
        TimerCallback retry = async _ =>
        {
            attempt++;
            try
            {
                SupabaseClient.SessionRestoreResult outcome = await _supabase!.RestoreSessionDetailedAsync();
                // Restored, NoToken and Invalid stop retrying. Any other outcome retries every
                // 20 s until attempt 20, so about 6 1/3 minutes after the first call.
                bool terminal = outcome is SupabaseClient.SessionRestoreResult.Restored or
                    SupabaseClient.SessionRestoreResult.NoToken or
                    SupabaseClient.SessionRestoreResult.Invalid;
                // On stop the timer is disposed and cleared, and the follow-up work below only
                // runs for a Restored outcome.
                if (terminal || attempt >= 20)
                {
                    Logger.Info($"Background session restore finished: {outcome} (attempt {attempt}).");
                    _sessionRestoreRetryTimer?.Dispose();
                    _sessionRestoreRetryTimer = null;

                    if (outcome == SupabaseClient.SessionRestoreResult.Restored)
                    {
                        // The sign-in cloud flags are loaded before the identity is applied, so
                        // the restart policy sees them.
                        await LoadSignInCloudFlagsAsync();

                        bool complete = OnSessionIdentityRestored();
                        // The policy decides from whether cloud services already started, whether
                        // the identity is complete and the farm-only mode. When it says to
                        // restart, the app restarts.
                        if (Services.LateSignInPolicy.RestartAfterLateRestore(_cloudServicesStarted, complete, _farmOnly))
                        {
                            Logger.Warn("Sign-in restored after start: restarting so the cloud services connect.");
                            // The balloon and restart are posted to the UI thread. The restart
                            // still runs if showing the balloon throws, and the balloon is given a
                            // 10-second timeout.
                            _ = Dispatcher.BeginInvoke(() =>
                            {
                                try
                                {
                                    _trayIcon?.ShowBalloonTip(10000,
                                        Services.ProductPlanPolicy.ProductName(CurrentFace),
                                        "Connected to the cloud. Syderio restarts once so team hours, Diary and Planner connect.",
                                        ToolTipIcon.Info);
                                }
                                catch { }
                                RestartSyderio();
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception logs a warning. The stop check above is only reached when the
                // restore call returns normally.
                Logger.Warn($"Background session restore attempt failed: {ex.Message}");
            }
        };
        // The first attempt runs at once on the calling thread, and the timer's first tick comes
        // 20 seconds later.
        retry(null);
        _sessionRestoreRetryTimer = new System.Threading.Timer(retry, null,
            TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Runs the project catalogue check and the staff roster push in parallel, then reconciles
    /// project memberships once both have finished. A null client or sync skips that part, and each
    /// part logs its own failure.
    /// </summary>
    private void StartProjectCatalogueSync(
        SupabaseClient? supabaseRef,
        TimesheetSync? syncRef,
        SupabaseClient? rosterSupa,
        TimesheetSync? rosterSync,
        SupabaseClient membershipSupa,
        Guid membershipTenant,
        TimesheetSync membershipSync)
    {
        Task projectSyncTask = Task.Run(async () =>
        {
            try
            {
                if (supabaseRef != null && syncRef != null)
                {
                    var projectSync = new ProjectSync(supabaseRef, syncRef);
                    (int, int, int) result = await projectSync.RunAsync();
                    // Only the second and third counts of the result tuple are logged.
                    Logger.Info($"Project catalogue check: {result.Item2} matched centrally, {result.Item3} need attention; no background projects created.");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("ProjectSync startup failed: " + ex.Message);
            }
        });

        Task rosterPushTask = Task.Run(async () =>
        {
            try
            {
                if (rosterSupa != null && rosterSync != null)
                    await new StaffService(rosterSupa).PushRosterAsync(rosterSync.GetAllEmployees());
            }
            catch (Exception ex)
            {
                Logger.Warn("Staff master sync failed: " + ex.Message);
            }
        });

        _ = Task.Run(async () =>
        {
            try
            {
                // Both awaited tasks catch their own exceptions, so WhenAll completes even when
                // one of them failed, and the membership reconcile still runs.
                await Task.WhenAll(projectSyncTask, rosterPushTask);
                // The membership reconcile passes every assignment and all projects, inactive ones
                // included, and runs with no cancellation.
                ProjectMembershipSyncResult result = await new ProjectMembershipSync(membershipSupa, membershipTenant)
                    .EnsureAllAssignmentsAsync(
                        membershipSync.GetAllAssignments(),
                        membershipSync.GetAllProjectsIncludingInactive(),
                        CancellationToken.None);
                Logger.Info($"Project membership reconcile complete - {result.Added} added, {result.AlreadyPresent} current, {result.Unmapped} unmapped.");
            }
            catch (Exception ex)
            {
                Logger.Warn("Project membership reconcile failed: " + ex.Message);
            }
        });
    }
}
