using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Data;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only managers or project managers get this alert; project managers (without the manager
        /// role) see only projects they manage, matched by name case-insensitively. Any exception
        /// is logged and swallowed so a failed check never surfaces to the user.
        /// </summary>
        private async System.Threading.Tasks.Task CheckAdditionalTimeThresholdsAsync()
        {
            if (_sync == null) return;
            if (!_sync.IsManager && !_sync.IsProjectManager) return;

            try
            {
                double threshold = 2.0;
                string? thresholdStr = _db.GetSetting("AdditionalTimeThreshold");
                // A missing, unparsable, zero or negative setting keeps the 2.0 percent default.
                if (!string.IsNullOrEmpty(thresholdStr) && double.TryParse(thresholdStr, out double parsed) && parsed > 0) threshold = parsed;

                // The window starts at a fixed early date so the percentage covers a project's
                // whole history up to today.
                var from = new DateTime(2000, 1, 1);
                var to = DateTime.Today;

                HashSet<string>? managedProjectNames = null;
                if (!_sync.IsManager && _sync.IsProjectManager)
                    managedProjectNames = _sync.GetManagedProjects().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Prefer cloud — manager-safe, reads only materialised rows.
                var entries = new List<TimesheetEntry>();
                var cloudReader = (System.Windows.Application.Current as App)?.TimesheetCloud;
                if (cloudReader is not null)
                {
                    entries = await cloudReader.GetTimeEntriesAsync(from, to) ?? new List<TimesheetEntry>();
                }
                // An empty cloud result is treated the same as no cloud reader, so a genuinely
                // empty cloud also falls through to the local CSVs.
                if (entries.Count == 0)
                {
                    // Captured into a local so the background lambda uses the instance read on the
                    // UI thread.
                    var sync = _sync;
                    entries = await System.Threading.Tasks.Task.Run(() =>
                    {
                        var list = new List<TimesheetEntry>();
                        foreach (string folder in sync.GetAllPersonFolders())
                            list.AddRange(sync.GetTimeEntries(folder, from, to));
                        return list;
                    });

                    // The warning is logged only when a cloud reader exists yet the local fallback
                    // produced the data.
                    if (cloudReader is not null && entries.Count > 0)
                        Syderio.Helpers.Logger.Warn("[Thresholds] Cloud unavailable — additional-time check ran on local CSVs only (own data).");
                }

                if (managedProjectNames != null)
                    entries = entries.Where(e => managedProjectNames.Contains(e.Project)).ToList();

                var alert = new List<ProjectThresholdInfo>();
                foreach (var grp in entries.GroupBy(e => e.Project, StringComparer.OrdinalIgnoreCase))
                {
                    double total = grp.Sum(e => e.Hours);
                    // Projects under one hour total are skipped so a tiny sample can't produce a
                    // large percentage.
                    if (total < 1.0) continue;
                    // Additional time is weighted by its percentage, so 4h at 50% counts as 2h
                    // extra. Example: 20h total with 2h weighted extra gives 10%, which alerts
                    // against the default 2.0 threshold.
                    double addHours = grp.Where(e => e.IsAdditionalTime).Sum(e => e.Hours * e.AdditionalPct / 100.0);
                    double pct = total > 0 ? addHours / total * 100.0 : 0;
                    if (pct > threshold && !_db.IsThresholdDismissed(grp.Key))
                        alert.Add(new ProjectThresholdInfo { ProjectName = grp.Key, TotalHours = total, AdditionalHours = addHours, AdditionalPct = pct });
                }

                // The dialog is suppressed during quiet hours; nothing records that it was
                // skipped, so it can appear on a later run.
                if (alert.Count > 0 && !Syderio.Services.QuietHoursHelper.IsQuietHoursActive())
                {
                    var dlg = new ThresholdAlertDialog(_db, alert, threshold) { Owner = DialogOwner };
                    dlg.ShowDialog();
                }
            }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn(ex.Message); }
        }


        private void BtnBackupNow_Click(object sender, RoutedEventArgs e)
        {
            // Silent auto-backup skips when data access isn't recoverable, but the explicit path must
            // not quietly produce an incomplete backup — a half-empty folder offered as "restore source"
            // becomes an incident when someone later trusts it.
            if (_sync == null)
            {
                MessageBox.Show(
                    "Sync isn't initialised — Syderio can't locate the shared SydeRio folder, so the backup would be incomplete. Restart Syderio and try again.",
                    "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var supabase = (System.Windows.Application.Current as App)?.Supabase;
            var backupSvc = new Syderio.Services.BackupService(_db, _sync, supabase);
            new Syderio.Views.BackupProgressDialog(backupSvc) { Owner = DialogOwner }.ShowDialog();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Syderio.Views.SettingsDialog(_db) { Owner = DialogOwner };
            if (dlg.ShowDialog() == true)
            {
                QueueLiveCaptureIntervalRefresh();
                LoadProjectRoots(); // refresh in case a new root was added in Settings
            }
        }


        private void BtnTeamOverview_Click(object sender, RoutedEventArgs e)
        {
            if (_sync == null) return;
            var cloudReader = (System.Windows.Application.Current as App)?.TimesheetCloud;
            var overview = new TeamOverviewWindow(_sync, _viewDate, cloudReader) { Owner = DialogOwner };
            overview.Show();
        }

        private async void BtnSignOut_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show(
                "Sign out of Syderio? The app will close and reopen at the sign-in screen so you can sign in as a different account.",
                "Sign out", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            try
            {
                var supabase = (System.Windows.Application.Current as App)?.Supabase;
                if (supabase != null) await supabase.SignOutAsync();
            }
            catch { }

            // Relaunch into the auth gate BEFORE exiting (so the new process finds no session once we
            // finish), through cmd's START so it's an unrelated launch and our exit can't take the
            // runtime down with it. The brief delay lets SignOutAsync's local clear land first.
            try
            {
                // Relaunch failures are swallowed; shutdown still proceeds, leaving the user to
                // restart manually.
                string? exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exe))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c timeout /t 2 /nobreak >nul & start \"\" \"{exe}\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
            }
            catch { }

            // Shutdown runs even if sign-out threw, because the relaunched process relies on the
            // session having been cleared.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Closes the window for real (tray Exit); a normal close only hides it.
        /// </summary>
        public void ForceClose()
        {
            // Stop every producer/timer BEFORE flushing, so the unload flush captures a frozen activity
            // map instead of one still accreting seconds mid-shutdown.
            _captureClosed = true;
            ConversationExclusions.Changed -= PurgePrivateWorkflowConversations;
            _workflowRecorder.Dispose();
            _workflowAuditWorker.Dispose();
            _sharedWorkflowEvidence?.Dispose();
            _captureLease.Dispose();
            // The flush sits after every producer is stopped and before _forceClose is set, so
            // OnClosing can't let the close through before the data is written.
            FlushTimesheetForShutdown();
            _forceClose = true;
            _captureTimer.Stop();
            _refreshTimer.Stop();
            base.Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Normal close (taskbar, window chrome, Alt+F4) hides instead of destroying. Only
            // ForceClose() (tray Exit) actually unloads the window.
            if (!_forceClose)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // No flush here — ForceClose already flushed before Close().
            _captureClosed = true;
            UnhookQuietMarkers();
            ConversationExclusions.Changed -= PurgePrivateWorkflowConversations;
            _workflowRecorder.Dispose();
            _workflowAuditWorker.Dispose();
            _sharedWorkflowEvidence?.Dispose();
            _captureLease.Dispose();
            _captureTimer.Stop();
            _refreshTimer.Stop();
            // Only here is the nag timer stopped; ForceClose leaves it to this path.
            _nagTimer.Stop();
            base.OnClosed(e);
        }

        private void OutstandingReminderTimer_Tick(object? sender, EventArgs e)
        {
            // Run the first nudge, then rebase to a four-hour cadence without changing the WPF
            // timer object or its parent-window lifecycle.
            _nagTimer.Stop();
            // _outstandingReminderRun only ever rebases once; later ticks stop the timer and never
            // restart it, so this handler must be detached after the first run if the four-hour
            // cadence is to continue through NagTimer_Tick.
            NagTimer_Tick(sender!, e);
            _outstandingReminderRun++;
            if (_outstandingReminderRun == 1)
            {
                _nagTimer.Interval = TimeSpan.FromHours(4);
                _nagTimer.Start();
            }
        }

        private void NagTimer_Tick(object sender, EventArgs e)
        {
            if (_sync == null) return;
            if (!_captureEnabled) return;
            if (QuietHoursHelper.IsQuietHoursActive()) return;
            try
            {
                // Already snoozed (2.5h) → don't fire the nag at all. Cheaper than gating each
                // message separately, and the user can still act on missing days manually.
                string? pauseStr = _db.GetSetting("PauseMissingDaysUntil");
                if (!string.IsNullOrEmpty(pauseStr)
                    && DateTime.TryParse(pauseStr, out var pausedUntil)
                    && DateTime.Now < pausedUntil)
                    return;

                // Use the union of CSV-based missing days AND DB-based missing days.
                var nagDbDays = GetIncompleteDaysForCurrentUser();
                var nagDbSet = nagDbDays.ToHashSet();
                // Today counts as missing from the CSV side only from 17:00 onwards; DB-incomplete
                // days are included regardless of time.
                var missing = _sync.GetMissingDaysForCurrentUser()
                    .Where(d => d < DateTime.Today || (d == DateTime.Today && DateTime.Now.Hour >= 17))
                    .Concat(nagDbDays)
                    .Distinct()
                    .OrderBy(d => d)
                    .ToList();
                if (missing.Count == 0) return;

                int count = missing.Count;
                // Newest incomplete day first so the most recent gap isn't buried at the bottom of the list.
                var nagDays = missing
                    .OrderByDescending(d => d)
                    .Select(d => new NagDayItem { Date = d, Label = d.ToString("ddd dd MMM") + (d == DateTime.Today ? " (today)" : nagDbSet.Contains(d) ? " (incomplete)" : "") })
                    .ToList();

                // A single missing day ignores the 2.5h dismissal gap and shows on every tick
                // unless snoozed via the setting.
                if (count == 1)
                {
                    ShowNagMessage(
                        "You have 1 working day that still needs your timesheet. Click the day below to open and finish it.",
                        "Timesheet Incomplete", bringToFront: false, nagDays);
                    return;
                }

                if (count <= 3)
                {
                    // _lastNagDismissed is set when a nag is shown, not when closed, so this
                    // throttles by the time it was last displayed.
                    if ((DateTime.Now - _lastNagDismissed).TotalHours < 2.5) return;
                    ShowNagMessage(
                        $"You have {count} working days that still need your timesheet. " +
                        "Click a day below to open and finish it — every block must be allocated to a project.",
                        "Timesheet Incomplete — Action Required", bringToFront: false, nagDays);
                    return;
                }

                // 4+ days → URGENT
                if ((DateTime.Now - _lastNagDismissed).TotalHours < 2.5) return;
                ShowNagMessage(
                    $"URGENT: {count} working days still need your timesheet. " +
                    "Click a day below to open and finish it — every block must be allocated.",
                    "Timesheet Incomplete — URGENT", bringToFront: true, nagDays);
            }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn(ex.Message); }
        }


        /// <summary>
        /// Shows nag messages. Supports single-day prompt, short count warning, or URGENT mode.
        /// Snoozing pauses the reminder for 2.5 hours; clicking a day jumps the calendar to that day.
        /// </summary>
        private void ShowNagMessage(string message, string title, bool bringToFront, IReadOnlyList<NagDayItem>? days = null)
        {
            // Recorded before the modal dialog opens so a tick firing while it is open sees the
            // gap as already started.
            _lastNagDismissed = DateTime.Now;

            // Bring the owner window to the front (restoring from minimised first, since Activate
            // alone won't), then clear the topmost pulse so we contest no other app's z-order.
            if (bringToFront && DialogOwner is { } owner && owner != this)
            {
                if (owner.WindowState == System.Windows.WindowState.Minimized)
                    owner.WindowState = System.Windows.WindowState.Normal;
                owner.Activate();
                // Toggling Topmost on then off raises the window once without leaving it pinned
                // above other apps.
                owner.Topmost = true;
                owner.Topmost = false;
            }

            var nagDialog = new NagSnoozeDialog(message, title, days) { Owner = DialogOwner };
            nagDialog.ShowDialog();

            if (nagDialog.Snoozed)
                _db.SetSetting("PauseMissingDaysUntil", DateTime.Now.AddHours(2.5).ToString("o"));
            else if (nagDialog.SelectedDate != null)
            {
                _viewDate = nagDialog.SelectedDate.Value;
                // Cleared so the newly selected day scrolls to the current time again.
                _hasScrolledToNow = false;
                UpdateDateDisplay();
                LoadDayData();
                RebuildAndDraw();
            }
        }

        private void TeamOverviewTimer_Tick(object? sender, EventArgs e)
        {
            // Trigger at 5:00 PM daily.
            // Guard against double-firing within the trigger window.
            var now = DateTime.Now;
            // The reset only happens if a tick lands between 00:00 and 00:01; a timer interval
            // over two minutes, or a suspended machine, can miss it and skip the next day's
            // overview.
            if (now.Hour == 0 && now.Minute < 2) _teamOverviewShownToday = false;

            if (_teamOverviewShownToday) return;

            // The two-minute window requires the timer to tick at least once within it.
            if (now.Hour == 17 && now.Minute >= 0 && now.Minute < 2)
            {
                // Set before the window is built so a failure still counts as shown and isn't
                // retried every tick.
                _teamOverviewShownToday = true; 
                if (_sync != null)
                {
                    try
                    {
                        var cloudReader = (System.Windows.Application.Current as App)?.TimesheetCloud;
                        var overview = new TeamOverviewWindow(_sync, DateTime.Today, cloudReader) { Owner = DialogOwner };
                        overview.Show();
                    }
                    catch (Exception ex) { Syderio.Helpers.Logger.Warn(ex.Message); }
                }
            }
        }

        // ── Undo ─────────────────────────────────────────────────────────────────────
        private void PushUndo(string date)
        {
            var snapshot = _db.GetBlocksForDate(date);
            _undoStack.Push((date, snapshot));
            // Stack<T>.ToArray returns newest first (arr[0] is newest), so the loop pushes the
            // first MaxUndoLevels entries in reverse, leaving the newest on top.
            if (_undoStack.Count > MaxUndoLevels)
            {
                // Trim bottom of stack — keep MaxUndoLevels, discard oldest
                var arr = _undoStack.ToArray();
                _undoStack.Clear();
                for (int i = MaxUndoLevels - 1; i >= 0; i--)
                    _undoStack.Push(arr[i]);
            }
        }

        private void Undo()
        {
            if (_undoStack.Count == 0) return;
            var (date, snapshot) = _undoStack.Pop();
            // The whole day is replaced with the snapshot, so undo reverts every change on that
            // date made since the push.
            _db.RestoreBlocksForDate(date, snapshot, new TimeBlockMutationContext("undo_restore", "user", null, "undo_snapshot", date, null, null));
            // Marked dirty and re-synced to CSV so the restored blocks are persisted like any
            // other edit.
            _isDirty = true;
            RebuildAndDraw(scrollToBottom: true);
            SyncCurrentDayToCsv();
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e) => Undo();

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Z &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            { Undo(); e.Handled = true; }
        }

        // ── Timeline helpers ──────────────────────────────────────────────────────────
        /// <summary>
        /// Start-of-slot flooring — delegates to <see cref="CaptureSettingsPolicy.RoundDownToSlot"/>
        /// so the UI timeline and capture agree about which slot an instant floors into.
        /// </summary>
        private DateTime RoundDown(DateTime dt) => CaptureSettingsPolicy.RoundDownToSlot(dt, (int)_slotMinutes);

        private DateTime RoundToNearestSlot(DateTime dt)
        {
            int slot = (int)_slotMinutes;
            int totalMinutes = dt.Hour * 60 + dt.Minute;
            int remainder = totalMinutes % slot;
            
            // Ties round up: with 15-minute slots, 10:07 floors to 10:00 while 10:08 (remainder 8
            // ≥ 7.5) goes to 10:15. Seconds are ignored.
            if (remainder >= slot / 2.0)
            {
                return dt.Date.AddMinutes(totalMinutes - remainder + slot);
            }
            else
            {
                return dt.Date.AddMinutes(totalMinutes - remainder);
            }
        }

        private DateTime RoundUp(DateTime dt)
        {
            var rounded = RoundDown(dt);
            // An instant already on a boundary is returned unchanged; 10:00 stays 10:00 but
            // 10:00:01 becomes 10:15 with 15-minute slots.
            if (rounded < dt) return rounded.AddMinutes(_slotMinutes);
            return rounded;
        }

        /// <summary>
        /// Snaps a datetime to the nearest block boundary (start or end) from existing blocks on the same day.
        /// Falls back to normal slot rounding if no nearby boundary is found within the snap threshold.
        /// </summary>
        private DateTime SnapToNearestEdge(DateTime dt, string date, long? excludeBlockId = null)
        {
            // Snap threshold = half a slot, capped at MaxMinBlockMinutes
            double snapThreshold = Math.Min(_slotMinutes / 2.0, MaxMinBlockMinutes);

            var dayBlocks = _currentBlocks.Where(b => b.Date == date);
            DateTime? bestSnap = null;
            double bestDist = double.MaxValue;

            foreach (var b in dayBlocks)
            {
                if (excludeBlockId.HasValue && b.Id == excludeBlockId.Value) continue;

                double distStart = Math.Abs((dt - b.StartTime).TotalMinutes);
                double distEnd = Math.Abs((dt - b.EndTime).TotalMinutes);

                // An exact match (distance 0) is excluded, so a time already on a block edge falls
                // through to slot rounding instead of snapping to itself.
                if (distStart < bestDist && distStart <= snapThreshold && distStart > 0)
                { bestDist = distStart; bestSnap = b.StartTime; }

                // Start is checked before end with a strict less-than, so on equal distance the
                // start edge wins.
                if (distEnd < bestDist && distEnd <= snapThreshold && distEnd > 0)
                { bestDist = distEnd; bestSnap = b.EndTime; }
            }

            return bestSnap ?? RoundToNearestSlot(dt);
        }
    }
}
