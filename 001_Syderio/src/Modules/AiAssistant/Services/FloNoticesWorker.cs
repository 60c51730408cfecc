using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Services.Notices;
using Syderio.Modules.Planner.Models;
using Syderio.Modules.Planner.Services;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Background worker that runs every few hours and asks each
/// <see cref="IFloCheck"/> in turn whether it has something to say. When a
/// check finds something, the worker either appends a note to the last task
/// it created for that kind of finding, or — if that task is gone or done —
/// creates a fresh Planner task.
/// </summary>
public sealed class FloNoticesWorker : IDisposable
{
    /// <summary>First pass 45 seconds after start-up.</summary>
    private static readonly TimeSpan FirstRunDelay = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan TickInterval = TimeSpan.FromHours(6);

    private readonly SyderioDatabase _db;
    private readonly PlannerSync? _plannerSync;
    private readonly IReadOnlyList<IFloCheck> _checks;
    private readonly string _userName;
    private DispatcherTimer? _timer;
    private bool _running;

    public FloNoticesWorker(
        SyderioDatabase db, PlannerSync? plannerSync,
        IReadOnlyList<IFloCheck> checks, string userName)
    {
        _db          = db;
        _plannerSync = plannerSync;
        _checks      = checks;
        _userName    = userName;
    }

    /// <summary>Builds the worker's default checks from the live app services.</summary>
    public static IReadOnlyList<IFloCheck> BuildDefaultChecks(
        TimesheetSync? sync, SupabaseClient? supabase, string userName, string? userEmail)
    {
        return new List<IFloCheck>
        {
            new MissingDaysCheck(sync),
            new OverdueInvoicesCheck(supabase),
            new OpenNcrsCheck(supabase, userEmail),
            new HoursBelowTargetCheck(sync, userName, targetHours: 40.0),
        };
    }

    public void Start()
    {
        // Calling Start twice keeps the existing timer rather than scheduling a second one.
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = FirstRunDelay };
        _timer.Tick += async (_, _) =>
        {
            // The first tick fires after 45 seconds; switching the interval before awaiting
            // ensures every later tick waits 6 hours even if the pass throws.
            if (_timer is not null) _timer.Interval = TickInterval;
            await RunOnceAsync();
        };
        _timer.Start();
        Logger.Info("[FloNotices] worker scheduled — first run in 45 s, then every 6 h.");
    }

    public void Dispose()
    {
        // Stopping and nulling the timer makes Start usable again after Dispose.
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>Runs every enabled check once. Public so the UI can force a pass.</summary>
    public async Task RunOnceAsync()
    {
        // A timer tick and a UI-forced pass can overlap across awaits; this flag makes the second
        // one return at once instead of filing duplicate tasks.
        if (_running) return;
        _running = true;

        try
        {
            if (_plannerSync is null)
            {
                Logger.Info("[FloNotices] PlannerSync unavailable — skipping pass.");
                return;
            }

            foreach (var check in _checks)
            {
                // Each check is isolated, so one failing service cannot stop the checks after it.
                try { await RunCheckAsync(check); }
                catch (Exception ex)
                { Logger.Warn($"[FloNotices] {check.Key} pass failed: {ex.Message}"); }
            }
        }
        finally
        {
            // Reset in finally so a failed or skipped pass never blocks all later passes.
            _running = false;
        }
    }

    private async Task RunCheckAsync(IFloCheck check)
    {
        // 1. Should this check run at all?
        if (!IsEnabled(check.Key)) return;

        // 2. Have we recently surfaced something of this kind and it's still
        //    in its cool-down window? Completing or deleting a Flo task
        //    starts the matching cool-down.
        if (DateTime.TryParse(_db.GetSetting("Flo.Notice." + check.Key + ".MutedUntil"),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mutedUntil)
            && DateTime.UtcNow < mutedUntil) return;

        // 3. Ask the check what's going on.
        var outcome = await check.CheckAsync();
        // A check that could not run is logged and skipped without touching the stored task id or
        // mute window.
        if (!outcome.Succeeded)
        {
            Logger.Warn($"[FloNotices] {check.Key} was not checked: {outcome.FailureReason}");
            return;
        }

        var finding = outcome.Finding;
        if (finding is null) return;   // nothing to report this pass

        // 4. Is the task we created last time for this check still there and
        //    still relevant? If yes, just add a note. If not, create a new one.
        Guid? lastTaskId = null;
        if (Guid.TryParse(_db.GetSetting("Flo.Notice." + check.Key + ".LastTaskId"), out var tempId))
            lastTaskId = tempId;

        PlannerTask? lastTask = null;
        if (lastTaskId.HasValue)
        {
            // A stored id whose task no longer exists leaves lastTask null, which falls through to
            // creating a fresh task.
            lastTask = _db.GetAllPlannerTasks().FirstOrDefault(t => t.Id == lastTaskId.Value);
        }

        if (lastTask is not null)
        {
            if (lastTask.Status == PlannerStatus.Completed)
            {
                // The user has seen this and closed it. Mute this check for a
                // while instead of filling Planner with the same nagging item.
                var until = (lastTask.UpdatedAt == DateTime.MinValue
                    ? DateTime.UtcNow
                    : lastTask.UpdatedAt) + FloNoticeKeys.CooldownAfterCompletion;
                _db.SetSetting("Flo.Notice." + check.Key + ".MutedUntil", until.ToString("o"));
                _db.SetSetting("Flo.Notice." + check.Key + ".LastTaskId", "");
                Logger.Info($"[FloNotices] {check.Key} — last task completed; muted until {until:yyyy-MM-dd}.");
                return;
            }
            if (lastTask.Status == PlannerStatus.Deleted)
            {
                // Respect explicit deletion as a dismissal. Without it the
                // next six-hourly pass would recreate the same reminder.
                _db.SetSetting("Flo.Notice." + check.Key + ".MutedUntil",
                    (DateTime.UtcNow + FloNoticeKeys.CooldownAfterCompletion).ToString("o"));
                _db.SetSetting("Flo.Notice." + check.Key + ".LastTaskId", "");
                Logger.Info($"[FloNotices] {check.Key} — last task was deleted; muted until further notice.");
                return;
            }

            // Only an open, undeleted task reaches here; repeated findings append notes rather
            // than new tasks, so one task collects every repeat until it is closed.
            _plannerSync!.AddNote(lastTask.Id, finding.Note);
            Logger.Info($"[FloNotices] {check.Key} fired again — appended note to existing task.");
            return;
        }

        var task = _plannerSync!.CreateTask(
            title:       finding.Title,
            projectName: finding.ProjectName,
            assignedTo:  _userName,
            dueDate:     null,
            notes:       $"Created by Flo, {DateTime.Today:d MMM yyyy}.\n\n{finding.Note}");

        _db.SetSetting("Flo.Notice." + check.Key + ".LastTaskId", task.Id.ToString());
        // Clearing the mute value makes the next TryParse fail, so the check runs freely while the
        // new task is open.
        _db.SetSetting("Flo.Notice." + check.Key + ".MutedUntil", "");
        Logger.Info($"[FloNotices] {check.Key} fired — created Planner task {task.Id}.");
    }

    // ---- Settings helpers ------------------------------------------------

    public bool IsEnabled(string key)
        => _db.GetSetting("Flo.Notice." + key + ".Enabled") == "true";

    public void SetEnabled(string key, bool enabled)
        => _db.SetSetting("Flo.Notice." + key + ".Enabled", enabled ? "true" : "false");
}
