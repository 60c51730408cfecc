using Syderio.Models;

namespace Syderio.Services;

/// <summary>A drop that would land on a confirmed block and/or a meeting.</summary>
/// <param name="Conflicts">What the drop would sit on top of, in time order.</param>
/// <param name="BookBothLane">The lane the work would go to under BookBoth, or null
/// when neither lane is free there and booking both is not possible.</param>
public sealed record ParallelDropQuestion(
    IReadOnlyList<TimeBlock> Conflicts,
    string? BookBothLane)
{
    /// <summary>True when "tuck it into the other lane" is on offer.</summary>
    public bool OfferBookBoth => BookBothLane != null;
}

/// <summary>One block that does not fit around the dropped one.</summary>
/// <param name="Pieces">What is left of it. Empty means it is simply gone: the new
/// work is taking its place.</param>
public sealed record LaneTrim(TimeBlock Original, IReadOnlyList<(DateTime Start, DateTime End)> Pieces);

/// <summary>Everything that has to happen when a parallel drop is accepted.</summary>
public sealed record ParallelDropPlan(TimeBlock Dropped, IReadOnlyList<LaneTrim> Trims);

/// <summary>
/// The rule for dragging a block onto a day that already has work in the same lane.
///
/// The point of the two lanes is that the main lane and the meeting lane really do
/// go on at the same time, so normally nothing is in the way: the meeting goes in
/// the meeting lane and the rest of the day stays untouched. When the drop does land
/// on something, the view asks and comes to this class for the rows.
///
/// Under TrimExisting a confirmed block (or anything in the meeting lane) is the one
/// that gives way: it is cut around the dropped block and any piece that is left
/// over is kept. Under BookBoth nothing is cut; the dropped block moves to the
/// other lane.
/// </summary>
public static class ParallelDropPolicy
{
    /// <summary>A sliver left from a cut is not worth a row.</summary>
    private static readonly TimeSpan MinPiece = TimeSpan.FromMinutes(1);

    /// <summary>Work that counts as work. Idle is not there.</summary>
    public static bool IsBooked(TimeBlock b) =>
        !b.IsIdle && (b.IsConfirmed || b.IsAdditionalTime || TimeBlockPolicy.HasTimesheetProject(b));

    /// <summary>
    /// Half-open overlap: a block that ends exactly where the drop starts, or starts exactly where
    /// it ends, does not count as in the way.
    /// </summary>
    private static bool Overlaps(TimeBlock a, DateTime start, DateTime end) =>
        a.StartTime < end && a.EndTime > start;

    /// <summary>
    /// A moved block is matched by reference or by a positive id, so the copy of it still in the
    /// day list is not taken as its own conflict; an id of zero or below never matches.
    /// </summary>
    private static bool IsSelf(TimeBlock b, TimeBlock dropped, long movedId) =>
        ReferenceEquals(b, dropped) || (movedId > 0 && b.Id == movedId);

    /// <summary>
    /// Anything that is not the meeting lane, null included, counts as main, so the other lane of
    /// main or null is always meeting.
    /// </summary>
    private static string OtherLane(string lane) =>
        TimeBlockLane.IsMeeting(lane) ? "main" : "meeting";

    /// <summary>What the dropped block would currently sit on top of, in the given
    /// lane. In the meeting lane anything that is not idle counts; in the main lane
    /// only booked work does.</summary>
    public static IReadOnlyList<TimeBlock> BookedInLane(
        TimeBlock dropped, long movedId, IEnumerable<TimeBlock> day, string lane) =>
        day.Where(b => !IsSelf(b, dropped, movedId)
                       && !b.IsIdle
                       && (IsBooked(b) || TimeBlockLane.IsMeeting(lane))
                       && TimeBlockLane.Same(TimeBlockPolicy.EffectiveLane(b), lane)
                       && Overlaps(b, dropped.StartTime, dropped.EndTime))
           .OrderBy(b => b.StartTime)
           .ToList();

