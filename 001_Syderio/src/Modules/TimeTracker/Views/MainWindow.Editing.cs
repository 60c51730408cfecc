/*
 * Handles user edits to time blocks in the main window: marking and unmarking private work, and
 * booking one half of a split suggestion. These choices are fed back into the learned allocation
 * memory and the shared AI result cache. Each edit first pushes an undo snapshot for the block's
 * date and then writes to `_db` with a `TimeBlockMutationContext` that records the action. It then
 * sets `_isDirty`, redraws and syncs the day to CSV. Learning and AI-cache steps catch their own
 * exceptions and log a warning, so a failure there does not stop the edit. Also holds block
 * geometry helpers and the role check for automatic AI allocation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Syderio.Models;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing for a null or idle block, or when the private work policy does not apply at the
    /// block's start. Given a candidate and a learned memory, it records the signal, may add the
    /// chat title to the exclusion list and relabels that day's matching activities. It then
    /// rewrites the block itself as confirmed manual private work.
    /// </summary>
    internal void MarkPrivateWork(TimeBlock block, PrivateWork.Candidate candidate)
    {
        if (block is null || block.IsIdle)
            return;
        if (!TimeBlockPolicy.PrivateWorkApplies(block.StartTime, null))
            return;

        try
        {
            // The snapshot is taken before any write, so undo covers both the learned relabelling
            // and the block replacement.
            PushUndo(block.Date);
            AllocationMemory? memory = ProjectResolver.Learned;
            if (candidate != null && memory is not null)
            {
                if (memory.LearnPrivateWork(candidate.Signal))
                    Logger.Info("[PrivateWork] marked \"" + PrivateWork.LabelOf(candidate.Signal) + "\" as private work.");
                if (candidate.ChatTitle != null && ConversationExclusions.Add(_db, candidate.ChatTitle))
                    Logger.Info("[PrivateWork] the chat is now on the private chats list; nothing of it is kept.");

                // Only stored activities (Id > 0) that the candidate's signal covers are
                // relabelled. Manual picks, user-cleared ones and those already named private work
                // are left untouched.
                List<(long, string, string)> resolutions = _db.GetActivitiesForDate(block.Date)
                    .Where(a => a.Id > 0 && !a.IsIdle
                        && TimeBlockPolicy.PrivateWorkApplies(a.Timestamp, null)
                        && !string.Equals(a.Confidence, "Manual", StringComparison.OrdinalIgnoreCase)
                        && !TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence)
                        && !PrivateWork.IsName(a.ProjectName)
                        && PrivateWork.Covers(candidate.Signal, a))
                    .Select(a => (a.Id, "Private work", "Learned"))
                    .ToList();
                if (resolutions.Count > 0)
                    _db.UpdateActivityResolutions(resolutions);
            }

            // The old id is captured before `Id` is zeroed, because `ReplaceBlock` is given that
            // id separately from the rewritten block.
            long oldId = block.Id;
            block.ProjectName = "Private work";
            block.Description = "Private work";
            block.Confidence = "Manual";
            block.IsConfirmed = true;
            // Clearing the additional-time fields and the stage means the private block carries no
            // extra-time percentage or stage from its earlier booking.
            block.IsAdditionalTime = false;
            block.AdditionalTimePercent = 0;
            block.AdditionalTimeReason = null;
            block.AdditionalTimeInstructor = null;
            block.AdditionalTimeDescription = null;
            block.Stage = null;
            block.Id = 0;
            _db.ReplaceBlock(oldId, block,
                new TimeBlockMutationContext("private_work_mark", "user", null, "manual_pick", block.Date, null, null));
            ConfirmLearnedRulesBehind(block);
            _isDirty = true;
            RebuildAndDraw(true);
            SyncCurrentDayToCsv();
        }
        catch (Exception ex)
        {
            // Any exception is logged and the user gets a warning dialog.
            Logger.Warn("[PrivateWork] mark failed: " + ex.Message);
            MessageBox.Show(this, "The private work mark could not be saved. Nothing was changed.",
                "Private work", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Acts only on blocks named as private work. It forgets each private work rule that covers the
    /// block's non-idle activities in [StartTime, EndTime) and counts the removals for the log.
    /// Unlike marking, a failure here is only logged, with no dialog.
    /// </summary>
    internal void UnmarkPrivateWork(TimeBlock block)
    {
        if (block is null || !PrivateWork.IsName(block.ProjectName))
            return;

        try
        {
            PushUndo(block.Date);
            AllocationMemory? memory = ProjectResolver.Learned;
            int removed = 0;
            if (memory is not null)
            {
                List<ActivityRecord> activities = _db.GetActivitiesForDate(block.Date)
                    .Where(a => !a.IsIdle && a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime)
                    .ToList();
                foreach (AllocationMemory.PrivateWorkRule rule in memory.PrivateWorkRulesCovering(activities))
                {
                    if (memory.ForgetPrivateWork(rule.Signal))
                        removed++;
                }
            }

            // The stored block is deleted only when it has a positive id.
            if (block.Id > 0)
                _db.DeleteBlock(block.Id,
                    new TimeBlockMutationContext("private_work_unmark", "user", null, "manual_delete", block.Date, null, null));

            Logger.Info($"[PrivateWork] mark undone on {block.Date} {block.StartTime:HH:mm}; {removed} rule(s) removed.");
            _isDirty = true;
            RebuildAndDraw(true);
            SyncCurrentDayToCsv();
        }
        catch (Exception ex)
        {
            Logger.Warn("[PrivateWork] undo failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns an insight only for a non-idle, unconfirmed, unbooked suggestion whose slot insight
    /// is flagged as split and has at least two candidates. Callers read null as "not a split
    /// block".
    /// </summary>
    private SlotInsight? SplitInsightFor(TimeBlock block)
    {
        if (block.IsIdle || block.IsConfirmed || !TimeBlockPolicy.IsUnbookedSuggestion(block))
            return null;
        SlotInsight? insight = _blockManager.InsightFor(block.StartTime, block.EndTime);
        if (insight is null || !insight.Split)
            return null;
        if (insight.Candidates.Count < 2)
            return null;
        return insight;
    }

    /// <summary>
    /// Overlapping blocks share the lane in equal columns. For example, width 300 with 3 columns
    /// gives column 1 a left of left + 100 and a width of 98, leaving a 2 px gap.
    /// </summary>
    private (double Left, double Width) BlockLeftAndWidth(TimeBlock block)
    {
        var (left, width) = LaneArea(block);
        if (_blockColumns.TryGetValue(block, out OverlapColInfo col) && col.TotalColumns > 1)
        {
            double colWidth = width / col.TotalColumns;
            return (left + col.Column * colWidth, colWidth - 2);
        }
        return (left, width);
    }

    /// <summary>
    /// Returns -1 when the block is not a split block; otherwise it returns the candidate index for
    /// the x position within the block's drawn bounds.
    /// </summary>
    private int SplitHalfAt(TimeBlock block, double x)
    {
        if (SplitInsightFor(block) is null)
            return -1;
        var (left, width) = BlockLeftAndWidth(block);
        return SplitBlockPresentation.HitHalf(x, left, width);
    }

    private bool TryBookSplitHalf(TimeBlock block, double x)
    {
        int half = SplitHalfAt(block, x);
        if (half < 0)
            return false;
        BookSplitHalf(block, half);
        return true;
    }

    /// <summary>
    /// Re-checks the split state and the index range, so a stale or out-of-range half is ignored. A
    /// pick is "changed" when it names a different project than the block had, ignoring case. Only
    /// then does it set Manual confidence, contradict AI results and learn a folder override.
    /// </summary>
    internal void BookSplitHalf(TimeBlock block, int half)
    {
        SlotInsight? insight = SplitInsightFor(block);
        if (insight is null || half < 0 || half >= insight.Candidates.Count)
            return;

        SplitCandidate chosen = insight.Candidates[half];
        string previousProject = block.ProjectName;
        bool changed = !string.Equals(chosen.Project, previousProject, StringComparison.OrdinalIgnoreCase);

        PushUndo(block.Date);
        long oldId = block.Id;
        block.ProjectName = chosen.Project;
        block.Description = SplitDescription(chosen);
        block.IsConfirmed = true;
        if (changed)
            block.Confidence = "Manual";
        block.Id = 0;
        _db.ReplaceBlock(oldId, block,
            new TimeBlockMutationContext(changed ? "accept_alternative" : "accept_suggestion", "user", null,
                changed ? "split_runner_up" : "suggested_project", block.Date, null, null));
        // The chosen project is ensured to exist and its usage count is bumped, whether or not it
        // differs from the previous one.
        _db.EnsureProject(chosen.Project, null, false);
        _db.IncrementProjectUsage(chosen.Project);
        ConfirmLearnedRulesBehind(block);
        if (changed)
            ContradictAiResults(block, previousProject);
        TryLearnFromPick(block, chosen, insight);
        if (changed)
            TryLearnFolderOverride(block);

        // The audit detail always lists the first two candidates with their minutes, whichever
        // half was picked.
        string action = SplitBlockPresentation.AuditAction(half);
        string detail = $"{insight.Candidates[0].Project} {SplitBlockPresentation.MinutesLabel(insight.Candidates[0].Minutes)} | {insight.Candidates[1].Project} {SplitBlockPresentation.MinutesLabel(insight.Candidates[1].Minutes)}";
        string json = JsonSerializer.Serialize(new
        {
            Reason = SlotColourReasonNames.Audit(insight.Reason),
            insight.SlotMinutes,
            Candidates = insight.Candidates.Select(c => new { c.Project, c.Minutes, c.Items }),
            insight.NotCountedMinutes,
            insight.CouldNotPlaceMinutes
        });
        // The key joins the date with round-trip ("O") start and end times, so it names the exact
        // slot.
        string blockKey = $"{block.Date}|{block.StartTime:O}|{block.EndTime:O}";

        // The audit record is written on a background worker; a failed write is logged and does
        // not undo the booking.
        _workflowAuditWorker.Enqueue(() =>
        {
            if (!_workflowAudit.TryRecordDecision(DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"), out string error,
                    null, blockKey, chosen.Project, null, block.Description, "amber_split_pick", action, json, detail))
                Logger.Warn("[WorkflowAudit] " + error);
        });

        _isDirty = true;
        RebuildAndDraw(true);
        SyncCurrentDayToCsv();
    }

    /// <summary>
    /// Joins at most three non-blank item labels. For example, five labels a–e give "Worked on a;
    /// b; c +2 more", and no usable labels give an empty string.
    /// </summary>
    internal static string SplitDescription(SplitCandidate candidate)
    {
        List<string> labels = candidate.Items
            .Select(i => i.Label)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();
        if (labels.Count == 0)
            return "";
        string summary = "Worked on " + string.Join("; ", labels.Take(3));
        if (labels.Count <= 3)
            return summary;
        return summary + $" +{labels.Count - 3} more";
    }

    /// <summary>
    /// Collects the distinct identities of AI-confidence activities in the block's range that were
    /// booked to the previous project. It adds the slot-scoped variants only where the cache holds
    /// an entry, then marks them all contradicted.
    /// </summary>
    private void ContradictAiResults(TimeBlock block, string previousProject)
    {
        if (string.IsNullOrWhiteSpace(previousProject))
            return;

        try
        {
            List<string> ids = _db.GetActivitiesForDate(block.Date)
                .Where(a => !a.IsIdle && a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime
                    && string.Equals(a.Confidence, "AI", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(a.ProjectName, previousProject, StringComparison.OrdinalIgnoreCase))
                .Select(AiTimesheetAllocator.ActivityIdentity)
                .Distinct()
                .ToList();
            string slotKey = AiTimesheetAllocator.SlotKey(block.Date, block.StartTime, block.EndTime);
            // `ToList` makes a separate list of the slot-scoped ids before `AddRange`, so `ids` is
            // not enumerated while it grows.
            ids.AddRange(ids
                .Select(id => AiTimesheetAllocator.SlotScopedIdentity(id, slotKey))
                .Where(id => AiActivityCache.Shared.TryGet(block.Date, id, out AiCacheEntry _))
                .ToList());
            if (ids.Count > 0)
                AiActivityCache.Shared.Contradict(block.Date, ids);
        }
        catch (Exception ex)
        {
            Logger.Warn("[AiAllocate] could not mark AI results contradicted: " + ex.Message);
        }
    }

    /// <summary>
    /// Contradicts AI results only when the block was AI-allocated before the edit and its project
    /// has since changed.
    /// </summary>
    private void ContradictAiIfOverridden(TimeBlock block, string projectBefore, string confidenceBefore)
    {
        if (!string.Equals(confidenceBefore, "AI", StringComparison.OrdinalIgnoreCase))
            return;
        if (string.Equals(projectBefore, block.ProjectName, StringComparison.OrdinalIgnoreCase))
            return;
        ContradictAiResults(block, projectBefore);
    }

    /// <summary>
    /// Idle blocks, additional-time blocks and meeting-lane blocks are never used to learn folder
    /// overrides.
    /// </summary>
    private void TryLearnFolderOverride(TimeBlock block)
    {
        AllocationMemory? memory = ProjectResolver.Learned;
        if (memory is null || block is null || block.IsIdle || block.IsAdditionalTime
            || TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(block)))
            return;

        try
        {
            new FolderOverrideLearner(_db, memory).OnCorrection(block.Date, block.StartTime, block.EndTime, block.ProjectName);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Learn] folder override learning skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Spreads the block's length evenly over its non-idle activities and takes the most frequent
    /// `Detail` as the dominant signal. For example, a 30-minute block with 6 activities gives 5
    /// minutes each; a dominant group of 4 passes 20 of 30 minutes to `MayLearn`.
    /// </summary>
    private void TryLearnFromPick(TimeBlock block, SplitCandidate chosen, SlotInsight insight)
    {
        try
        {
            AllocationMemory? memory = ProjectResolver.Learned;
            if (memory is null)
                return;

            List<ActivityRecord> activities = _db.GetActivitiesForDate(block.Date)
                .Where(a => !a.IsIdle && a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime)
                .ToList();
            if (activities.Count == 0)
                return;

            double minutesPerActivity = (block.EndTime - block.StartTime).TotalMinutes / activities.Count;
            IGrouping<string, ActivityRecord> dominant = activities
                .GroupBy(a => a.Detail ?? "")
                .OrderByDescending(g => g.Count())
                .First();
            // Stops when the dominant detail does not parse into an app and signal pair.
            var signal = AppSignal.Parse(dominant.Key);
            if (!signal.HasValue)
                return;

            string? localPath = ProjectResolver.ExtractEmbeddedLocalPath(dominant.Key);
            string? folderProject = localPath != null
                ? ProjectResolver.MatchProjectFolder(localPath) ?? ProjectResolver.MatchFolderOverride(localPath)
                : null;
            // A "from:" prefix marks a sender signal. The last flag passed to `MayLearn` is set
            // for an AI chat app whose title shares no distinctive stem with the chosen project.
            bool isSender = signal.Value.Item2.StartsWith("from:", StringComparison.OrdinalIgnoreCase);
            string app = signal.Value.Item1;
            bool isAiChat = app == "ChatGPT" || app == "Claude" || app == "Grok Bot" || app == "Codex";
            bool chatNamesProject = isAiChat
                && ProjectResolver.DistinctiveStems(chosen.Project).Overlaps(ProjectResolver.DistinctiveStems(signal.Value.Item2));

            if (!LearningPolicy.MayLearn(dominant.Count() * minutesPerActivity, activities.Count * minutesPerActivity,
                    chosen.Project, folderProject, isSender, isAiChat && !chatNamesProject))
                return;

            memory.Learn(signal.Value.Item1, signal.Value.Item2, chosen.Project);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Learn] pick learning skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// `Volatile.Read` gives a current view of a counter that is shared across instances; the
    /// property is true while one or more block edits are open.
    /// </summary>
    internal static bool IsBlockEditOpen => Volatile.Read(ref _blockEditOpenCount) > 0;

    /// <summary>
    /// False when no `_sync` is available; tenant ownership is read from the running App.
    /// </summary>
    private bool CanEngineerUseAiAllocation => _sync is not null &&
        CanUseAutomaticAiAllocation(
            Application.Current is App { IsTenantOwner: true },
            _sync.IsManager, _sync.IsProjectManager, _sync.IsFinance, _sync.IsTimesheetAdmin);

    // Tenant owners and project managers may allocate automatically; otherwise only users without
    // a manager, finance or timesheet-admin role may.
    internal static bool CanUseAutomaticAiAllocation(
        bool isTenantOwner,
        bool isManager,
        bool isProjectManager,
        bool isFinance,
        bool isTimesheetAdmin)
    {
        // For example, a manager alone gets false, while a manager who is also a project manager
        // gets true.
        return isTenantOwner || isProjectManager ||
            !(isManager || isProjectManager || isFinance || isTimesheetAdmin);
    }

    /// <summary>
    /// Falls back to this window when the application has no main window set.
    /// </summary>
    private Window? DialogOwner => Application.Current?.MainWindow ?? (Window)this;

    /// <summary>
    /// Freezing makes the brush read-only in WPF, which lets it be shared, including across
    /// threads.
    /// </summary>
    private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

    // Slot height in pixels: 5 px per minute.
    private double SlotHeight => _slotMinutes * 5.0;

    // One slot, but no more than MaxMinBlockMinutes.
    private double MinBlockMinutes => Math.Min(_slotMinutes, MaxMinBlockMinutes);
    /// <summary>
    /// Uses the same 5 px per minute scale as `SlotHeight`, so a 15-minute slot is 75 px tall.
    /// </summary>
    private double MinBlockPixels => MinBlockMinutes * 5.0;
}
