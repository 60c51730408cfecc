using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Services
{
    /// <summary>
    /// Rebuilds one day's automatic slot layer: meeting-lane blocks are left out, human-locked
    /// blocks (Confirmed or additional time) cut the automatic slots around them, and the database
    /// is only written when the slot layer actually differs from what is stored.
    /// </summary>
    public class BlockManager
    {
        /// <summary>
        /// Gives the stored activities, blocks, AI notes and the slot outcome audit;
        /// ReplaceUnconfirmedBlocks writes the automatic layer back.
        /// </summary>
        private readonly SyderioDatabase _db;
        /// <summary>
        /// Slot length in minutes; the grid check, the rounding, the slot loop and the neighbour
        /// window all use this one value, so a block stored under another length fails
        /// IsOnCurrentSlotGrid.
        /// </summary>
        private readonly int _slotMinutes;

        /// <summary>The clock that decides whether a day counts as a past day.</summary>
        internal Func<DateTime> Today { get; set; } = () => DateTime.Today;

        /// <summary>The clock the slot review reads — a slot ending after this has not happened yet.</summary>
        internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

        /// <summary>The active project list, for sanitising block projects that name no real project.</summary>
        private HashSet<string> _validProjectNames = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Share of a slot's captures a project needs before its own confidence counts (40%).</summary>
        private const double MinWinnerShareOfSlot = 0.40;

        /// <summary>Share of a project's rows one confidence level needs to name the project's confidence (50%).</summary>
        private const double MinBookableShareOfWinner = 0.50;

        /// <summary>The last slot review's findings by slot, shown in the correction UI.</summary>
        private readonly Dictionary<(DateTime Start, DateTime End), SlotInsight> _insights = new();

        /// <summary>Remote-desktop-only minutes per slot and the bookable projects seen beside them,
        /// used by <see cref="FillRemoteDesktopRuns"/>.</summary>
        private readonly Dictionary<(DateTime Start, DateTime End), (double Minutes, HashSet<string> Projects)> _remoteOnly = new();

        /// <summary>The insight computed during the last rebuild for the given slot, if any.</summary>
        public SlotInsight? InsightFor(DateTime start, DateTime end)
            => _insights.TryGetValue((start, end), out var insight) ? insight : null;

        /// <summary>
        /// The default of 5 gives slots such as 09:00-09:05, 09:05-09:10.
        /// </summary>
        public BlockManager(SyderioDatabase db, int slotMinutes = 5)
        {
            _db = db;
            _slotMinutes = slotMinutes;
        }

        /// <summary>Give it the project names currently in the app so a block can never
        /// be saved naming a project that doesn't exist.</summary>
        public void SetValidProjects(System.Collections.Generic.IEnumerable<string> projectNames)
        {
            // A new set replaces the old one; the comparer ignores case, so "alpha" passes for a
            // project named "Alpha".
            _validProjectNames = new HashSet<string>(projectNames, StringComparer.OrdinalIgnoreCase);
            // Private work is always counted as a real project, so sanitising never clears it.
            _validProjectNames.Add("Private work");
        }

        /// <summary>
        /// Rebuild blocks using fixed slots. Each slot receives the project winning the
        /// activity recorded in that window; human-locked Confirmed and additional-time
        /// blocks are kept and automatic slots are trimmed around them.
        /// </summary>
        public List<TimeBlock> RebuildBlocks(string date, bool userInitiated = false)
        {
            // Reads the activities from the database and hands them to the same rebuild.
            return RebuildBlocks(date, _db.GetActivitiesForDate(date), userInitiated);
        }

        /// <summary>
        /// Same rebuild, but allocating from activities supplied by the caller rather than
        /// read back from the database. The caller's list is treated as read-only input.
        /// </summary>
        public List<TimeBlock> RebuildBlocks(string date, List<ActivityRecord> activities,
            bool userInitiated = false)
        {
            // Read once up front; a rebuild that changes nothing returns this list without reading
            // again.
            var storedBeforeRebuild = _db.GetBlocksForDate(date);
            var confirmedBlocks = storedBeforeRebuild
                .Where(b => !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b))).ToList();
            // These blocks are never rewritten here; they only shape the automatic slots and are
            // kept as they are.
            var humanLayer = confirmedBlocks.Where(b => b.IsConfirmed || b.IsAdditionalTime).ToList();
            // The previous automatic layer; later steps use it for ties, descriptions, stable ids
            // and the diff.
            var previousAutoSlots = confirmedBlocks.Where(b => !b.IsConfirmed && !b.IsAdditionalTime).ToList();

            // A stored layer in which no automatic block sits on the current slot grid is kept as it is.
            if (previousAutoSlots.Count > 0 && activities.Count > 0)
            {
                // A human edit may cut a slot anywhere, so its start and end times also count as
                // valid edges.
                var humanEdges = new HashSet<DateTime>(
                    humanLayer.Select(b => b.StartTime).Concat(humanLayer.Select(b => b.EndTime)));
                // When no stored automatic block fits this grid, the stored layer was built with
                // another slot length, and rebuilding would throw it away.
                if (!previousAutoSlots.Any(b => IsOnCurrentSlotGrid(b, humanEdges)))
                {
                    // Returned without writing, so that layer stays as it was.
                    return storedBeforeRebuild.OrderBy(b => b.StartTime).ToList();
                }
            }

            // 1. Build slots from raw activities
            var allocatedSlots = activities.Count > 0
                ? BuildFixedSlots(activities, date, previousAutoSlots)
                : new List<TimeBlock>();

            // 2. Subtract human-edited (Confirmed) blocks from auto slots
            allocatedSlots = SplitAroundConfirmed(allocatedSlots, humanLayer, previousAutoSlots);

            // 2b. Fill remote-desktop-only gaps between two blocks of the same project.
            FillRemoteDesktopRuns(date, allocatedSlots, humanLayer, previousAutoSlots);

            // 2c. Sanitise any block project that doesn't match a real project name.
            if (_validProjectNames.Count > 0)
            {
                // Confirmed blocks keep their name even when it is unknown; an empty name has
                // nothing to clear.
                foreach (var b in allocatedSlots)
                {
                    if (string.IsNullOrWhiteSpace(b.ProjectName) || b.IsConfirmed) continue;
                    if (!_validProjectNames.Contains(b.ProjectName))
                    {
                        // The name is cleared as well as made Unknown, so no block is saved naming
                        // a project that is not in the list.
                        b.ProjectName = null;
                        // Written as the same "Unknown" the allocator uses for a slot with no
                        // winner.
                        b.Confidence = "Unknown";
                    }
                }
            }

            // Runs after the sanitising, so a note is matched against the project the block will
            // really carry.
            ApplyAiBlockNotes(date, allocatedSlots, previousAutoSlots);

            // On a past day that the user did not rebuild themselves, the guard decides which
            // stored blocks win over the new ones.
            if (PastDayBlockGuard.Applies(date, Today(), userInitiated))
            {
                // kept counts the stored blocks that the guard put back in place of new ones.
                allocatedSlots = PastDayBlockGuard.Apply(previousAutoSlots, allocatedSlots, humanLayer, out int kept);
                if (kept > 0)
                    Logger.Info($"[Alloc] past day {date}: kept {kept} stored block(s) an automatic rebuild would have turned red or moved.");
            }

            // "Already identical" check without serialising the blocks.
            static bool SameLayer(List<TimeBlock> a, List<TimeBlock> b)
            {
                // Different counts can never be the same layer.
                if (a.Count != b.Count) return false;
                for (int i = 0; i < a.Count; i++)
                {
                    var x = a[i];
                    // Looks for a match anywhere in b, so order does not matter; blocks are equal
                    // by range, project (ignoring case), confidence and description, with a null
                    // description equal to an empty one.
                    bool found = b.FirstOrDefault(y =>
                        y.StartTime == x.StartTime && y.EndTime == x.EndTime &&
                        string.Equals(y.ProjectName, x.ProjectName, StringComparison.OrdinalIgnoreCase) &&
                        y.Confidence == x.Confidence &&
                        string.Equals(y.Description ?? "", x.Description ?? "", StringComparison.Ordinal)) != null;
                    if (!found) return false;
                }
                return true;
            }
            // Compares against the stored automatic layer only; human blocks are not part of what
            // is replaced.
            var changed = !SameLayer(allocatedSlots, previousAutoSlots);
            if (changed)
            {
                // Logged before the write, so the log still shows the old decision next to the new
                // one.
                LogAllocationChanges(date, previousAutoSlots, allocatedSlots);
                _db.ReplaceUnconfirmedBlocks(date, allocatedSlots);
            }

            // Nothing was written, so the list read at the start still holds.
            if (!changed)
                return storedBeforeRebuild.OrderBy(b => b.StartTime).ToList();

            // Read back after the write so the caller gets rows as stored, including the human
            // layer.
            return _db.GetBlocksForDate(date);
        }

        /// <summary>
        /// Fills empty descriptions: first from a stored AI note for the exact same range, then
        /// from the previous automatic slot with the same range and project.
        /// </summary>
        private void ApplyAiBlockNotes(string date, List<TimeBlock> slots, List<TimeBlock> previousAutoSlots)
        {
            // With no slots there is nothing to fill, and the notes are not read.
            if (slots.Count == 0) return;
            List<AiBlockNote> notes;
            // A failed read only logs; the slots keep whatever descriptions they already have.
            try { notes = _db.GetAiBlockNotesForDate(date); }
            catch (Exception ex) { Logger.Warn("[Alloc] could not read the AI block descriptions: " + ex.Message); return; }

            foreach (var slot in slots)
            {
                // A description that is already set (Private work, for example) is never
                // overwritten.
                if (!string.IsNullOrWhiteSpace(slot.Description)) continue;

                // Only a note whose start and end both match counts; a note for an overlapping but
                // different range is ignored.
                var note = notes.FirstOrDefault(n => n.StartTime == slot.StartTime && n.EndTime == slot.EndTime);
                // A description belongs to the slot it describes, and only to its own project.
                if (note != null && !string.IsNullOrWhiteSpace(note.Description)
                    && (string.IsNullOrWhiteSpace(note.ProjectName) || SameProject(note.ProjectName, slot.ProjectName)))
                    slot.Description = note.Description;
                else
                {
                    // Carry the description of the previous slot with the same range and project.
                    var overlapping = previousAutoSlots.FirstOrDefault(b =>
                        b.StartTime == slot.StartTime && b.EndTime == slot.EndTime
                        && !string.IsNullOrWhiteSpace(b.Description) && SameProject(b.ProjectName, slot.ProjectName));
                    // Only a stored slot with the same range and the same project gives its
                    // description, so moving a slot to another project drops the old text.
                    if (overlapping != null) slot.Description = overlapping.Description;
                }
            }
        }

        /// <summary>
        /// True when the block's edges fit the current grid, with confirmedEdges allowed as extra
        /// edges.
        /// </summary>
        private bool IsOnCurrentSlotGrid(TimeBlock block, HashSet<DateTime> confirmedEdges)
        {
            // For example with 5-minute slots, 09:05 is on the grid and 09:07 is not.
            bool startOk = IsSlotBoundary(block.StartTime);
            // An end at midnight counts as on the grid whatever the slot length.
            bool endOk = block.EndTime == block.EndTime.Date || IsSlotBoundary(block.EndTime);
            // A block with no grid-aligned edge at all predates the current grid.
            if (!startOk && !endOk) return false;
            // An edge off the grid is still accepted when a human edit's edge lands on it.
            return (startOk || confirmedEdges.Contains(block.StartTime))
                && (endOk || confirmedEdges.Contains(block.EndTime));
        }

        /// <summary>
        /// Uses minutes since midnight only; seconds are not checked.
        /// </summary>
        private bool IsSlotBoundary(DateTime dt)
        {
            // For example 10:15 with 15-minute slots gives 615 % 15 = 0.
            return (dt.Hour * 60 + dt.Minute) % _slotMinutes == 0;
        }

        /// <summary>
        /// Slot allocator. Each slot receives the project winning the activity recorded in
        /// the window, after the shared colour policy and the tie and amber-guess rules.
        /// </summary>
        private List<TimeBlock> BuildFixedSlots(List<ActivityRecord> activities, string date,
            List<TimeBlock> previousAutoSlots)
        {
            // Guards the Min and Max below, which throw on an empty list.
            if (activities.Count == 0) return new List<TimeBlock>();

            // The day runs from the slot holding the first capture to the slot edge at or after
            // the last one.
            var minTime = activities.Min(a => a.Timestamp);
            var maxTime = activities.Max(a => a.Timestamp);

            var slotStart = RoundDownToSlot(minTime);
            var slotEnd = RoundUpToSlot(maxTime);

            var result = new List<TimeBlock>();

            // Drop last compute's explanations before writing the new ones.
            foreach (var k in _insights.Keys.Where(k => k.Start.Date == slotStart.Date).ToList())
                _insights.Remove(k);
            // Only this day's keys are dropped, so entries for other days stay until those days
            // are rebuilt.
            foreach (var k in _remoteOnly.Keys.Where(k => k.Start.Date == slotStart.Date).ToList())
                _remoteOnly.Remove(k);

            // Read once so every slot in this run is judged against the same moment.
            var now = Now();
            // A date that cannot be parsed counts as not today, so none of its slots are skipped
            // as future.
            bool isToday = DateTime.TryParse(date, out var day) && day.Date == now.Date;

            // Slots with no usable captures get no block at all; the loop moves on to the next
            // slot.
            for (var current = slotStart; current < slotEnd; current = current.AddMinutes(_slotMinutes))
            {
                // Idle rows, shell chrome and, once the later review fixes apply, shell noise
                // windows never vote.
                var slotEndTime = current.AddMinutes(_slotMinutes);
                // A future slot has not happened yet.
                if (isToday && slotEndTime > now) continue;

                // Date-gated, so slots before SlotReviewFixesFrom keep their old behaviour.
                var shellNoiseNeutral = TimeBlockPolicy.SlotReviewFixesApply(current, SlotReviewFixesFrom);
                var slotActivities = activities.Where(a => a.Timestamp >= current && a.Timestamp < slotEndTime
                    && !a.IsIdle
                    && !AppSignal.IsShellChrome(a.ProcessName, a.Detail)
                    && (!shellNoiseNeutral || !AppSignal.IsShellNoiseWindow(a.ProcessName, a.WindowTitle, a.Detail))).ToList();
                if (slotActivities.Count == 0) continue;

                // One vote per project, or per unmatched signal for activity without a project.
                var votes = slotActivities.GroupBy(a => string.IsNullOrWhiteSpace(a.ProjectName)
                        ? "\u0001UNK\u0001" + UnmatchedSignal(a)
                        : "\u0001PROJ\u0001" + a.ProjectName)
                    .Select(g =>
                    {
                        bool isKnown = g.Key.StartsWith("\u0001PROJ\u0001", StringComparison.Ordinal);
                        // Unmatched groups vote with a null project, so they can win on count but
                        // never name a project.
                        string projectName = isKnown ? g.Key.Substring("\u0001PROJ\u0001".Length) : null;
                        // Ties on count go to a known project, because of ThenByDescending.
                        return new SlotVote(
                            Project: projectName,
                            Count: g.Count(),
                            Confidence: isKnown
                                ? ResolveSlotConfidence(projectName, g, slotActivities.Count)
                                : "Unknown");
                    })
                    .OrderByDescending(g => g.Count)
                    .ThenByDescending(g => g.Project != null)
                    .ToList();

                // A bookable project already on the slot keeps it against a rival with no more votes.
                var previousSlot = previousAutoSlots.FirstOrDefault(b =>
                    b.StartTime == current && b.EndTime == slotEndTime);
                // This is the fallback winner; when the policy names a project below, that
                // replaces it.
                BlockManager.SlotVote winner = ApplyHysteresis(votes, previousSlot);
                // Counts every capture in the window, including the idle and chrome rows filtered
                // out above, so per-capture minutes reflect the whole slot.
                int slotCaptureCount = activities.Count(a => a.Timestamp >= current && a.Timestamp < slotEndTime);

                // Both remote rules are date-gated; remote evidence also needs at least one
                // evidence row in the slot.
                bool remoteNeutral = TimeBlockPolicy.RemoteDesktopNeutralApplies(current, RemoteDesktopNeutralFrom);
                bool remoteEvidence =
                    TimeBlockPolicy.RemoteSessionWritebackApplies(current, RemoteSessionEvidenceFrom)
                    && slotActivities.Any(RemoteSessionEvidencePolicy.IsEvidence);
                // Computes minutes per project and the colour verdict that the rest of the loop
                // uses.
                SlotEval insight = EvaluateSlot(current, slotEndTime, slotActivities, slotCaptureCount,
                    remoteNeutral, remoteEvidence);

                // Keeps the remote-desktop minutes and any bookable projects seen in the slot, for
                // FillRemoteDesktopRuns.
                if (insight.RemoteOnly)
                    _remoteOnly[(current, slotEndTime)] = (insight.RemoteMinutes,
                        slotActivities.Where(a => !IsNeutralRemoteDesktop(a)
                                && !string.IsNullOrWhiteSpace(a.ProjectName) && IsBookableConfidence(a.Confidence))
                            .Select(a => a.ProjectName.Trim())
                            .ToHashSet(StringComparer.OrdinalIgnoreCase));

                // Stored now so even a slot that ends up with no project still has its findings.
                _insights[(current, slotEndTime)] = insight.ToInsight();

                // The shared policy's winner, else the project with the most minutes.
                string? shown = insight.Policy.Winner ?? insight.Display.OrderByDescending(p => p.Value).Select(p => p.Key).FirstOrDefault();

                // A tie keeps the project already on the slot.
                if (shown != null && !insight.Policy.IsGreen
                    && previousSlot != null && !string.IsNullOrWhiteSpace(previousSlot.ProjectName)
                    && insight.Policy.Totals.TryGetValue(previousSlot.ProjectName, out var prevMin)
                    && insight.Policy.Totals.TryGetValue(shown, out var winMin)
                    && Math.Abs(prevMin - winMin) < 1e-6)
                {
                    // Only while amber: a green slot always shows the policy's own winner.
                    shown = previousSlot.ProjectName;
                }

                // With the weak guess rule on, the minutes checked against the one-tenth floor
                // come from the amber decision instead of the display totals.
                bool weakGuessRule = TimeBlockPolicy.WeakGuessRuleApplies(current, WeakGuessRuleFrom);
                double shownActivityMin = shown == null || !weakGuessRule ? 0
                    : insight.Display.GetValueOrDefault(shown);
                // An amber slot without a manual row for its project goes through the amber guess rule.
                if (weakGuessRule)
                {
                    // A manual row for the shown project puts the slot past the amber guess rule.
                    bool sameProjectManual = shown != null && slotActivities.Any(a =>
                        SameProject(a.ProjectName, shown) && string.Equals(a.Confidence, "Manual", StringComparison.OrdinalIgnoreCase));
                    if (shown != null && !insight.Policy.IsGreen && !sameProjectManual)
                    {
                        // The last argument tells the rule when the policy named no winner and the
                        // project came from the largest display total.
                        var decision = AmberGuessRule.Decide(shown, insight.Policy.Totals,
                            UnplacedGroups(date, slotActivities, insight.Per, current, slotEndTime, activities),
                            insight.Policy.Winner == null);
                        // The rule may hand back a different project or none.
                        shown = decision.Project;
                        shownActivityMin = decision.Minutes;
                    }
                }

                // A project holding less than a tenth of the slot is no winner.
                if (shown != null)
                {
                    // For example a 5-minute slot needs at least 0.5 minutes; 1e-6 absorbs
                    // floating-point rounding so exactly a tenth still passes.
                    if ((weakGuessRule ? shownActivityMin : insight.Display[shown]) + 1e-6 < 0.1 * insight.Slot)
                        shown = null;
                }

                if (shown != null)
                {
                    // Captured copy so the lambdas below see the value at this point.
                    var shown0 = shown;
                    var projectRows = slotActivities.Where(a =>
                        string.Equals(a.ProjectName, shown0, StringComparison.OrdinalIgnoreCase)).ToList();

                    bool projectHasManual = projectRows.Any(a =>
                        string.Equals(a.Confidence, "Manual", StringComparison.OrdinalIgnoreCase));

                    // Amber slots without a manual row stay Uncertain.
                    string resolvedConfidence = "Uncertain";
                    if (projectHasManual)
                    {
                        // Any manual row for the project makes the block Manual, and Manual blocks
                        // are saved as confirmed further down.
                        resolvedConfidence = "Manual";
                    }
                    else if (insight.Policy.IsGreen)
                    {
                        // More AI (soft) minutes than hard minutes makes the green block AI.
                        if (insight.Policy.WinnerSoftMinutes > insight.Policy.WinnerHardMinutes)
                        {
                            resolvedConfidence = "AI";
                        }
                        else
                        {
                            // The bookable level (other than AI) carrying most of the project's rows.
                            resolvedConfidence = projectRows
                                .Where(a => IsBookableConfidence(a.Confidence)
                                    && !string.Equals(a.Confidence, "AI", StringComparison.OrdinalIgnoreCase))
                                .GroupBy(a => a.Confidence, StringComparer.OrdinalIgnoreCase)
                                .OrderByDescending(g => g.Count())
                                .Select(g => g.Key)
                                .FirstOrDefault() ?? "Auto";
                        }

                        // A pending per-folder override keeps this block amber.
                        if (string.Equals(resolvedConfidence, "Learned", StringComparison.OrdinalIgnoreCase)
                            && projectRows.Any(a => string.Equals(a.Confidence, "Learned", StringComparison.OrdinalIgnoreCase)
                                && IsPendingFolderOverride(a, shown0)))
                        {
                            // A folder override that has not yet been accepted does not get to
                            // make the block green.
                            resolvedConfidence = "Uncertain";
                        }
                        // A pending private work proposal keeps this block amber too.
                        if (string.Equals(resolvedConfidence, "Learned", StringComparison.OrdinalIgnoreCase)
                            && PrivateWork.IsName(shown0))
                        {
                            // Checked only for Private work blocks whose level came out as
                            // Learned.
                            if (projectRows.Any(a => string.Equals(a.Confidence, "Learned", StringComparison.OrdinalIgnoreCase)
                                && IsPendingPrivateWork(a)))
                            {
                                resolvedConfidence = "Uncertain";
                            }
                        }
                    }

                    var activity = new BlockManager.SlotVote(
                        Project: shown0,
                        Count: projectRows.Count,
                        Confidence: resolvedConfidence);

                    // Written again here; it holds the same insight as before.
                    _insights[(current, slotEndTime)] = insight.ToInsight();
                    // Replaces the hysteresis winner, so the project shown comes from the policy
                    // path.
                    winner = activity;
                }
                else
                {
                    // The slot refused every project.
                    winner = new BlockManager.SlotVote(Project: null, Count: winner.Count, Confidence: "Unknown");
                }

                // Keeps the decision chain of the same slot; otherwise takes one only when exactly
                // one overlapping old slot carries a chain.
                var decisionChainId = previousSlot?.DecisionChainId
                    ?? FindOverlappingDecisionChain(
                        previousAutoSlots, current, slotEndTime)
                    ?? string.Empty;

                // The machine seen most often among the slot's captures, or this computer when no
                // row names one.
                var machine = slotActivities
                    .Where(a => !string.IsNullOrWhiteSpace(a.Machine))
                    .GroupBy(a => a.Machine)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault() ?? Environment.MachineName;

                // Which capture(s) justify this block's project.
                var winningRows = winner.Project == null
                    ? Array.Empty<ActivityRecord>()
                    : slotActivities
                        .Where(a => string.Equals(a.ProjectName, winner.Project, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                // A basis already tagged on a winning row beats remote session evidence.
                var tagged = winningRows.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.AllocationBasisType));
                var evidenceRow = remoteEvidence
                    ? winningRows.FirstOrDefault(RemoteSessionEvidencePolicy.IsEvidence)
                    : null;
                // Falls back to remote session evidence only when the slot had such evidence for
                // the winner.
                string? basisType = tagged?.AllocationBasisType
                    ?? (evidenceRow != null ? "remote_session_evidence" : null);
                string? basisKey = tagged?.AllocationBasisKey ?? evidenceRow?.RemoteSource;
                // Logged and stored only when the slot has a winner and a winning evidence row.
                if (evidenceRow != null && winner.Project != null)
                    RecordRemoteSessionEvidence(date, current, slotEndTime, winner.Project, winner.Confidence,
                        insight, winningRows, previousSlot);

                // Manual confidence marks the block confirmed, so later rebuilds keep it as
                // human-locked.
                result.Add(new TimeBlock
                {
                    Date = date,
                    StartTime = current,
                    EndTime = slotEndTime,
                    ProjectName = winner.Project,
                    Confidence = winner.Confidence,
                    Description = PrivateWork.IsName(winner.Project) ? "Private work" : "",
                    RebuildBasisType = basisType,
                    RebuildBasisKey = basisKey,
                    IsConfirmed = string.Equals(winner.Confidence, "Manual", StringComparison.OrdinalIgnoreCase),
                    Machine = machine,
                    LogicalBlockId = previousSlot?.LogicalBlockId ?? string.Empty,
                    DecisionChainId = decisionChainId
                });
            }

            // Slots with no captures, and future slots today, are gaps in this list.
            return result;
        }

        /// <summary>The identity of a capture: process, window title and detail.</summary>
        private static string ActivityKey(ActivityRecord a)
            => $"{a.ProcessName}|{a.WindowTitle}|{a.Detail}";

        /// <summary>
        /// Measure a slot before it is allocated: per-project minutes, the window evidence
        /// behind them, the not-counted and unplaced minutes, and the shared colour policy.
        /// </summary>
        private static SlotEval EvaluateSlot(DateTime start, DateTime end, List<ActivityRecord> slotActs,
            int samples, bool remoteDesktopNeutral = false, bool remoteSessionEvidence = false)
        {
            // The slot's length in minutes, e.g. 5.
            var slot = (end - start).TotalMinutes;
            // Each capture gets an equal share of the slot: a 5-minute slot with 10 captures gives
            // 0.5 minutes each, whether or not the capture was filtered. The Math.Max calls keep
            // the divisor at least 1.
            var per = slot / Math.Max(samples, Math.Max(1, slotActs.Count));
            // Remote desktop minutes are only counted when one of the remote rules applies.
            double remote = remoteDesktopNeutral || remoteSessionEvidence
                ? per * slotActs.Count(IsNeutralRemoteDesktop)
                : 0;
            double otherNonIdleMinutes = per * slotActs.Count - remote;
            // Remote session evidence rules out the remote-only verdict.
            bool remoteOnly = !remoteSessionEvidence && RemoteDesktopSlotPolicy.IsRemoteDesktopOnly(
                remote, otherNonIdleMinutes, slot);
            // With evidence, any remote minutes are taken out; without it, the desktop policy
            // decides.
            bool leaveOut = remoteSessionEvidence ? remote > 1e-6
                : RemoteDesktopSlotPolicy.IsNeutral(remote, otherNonIdleMinutes, slot);
            var counted = new List<SlotCountedActivity>();
            var cells = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var detail = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
            double notCounted = 0, unplaced = 0;
            int row = 0;

            // Count per capture identity, so one app window cannot out-vote several projects.
            foreach (var capture in slotActs.Where(a => !leaveOut || !IsNeutralRemoteDesktop(a))
                .GroupBy(ActivityKey))
            {
                var first = capture.First();
                // A capture too generic to say anything about a project, with no project name,
                // counts as not counted rather than unplaced.
                bool nameless = AiTimesheetAllocator.IsNonDiscriminatingActivity(
                    first.ProcessName, first.WindowTitle, first.Detail);

                // What this window actually was, named by its own content.
                var tag = AppSignal.Parse(first.Detail)?.Item2;
                // Falls back to the detail, then the window title, when the detail gives no tag.
                if (tag == null) tag = string.IsNullOrWhiteSpace(first.Detail) ? first.WindowTitle : first.Detail;
                string shown = AiTimesheetAllocator.ShortTitle(tag);

                var allVotes = new Dictionary<(string Project, bool Bookable), double>();
                foreach (var a in capture)
                {
                    if (string.IsNullOrWhiteSpace(a.ProjectName))
                    {
                        // Per row, not per group: three unnamed rows of one window at 0.5 each add
                        // 1.5.
                        if (nameless) notCounted += per; else unplaced += per;
                    }
                    else
                    {
                        var candidate = a.ProjectName.Trim();
                        var confidence = (a.Confidence ?? "").Trim();
                        bool isBookable = confidence.Equals("Auto", StringComparison.OrdinalIgnoreCase)
                                          || confidence.Equals("Learned", StringComparison.OrdinalIgnoreCase)
                                          || confidence.Equals("Manual", StringComparison.OrdinalIgnoreCase)
                                          || confidence.Equals("Imported", StringComparison.OrdinalIgnoreCase);
                        bool isAmber = confidence.Equals("AI", StringComparison.OrdinalIgnoreCase);
                        // Bookable and AI votes are kept apart under the same project, so the
                        // policy can weigh hard and soft minutes.
                        if (isBookable || isAmber) allVotes[(candidate, isBookable)] = allVotes.GetValueOrDefault((candidate, isBookable)) + per;
                        else unplaced += per;
                        // Display totals include every named row, even ones whose confidence could
                        // not be placed.
                        cells[candidate] = cells.GetValueOrDefault(candidate) + per;
                        if (!detail.TryGetValue(candidate, out var byWindow))
                            detail[candidate] = byWindow = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                        byWindow[shown] = byWindow.GetValueOrDefault(shown) + per;
                    }
                }
                // Each row id is numbered in order across the whole slot.
                foreach (var vote in allVotes)
                    counted.Add(new SlotCountedActivity("r" + row++, vote.Key.Project,
                        vote.Key.Bookable, vote.Value));
            }

            // Left-out remote minutes shrink the slot the policy judges; for example 5 minus 2
            // remote gives 3.
            double slotMinutes = leaveOut ? slot - remote : slot;

            // Idle is the part of the slot not covered by kept captures; Math.Max keeps it from
            // going below zero.
            var insight = new SlotEval
            {
                Slot = slotMinutes,
                NotCounted = notCounted,
                Unplaced = unplaced,
                Idle = Math.Max(0, slot - per * slotActs.Count),
                Display = cells,
                Per = per,
                RemoteMinutes = remote,
                RemoteOnly = remoteOnly,
                RemoteEvidenceMinutes = remoteSessionEvidence
                    ? per * slotActs.Count(RemoteSessionEvidencePolicy.IsEvidence) : 0
            };

            // Closed marks the slot as finished, so the policy judges it in full.
            insight.Policy = SlotColourPolicy.Evaluate(new SlotBuckets
            {
                SlotMinutes = slotMinutes,
                IdleMinutes = insight.Idle,
                NotCountedMinutes = notCounted,
                CouldNotPlaceMinutes = unplaced,
                Closed = true,
                Counted = counted
            });
            // Evidence minutes are rounded to two decimals for display; the totals are not
            // rounded.
            insight.Items = detail.ToDictionary(p => p.Key, p => (IReadOnlyList<SplitEvidence>)p.Value
                .Select(i => new SplitEvidence(i.Key, Math.Round(i.Value, 2))).ToList(),
                StringComparer.OrdinalIgnoreCase);
            // Split candidates from the same per-project minutes and evidence rows.
            insight.Candidates = SplitBlockPresentation.TopTwo(
                insight.Display.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase),
                insight.Items).ToList();
            return insight;
        }

        /// <summary>From when remote desktop rows are treated as neutral.</summary>
        internal DateTime? RemoteDesktopNeutralFrom { get; set; }

        /// <summary>From when remote session evidence is written back onto a slot.</summary>
        internal DateTime? RemoteSessionEvidenceFrom { get; set; }

        /// <summary>Logs and stores the remote session evidence behind a slot's decision,
        /// unless the previous slot already carried the same decision.</summary>
        private void RecordRemoteSessionEvidence(string date, DateTime start, DateTime end, string project,
            string confidence, SlotEval insight, IReadOnlyList<ActivityRecord> winningRows, TimeBlock? previous)
        {
            // Returns early when the previous slot had the same project and confidence, so
            // repeated rebuilds do not log the same thing again.
            if (previous != null && SameProject(previous.ProjectName, project)
                && string.Equals(previous.Confidence, confidence, StringComparison.OrdinalIgnoreCase))
                return;

            // Evidence sources are compared ignoring case and surrounding spaces; First is safe
            // because this runs only when an evidence row among the winners exists.
            var source = winningRows.Where(RemoteSessionEvidencePolicy.IsEvidence)
                .Select(a => a.RemoteSource.Trim().ToUpperInvariant())
                .GroupBy(h => h)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .First();
            // Window titles are never stored for Private work.
            var titles = PrivateWork.IsName(project)
                ? new List<string>()
                : winningRows.Where(RemoteSessionEvidencePolicy.IsEvidence)
                    .GroupBy(a =>
                    {
                        var tag = AppSignal.Parse(a.Detail)?.Item2;
                        if (tag == null) tag = string.IsNullOrWhiteSpace(a.Detail) ? a.WindowTitle : a.Detail;
                        return AiTimesheetAllocator.ShortTitle(tag);
                    })
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .Take(3)
                    .ToList();
            var reason = RemoteSessionEvidencePolicy.ColourReason(insight.Policy.Reason, true);
            Logger.Info($"[Alloc] {date} {start:HH:mm}-{end:HH:mm}: {project}/{confidence} ({reason}); "
                + RemoteSessionEvidencePolicy.Describe(source, insight.RemoteEvidenceMinutes, insight.RemoteMinutes));
            // A failed write only logs; the allocation itself goes on.
            try
            {
                _db.UpsertAiSlotOutcome(AiSlotOutcomeAudit.RemoteSessionEvidence(date, start, end, project, reason,
                    confidence, source, insight.RemoteEvidenceMinutes, insight.RemoteMinutes, titles, DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                Logger.Warn("[Alloc] could not store the remote session slot outcome: " + ex.Message);
            }
        }

        /// <summary>
        /// The unplaced work of an amber slot, one group per capture identity and claimed
        /// project, each with its minutes and the project its neighbours or learned rules suggest.
        /// </summary>
        private List<AmberGroup> UnplacedGroups(string date, List<ActivityRecord> slotActs, double per, DateTime start,
            DateTime end, IReadOnlyList<ActivityRecord> all)
        {
            // Keeps unnamed rows unless they are too generic to tell projects apart, and named
            // rows whose confidence is not bookable.
            var rows = slotActs.Where(a => string.IsNullOrWhiteSpace(a.ProjectName)
                ? !AiTimesheetAllocator.IsNonDiscriminatingActivity(a.ProcessName, a.WindowTitle, a.Detail)
                : !IsBookableConfidence(a.Confidence));
            var groups = new List<AmberGroup>();
            // Identity includes the claimed project, so two claims for one window stay apart.
            foreach (var bucket in rows.GroupBy(a =>
                AiTimesheetAllocator.ActivityIdentity(a) + "\u001F" + (a.ProjectName ?? "").Trim().ToLowerInvariant()))
            {
                var r = bucket.First();
                var identity = AiTimesheetAllocator.ActivityIdentity(r);
                // Minutes come from the shared per-capture value, e.g. 3 rows at 0.5 give 1.5.
                var ownWork = bucket.Count() * per;
                groups.Add(new AmberGroup(identity, ownWork,
                    string.IsNullOrWhiteSpace(r.ProjectName) ? null : r.ProjectName.Trim(),
                    NeighbourEvidence(identity, start, end, all) ?? LearnedProjectFor(date, r)));
            }
            return groups;
        }

        private string? NeighbourEvidence(string identity, DateTime start, DateTime end, IReadOnlyList<ActivityRecord> all)
        {
            var neighbours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Looks one slot before and one slot after, e.g. 08:55-09:00 and 09:10-09:15 around
            // 09:00-09:10.
            var before = start.AddMinutes(-_slotMinutes);
            var after = end.AddMinutes(_slotMinutes);
            foreach (var a in all)
            {
                bool adjacent = (a.Timestamp >= before && a.Timestamp < start) || (a.Timestamp >= end && a.Timestamp < after);
                // Only bookable named rows count as neighbour evidence.
                if (!adjacent || a.IsIdle || string.IsNullOrWhiteSpace(a.ProjectName) || !IsBookableConfidence(a.Confidence))
                    continue;
                if (AiTimesheetAllocator.ActivityIdentity(a) == identity) neighbours.Add(a.ProjectName.Trim());
            }
            // Two different bookable neighbours give no answer.
            return neighbours.Count == 1 ? neighbours.First() : null;
        }

        /// <summary>
        /// Override for the pending per-folder override check; by default the shared learned
        /// file is asked about the row's folder rule.
        /// </summary>
        internal Func<ActivityRecord, string, bool>? PendingFolderOverride { get; set; }

        private bool IsPendingFolderOverride(ActivityRecord row, string project)
        {
            // The override replaces the learned-file check completely.
            if (PendingFolderOverride != null) return PendingFolderOverride(row, project);
            var memory = ProjectResolver.Learned;
            // No learned memory means nothing is pending.
            if (memory == null) return false;
            var recorded = ProjectResolver.FolderRuleHit(row.WindowTitle, row.Detail);
            return recorded is { } hit
                && memory.IsPendingFolderOverride(hit.Item1, project, row.Date);
        }

        /// <summary>Override for the pending Private work proposal check; by default the
        /// shared learned file is asked.</summary>
        internal Func<ActivityRecord, bool>? PendingPrivateWork { get; set; }

        private bool IsPendingPrivateWork(ActivityRecord row)
        {
            // The override replaces the learned-file check completely.
            if (PendingPrivateWork != null) return PendingPrivateWork(row);
            var memory = ProjectResolver.Learned;
            return memory != null && memory.IsPendingPrivateWork(row.WindowTitle, row.Detail, row.Date);
        }

        private static bool IsNeutralRemoteDesktop(ActivityRecord a)
        {
            // Only remote desktop rows with no bookable project count as neutral; a bookable
            // remote desktop row still votes normally.
            return (string.IsNullOrWhiteSpace(a.ProjectName) || !IsBookableConfidence(a.Confidence))
                && RemoteDesktopSlotPolicy.IsRemoteDesktop(a.ProcessName, a.WindowTitle, a.Detail);
        }

        /// <summary>
        /// A remote-desktop-only slot with no project that sits between two qualifying blocks
        /// of the same project takes that project as an Uncertain block, as long as no other
        /// bookable project was seen in it. The decision is logged and stored once.
        /// </summary>
        private void FillRemoteDesktopRuns(string date, List<TimeBlock> slots, List<TimeBlock> confirmedBlocks,
            List<TimeBlock> existingAuto)
        {
            // Only slots measured remote-only in the last rebuild can be filled.
            if (_remoteOnly.Count == 0) return;

            // Human blocks count as neighbours too; idle and additional-time blocks are not.
            var sequence = slots.Concat(confirmedBlocks)
                .Where(b => !b.IsIdle && !b.IsAdditionalTime).OrderBy(b => b.StartTime).ThenBy(b => b.EndTime).ToList();
            // A confirmed block qualifies whatever its confidence; any other block needs a
            // bookable level other than AI.
            static bool Qualifies(TimeBlock b)
                => !string.IsNullOrWhiteSpace(b.ProjectName)
                    && (b.IsConfirmed
                        || (b.Confidence ?? "").Trim().ToLowerInvariant() is "auto" or "learned" or "manual" or "imported");

            foreach (var slot in slots)
            {
                // Only empty automatic slots are filled.
                if (slot.IsConfirmed || slot.IsIdle || slot.IsAdditionalTime) continue;
                if (!string.IsNullOrWhiteSpace(slot.ProjectName)) continue;
                if (!_remoteOnly.TryGetValue((slot.StartTime, slot.EndTime), out var driven)) continue;
                // Date-gated in the same way as the measurement.
                if (!TimeBlockPolicy.RemoteDesktopNeutralApplies(slot.StartTime, RemoteDesktopNeutralFrom)) continue;

                // Other remote-only slots are skipped, so a run of several such slots all look
                // past themselves to the same neighbours.
                var before = sequence.LastOrDefault(b => b.EndTime <= slot.StartTime && !IsRemoteOnlySlot(b));
                var after = sequence.FirstOrDefault(b => b.StartTime >= slot.EndTime && !IsRemoteOnlySlot(b));
                if (before == null || after == null || !Qualifies(before) || !Qualifies(after)
                    || !SameProject(before.ProjectName, after.ProjectName)) continue;

                // The neighbour is known to have a project here, because Qualifies checked it.
                var project = before.ProjectName!.Trim();
                // Never fold when the slot's own rows name a different project.
                if (driven.Projects.Any(p => !SameProject(p, project))) continue;

                // Filled as Uncertain, so the block stays amber.
                slot.ProjectName = project;
                slot.Confidence = "Uncertain";
                if (string.IsNullOrWhiteSpace(slot.Description))
                    slot.Description = RemoteDesktopSlotPolicy.BetweenReason(project);
                slot.RebuildBasisType = "remote_desktop_between";
                slot.RebuildBasisKey = project;
                // Replaces the measured insight with the bridging reason.
                _insights[(slot.StartTime, slot.EndTime)] = new SlotInsight
                {
                    Reason = SlotColourReason.AmberRemoteDesktopBetween,
                    SlotMinutes = (slot.EndTime - slot.StartTime).TotalMinutes,
                    NotCountedMinutes = driven.Minutes,
                    Totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [project] = driven.Minutes }
                };
                // Only record a decision the previous rebuild did not already hold.
                if (!existingAuto.Any(b => b.StartTime == slot.StartTime && b.EndTime == slot.EndTime
                        && SameProject(b.ProjectName, project)
                        && string.Equals(b.Confidence, "Uncertain", StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Info($"[Alloc] {date} {slot.StartTime:HH:mm}-{slot.EndTime:HH:mm}: " +
                                $"{RemoteDesktopSlotPolicy.BetweenReason(project)}.");
                    // A failed write only logs; the block is still filled.
                    try
                    {
                        _db.UpsertAiSlotOutcome(AiSlotOutcomeAudit.RemoteDesktopBetween(
                            date, slot.StartTime, slot.EndTime, project, driven.Minutes, DateTime.UtcNow));
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[Alloc] could not store the Remote Desktop slot outcome: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>Override for the learned project lookup of an unplaced capture.</summary>
        internal Func<string, ActivityRecord, string?>? LearnedLookup { get; set; }

        /// <summary>From when the slot review's later fixes govern the colour and findings.</summary>
        internal DateTime? SlotReviewFixesFrom { get; set; }

        /// <summary>From when the weak guess rule applies to amber slots.</summary>
        internal DateTime? WeakGuessRuleFrom { get; set; }

        private string? LearnedProjectFor(string date, ActivityRecord row)
        {
            // The override replaces the learned-file lookup completely.
            if (LearnedLookup != null) return LearnedLookup(date, row);
            var memory = ProjectResolver.Learned;
            if (memory == null) return null;
            var signal = AppSignal.Parse(row.Detail);
            var project = signal == null ? null
                : memory.Lookup(signal.Value.Item1, signal.Value.Item2, null);
            // The app-signal rule is tried first, then the date-bound lookup on process, title and
            // detail.
            return project ?? memory.LookupForDate(date, row.ProcessName ?? "", row.WindowTitle ?? "", row.Detail ?? "");
        }

        /// <summary>
        /// The confidence of one project's vote in a slot: Manual when any row is manual,
        /// Uncertain when the project holds too small a share of the slot's captures,
        /// otherwise the first level holding at least half of the project's rows.
        /// </summary>
        private static string? ResolveSlotConfidence(string projectKey, IEnumerable<ActivityRecord> records, int slotCaptureCount)
        {
            // Group keys are project names, so this branch is only reached by a project literally
            // named this way.
            if (projectKey == "__unknown__") return "Unknown";

            var list = records.ToList();
            // A human decision outranks a machine estimate.
            if (list.Any(a => string.Equals(a.Confidence, "Manual", StringComparison.OrdinalIgnoreCase))) return "Manual";

            // For example with 10 captures a project needs 4; 3 rows make it Uncertain.
            if (slotCaptureCount > 0 && list.Count < MinWinnerShareOfSlot * slotCaptureCount)
                return "Uncertain";

            // Checked in this order: Auto, then AI, then Learned. With 4 rows split 2 Auto and 2
            // AI, Auto wins.
            foreach (var level in new[] { "Auto", "AI", "Learned" })
            {
                var levelCount = list.Count(a => string.Equals(a.Confidence, level, StringComparison.OrdinalIgnoreCase));
                if (levelCount > 0 && levelCount >= MinBookableShareOfWinner * list.Count) return level;
            }

            return "Uncertain";
        }

        /// <summary>
        /// The fallback signal an activity without a project is grouped by.
        /// </summary>
        private static string UnmatchedSignal(ActivityRecord a)
            => a.ProcessName + "|" + (string.IsNullOrWhiteSpace(a.WindowTitle) ? a.Detail : a.WindowTitle);

        /// <summary>
        /// Keep the previous bookable project when it has at least as many votes as the top
        /// vote, so a tie does not change the block's colour.
        /// </summary>
        private static BlockManager.SlotVote ApplyHysteresis(IReadOnlyList<BlockManager.SlotVote> votes,
            TimeBlock? previous)
        {
            // votes is sorted by count, so the first is the top; the list is never empty because
            // the slot had at least one capture.
            var winner = votes[0];
            if (previous == null || string.IsNullOrWhiteSpace(previous.ProjectName)
                || !TimeBlockPolicy.HasBookableConfidence(previous))
            {
                return winner;
            }

            var prior = votes.FirstOrDefault(v => string.Equals(
                v.Project, previous.ProjectName, StringComparison.OrdinalIgnoreCase));
            int priorCount = prior?.Count ?? 0;
            // A tie keeps the previous project, so the block does not change from one rebuild to
            // the next.
            if (prior != null && priorCount > 0 && priorCount >= winner.Count && IsBookableConfidence(prior.Confidence))
                return prior;
            return winner;
        }

        private static bool SameProject(string? a, string? b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private static bool IsBookableConfidence(string? confidence)
        {
            // AI counts as bookable here but not in EvaluateSlot or Qualifies.
            switch ((confidence ?? "").Trim().ToLowerInvariant())
            {
                case "auto":
                case "ai":
                case "learned":
                case "manual":
                case "imported":
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Diff the outcome of an auto re-run against the previous one and log every change of
        /// decision, per slot.
        /// </summary>
        private static void LogAllocationChanges(string date, List<TimeBlock> oldSlots, List<TimeBlock> newSlots)
        {
            // When two blocks share a range, only the first one is compared.
            var oldByKey = oldSlots.GroupBy(SlotKey).ToDictionary(g => g.Key, g => g.First());
            var newByKey = newSlots.GroupBy(SlotKey).ToDictionary(g => g.Key, g => g.First());
            foreach (var key in oldByKey.Keys.Union(newByKey.Keys).OrderBy(k => k.Start))
            {
                oldByKey.TryGetValue(key, out var was);
                newByKey.TryGetValue(key, out var now);
                // Only a change of project or confidence is logged; description changes are not.
                if (!AllocationDecisionChanged(was, now)) continue;
                Logger.Info($"[Alloc] {date} {key.Start:HH:mm}-{key.End:HH:mm}: {DescribeDecision(was)} -> {DescribeDecision(now)}");
            }
        }

        private static (DateTime Start, DateTime End) SlotKey(TimeBlock block)
            => (block.StartTime, block.EndTime);

        private static bool AllocationDecisionChanged(TimeBlock? oldBlock, TimeBlock? newBlock)
        {
            if (oldBlock == null && newBlock == null) return false;
            if (oldBlock == null || newBlock == null) return true;
            return !string.Equals(oldBlock.ProjectName, newBlock.ProjectName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(oldBlock.Confidence, newBlock.Confidence, StringComparison.OrdinalIgnoreCase);
        }

        private static string DescribeDecision(TimeBlock? block)
        {
            if (block == null) return "(none)";
            var project = string.IsNullOrWhiteSpace(block.ProjectName) ? "Unknown" : block.ProjectName;
            return $"{project}/{block.Confidence}";
        }

        /// <summary>
        /// Cuts each automatic slot out around every human block; for example 09:00-09:10 with a
        /// human block 09:03-09:05 leaves 09:00-09:03 and 09:05-09:10.
        /// </summary>
        private List<TimeBlock> SplitAroundConfirmed(List<TimeBlock> autoSlots,
            List<TimeBlock> confirmedBlocks, List<TimeBlock> previousAutoSlots)
        {
            var result = new List<TimeBlock>();
            foreach (var slot in autoSlots)
            {
                var fragments = new List<(DateTime Start, DateTime End)>
                {
                    (slot.StartTime, slot.EndTime)
                };

                foreach (var c in confirmedBlocks)
                {
                    var newFragments = new List<(DateTime Start, DateTime End)>();
                    foreach (var fragment in fragments)
                    {
                        var fStart = fragment.Start;
                        var fEnd = fragment.End;
                        // A block that only touches the fragment does not cut it.
                        if (c.EndTime <= fStart || c.StartTime >= fEnd)
                        {
                            newFragments.Add(fragment);
                            continue;
                        }
                        if (fStart < c.StartTime) newFragments.Add((fStart, c.StartTime));
                        if (fEnd > c.EndTime) newFragments.Add((c.EndTime, fEnd));
                    }
                    fragments = newFragments;
                }

                // True when the slot was cut or trimmed at all.
                bool fragmentChanged = fragments.Count != 1 || fragments[0].Start != slot.StartTime
                    || fragments[0].End != slot.EndTime;
                foreach (var f in fragments)
                {
                    var fStart = f.Start;
                    var fEnd = f.End;
                    // Pieces shorter than a minute are dropped.
                    if ((fEnd - fStart).TotalMinutes >= 1)
                        result.Add(CreateRemnant(slot, fStart, fEnd, fragmentChanged, previousAutoSlots));
                }
            }
            return result;
        }

        private DateTime RoundDownToSlot(DateTime dt)
        {
            return CaptureSettingsPolicy.RoundDownToSlot(dt, _slotMinutes);
        }

        private DateTime RoundUpToSlot(DateTime dt)
        {
            return CaptureSettingsPolicy.RoundUpToSlot(dt, _slotMinutes);
        }

        // A fragment carries every layer of its source block, additional time included.
        private static TimeBlock CloneBlock(TimeBlock source) => new()
        {
            Date = source.Date,
            StartTime = source.StartTime,
            EndTime = source.EndTime,
            ProjectName = source.ProjectName,
            Confidence = source.Confidence,
            IsConfirmed = source.IsConfirmed,
            IsAdditionalTime = source.IsAdditionalTime,
            AdditionalTimePercent = source.AdditionalTimePercent,
            AdditionalTimeReason = source.AdditionalTimeReason,
            AdditionalTimeInstructor = source.AdditionalTimeInstructor,
            AdditionalTimeDescription = source.AdditionalTimeDescription,
            IsIdle = source.IsIdle,
            Machine = source.Machine,
            Description = source.Description,
            LogicalBlockId = source.LogicalBlockId,
            DecisionChainId = source.DecisionChainId,
            RebuildBasisType = source.RebuildBasisType,
            RebuildBasisKey = source.RebuildBasisKey
        };

        private static string? FindOverlappingDecisionChain(
            IReadOnlyCollection<TimeBlock> previousAutoSlots, DateTime start, DateTime end)
        {
            var candidates = previousAutoSlots
                .Where(b => b.StartTime < end && b.EndTime > start)
                .Select(b => b.DecisionChainId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Zero chains or more than one gives no answer.
            return candidates.Count == 1 ? candidates[0] : null;
        }

        private static TimeBlock CreateRemnant(TimeBlock source, DateTime start, DateTime end,
            bool fragmentChanged, IReadOnlyCollection<TimeBlock> previousAutoSlots)
        {
            var preserved = previousAutoSlots.FirstOrDefault(b =>
                b.StartTime == start && b.EndTime == end);
            // A fragment that matches a stored block's range exactly keeps that block's ids.
            if (preserved != null)
            {
                var unchanged = CloneBlock(source);
                unchanged.StartTime = start;
                unchanged.EndTime = end;
                unchanged.LogicalBlockId = preserved.LogicalBlockId;
                unchanged.DecisionChainId = preserved.DecisionChainId;
                unchanged.RebuildBasisType = source.RebuildBasisType;
                unchanged.RebuildBasisKey = source.RebuildBasisKey;
                return unchanged;
            }

            var fragment = CloneBlock(source);
            // Stable ids are made sure of before the range moves.
            TimeBlockDecisionHistory.EnsureStableIds(fragment);
            fragment.StartTime = start;
            fragment.EndTime = end;
            // Only a fragment that was actually cut gets a new logical id.
            if (fragmentChanged)
                fragment.LogicalBlockId = TimeBlockDecisionHistory.NewStableId();
            return fragment;
        }

        /// <summary>An unconfirmed block whose slot was measured as remote-desktop-only.</summary>
        private bool IsRemoteOnlySlot(TimeBlock b) => !b.IsConfirmed && _remoteOnly.ContainsKey((b.StartTime, b.EndTime));

        /// <summary>The slot's measured pieces after policy resolution.</summary>
        private sealed class SlotEval
        {
            /// <summary>
            /// Set by EvaluateSlot right after the object is built.
            /// </summary>
            public SlotPolicyResult Policy = null!;
            public double Slot, NotCounted, Unplaced, Idle, Per, RemoteMinutes;
            public bool RemoteOnly;
            /// <summary>Minutes backed by remote session evidence; zero on every ordinary slot.</summary>
            public double RemoteEvidenceMinutes;
            public Dictionary<string, double> Display = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>The top two split candidates.</summary>
            public List<SplitCandidate> Candidates = new();
            /// <summary>Every project's evidence rows by window.</summary>
            public IReadOnlyDictionary<string, IReadOnlyList<SplitEvidence>> Items
                = new Dictionary<string, IReadOnlyList<SplitEvidence>>();
            public SlotInsight ToInsight() => new()
            {
                Reason = Policy.Reason,
                SlotMinutes = Slot,
                NotCountedMinutes = NotCounted,
                CouldNotPlaceMinutes = Unplaced,
                IdleMinutes = Idle,
                Totals = Display,
                Candidates = Candidates,
                ItemsByProject = Items
            };
        }

        /// <summary>
        /// One project's vote in a slot: the project (null when unknown), its number of
        /// captures and its confidence.
        /// </summary>
        private sealed record SlotVote(string? Project, int Count, string Confidence);
    }
}
