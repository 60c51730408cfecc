using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.EmailArchive.Views;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Services;

/// <summary>
/// App-wide hourly email backup plus the every-12-hour reminder for projects
/// that still need their Outlook folder link.
///
/// This intentionally runs for the whole running desktop app rather than only
/// while the Email Archive module is open. The backup itself runs on each PC;
/// links are machine-local and therefore do not cross company boundaries.
/// </summary>
public sealed class AutomaticEmailBackupService : IDisposable
{
    public const string CompletedDateKey = "EmailArchiveCompletedDate";
    public const string LastSuccessfulRunUtcKey = "EmailArchiveLastSuccessfulRunUtc";

    internal static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan BackupInterval = TimeSpan.FromHours(1);

    private readonly App _app;
    private readonly SyderioDatabase _db;
    private readonly Func<Window?> _owner;
    private readonly DispatcherTimer _timer;
    private bool _running;
    private bool _reminderOpen;
    private bool _disposed;
    private DateTime _noWorkingLinksRetryAfterUtc = DateTime.MinValue;

    public AutomaticEmailBackupService(App app, SyderioDatabase db, Func<Window?> owner)
    {
        _app = app;
        _db = db;
        _owner = owner;
        _timer = new DispatcherTimer { Interval = PollInterval };
        _timer.Tick += Timer_Tick;
    }

    public void Start()
    {
        // Guards against a second Start adding a parallel immediate run while the timer is already
        // active.
        if (_disposed || _timer.IsEnabled) return;
        _timer.Start();
        // A late login or restored session should not wait for the first
        // five-minute tick to learn whether a one-hour backup is overdue.
        Application.Current.Dispatcher.BeginInvoke(new Action(() => { _ = RunScheduledAsync(); }),
            DispatcherPriority.Background);
        Logger.Info("[EmailBackup] App-wide hourly backup service started.");
    }

    public void RequestRun()
    {
        if (_disposed) return;
        // Clearing the last-success stamp makes IsBackupDue return true, and resetting the retry
        // time lifts the no-links hold, so the queued run starts a backup at once.
        _db.SetSetting(LastSuccessfulRunUtcKey, "");
        _db.SetSetting(CompletedDateKey, "");
        _noWorkingLinksRetryAfterUtc = DateTime.MinValue;
        Application.Current.Dispatcher.BeginInvoke(new Action(() => { _ = RunScheduledAsync(); }),
            DispatcherPriority.Background);
    }

    internal static bool IsBackupDue(SyderioDatabase db, DateTime utcNow)
    {
        if (!DateTime.TryParse(db.GetSetting(LastSuccessfulRunUtcKey),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var last))
            return true;
        // A stored value is converted to UTC before comparing; e.g. last success at 09:10 UTC is
        // due again from 10:10 UTC.
        return utcNow - last.ToUniversalTime() >= BackupInterval;
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        await RunScheduledAsync();
    }

    private async Task RunScheduledAsync()
    {
        // Timer ticks and Start or RequestRun can overlap; this flag keeps only one backup running
        // at a time, and later callers simply skip.
        if (_disposed || _running) return;
        _running = true;
        try
        {
            await RunBackupIfDueAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("[EmailBackup] Scheduled run failed: " + ex.Message);
        }
        finally
        {
            _running = false;
        }

        // The reminder is intentionally independent of the hour since the last
        // backup. Its own stored timestamp enforces the twelve-hour cadence.
        try { await MaybeShowLinkReminderAsync(); }
        catch (Exception ex) { Logger.Warn("[EmailBackup] Link reminder failed: " + ex.Message); }
    }

    private async Task RunBackupIfDueAsync()
    {
        var now = DateTime.UtcNow;
        if (!IsBackupDue(_db, now)) return;
        // Set only when a run found no working links, so this PC waits a full hour instead of
        // retrying every five-minute tick.
        if (now < _noWorkingLinksRetryAfterUtc) return;
        if (!OutlookArchiver.IsOutlookRunning())
        {
            Logger.Info("[EmailBackup] Outlook is not open; retrying in five minutes.");
            return;
        }

        // Company-wide cache is only a fallback when this PC has no working
        // local links. Refresh it at most once a day, never every hour.
        if (EmailArchiveCacheRebuilder.IsCacheStale(_db) &&
            _app.Supabase is not null && _app.FolderTemplates is not null &&
            _app.ProjectNameLookup is not null &&
            TenantContext.Current is { } tenant)
        {
            try
            {
                await EmailArchiveCacheRebuilder.RebuildAsync(
                    _db, _app.Supabase, _app.FolderTemplates, _app.ProjectNameLookup,
                    null, tenant, null);
            }
            catch (Exception ex)
            {
                Logger.Warn("[EmailBackup] Link-cache refresh failed; using the existing links: " + ex.Message);
            }
        }

        var outcome = await EmailArchiveRunService.RunAsync(_db, null, null);
        var result = outcome.Result;
        // A null result records nothing, so the backup stays due and is tried again on the next
        // tick.
        if (result is null) return;

        if (result.FoldersProcessed == 0)
        {
            // Leave CompletedDate untouched so another PC with a working local
            // path still performs the next run the same day.
            _noWorkingLinksRetryAfterUtc = now.Add(BackupInterval);
            Logger.Info("[EmailBackup] No working project email links on this PC; retrying in one hour.");
            return;
        }

        if (!outcome.Success)
        {
            // The last-success stamp is not written, so the backup stays due and the next
            // five-minute tick retries.
            _db.SetSetting(CompletedDateKey, "");
            Logger.Warn("[EmailBackup] Backup was incomplete; failed items will retry in five minutes.");
            return;
        }

        // Written only after a fully successful run; this stamp alone drives the hourly interval.
        _db.SetSetting(LastSuccessfulRunUtcKey, DateTime.UtcNow.ToString("O"));
        _db.SetSetting(CompletedDateKey, DateTime.Today.ToString("yyyy-MM-dd"));
        Logger.Info($"[EmailBackup] Hourly backup completed on this PC: {result.FoldersProcessed} project(s), {result.Saved} new email(s).");
    }

    private async Task MaybeShowLinkReminderAsync()
    {
        if (_reminderOpen) return;
        if (!EmailBackupReminderPreferences.IsDue(_db, DateTime.UtcNow)) return;

        // Do not interrupt the user's own work or a closed app window. Defer
        // until Syderio is actually available.
        if (QuietHoursHelper.IsQuietHoursActive()) return;
        // The reminder needs a visible window as its owner; hidden or missing windows defer it to
        // a later tick.
        if (_owner() is not { } owner || !owner.IsVisible) return;

        var attention = await EmailProjectLinkAudit.LoadAsync(_db, true);
        var hasNonDisabledProblem = attention.Any(link =>
            link.RequiresAttention &&
            !EmailBackupReminderPreferences.IsDisabled(_db, link.ProjectName));
        if (!hasNonDisabledProblem)
        {
            // Snoozing when nothing needs attention stops the link audit from rerunning on every
            // tick.
            EmailBackupReminderPreferences.Snooze(_db, DateTime.UtcNow);
            return;
        }

        // Prevents a tick that arrives while the reminder window is open from opening a second
        // one.
        _reminderOpen = true;
        try
        {
            EmailLinksOverviewWindow.OpenReminderMode(owner, _db);
        }
        finally { _reminderOpen = false; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        // Unhooking the handler after stopping ensures no queued tick starts a run on a disposed
        // service.
        _timer.Tick -= Timer_Tick;
    }
}
