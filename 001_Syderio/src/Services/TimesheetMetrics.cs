using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// The day ledger derived from the day's rows: the day total plus allocation lanes.
/// Recomputed per evaluation — never stored as progress state.
/// </summary>
public readonly record struct DayTotals(double Attendance, double Allocated, double Uncertain, double Unknown, double InProgress, double AmberUnconfirmed, double AmberCounted, double UnallocatedBooked = 0, double Clock = 0, double DoubleBooked = 0);

public static class TimesheetMetrics
{
    /// <summary>Sums the non-idle durations into day total + lanes, after meeting cover.
    /// AmberUnconfirmed is the raw Amber size, AmberCounted the part of it that is now ready
    /// for the official timesheet; UnallocatedBooked = Unknown-lane minutes where project
    /// selection is still possible. Clock = the union of the day's non-idle intervals BEFORE
    /// cover; DoubleBooked = attendance beyond that clock time.</summary>
    public static DayTotals ComputeDayTotals(IEnumerable<TimeBlock> blocks, DateTime now)
    {
        double attendance = 0, allocated = 0, uncertain = 0, unknown = 0, inProgress = 0;
        double amberUnconfirmed = 0, amberCounted = 0, unallocatedBooked = 0;
        var clockIntervals = new List<(DateTime Start, DateTime End)>();
        // Materialises the input once, because it is enumerated twice: for the raw clock intervals
        // and again by MeetingCover.Apply.
        var source = blocks as IReadOnlyList<TimeBlock> ?? blocks.ToList();
        foreach (var raw in source)
        {
            if (raw.IsIdle) continue;
            // Clock intervals come from the raw rows before cover, so overlapping blocks count
            // once here but twice in attendance.
            clockIntervals.Add((raw.StartTime, raw.EndTime));
        }

        // The ledger is computed over the cover-curated day.
        foreach (var block in MeetingCover.Apply(source, now))
        {
            if (block.IsIdle) continue;
            double minutes = block.Duration.TotalMinutes;
            attendance += minutes;
            // Amber minutes are tallied in full here; amberCounted below holds only the part that
            // is also ready for the official timesheet.
            bool amberLie = TimeBlockPolicy.IsAmberUnconfirmed(block);
            if (amberLie) amberUnconfirmed += minutes; // raw Amber size
            // The lanes are exclusive and checked in order: ready, then no project, then Amber and
            // not bookable, else in progress. Every non-idle minute lands in exactly one lane.
            if (TimeBlockPolicy.IsReadyForOfficialTimesheet(block, now))
            {
                allocated += minutes;
                if (amberLie) amberCounted += minutes;
            }
            else if (!TimeBlockPolicy.HasTimesheetProject(block))
            {
                unknown += minutes;
                // The actionable part of the Unknown lane — the user can still pick a project.
                if (TimeBlockPolicy.IsUnallocatedForTimesheet(block, now)) unallocatedBooked += minutes;
            }
            else if (amberLie && !TimeBlockPolicy.IsBookable(block))
            {
                uncertain += minutes;
            }
            else
            {
                inProgress += minutes;
            }
        }

        // UnionHours returns hours, so the result is scaled to minutes. For example, 9:00–10:00
        // and 9:30–10:30 give a 90-minute clock.
        double clockMinutes = LaneHours.UnionHours(clockIntervals) * 60d;
        // With that pair, attendance is 120 and the clock is 90, so DoubleBooked is 30. It is
        // floored at 0.
        return new DayTotals(attendance, allocated, uncertain, unknown, inProgress, amberUnconfirmed, amberCounted, unallocatedBooked,
            clockMinutes, Math.Max(0, attendance - clockMinutes));
    }

    /// <summary>Whole-number allocation percentage; 0 when there's nothing captured to measure.</summary>
    public static int AllocationPercentage(double allocatedMinutes, double uncertainMinutes, double unknownMinutes, double inProgressMinutes = 0)
    {
        // Negative inputs are clamped to 0 so they cannot shrink the denominator.
        double counted = Math.Max(0, allocatedMinutes) + Math.Max(0, uncertainMinutes)
            + Math.Max(0, unknownMinutes) + Math.Max(0, inProgressMinutes);
        if (counted <= 0) return 0;
        // For example, 45 allocated out of 60 counted gives 75. A half percent rounds up, and the
        // ratio is clamped so the result stays between 0 and 100.
        return (int)Math.Round(Math.Clamp(allocatedMinutes / counted, 0, 1) * 100, MidpointRounding.AwayFromZero);
    }

}
