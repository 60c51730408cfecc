using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Supabase.Gotrue;
using Syderio;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Helpers;
using Syderio.Services;
using Syderio.Models;
using System.Text.Json;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.AiAssistant.Models;
using AssistantChatMessage = Syderio.Modules.AiAssistant.Models.AssistantChatMessage;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using MediaColors = System.Windows.Media.Colors;
using UIColor = System.Windows.Media.Color;
using WinForms = System.Windows.Forms;
namespace Syderio.Modules.TimeTracker.Views;
public partial class MainWindow
{
    /// <summary>Fire-and-forget project decision for a meeting lane block (Teams etc.), called from
    /// the recorder on the UI thread. The decision is applied to the block on the UI thread once the
    /// decider is done.</summary>
    private async Task DecideMeetingProjectAsync(long blockId, string date, string app, string? title,
        IReadOnlyList<MeetingCalendarEvent>? calendar, bool namePick)
    {
        try
        {
            var evidence = new MeetingEvidence(app ?? "", title ?? "", calendar) { UseCalendarProject = namePick };
            // Project names are compared case-insensitively, so names that differ only by case are
            // offered once; with no sync service the list is empty.
            var projects = (_sync?.GetAssignedProjects().Select(p => p.Name) ?? Enumerable.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var decider = new MeetingProjectDecider(
                () => projects,
                (tag, signal) => ProjectResolver.Learned?.Lookup(tag, signal),
                async (system, usr, ct) =>
                {
                    var claude = new Syderio.Modules.AiAssistant.Services.ClaudeService();
                    var h = await claude.SendAsync(system,
                        new List<AssistantChatMessage> { new("user", usr) },
                        "claude-sonnet-5-5", 300, null, 6, ct).ConfigureAwait(false);
                    // Only the first tuple element, the reply text, goes back to the decider.
                    return h.Item1;
                },
                (tag, signal, project) => ProjectResolver.Learned?.Learn(tag, signal, project) ?? false);
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            // ConfigureAwait(true) resumes on the UI thread, so the DB write and the _isDirty flag
            // below run there; the 30-second token bounds the whole decision, including the model
            // call.
            var decision = await decider.DecideAsync(evidence, cts.Token).ConfigureAwait(true); // back on the UI thread
            if (MeetingLaneRecorder.ApplyProjectDecision(_db, blockId, date, decision, namePick)
                && _viewDate.ToString("yyyy-MM-dd") == date) _isDirty = true;
        }
        catch (Exception ex) { Logger.Warn($"[MeetingLane] project decision: {ex.Message}"); }
    }

    /// <summary>Re-checks the day's meeting blocks against the fresh calendar: re-writes any whose
    /// real work (the event) was just identified, and re-decides a block's project when the recheck
    /// asks for it. Called whenever the calendar is re-read.</summary>
    private async Task RecheckMeetingDescriptionsAsync(DateTime now)
    {
        // This flag is set before the first await and cleared in finally, so it always resets even
        // when a read or decision throws.
        _meetingRecheckInFlight = true;
        try
        {
            var today = now.ToString("yyyy-MM-dd");
            // The live call's block is left out so the recheck never rewrites a block that the
            // recorder is still extending; with no active call, no block id is 0, so nothing is
            // excluded.
            long live = IsMeetingLaneCallActive ? _meetingRecorder?.CurrentBlockId ?? 0 : 0;
            var meetingBlocks = _db.GetBlocksForDate(today)
                .Where(b => MeetingLaneRecorder.HasAutoDescription(b) && b.Id != live).ToList();
            if (meetingBlocks.Count == 0) return;
            // The fetch window is the union of each block's read window, so a single calendar read
            // serves every block of the day.
            var from = meetingBlocks.Min(b => MeetingCalendarMatch.ReadWindow(b.StartTime, b.EndTime).Item1);
            var to = meetingBlocks.Max(b => MeetingCalendarMatch.ReadWindow(b.StartTime, b.EndTime).Item2);
            var calendar = await Task.Run(() => ReadCalendarRange(from, to, 100)).ConfigureAwait(true);
            if (calendar.Count == 0) return;
            foreach (var block in meetingBlocks)
            {
                // A block with no recorded session gets the default value, whose App and Title are
                // read as null; the re-decide then falls back to "Teams".
                _meetingBlockSession.TryGetValue(block.Id, out var session);
                var recheck = MeetingRepick.Recheck(block, calendar, session.App, session.Title, DateTime.Now);
                if (recheck?.NewDescription == null) continue;
                // _isDirty is only raised when the rewritten block belongs to the day on screen,
                // so other days never trigger a refresh.
                if (MeetingLaneRecorder.UpdateDescription(_db, block.Id, block.Date, recheck.NewDescription, DateTime.Now)
                    && _viewDate.ToString("yyyy-MM-dd") == today) _isDirty = true;
                if (recheck.ReDecideProject)
                    await DecideMeetingProjectAsync(block.Id, block.Date, session.App ?? "Teams", session.Title, recheck.Matches,
                        namePick: true).ConfigureAwait(true);
            }
        }
        catch (Exception ex) { Logger.Warn($"[MeetingLane] re-check: {ex.Message}"); }
        finally { _meetingRecheckInFlight = false; }
    }

    /// <summary>Fills yesterday's and today's gaps that had no live activity from in-person and
    /// online-away calendar events, for the days where the fill applies. Cheap enough to run on the
    /// periodic tick, like the recheck.</summary>
    private async Task FillInPersonMeetingGapsAsync(DateTime now)
    {
        _inPersonFillInFlight = true;
        try
        {
        // A day is kept only if the fill applies at its last tick (23:59:59.9999999), so the check
        // sees the day's whole span rather than its midnight start.
        var days = new[] { now.Date.AddDays(-1), now.Date }.Where(d =>
            Syderio.Services.TimeBlockPolicy.InPersonMeetingFillApplies(d.AddDays(1).AddTicks(-1))).ToList();
        if (days.Count == 0) return;
        // File I/O: one read covering both days — must not touch the DB connection.
        var calendar = await Task.Run(() => ReadCalendarRange(days[0], days[^1].AddDays(1), 100)).ConfigureAwait(true);
        // This skips the DB reads and planning entirely when no event could ever be filled from,
        // which keeps the periodic tick cheap.
        if (!calendar.Any(InPersonMeetingFill.IsCandidate) && !calendar.Any(InPersonMeetingFill.IsOnlineAwayCandidate)) return;
        var projects = (_sync?.GetAssignedProjects().Select(p => p.Name) ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var day in days)
        {
            var date = day.ToString("yyyy-MM-dd");
            // Plan receives events from both days and is trusted to use only those that touch this
            // day.
            var events = calendar; // fetched once for both days above
            var activities = _db.GetActivitiesForDate(date);
            var blocks = _db.GetBlocksForDate(date);
            var plan = InPersonMeetingFill.Plan(events, activities, blocks, day, DateTime.Now, (int)_slotMinutes,
                null, _quietStore?.ReadWithCarry(day));
            if (plan.Count == 0) continue;
            if (InPersonMeetingFill.Apply(_db, plan, date, DateTime.Now, projects,
                    (tag, signal) => ProjectResolver.Learned?.Lookup(tag, signal),
                    (tag, signal, project) => ProjectResolver.Learned?.Learn(tag, signal, project) ?? false) > 0
                && _viewDate.ToString("yyyy-MM-dd") == date) _isDirty = true;
        }
        }
        catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[InPersonFill] {ex.Message}"); }
        finally { _inPersonFillInFlight = false; }
    }

    /// <summary>AI back-populate pass over a day's time blocks ("Reallocate (AI)").
    /// The viewed day uses <c>_currentBlocks</c>; any other day is rebuilt first. Projects are
    /// offered by name. The resulting block descriptions are persisted.</summary>
    private async Task<AiTimesheetAllocationResult> RunAiReallocationAsync(
        DateTime day, bool userInitiated = false,
        IReadOnlyList<TimeBlock>? reviewBlocksOverride = null)
    {
        try
        {
            var date = day.ToString("yyyy-MM-dd");
            List<TimeBlock> blocks;
            // The viewed day reuses the blocks already on screen, so the AI sees exactly what the
            // user is reviewing; other days are rebuilt from stored activities.
            if (day.Date == _viewDate.Date)
            {
                blocks = _currentBlocks;
            }
            else
            {
                var activities = _db.GetActivitiesForDate(date);
                ReResolveActivities(activities, userInitiated); // history days, too
                blocks = _blockManager.RebuildBlocks(date, activities, userInitiated);
            }
            // The sync service's active projects come first, then the resolver's known names;
            // blank names are dropped and case duplicates merged.
            var names = (_sync?.GetAllActiveProjects().Select(p => p.Name)
                         ?? ProjectResolver.KnownProjects ?? Array.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var allocator = new Syderio.Modules.AiAssistant.Services.AiTimesheetAllocator(_db)
            {
                UserInitiated = userInitiated,
                DocumentTextEvidenceEnabled = _documentTextEvidenceEnabled,
                DocumentTextEvidence = BuildDocumentTextEvidenceLocator(),
                ProjectHintReader = BuildProjectHint,
                // Workflow transitions from the workflow audit log
                WorkflowContextReader = (start, end) =>
                    _workflowAudit.ReadTransitionEvidence(
                        new DateTimeOffset(start).ToUniversalTime(), new DateTimeOffset(end).ToUniversalTime(), 2400),
            };
            var result = await allocator.RunDetailedAsync(date, blocks, names, reviewBlocksOverride,
                allowAiCalls: CanEngineerUseAiAllocation);
            // Descriptions are saved even when the model is not allowed to be called, since
            // RunDetailedAsync still returns a result.
            PersistAiBlockDescriptions(date, result);
            return result;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Reallocate] AI pass failed: {ex.Message}");
            // A failure comes back as a Failed result carrying the message, so callers never need
            // to catch.
            return new AiTimesheetAllocationResult(
                AiTimesheetAllocationStatus.Failed, 0, 0,
                ex.Message);
        }
    }
}
