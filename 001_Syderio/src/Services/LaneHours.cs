using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// The lane rule for hours: main-lane and meeting-lane time are both worked time, but where the
/// two run side by side the clock only passes once, so the overlap is double-booked and paid once.
/// </summary>
public static class LaneHours
{
    /// <summary>Main and meeting hours, and how much of them ran at the same time.</summary>
    public sealed record Summary(double MainHours, double MeetingHours, double DoubleBookedHours)
    {
        public double TotalHours => MainHours + MeetingHours;
        public double PayableHours => TotalHours - DoubleBookedHours;
    }

    /// <summary>The day's blocks, by lane.</summary>
    public static Summary FromBlocks(IReadOnlyList<TimeBlock> blocks)
    {
        double main = blocks.Where(b => !b.IsMeetingLane).Sum(b => b.Duration.TotalHours);
        double meeting = blocks.Where(b => b.IsMeetingLane).Sum(b => b.Duration.TotalHours);
        double clock = UnionHours(blocks.Select(b => (b.StartTime, b.EndTime)));
        return new Summary(main, meeting, Math.Max(0, main + meeting - clock));
    }

    /// <summary>One summary per employee over the entries.</summary>
    public static Dictionary<string, Summary> PerPerson(IEnumerable<TimesheetEntry> entries)
        => entries.GroupBy(e => e.Employee ?? "", StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key, g => FromEntries(g.ToList()), StringComparer.OrdinalIgnoreCase);

    /// <summary>Worked hours with double-booked time counted once, over all people.</summary>
    public static double PayableHours(IEnumerable<TimesheetEntry> entries)
        => PerPerson(entries).Values.Sum(s => s.PayableHours);

    /// <summary>Hours covered by the intervals, overlaps counted once.</summary>
    public static double UnionHours(IEnumerable<(DateTime Start, DateTime End)> intervals)
    {
        double hours = 0;
        DateTime? runStart = null, runEnd = null;
        foreach (var (start, end) in intervals.Where(i => i.End > i.Start).OrderBy(i => i.Start))
        {
            if (runEnd is { } e && start <= e)
            {
                if (end > e) runEnd = end;
                continue;
            }
            if (runStart is { } s && runEnd is { } re) hours += (re - s).TotalHours;
            runStart = start;
            runEnd = end;
        }
        if (runStart is { } ls && runEnd is { } le) hours += (le - ls).TotalHours;
        return hours;
    }

    /// <summary>"Main 6.5h + Meeting 1.5h = 8.0h", with the parallel part when there is one.</summary>
    public static string Describe(Summary s)
    {
        var text = string.Format(CultureInfo.InvariantCulture, "Main {0:F1}h + Meeting {1:F1}h = {2:F1}h",
            s.MainHours, s.MeetingHours, s.TotalHours);
        return s.DoubleBookedHours > 1e-4
            ? text + string.Format(CultureInfo.InvariantCulture, " ({0:F1}h at the same time, counted once)", s.DoubleBookedHours)
            : text;
    }

    private static Summary FromEntries(IReadOnlyList<TimesheetEntry> entries)
    {
        double main = entries.Where(e => !TimeBlockLane.IsMeeting(e.Lane)).Sum(e => e.Hours);
        double meeting = entries.Where(e => TimeBlockLane.IsMeeting(e.Lane)).Sum(e => e.Hours);
        var intervals = new List<(DateTime Start, DateTime End)>();
        double untimed = 0;
        foreach (var e in entries)
        {
            if (TimeSpan.TryParse(e.Start, CultureInfo.InvariantCulture, out var start)
                && TimeSpan.TryParse(e.End, CultureInfo.InvariantCulture, out var end))
            {
                var from = e.Date.Date + start;
                intervals.Add((from, from.AddHours(TimesheetDuration.HoursBetween(start, end))));
            }
            else untimed += e.Hours;
        }
        double clock = UnionHours(intervals) + untimed;
        return new Summary(main, meeting, Math.Max(0, main + meeting - clock));
    }
}