    /// <summary>Asks, or returns null when the parallel lane is not open or nothing
    /// is in the way in the dropped block's own lane. BookBoth is only offered when
    /// the other lane is free there.</summary>
    public static ParallelDropQuestion? Ask(TimeBlock dropped, long movedId, IEnumerable<TimeBlock> day)
    {
        if (!TimeBlockPolicy.ParallelLaneOpen(dropped.StartTime))
            return null;

        // The day is read twice below, once per lane, so a lazy sequence is materialised once
        // rather than enumerated twice.
        var blocks = day as IList<TimeBlock> ?? day.ToList();
        var lane = TimeBlockPolicy.EffectiveLane(dropped);
        var conflicts = BookedInLane(dropped, movedId, blocks, lane);
        if (conflicts.Count == 0) return null;

        // BookBoth only ever means the other lane, and only when that lane really is
        // free there. Saying yes to it when both lanes are taken would not book
        // anything, so it is simply not offered.
        var other = OtherLane(lane);
        // The other lane is judged by the same rule as the own lane: in the meeting lane any
        // non-idle block blocks it, in main only booked work does.
        var otherFree = BookedInLane(dropped, movedId, blocks, other).Count == 0;

        return new ParallelDropQuestion(conflicts, otherFree ? other : null);
    }

    /// <summary>
    /// What to do about a drop, resolved from the user's choice. Returns null for
    /// Cancel, which is the signal for the view to put the block back.
    ///
    /// This is the one place that decides when the lane word is written, under every
    /// choice. Main and null are the same lane but they do not compare ordinally, so
    /// a choice that wrote the word only in one branch would leave the stored lane
    /// depending on which answer came back first.
    /// </summary>
    public static ParallelDropPlan? Plan(
        TimeBlock dropped, long movedId, IEnumerable<TimeBlock> day, ParallelDropChoice choice)
    {
        if (choice == ParallelDropChoice.Cancel) return null;

        var blocks = day as IList<TimeBlock> ?? day.ToList();

        if (choice == ParallelDropChoice.BookBoth)
        {
            // Re-resolved rather than trusted from the drop that opened the question:
            // the other lane may have filled up while the question was on screen.
            var question = Ask(dropped, movedId, blocks);
            // Nothing is in the way any more, so the block stays in its own lane and its stored
            // lane word is not touched.
            if (question == null) return new ParallelDropPlan(dropped, Array.Empty<LaneTrim>());
            // Null here makes the view put the block back, the same as Cancel.
            if (!question.OfferBookBoth) return null;   // both lanes taken: treat as Cancel

            dropped.Lane = question.BookBothLane!;
            return new ParallelDropPlan(dropped, Array.Empty<LaneTrim>());
        }

        var lane = TimeBlockPolicy.EffectiveLane(dropped);
        // Written even when unchanged, so a null lane becomes "main" and the stored word no longer
        // depends on which choice was taken.
        dropped.Lane = lane;

        var trims = new List<LaneTrim>();
        foreach (var clash in BookedInLane(dropped, movedId, blocks, lane))
        {
            // Only confirmed work, or anything in the meeting lane, is cut around
            // the dropped block. Other work in the way gets no trim.
            var keep = clash.IsConfirmed || clash.IsAdditionalTime || TimeBlockLane.IsMeeting(lane);
            // Booked work that is only a timesheet-project match is passed over: it gets no trim
            // and stays where it is, overlapping the dropped block.
            if (!keep) continue;

            // An empty remainder means the clash lies wholly under the drop and is removed.
            trims.Add(new LaneTrim(clash,
                                   Remainder(clash.StartTime, clash.EndTime, dropped.StartTime, dropped.EndTime)));
        }
        return new ParallelDropPlan(dropped, trims);
    }

    /// <summary>
    /// What is left of [<paramref name="start"/>, <paramref name="end"/>) after
    /// [<paramref name="cutStart"/>, <paramref name="cutEnd"/>) is removed. One piece
    /// when the cut bites an end, two when it sits in the middle, none when the block
    /// is wholly inside the cut.
    ///
    /// A piece under a minute is not worth a row: it is a block the user can neither
    /// see nor do anything with, and it would be booked next to a 09:31 that was meant
    /// to end at 09:30.
    /// </summary>
    public static IReadOnlyList<(DateTime Start, DateTime End)> Remainder(
        DateTime start, DateTime end, DateTime cutStart, DateTime cutEnd)
    {
        var pieces = new List<(DateTime, DateTime)>();
        // Also covers cuts that only touch an edge, since the ranges are half-open.
        if (cutEnd <= start || cutStart >= end)
        {
            // Nothing to cut.
            pieces.Add((start, end));
            return pieces;
        }

        // Example: 09:00 to 10:00 cut by 09:00:30 to 09:45 leaves a 30-second head, which is
        // dropped, and keeps 09:45 to 10:00.
        if (cutStart > start && cutStart - start >= MinPiece) pieces.Add((start, cutStart));
        if (cutEnd < end && end - cutEnd >= MinPiece) pieces.Add((cutEnd, end));
        return pieces;
    }
}
