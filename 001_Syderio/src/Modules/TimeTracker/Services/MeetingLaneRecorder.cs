using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Writes the meeting detection's observations on the day as a parallel
/// "meeting" block. The block comes into being with the call, grows while the
/// call runs and is cut back to the calendar end once that is known. Other
/// meeting bars of the day cap the block and are never restructured.
/// Confirmed rows are never touched.
/// </summary>
public sealed class MeetingLaneRecorder
{
    public const string DescriptionPrefix = "Meeting: ";

    /// <summary>
    /// Two detected calls this close together are treated as one continuous
    /// call.
    /// </summary>
    public static readonly TimeSpan MergeGap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Added to the calendar end before a block is cut back to it.
    /// </summary>
    public static readonly TimeSpan CalendarEndGrace = TimeSpan.FromMinutes(15);

    private readonly SyderioDatabase _db;
    private readonly Func<int> _slotMinutes;
    private long _blockId;
    private DateTime? _calendarCap;

    /// <summary>
    /// The calendar end (plus grace) the current call is capped at. Null until
    /// one is known, and cleared again by an observed event.
    /// </summary>
    public DateTime? CalendarCap => _calendarCap;

    public MeetingLaneRecorder(SyderioDatabase db, Func<int> slotMinutes)
    {
        _db = db;
        _slotMinutes = slotMinutes;
    }

    /// <summary>
    /// The block a call currently writes on, 0 while no call is active.
    /// </summary>
    public long CurrentBlockId => _blockId;

