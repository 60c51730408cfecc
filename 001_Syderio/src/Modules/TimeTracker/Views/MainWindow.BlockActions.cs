/*
 * Handles user actions on timeline blocks and keeps the timesheet CSV in step with the database.
 * Actions covered are the right-click menu, the modal block editor, accepting suggested blocks one
 * at a time or all together, and trimming or snapping booked blocks that a new range overlaps.
 * Most edits follow the same order: take an undo snapshot for the block's date, delete the block
 * or replace it through _db with a TimeBlockMutationContext, bump usage on the project, rebuild
 * and redraw, then sync the viewed day to CSV. When _sync is null every CSV pass does nothing. The
 * startup, reconcile and shutdown passes re-sync days from the database, skipping idle blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace Syderio.Modules.TimeTracker.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// The menu depends on the block's state: confirmed blocks get delete and edit, unbooked
        /// suggestions get accept, optional split-half bookings and allocate, and other non-idle
        /// blocks get allocate. Private-work items are added for every block. A right-click outside
        /// any block returns early and leaves the event unhandled.
        /// </summary>
        private void Canvas_RightClick(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(TimelineCanvas);
            TimeBlock? block = FindBlockAt(pos.X, pos.Y);
            if (block == null) return;

            var menu = new ContextMenu();

            if (block.IsConfirmed)
            {
                var deleteItem = new MenuItem { Header = "Delete block" };
                deleteItem.Click += (s, args) =>
                {
                    // The snapshot is taken before the delete so that undo can restore the block.
                    // Afterwards the forced rebuild drops it from the canvas, and the viewed day
                    // is written to CSV again.
                    PushUndo(block.Date);
                    _db.DeleteBlock(block.Id, new TimeBlockMutationContext(
                        EventSource: "timeline_context_delete",
                        ActorType: "user", ActorId: null,
                        BasisType: "manual_delete",
                        BasisKey: block.Date));
                    _isDirty = true;
                    RebuildAndDraw(forceRebuild: true);
                    SyncCurrentDayToCsv();
                };
                menu.Items.Add(deleteItem);

                var editItem = new MenuItem { Header = "Edit block" };
                editItem.Click += (s, args) => OpenBlockEditor(block);
                menu.Items.Add(editItem);
            }
            else if (TimeBlockPolicy.IsUnbookedSuggestion(block))
            {
                // Amber suggestion — the worker may agree without opening the editor.
                var acceptItem = new MenuItem { Header = $"✓ Accept — book to {block.ProjectName}" };
                acceptItem.Click += (s, args) => AcceptSuggestion(block);
                menu.Items.Add(acceptItem);

                var splitInsight = SplitInsightFor(block);
                if (splitInsight != null)
                {
                    // Only the first two candidates are read, so a non-null split insight must
                    // carry at least two.
                    for (int k = 0; k < 2; k++)
                    {
                        // The index is copied on each pass. A C# for-loop variable is shared
                        // across iterations, so a lambda that captured k would see 2 in both
                        // handlers.
                        int pick = k;
                        SplitCandidate candidate = splitInsight.Candidates[pick];
                        var bookHalf = new MenuItem
                        {
                            Header = $"Book to {candidate.Project} ({SplitBlockPresentation.MinutesLabel(candidate.Minutes)})"
                        };
                        bookHalf.Click += (s, args) => BookSplitHalf(block, pick);
                        menu.Items.Add(bookHalf);
                    }
                }

                var allocateItem = new MenuItem { Header = "Allocate to another project…" };
                allocateItem.Click += (s, args) => OpenBlockEditor(block);
                menu.Items.Add(allocateItem);
            }
            else if (!block.IsIdle)
            {
                var allocateItem = new MenuItem { Header = "Allocate…" };
                allocateItem.Click += (s, args) => OpenBlockEditor(block);
                menu.Items.Add(allocateItem);
            }

            AddPrivateWorkMenuItems(menu, block);

            // An idle block gets no items from the branches above, so its menu is empty unless
            // AddPrivateWorkMenuItems adds something. In that case no menu opens.
            if (menu.Items.Count == 0) return;

            menu.IsOpen = true;
            // The event is marked handled only after a menu has actually opened.
            e.Handled = true;
        }

        /// <summary>
        /// Builds the project choices, shows the modal editor, and on OK either deletes the block
        /// or saves it as a confirmed block and feeds the learning hooks. Choices are the three
        /// most used projects followed by the rest sorted by name. For example, usage B=9, D=7,
        /// C=5, A=1, E=0 gives B, D, C, A, E. A non-null amber context opens the project dropdown
        /// on load and records an amber decision after the save.
        /// </summary>
        private void OpenBlockEditor(TimeBlock block, AmberChangeContext? amber = null)
        {
            var activities = _db.GetActivitiesForTimeRange(block.StartTime, block.EndTime);

            // With sync active, the assigned projects are the choices.
            List<ProjectInfo> allProjects;
            // Under sync, only assigned projects are offered. Each one is matched
            // case-insensitively to a local entry so that its usage count and colour are kept. The
            // matched local entry has its Company and Department overwritten with the synced
            // values. An assigned name with no local entry becomes a new ProjectInfo with default
            // usage.
            if (_sync != null)
            {
                var assigned = _sync.GetAssignedProjects();
                var local = _db.GetAllProjects();
                allProjects = new List<ProjectInfo>();
                foreach (var sp in assigned)
                {
                    var p = local.FirstOrDefault(x => x.Name.Equals(sp.Name, StringComparison.OrdinalIgnoreCase));
                    if (p != null) { p.Company = sp.Company; p.Department = sp.Department; allProjects.Add(p); }
                    else allProjects.Add(new ProjectInfo { Name = sp.Name, Company = sp.Company, Department = sp.Department });
                }
            }
            else
            {
                allProjects = _db.GetAllProjects();
            }

            // Combine top 3 most used with alphabetical
            allProjects = allProjects.OrderByDescending(p => p.UsageCount).Take(3)
                .Concat(allProjects.OrderByDescending(p => p.UsageCount).Skip(3).OrderBy(p => p.Name))
                .ToList();

            // Flag whether there are inactive projects.
            bool hasInactiveChoices = _sync?.GetInactiveProjects().Count > 0;

            // No resolvable project but sync also reports no shared data at all → pickers empty.
            bool databaseEmpty = allProjects.Count == 0
                && _sync != null
                && !_sync.SharedDataLoadSucceeded;

            // The stale-file notice is best effort. Any exception while building it leaves it
            // null, so the dialog opens without the notice instead of failing.
            string? sharedFileNotice = null;
            if (_sync != null)
            {
                try
                {
                    sharedFileNotice = SharedDataStaleNotice.Build(
                        _sync.GetSharedDataStatus().StaleFileNames,
                        _sync.GlobalFolder);
                }
                catch
                {
                    sharedFileNotice = null;
                }
            }

            // These values are taken before the dialog runs because the save path reads the new
            // values from the same block object and ContradictAiIfOverridden compares the two.
            string originalProject = block.ProjectName;
            string originalConfidence = block.Confidence;
            var dialog = new BlockEditDialog(block, allProjects, activities, _captureIntervalSeconds, _sync,
                hasOldProjects: hasInactiveChoices, db: _db,
                projectListUnavailable: databaseEmpty,
                staleSharedDataNotice: sharedFileNotice);
            dialog.Owner = DialogOwner;
            dialog.OpenProjectDropdownOnLoad = amber != null;

            // The flag and the counter stay raised for as long as the modal dialog is open. The
            // finally block resets both even if ShowDialog throws.
            _blockEditOpen = true;
            System.Threading.Interlocked.Increment(ref _blockEditOpenCount);
            bool? result;
            try { result = dialog.ShowDialog(); }
            finally
            {
                _blockEditOpen = false;
                System.Threading.Interlocked.Decrement(ref _blockEditOpenCount);
            }
            // Only an OK result (true) changes anything. Cancel or close (false or null) leaves
            // the block as it was and pushes no undo snapshot.
            if (result == true)
            {
                PushUndo(block.Date);

                if (dialog.Deleted)
                {
                    // A block with Id 0 or below has no stored row, so nothing is deleted. The
                    // rebuild and CSV sync below still run.
                    if (block.Id > 0) _db.DeleteBlock(block.Id, new TimeBlockMutationContext(
                        EventSource: "block_editor_delete",
                        ActorType: "user", ActorId: null,
                        BasisType: "manual_delete",
                        BasisKey: block.Date));
                }
                else
                {
                    // The stored row is identified by oldId, and the edited block goes in with Id
                    // 0 and marked confirmed. The same replace pattern is used for accepting
                    // suggestions and for trimming overlaps.
                    long oldId = block.Id;
                    block.IsConfirmed = true;
                    block.Id = 0;
                    _db.ReplaceBlock(oldId, block, new TimeBlockMutationContext(
                        EventSource: "block_editor_save",
                        ActorType: "user", ActorId: null,
                        BasisType: "manual_pick",
                        BasisKey: block.Date));
                    ContradictAiIfOverridden(block, originalProject, originalConfidence);
                    if (amber != null)
                        RecordAmberDecision(block, AmberDecisionAudit.Build(
                            "amber_change_dialog", amber.OriginalProject, amber.Insight, amber.Quotes,
                            block.ProjectName ?? "", block.Description ?? ""));

                    // EnsureProject runs before the usage bump so that a name taken from the sync
                    // list exists locally. The raised count moves the project toward the top three
                    // in later pickers and summaries.
                    if (!string.IsNullOrWhiteSpace(block.ProjectName))
                    {
                        _db.EnsureProject(block.ProjectName);
                        _db.IncrementProjectUsage(block.ProjectName);
                    }

                    // The learning hooks run only on a save, never on a delete.
                    ConfirmLearnedRulesBehind(block);
                    TryLearnFolderOverride(block);
                    // The meeting chip's picker: remember which project is behind this title
                    // from now on.
                    if (block.IsMeetingLane
                        && (block.Description ?? "").StartsWith("Meeting: ",
                            StringComparison.Ordinal))
                    {
                        string title = block.Description!.Substring("Meeting: ".Length);
                        Syderio.Modules.TimeTracker.Services.MeetingProjectDecider.Learn(
                            Syderio.Services.ProjectResolver.Learned, title, block.ProjectName);
                    }
                }

                RebuildAndDraw(forceRebuild: true);
                SyncCurrentDayToCsv();
            }
        }

        /// <summary>
        /// Syncs the current view date's blocks to the CSV.
        /// </summary>
        private void SyncCurrentDayToCsv()
        {
            // The day synced is _viewDate, not the date of the block that was edited. Idle blocks
            // are never written to CSV.
            if (_sync == null) return;
            string dateStr = _viewDate.ToString("yyyy-MM-dd");
            var blocks = _db.GetBlocksForDate(dateStr).Where(b => !b.IsIdle).ToList();
            _sync.SyncDayToCsv(dateStr, blocks);
        }

        /// <summary>
        /// One-time migration: sync all historical days that have blocks in the database
        /// but may not be in the CSV.
        /// Runs only once per version using a flag in settings.
        /// </summary>
        private void BackfillCsvFromDatabase()
        {
            // If any exception occurs, the flag is not written, so the whole pass runs again at
            // the next start. Days written before the failure are simply written again.
            if (_sync == null || _db == null) return;

            // Only run once
            if (_db.GetSetting("CsvBackfillDone_v2.3") == "true") return;

            try
            {
                var allDates = _db.GetAllDatesWithBlocks();
                foreach (var dateStr in allDates)
                {
                    var blocks = _db.GetBlocksForDate(dateStr).Where(b => !b.IsIdle).ToList();
                    if (blocks.Count > 0)
                        _sync.SyncDayToCsv(dateStr, blocks);
                }

                _db.SetSetting("CsvBackfillDone_v2.3", "true");
            }
            catch (Exception ex) { Logger.Warn(ex.Message); }
        }

        /// <summary>
        /// Startup safety net: every weekday-with-blocks over the last 20 weekdays that
        /// has no timesheet CSV gets rebuilt. Covers gaps from sleep/crash mid-day and
        /// dates that were missed during transient sync failures.
        /// </summary>
        private void ResyncGapDaysOnStartup()
        {
            if (_sync == null || _db == null) return;

            try
            {
                // Walk back over the last 20 weekdays
                var dates = new List<string>();
                // The walk starts at yesterday, so today is never included. Twenty weekdays is
                // four weekday weeks, which spans roughly four calendar weeks.
                var cursor = DateTime.Today.AddDays(-1);
                while (dates.Count < 20)
                {
                    if (cursor.DayOfWeek != DayOfWeek.Saturday &&
                        cursor.DayOfWeek != DayOfWeek.Sunday)
                        dates.Add(cursor.ToString("yyyy-MM-dd"));
                    cursor = cursor.AddDays(-1);
                }

                int healed = 0;
                foreach (var dateStr in dates)
                {
                    // A day with any CSV entries is skipped, so only days missing entirely are
                    // rebuilt. Partly written days are left as they are.
                    if (_sync.HasCsvEntriesForDate(dateStr)) continue;
                    var blocks = _db.GetBlocksForDate(dateStr).Where(b => !b.IsIdle).ToList();
                    if (blocks.Count == 0) continue;

                    _sync.SyncDayToCsv(dateStr, blocks);
                    // The count includes every attempted write, because the return value of
                    // SyncDayToCsv is ignored here, unlike in ReconcileRecentCapturedDays.
                    healed++;
                }

                if (healed > 0)
                    Logger.Info($"[ResyncGap] Startup re-synced {healed} gap day(s) from DB → CSV.");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[ResyncGap] {ex.Message}");
            }
        }

        /// <summary>Primary screen: sync recently captured calendar days without desk/history work.</summary>
        private void ReconcileRecentCapturedDays(int lookbackCalendarDays = 35)
        {
            if (_sync == null) return;

            try
            {
                // With the default of 35, every day with blocks from 35 days ago through today is
                // re-synced, whether or not it already has CSV entries. Unparseable date strings
                // and future dates are skipped.
                var cutoff = DateTime.Today.AddDays(-lookbackCalendarDays);
                int healed = 0;
                foreach (var dateStr in _db.GetAllDatesWithBlocks())
                {
                    if (!DateTime.TryParse(dateStr, out var dt)) continue;
                    if (dt.Date < cutoff || dt.Date > DateTime.Today) continue;

                    var blocks = _db.GetBlocksForDate(dateStr).Where(b => !b.IsIdle).ToList();
                    if (blocks.Count == 0) continue;
                    // A day counts as healed only when SyncDayToCsv reports success.
                    if (_sync.SyncDayToCsv(dateStr, blocks))
                        healed++;
                }

                if (healed > 0)
                    Logger.Info($"[TimesheetReconcile] Synced {healed} recent main-screen day(s) without rebuilding history.");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimesheetReconcile] {ex.Message}");
            }
        }

        /// <summary>Last chance to materialize the visible day before the process exits.</summary>
        public void FlushTimesheetForShutdown()
        {
            try
            {
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // Today's blocks are rebuilt first so that the last captured activity becomes
                // blocks before the sync. This method syncs today, not _viewDate. Pending writes
                // are retried even when today has no blocks. If the rebuild throws, nothing is
                // synced and the error is only logged, so shutdown goes ahead.
                _blockManager.RebuildBlocks(today, userInitiated: false);
                var blocks = _db.GetBlocksForDate(today).Where(b => !b.IsIdle).ToList();
                if (blocks.Count > 0)
                    _sync?.SyncDayToCsv(today, blocks);
                _sync?.RetryPendingCsvWrites();
            }
            catch (Exception ex)
            {
                Logger.Warn("[Shutdown] timesheet flush failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills _projectSummaries and the totals panel. Per-project hours come from blocks after
        /// MeetingCover.Apply and only from blocks ready for the official timesheet. Blocks with a
        /// null project are grouped under "Unallocated".
        /// </summary>
        private void BuildProjectSummary(List<TimeBlock> blocks, List<ProjectInfo> projects)
        {
            _projectSummaries.Clear();

            var now = DateTime.Now;
            var totals = TimesheetMetrics.ComputeDayTotals(blocks, now);
            double totalAttendance = totals.Attendance;
            double totalAllocated = totals.Allocated;
            double totalUncertain = totals.Uncertain;
            double totalUnknown = totals.Unknown;
            double totalInProgress = totals.InProgress;

            var summaryBlocks = MeetingCover.Apply(blocks, now);
            var grouped = summaryBlocks
                .Where(b => TimeBlockPolicy.IsReadyForOfficialTimesheet(b, now))
                .GroupBy(b => b.ProjectName ?? "Unallocated")
                .OrderByDescending(g => g.Sum(b => b.Duration.TotalMinutes));

            // Top 3 most-used projects come first, each group ordered alphabetically.
            var topProjects = projects.OrderByDescending(p => p.UsageCount).Take(3)
                .Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var items = new List<ProjectSummaryItem>();
            foreach (var group in grouped)
            {
                double totalMinutes = group.Sum(b => b.Duration.TotalMinutes);
                string projectName = group.Key;
                var proj = projects.FirstOrDefault(p => p.Name.Equals(projectName, StringComparison.OrdinalIgnoreCase));

                // Extra minutes are weighted by each block's percent. For example, a 120-minute
                // block at 25% gives 30 extra minutes, and with a group total of 200 minutes that
                // is 15%.
                bool hasAdditionalTime = group.Any(b => b.IsAdditionalTime);
                double addTimePct = 0; double addTimeMin = 0;
                if (hasAdditionalTime && totalMinutes > 0)
                {
                    addTimeMin = group.Where(b => b.IsAdditionalTime)
                        .Sum(b => b.Duration.TotalMinutes * b.AdditionalTimePercent / 100.0);
                    addTimePct = (addTimeMin / totalMinutes) * 100.0;
                }

                items.Add(new ProjectSummaryItem
                {
                    Name = projectName,
                    TotalHours = totalMinutes / 60.0,
                    Color = proj?.Color ?? "#CCCCCC",
                    HasAdditionalTime = hasAdditionalTime,
                    AdditionalTimePercent = addTimePct,
                    AdditionalTimeMinutes = addTimeMin,
                    IsTopProject = topProjects.Contains(projectName)
                });
            }

            // The sort by minutes above is discarded here. Top-three projects come first, then
            // everything is sorted by name. Names not found in projects, such as "Unallocated",
            // get the grey fallback colour and are never top projects.
            foreach (var item in items.OrderByDescending(s => s.IsTopProject).ThenBy(s => s.Name))
                _projectSummaries.Add(item);

            // Clock time is shown in place of attendance when it is positive. For example, 480
            // minutes shows as "8.00 h", with the decimal separator following the current culture.
            TxtAttendance.Text = $"{(totals.Clock > 0 ? totals.Clock : totalAttendance) / 60.0:F2} h";
            ShowLaneHours(summaryBlocks.ToList(), now);
            TxtAllocated.Text = $"{totalAllocated / 60.0:F2} h";

            TxtAllocationPercent.Text = $"{TimesheetMetrics.AllocationPercentage(totalAllocated, totalUncertain, totalUnknown, totalInProgress)}%";

            // In-progress time is shown on its own row, only when there is any.
            TxtInProgress.Text = $"{totalInProgress / 60.0:F2} h";
            InProgressRow.Visibility = totalInProgress > 0 ? Visibility.Visible : Visibility.Collapsed;

            TxtUncertain.Text = $"{totals.AmberUnconfirmed / 60.0:F2} h";
            // The tooltip text depends on whether unconfirmed amber time is already counted in
            // Allocated.
            TxtUncertainRow.ToolTip = TimeBlockPolicy.CountUnconfirmedAmber
                ? $"Amber blocks nobody has confirmed yet. {totals.AmberCounted / 60.0:F2} h " +
                  "of it is already counted in Allocated; Confirm or Change on the block " +
                  "clears the amber."
                : "Amber blocks nobody has confirmed yet. They are not counted until you " +
                  "confirm them.";
            TxtUnknown.Text = $"{totalUnknown / 60.0:F2} h";

            // Unbooked suggestion blocks, for the accept-all button.
            var unbooked = blocks.Count(TimeBlockPolicy.IsUnbookedSuggestion);
            // The button label is singular for exactly one block, and the button is hidden at
            // zero. The count comes from the raw blocks, not from the meeting-adjusted list.
            BtnAcceptSuggestions.Content = unbooked == 1
                ? "✓ Accept 1 suggested block"
                : $"✓ Accept {unbooked} suggested blocks";
            BtnAcceptSuggestions.Visibility = unbooked > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The whole batch shares one undo snapshot keyed to the first block's date. Unlike
        /// AcceptSuggestion, it does not call ConfirmLearnedRulesBehind.
        /// </summary>
        private void BtnAcceptSuggestions_Click(object sender, RoutedEventArgs e)
        {
            var unbooked = _currentBlocks.Where(TimeBlockPolicy.IsUnbookedSuggestion).ToList();
            if (unbooked.Count == 0) return;

            PushUndo(unbooked[0].Date);
            foreach (var block in unbooked)
            {
                long oldId = block.Id;
                block.IsConfirmed = true;
                block.Id = 0;
                _db.ReplaceBlock(oldId, block, new TimeBlockMutationContext(
                    EventSource: "accept_suggestions_bulk",
                    ActorType: "user", ActorId: null,
                    BasisType: "suggested_project",
                    BasisKey: block.Date));
                if (!string.IsNullOrWhiteSpace(block.ProjectName))
                {
                    _db.EnsureProject(block.ProjectName);
                    _db.IncrementProjectUsage(block.ProjectName);
                }
            }

            _isDirty = true;
            RebuildAndDraw(forceRebuild: true);
            SyncCurrentDayToCsv();
        }

        /// <summary>
        /// Targets stored, non-idle, confirmed or additional-time blocks in the same effective lane
        /// that touch [start, end], with both ends inclusive. keep is excluded both by reference
        /// and, when it is stored, by Id. For example, with b at 9:00–11:00: 8:30–12:00 deletes b,
        /// 9:30–10:30 also deletes all of b, 8:30–10:00 trims b to 10:00–11:00, and 10:00–11:30
        /// trims b to 9:00–10:00. No undo, rebuild or sync happens here.
        /// </summary>
        private void OverwriteBookedOverlaps(DateTime start, DateTime end, TimeBlock keep)
        {
            var blocksToOverwrite = _currentBlocks.Where(b =>
                b != keep && (keep.Id <= 0 || b.Id != keep.Id) &&
                b.Id > 0 && !b.IsIdle &&
                (b.IsConfirmed || b.IsAdditionalTime) &&
                start <= b.EndTime && end >= b.StartTime &&
                TimeBlockLane.Same(TimeBlockPolicy.EffectiveLane(b), TimeBlockPolicy.EffectiveLane(keep))).ToList();

            foreach (var b in blocksToOverwrite)
            {
                // A range that only touches b's start, for example ending exactly at 9:00, still
                // counts as covering the start. It replaces b with the same times.
                bool coversStart = start <= b.StartTime;
                bool coversEnd = end >= b.EndTime;

                if (coversStart && coversEnd)
                {
                    _db.DeleteBlock(b.Id, new TimeBlockMutationContext(
                        EventSource: "timeline_overlap_delete",
                        ActorType: "user", ActorId: null,
                        BasisType: "manual_drag",
                        BasisKey: b.Date));
                }
                else if (start > b.StartTime && end < b.EndTime) // Punching a hole in the middle
                {
                    // Can't split without creating a new block, so the whole block is deleted.
                    _db.DeleteBlock(b.Id, new TimeBlockMutationContext(
                        EventSource: "timeline_overlap_delete",
                        ActorType: "user", ActorId: null,
                        BasisType: "manual_drag",
                        BasisKey: b.Date));
                }
                else if (coversStart)
                {
                    long oldId = b.Id;
                    // The in-memory block in _currentBlocks is changed directly before it is
                    // stored again under a new row.
                    b.StartTime = end;
                    b.Id = 0;
                    _db.ReplaceBlock(oldId, b, new TimeBlockMutationContext(
                        EventSource: "timeline_overlap_trim_start",
                        ActorType: "user", ActorId: null,
                        BasisType: "manual_drag",
                        BasisKey: b.Date));
                }
                else if (coversEnd)
                {
                    long oldId = b.Id;
                    b.EndTime = start;
                    b.Id = 0;
                    _db.ReplaceBlock(oldId, b, new TimeBlockMutationContext(
                        EventSource: "timeline_overlap_trim_end",
                        ActorType: "user", ActorId: null,
                        BasisType: "manual_drag",
                        BasisKey: b.Date));
                }
            }
        }

        /// <summary>
        /// If the range lies strictly inside a booked block in the same lane, it is moved to the
        /// nearer edge of that block with its duration kept. For example, booked 9:00–12:00 and
        /// range 9:30–10:00 give a left gap of 30 minutes and a right gap of 120, so the range
        /// becomes 9:00–9:30. A tie goes to the left edge.
        /// </summary>
        private (DateTime Start, DateTime End) SnapClearOfSplit(DateTime start, DateTime end, TimeBlock keep)
        {
            var duration = end - start;
            var booked = _currentBlocks.FirstOrDefault(b =>
                b != keep && (keep.Id <= 0 || b.Id != keep.Id) &&
                b.Id > 0 && !b.IsIdle &&
                (b.IsConfirmed || b.IsAdditionalTime) &&
                TimeBlockLane.Same(TimeBlockPolicy.EffectiveLane(b), TimeBlockPolicy.EffectiveLane(keep)) &&
                start > b.StartTime && end < b.EndTime);

            // Only the first matching block is considered, and the moved range is not checked
            // again.
            if (booked == null) return (start, end);

            var leftGap = start - booked.StartTime;
            var rightGap = booked.EndTime - end;
            // After the move the range shares an edge with the booked block instead of sitting
            // inside it, so OverwriteBookedOverlaps trims that block rather than deleting it.
            return leftGap <= rightGap
                ? (booked.StartTime, booked.StartTime + duration)
                : (booked.EndTime - duration, booked.EndTime);
        }

        private void AcceptSuggestion(TimeBlock block)
        {
            // The policy is checked again when the click is handled. A block that is no longer an
            // unbooked suggestion is left alone, and no undo entry is pushed.
            if (!TimeBlockPolicy.IsUnbookedSuggestion(block)) return;
            PushUndo(block.Date);
            long oldId = block.Id;
            block.IsConfirmed = true;
            block.Id = 0;
            _db.ReplaceBlock(oldId, block, new TimeBlockMutationContext(
                EventSource: "accept_suggestion",
                ActorType: "user", ActorId: null,
                BasisType: "suggested_project",
                BasisKey: block.Date));
            if (!string.IsNullOrWhiteSpace(block.ProjectName))
            {
                _db.EnsureProject(block.ProjectName);
                _db.IncrementProjectUsage(block.ProjectName);
            }
            ConfirmLearnedRulesBehind(block);
            _isDirty = true;
            RebuildAndDraw(forceRebuild: true);
            SyncCurrentDayToCsv();
        }
    }
}
