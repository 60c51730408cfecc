using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Models;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Services
{
    /// <summary>
    /// Presentation-layer helper that slices non-meeting timeline blocks around the
    /// detected meetings they overlap, so the meeting keeps its own span and the rest
    /// of the block keeps its own colors.
    ///
    /// Meetings themselves are never sliced. Only the other blocks are carved around them.
    /// </summary>
    public static class MeetingCover
    {
        /// <summary>
        /// Returns <paramref name="dayBlocks"/> with every eligible non-meeting block cut
        /// around the day's booked meetings: the span a matching meeting covers is removed
        /// from the block, and the uncovered parts are kept as separate pieces. Blocks the
        /// cover does not apply to are returned unchanged. The result is then passed through
        /// <see cref="ClipRedMeetings"/>.
        /// </summary>
        public static IReadOnlyList<TimeBlock> Apply(IEnumerable<TimeBlock> dayBlocks, DateTime now)
        {
            // The input is materialized once because it is enumerated once per block by the
            // covering logic.
            var blocks = dayBlocks as IReadOnlyList<TimeBlock> ?? dayBlocks.ToList();
            var coveringMeetings = BookedMeetings(blocks, now);
            var pieces = new List<TimeBlock>(blocks.Count);
            foreach (var b in blocks)
            {
                // The three outcomes differ. Null keeps the block as is. An empty list means
                // meetings cover it completely, so the block is dropped from the display.
                // Otherwise one clone is added per uncovered span.
                var split = coveringMeetings.Count == 0 ? null : UncoveredPieces(b, coveringMeetings);
                if (split == null)
                {
                    pieces.Add(b);
                    continue;
                }

                foreach (var (start, end) in split)
                {
                    // Clones keep the source Id and LogicalBlockId, so several pieces can share
                    // the same identifiers.
                    var piece = Clone(b);
                    piece.StartTime = start;
                    piece.EndTime = end;
                    pieces.Add(piece);
                }
            }
            // Clipping runs on the already-cut pieces, so both the meeting pieces and the carved
            // remainders take part.
            return ClipRedMeetings(pieces, now);
        }

        /// <summary>
        /// The "unallocated meeting" red-emphasis rule: every detected meeting piece that is
        /// still unallocated for the timesheet has the spans of the day's unallocated
        /// non-meeting blocks subtracted from it. A meeting piece that no such block
        /// overlaps is kept as it is.
        /// </summary>
        private static IReadOnlyList<TimeBlock> ClipRedMeetings(List<TimeBlock> blocks, DateTime now)
        {
            // Despite the name, this holds the unallocated non-meeting blocks, sorted by start.
            // They are what gets subtracted from each red meeting piece, and the sweep below
            // relies on that sort order.
            var meetings = blocks
                .Where(b => !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b))
                            && TimeBlockPolicy.IsUnallocatedForTimesheet(b, now)
                            && b.EndTime > b.StartTime)
                .OrderBy(b => b.StartTime)
                .ToList();
            // With nothing to subtract, the same list instance is returned.
            if (meetings.Count == 0) return blocks;

            var result = new List<TimeBlock>(blocks.Count);
            foreach (var piece in blocks)
            {
                // Only detected, unallocated, non-empty meeting pieces where cover policy applies
                // are clipped. All other pieces pass through unchanged.
                if (!IsDetectedMeeting(piece)
                    || !TimeBlockPolicy.MeetingCoverApplies(piece.StartTime)
                    || !TimeBlockPolicy.IsUnallocatedForTimesheet(piece, now)
                    || piece.EndTime <= piece.StartTime)
                {
                    result.Add(piece);
                    continue;
                }

                var from = piece.StartTime;
                var slices = new List<(DateTime Start, DateTime End)>();
                var touched = false;
                foreach (var m in meetings)
                {
                    // This is a sweep with a cursor that only moves forward. Blocks entirely
                    // before the cursor or after the piece are skipped. For example, a piece from
                    // 10:00 to 11:00 with blocks from 10:15 to 10:30 and 10:20 to 10:45 yields
                    // 10:00 to 10:15 and 10:45 to 11:00.
                    if (m.EndTime <= from || m.StartTime >= piece.EndTime) continue;
                    touched = true;
                    if (m.StartTime > from) slices.Add((from, m.StartTime));
                    // The cursor never moves backward, so a block nested inside an earlier one
                    // adds nothing.
                    if (m.EndTime > from) from = m.EndTime;
                }
                // A piece that no block overlaps keeps its original instance rather than a clone.
                if (!touched)
                {
                    result.Add(piece);
                    continue;
                }
                // This keeps the tail after the last overlapping block. If that block runs past
                // the piece's end, there is no tail, and a fully overlapped piece disappears from
                // the result.
                if (from < piece.EndTime) slices.Add((from, piece.EndTime));

                foreach (var (start, end) in slices)
                {
                    var clipped = Clone(piece);
                    clipped.StartTime = start;
                    clipped.EndTime = end;
                    result.Add(clipped);
                }
            }
            return result;
        }

        /// <summary>
        /// True when <paramref name="mainBlock"/> is a non-idle block without a timesheet
        /// project that the day's displayed meetings cover completely, so no part of it
        /// would survive as its own block.
        /// </summary>
        public static bool IsCoveredRed(TimeBlock mainBlock, IEnumerable<TimeBlock> dayBlocks, DateTime now)
        {
            // Idle blocks and blocks with a project are never reported as fully covered, even if
            // meetings span them.
            if (mainBlock.IsIdle || TimeBlockPolicy.HasTimesheetProject(mainBlock)) return false;
            var meetings = DisplayMeetings(dayBlocks as IReadOnlyList<TimeBlock> ?? dayBlocks.ToList(), now);
            var uncovered = UncoveredPieces(mainBlock, meetings);
            // Null means the cover does not apply at all. Only an empty list means fully covered.
            return uncovered != null && uncovered.Count == 0;
        }

        /// <summary>
        /// The set of blocks among <paramref name="dayBlocks"/> that the displayed meetings
        /// cover completely: non-idle blocks without a timesheet project for which nothing
        /// is left once the covering meetings are subtracted.
        /// </summary>
        public static HashSet<TimeBlock> CoveredRedBlocks(IReadOnlyList<TimeBlock> dayBlocks, DateTime now)
        {
            var covered = new HashSet<TimeBlock>();
            var meetings = DisplayMeetings(dayBlocks, now);
            // With no display meetings, the empty set lets callers skip lookups.
            if (meetings.Count == 0) return covered;

            foreach (var b in dayBlocks)
            {
                if (b.IsIdle || TimeBlockPolicy.HasTimesheetProject(b)) continue;
                var uncovered = UncoveredPieces(b, meetings);
                if (uncovered != null && uncovered.Count == 0)
                    covered.Add(b);
            }
            return covered;
        }

        /// <summary>
        /// True when the cut display day still holds a piece that needs the user's
        /// allocation, ignoring blocks the displayed meetings cover completely.
        /// </summary>
        public static bool AnyNeedsUserAllocation(IEnumerable<TimeBlock> dayBlocks, DateTime now)
        {
            var raw = dayBlocks as IReadOnlyList<TimeBlock> ?? dayBlocks.ToList();
            var covered = CoveredRedBlocks(raw, now);
            // The covered set comes from the raw blocks using display meetings. Apply cuts only by
            // booked meetings, so a block covered just by closed unbooked meetings comes back
            // unchanged and is excluded here by set membership.
            return Apply(raw, now).Any(b => !covered.Contains(b) && TimeBlockPolicy.NeedsUserAllocation(b));
        }

        /// <summary>
        /// A meeting counts as detected only if it is in the meeting lane and also carries an
        /// automatic description. Other meeting-lane blocks neither cover nor get clipped.
        /// </summary>
        private static bool IsDetectedMeeting(TimeBlock b) =>
            TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b))
            && MeetingLaneRecorder.HasAutoDescription(b);

        /// <summary>
        /// An explicit choice the cover must not override: additional time, or a block
        /// whose confidence is "Manual".
        /// </summary>
        private static bool IsExplicitChoice(TimeBlock b)
        {
            if (b.IsAdditionalTime)
                return true;
            // A null confidence is treated as empty. Whitespace and case are ignored when matching
            // "Manual".
            return string.Equals((b.Confidence ?? "").Trim(), "Manual",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null project name and surrounding whitespace collapse to the same key, so "A " matches
        /// "a" under the case-insensitive comparison.
        /// </summary>
        private static string Key(string? project) => (project ?? "").Trim();

        private static List<TimeBlock> BookedMeetings(IReadOnlyList<TimeBlock> all, DateTime now)
            => all.Where(m => m.EndTime > m.StartTime
                              && !m.IsIdle
                              && IsDetectedMeeting(m)
                              && TimeBlockPolicy.IsReadyForOfficialTimesheet(m, now))
                .ToList();

        /// <summary>
        /// Detected meetings the display honors when cutting blocks apart: the booked
        /// meetings plus closed detected meetings that have no timesheet project yet.
        /// </summary>
        private static List<TimeBlock> DisplayMeetings(IReadOnlyList<TimeBlock> all, DateTime now)
            => all.Where(m => m.EndTime > m.StartTime
                              && !m.IsIdle
                              && IsDetectedMeeting(m)
                              && (TimeBlockPolicy.IsReadyForOfficialTimesheet(m, now)
                                  || (!TimeBlockPolicy.HasTimesheetProject(m)
                                      && TimeBlockPolicy.IsClosed(m, now))))
                .ToList();

        /// <summary>
        /// The parts of <paramref name="b"/> not covered by the given meetings, or null when
        /// the cover does not apply (idle or empty block, cover policy off for its start, a
        /// meeting block itself, an explicit choice, or no matching meeting overlaps it).
        ///
        /// A block without a timesheet project is covered by every overlapping meeting; a
        /// block with a project only by overlapping meetings that have the same project
        /// (trimmed, case-insensitive). Overlaps are clipped to the block's span.
        /// </summary>
        private static List<(DateTime Start, DateTime End)>? UncoveredPieces(TimeBlock b, List<TimeBlock> meetings)
        {
            if (b.IsIdle || b.EndTime <= b.StartTime) return null;
            if (!TimeBlockPolicy.MeetingCoverApplies(b.StartTime)) return null;
            if (TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b))) return null;
            if (IsExplicitChoice(b)) return null;

            // This flag means "no timesheet project", not IsIdle. Idle blocks have already
            // returned null above.
            var blockIdle = !TimeBlockPolicy.HasTimesheetProject(b);

            var coverage = new List<(DateTime Start, DateTime End)>();
            foreach (var m in meetings)
            {
                if (m.StartTime >= b.EndTime || m.EndTime <= b.StartTime) continue;
                var meetingIdle = !TimeBlockPolicy.HasTimesheetProject(m);
                // A block with a project is never covered by a meeting that has none. A block
                // without a project is covered by any overlapping meeting.
                if (!blockIdle && meetingIdle) continue; // project block: meetings without a project cover nothing
                var same = blockIdle || string.Equals(Key(m.ProjectName), Key(b.ProjectName), StringComparison.OrdinalIgnoreCase);
                if (!same) continue; // different projects never cover each other
                // Each overlap is clamped to the block's span. For example, a meeting from 8:50 to
                // 9:20 over a block from 9:00 to 10:00 contributes 9:00 to 9:20.
                var s = m.StartTime < b.StartTime ? b.StartTime : m.StartTime;
                var e = m.EndTime > b.EndTime ? b.EndTime : m.EndTime;
                coverage.Add((s, e));
            }
            // No matching overlap returns null rather than an empty list, so the caller keeps the
            // block untouched.
            if (coverage.Count == 0) return null;

            var pieces = new List<(DateTime Start, DateTime End)>();
            var cursor = b.StartTime;
            // The sort is required because the cursor only advances. Overlapping coverage is
            // merged the same way as in the clip sweep.
            foreach (var (cs, ce) in coverage.OrderBy(c => c.Start))
            {
                // The strict comparison means touching or overlapping coverage never produces a
                // zero-length piece.
                if (cs > cursor) pieces.Add((cursor, cs));
                if (ce > cursor) cursor = ce;
            }
            if (cursor < b.EndTime) pieces.Add((cursor, b.EndTime));
            return pieces;
        }

        private static TimeBlock Clone(TimeBlock b) => new()
        {
            Id = b.Id,
            LogicalBlockId = b.LogicalBlockId,
            DecisionChainId = b.DecisionChainId,
            Date = b.Date,
            StartTime = b.StartTime,
            EndTime = b.EndTime,
            ProjectName = b.ProjectName,
            Confidence = b.Confidence,
            IsConfirmed = b.IsConfirmed,
            Description = b.Description,
            IsAdditionalTime = b.IsAdditionalTime,
            AdditionalTimePercent = b.AdditionalTimePercent,
            AdditionalTimeReason = b.AdditionalTimeReason,
            AdditionalTimeInstructor = b.AdditionalTimeInstructor,
            AdditionalTimeDescription = b.AdditionalTimeDescription,
            IsIdle = b.IsIdle,
            Stage = b.Stage,
            Machine = b.Machine,
            Lane = b.Lane,
            Color = b.Color,
            RebuildBasisType = b.RebuildBasisType,
            RebuildBasisKey = b.RebuildBasisKey,
        };
    }
}