    /// <summary>
    /// Cuts a detected meeting block back to its slot-rounded calendar end
    /// plus grace. When the block is the current call's, the end is kept as
    /// the cap for later events. Returns the block when it was cut, null
    /// otherwise.
    /// </summary>
    public TimeBlock? CapAtCalendarEnd(long blockId, string date, DateTime itemEnd)
    {
        var end = itemEnd + CalendarEndGrace;
        try
        {
            var b = _db.GetBlocksForDate(date).FirstOrDefault(x => x.Id == blockId);
            // A calendar end at or before the block's start would leave nothing, so nothing is
            // cut.
            if (b is null || !IsDetectedMeetingBlock(b) || end <= b.StartTime) return null;
            // The cap is stored even when no cut follows, so later events of the current call
            // cannot grow the block past the calendar end.
            if (blockId == _blockId) _calendarCap = end;
            // The cut is rounded up to the slot grid. Example: with 15-minute slots, end 10:30
            // plus grace is 10:45, so the cut is 10:45; end 10:35 plus grace is 10:50, so the cut
            // is 11:00.
            var cut = CaptureSettingsPolicy.RoundUpToSlot(end, Math.Max(1, _slotMinutes()));
            // A block that already ends at or before the rounded end is left alone; the cut only
            // ever shortens.
            if (b.EndTime <= cut) return null;
            b.EndTime = cut;
            _db.UpdateBlock(b, new TimeBlockMutationContext(
                "meeting_calendar_end", "system", null, "meeting_lane",
                itemEnd.ToString("HH:mm")));
            Logger.Info($"[MeetingLane] {date}: block cut at the calendar end, {b.StartTime:HH:mm}-{b.EndTime:HH:mm}.");
            return b;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[MeetingLane] calendar end not applied: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A meeting bar the detection wrote and the user has not confirmed.
    /// </summary>
    public static bool IsDetectedMeetingBlock(TimeBlock b) =>
        TimeBlockLane.IsMeeting(b.Lane) && !b.IsConfirmed &&
        (b.Description ?? "").StartsWith(DescriptionPrefix, StringComparison.Ordinal);

    /// <summary>
    /// A meeting bar whose description still comes from the detection
    /// ("Meeting: ...") and so may be maintained automatically.
    /// </summary>
    public static bool HasAutoDescription(TimeBlock b) =>
        TimeBlockLane.IsMeeting(b.Lane) &&
        (b.Description ?? "").StartsWith(DescriptionPrefix, StringComparison.Ordinal);

    public static bool UpdateDescription(SyderioDatabase db, long blockId, string date,
        string? description, DateTime today)
    {
        // Descriptions are maintained only on today's blocks; id 0 stands for no block.
        if (blockId == 0 || date != today.ToString("yyyy-MM-dd")) return false;
        try
        {
            var b = db.GetBlocksForDate(date).FirstOrDefault(x => x.Id == blockId);
            // A block whose description no longer starts with the prefix was renamed and is left
            // alone. An unchanged description skips the write.
            if (b is null || !HasAutoDescription(b) || b.Description == description) return false;
            b.Description = description;
            db.UpdateBlock(b, new TimeBlockMutationContext(
                "meeting_detail", "system", null, "meeting_lane", description));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[MeetingLane] description not updated: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Writes a project decision onto a detected meeting row; with onlyIfRed
    /// only onto a row that has no project yet.
    /// </summary>
    public static bool ApplyProjectDecision(SyderioDatabase db, long blockId, string date,
        MeetingProjectDecision decision, bool onlyIfRed)
    {
        try
        {
            var b = db.GetBlocksForDate(date).FirstOrDefault(x => x.Id == blockId);
            if (b is null || !IsDetectedMeetingBlock(b)) return false;
            // With onlyIfRed, a row that already has a project keeps it.
            if (onlyIfRed && !string.IsNullOrWhiteSpace(b.ProjectName)) return false;
            // When the same project (compared ignoring case) and the same confidence are already
            // stored, nothing is written and no history entry is added.
            if (string.Equals(b.ProjectName, decision.Project, StringComparison.OrdinalIgnoreCase) &&
                b.Confidence == decision.Confidence) return false;
            b.ProjectName = decision.Project;
            b.Confidence = decision.Confidence;
            db.UpdateBlock(b, new TimeBlockMutationContext(
                "meeting_project", decision.Confidence == "Learned" ? "system" : "ai",
                null, decision.Confidence == "Learned" ? "learned_rule" : "meeting_evidence",
                decision.Basis.Length > 0 ? decision.Basis : decision.Reason));
            Logger.Info($"[MeetingLane] {date} {b.StartTime:HH:mm}-{b.EndTime:HH:mm}: {decision.Project ?? "red"} ({decision.Confidence}, {decision.Reason}).");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[MeetingLane] project decision not stored: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Whether two consecutive calls are one continuous detected block: the
    /// later call follows the earlier one within the gap, both are detected
    /// blocks, no other meeting block lies in between and both belong to the
    /// same meeting. Returns the surviving block, null otherwise.
    /// </summary>
    public TimeBlock? TryMergeIntoEarlier(long laterId, string date,
        MeetingCalendarEvent? best, string? specificTitle)
    {
        try
        {
            var meetings = _db.GetBlocksForDate(date)
                .Where(b => TimeBlockLane.IsMeeting(b.Lane)).ToList();
            var later = meetings.FirstOrDefault(b => b.Id == laterId);
            if (later is null || !IsDetectedMeetingBlock(later) ||
                MeetingDescription.IsCalendarFill(later.Description)) return null;
            var earlier = meetings
                .Where(b => b.Id != later.Id && IsDetectedMeetingBlock(b) &&
                            !MeetingDescription.IsCalendarFill(b.Description) &&
                            b.EndTime <= later.StartTime &&
                            later.StartTime - b.EndTime <= MergeGap)
                .OrderByDescending(b => b.EndTime)
                .FirstOrDefault();
            if (earlier is null) return null;
            // Any other meeting bar that overlaps the span between the earlier end and the later
            // start blocks the merge, so a foreign bar never ends up inside the merged block.
            if (meetings.Any(b => b.Id != earlier.Id && b.Id != later.Id &&
                                  b.StartTime < later.StartTime && b.EndTime > earlier.EndTime))
                return null;
            // Two calls a few minutes apart only merge when they belong to
            // the same meeting.
            if (!MeetingRepick.IsSameCall(earlier.Description, best, specificTitle)) return null;
            var ctx = new TimeBlockMutationContext("meeting_merge", "system", null,
                "meeting_lane", date);
            // The merged end is the later of the two ends, so a later block that was already cut
            // back can never shorten the earlier one.
            var mergedEnd = later.EndTime > earlier.EndTime ? later.EndTime : earlier.EndTime;
            // The later block is deleted before the earlier one is extended, so the two never
            // overlap in storage. A failure between the two steps leaves only the earlier block at
            // its old end.
            _db.DeleteBlock(later.Id, ctx);
            earlier.EndTime = mergedEnd;
            _db.UpdateBlock(earlier, ctx);
            // If the call was writing on the deleted block, it carries on with the surviving one,
            // so the next event extends that block instead of starting a fresh one.
            if (_blockId == later.Id) _blockId = earlier.Id;
            Logger.Info($"[MeetingLane] {date}: two calls of the same meeting merged into {earlier.StartTime:HH:mm}-{earlier.EndTime:HH:mm}.");
            return earlier;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[MeetingLane] merge failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A meeting interval fit to the slot grid: the start rounded down, the end
    /// rounded up, at least one slot long. The end stays within its day, since
    /// blocks never cross midnight (the same rule as the other lanes).
    /// </summary>
    public static (DateTime Start, DateTime End) PlanInterval(
        DateTime start, DateTime end, int slotMinutes)
    {
        var s = CaptureSettingsPolicy.RoundDownToSlot(start, slotMinutes);
        var e = CaptureSettingsPolicy.RoundUpToSlot(end, slotMinutes);
        // A zero-length or inverted interval still becomes one slot long. Example: 10:07 to 10:07
        // with 15-minute slots gives 10:00 to 10:15.
        if (e <= s) e = s.AddMinutes(slotMinutes);
        var endOfDay = s.Date.AddDays(1);
        // The end is clamped to the next midnight, so a block never crosses into the following
        // day.
        if (e > endOfDay) e = endOfDay;
        return (s, e);
    }

    /// <summary>
    /// Applies one detection event. Returns the block as it stands, or null
    /// when this call records nothing (outside the scope, or the day already
    /// sealed).
    /// </summary>
    public TimeBlock? Apply(MeetingLaneEvent ev)
    {
        if (!TimeBlockPolicy.ParallelLaneOpen(ev.End)) return null;
        // A started call clears any cap from an earlier call before the end is worked out.
        if (ev.Kind == MeetingLaneEventKind.Started) _calendarCap = null;

        var laneStart = ev.Start < TimeBlockPolicy.ParallelLaneFrom
            ? TimeBlockPolicy.ParallelLaneFrom : ev.Start;
        // The calendar cap only shortens the block: it is ignored when it lies at or before the
        // lane start or when the event already ends before it. Example: cap 10:45, event end
        // 11:10, the end becomes 10:45.
        var end = _calendarCap is { } cap && cap > laneStart && ev.End > cap
            ? cap : ev.End;
        // A call reaching past midnight continues as a fresh block on the
        // new day.
        if (end.Date > laneStart.Date)
        {
            // The new day's part starts at its midnight, so no block crosses midnight.
            laneStart = end.Date;
            // The old block is dropped only when it sits on the event's start day; a block already
            // on the new day keeps being extended.
            if (_blockId != 0 && _db.GetBlocksForDate(
                    ev.Start.ToString("yyyy-MM-dd"))
                .Any(b => b.Id == _blockId))
                _blockId = 0; // a fresh block on the new day
        }

        var (start, newEnd) = PlanInterval(laneStart, end, Math.Max(1, _slotMinutes()));
        // The lane floor holds for the rounded start as well.
        if (start < TimeBlockPolicy.ParallelLaneFrom)
            start = TimeBlockPolicy.ParallelLaneFrom;
        var date = start.ToString("yyyy-MM-dd");

        var meetings = _db.GetBlocksForDate(date)
            .Where(b => TimeBlockLane.IsMeeting(b.Lane)).ToList();

        // This call already has a block.
        TimeBlock? mine = _blockId != 0
            ? meetings.FirstOrDefault(b => b.Id == _blockId && IsDetectedMeetingBlock(b))
            : null;
        // Otherwise an overlapping detected block is taken over; where the
        // name pick applies, only one that is no calendar fill and belongs to
        // the same call.
        var namePick = TimeBlockPolicy.MeetingNamePickApplies(ev.Start, null);
        if (mine is null)
            mine = meetings.FirstOrDefault(b =>
                IsDetectedMeetingBlock(b) &&
                b.StartTime <= newEnd && b.EndTime >= start &&
                (!namePick ||
                 (!MeetingDescription.IsCalendarFill(b.Description) &&
                  MeetingRepick.IsSameCall(b.Description, null, ev.Session.Title))));
        if (mine is not null)
        {
            // An existing block keeps its start; the end has to cover the call.
            if (mine.StartTime < start) start = mine.StartTime;
            if (mine.EndTime > newEnd) newEnd = mine.EndTime;
        }

        // Other meeting bars of the day cap the block; they are never
        // restructured.
        foreach (var other in meetings.Where(b => mine is null || b.Id != mine.Id)
                     .OrderBy(b => b.StartTime))
        {
            // Bars are visited by start time. A bar already running at the start pushes the start
            // to its end; a bar starting later pulls the end back to its start.
            if (other.StartTime <= start && other.EndTime > start)
                start = other.EndTime; // the other call is in progress
            else if (other.StartTime > start && other.StartTime < newEnd)
                newEnd = other.StartTime; // the other call comes later
        }
        // When other bars cover the whole interval, nothing is written and the current block id
        // stays as it was.
        if (newEnd <= start) return null; // swallowed completely

        var description = MeetingDescription.Build(ev.Session.Title, ev.Session.App, null);
        try
        {
            if (mine is null)
            {
                var block = new TimeBlock
                {
                    Date = date, StartTime = start, EndTime = newEnd,
                    ProjectName = null, Confidence = "Unknown",
                    Description = description, Lane = "meeting",
                    Machine = Environment.MachineName
                };
                _db.InsertBlock(block, new TimeBlockMutationContext(
                    "meeting_detected", "system", null, "meeting_lane",
                    ev.Session.App));
                // The id comes from the insert; the current call writes on this block from now on.
                _blockId = block.Id;
                Logger.Info($"[MeetingLane] {ev.Session.App} call from {start:HH:mm}: meeting block created.");
                mine = block;
            }
            else if (mine.StartTime != start || mine.EndTime != newEnd)
            {
                mine.StartTime = start;
                mine.EndTime = newEnd;
                _db.UpdateBlock(mine, new TimeBlockMutationContext(
                    "meeting_detected", "system", null, "meeting_lane",
                    ev.Session.App));
                _blockId = mine.Id;
            }
            else
            {
                _blockId = mine.Id;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[MeetingLane] block not written: {ex.Message}");
            return null;
        }

        // An ended call clears the current block, so the next call starts its own block or takes
        // over an overlapping one.
        if (ev.Kind == MeetingLaneEventKind.Ended) _blockId = 0;
        return mine;
    }
}
