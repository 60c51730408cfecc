using System;
using System.Collections.Generic;
using System.Globalization;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// The month CSV's line form of a block, and the header that goes with it.
/// </summary>
public partial class TimesheetSync
{
    /// <summary>A full copy of a block, so a queued or trimmed copy never shares the caller's instance.</summary>
    internal static TimeBlock CloneBlock(TimeBlock source) => new()
    {
        Id = source.Id,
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
        Description = source.Description,
        Stage = source.Stage,
        Machine = source.Machine,
        LogicalBlockId = source.LogicalBlockId,
        DecisionChainId = source.DecisionChainId,
        Lane = source.Lane,
        RebuildBasisType = source.RebuildBasisType,
        RebuildBasisKey = source.RebuildBasisKey,
        Color = source.Color,
    };

    /// <summary>
    /// One month-CSV line, in the column order of the header. A block without a machine is
    /// written as this machine's; the lane column is written on days the parallel lane exists.
    /// </summary>
    private string FormatCsvLine(TimeBlock b)
    {
        var fields = new List<string>
        {
            b.Date,
            b.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture),
            b.EndTime.ToString("HH:mm", CultureInfo.InvariantCulture),
            EscapeCsv(b.ProjectName ?? ""),
            EscapeCsv(b.Description ?? ""),
            EscapeCsv(b.Confidence ?? ""),
            b.IsAdditionalTime ? "Yes" : "No",
            b.AdditionalTimePercent.ToString("0.##", CultureInfo.InvariantCulture),
            EscapeCsv(b.AdditionalTimeReason ?? ""),
            EscapeCsv(b.AdditionalTimeInstructor ?? ""),
            EscapeCsv(b.AdditionalTimeDescription ?? ""),
            b.Stage?.ToString(CultureInfo.InvariantCulture) ?? "",
            EscapeCsv(string.IsNullOrWhiteSpace(b.Machine) ? MachineName() : b.Machine.Trim()),
        };
        if (TimeBlockPolicy.ParallelLaneDay(b.Date))
            fields.Add(TimeBlockPolicy.EffectiveLane(b));
        return string.Join(",", fields);
    }

    /// <summary>
    /// The lane a line belongs to: its lane column, read only where the parallel lane was open
    /// at the row's start; every other line is main.
    /// </summary>
    private static string CsvLineLane(string line)
    {
        var fields = ParseCsvLine(line);
        if (fields.Length < 14
            || !DateTime.TryParseExact(fields[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            || !TimeSpan.TryParse(fields[1].Trim(), CultureInfo.InvariantCulture, out var start)
            || !TimeBlockPolicy.ParallelLaneOpen(day + start))
            return TimeBlockLane.Main;
        return TimeBlockLane.Normalize(fields[13].Trim().Trim('"'));
    }

    /// <summary>The header a new month file starts with for a row of this date.</summary>
    private static string MonthlyHeaderFor(string date)
        => TimeBlockPolicy.ParallelLaneDay(date) ? MonthlyCsvHeaderWithLane : MonthlyCsvHeader;

    /// <summary>
    /// Lines of a parallel-lane day carry the lane column, so a file still headed without it gets
    /// the lane header.
    /// </summary>
    private static void EnsureLaneHeader(List<string> lines, string date)
    {
        if (!TimeBlockPolicy.ParallelLaneDay(date) || lines.Count == 0) return;
        if (lines[0].StartsWith("Date,", StringComparison.Ordinal) && ParseCsvLine(lines[0]).Length < 14)
            lines[0] = MonthlyCsvHeaderWithLane;
    }

    /// <summary>Private work goes to the shared file under its own name and never with its detail.</summary>
    private static TimeBlock AsPrivateWorkLine(TimeBlock b)
    {
        var line = CloneBlock(b);
        line.ProjectName = PrivateWork.Name;
        line.Description = PrivateWork.FixedDescription;
        return line;
    }

    /// <summary>Closed time nobody allocated, written as an Unallocated line.</summary>
    private static TimeBlock AsUnallocatedLine(TimeBlock b)
    {
        var line = CloneBlock(b);
        line.ProjectName = TimeBlockPolicy.UnallocatedProjectName;
        line.Confidence = "Unknown";
        line.IsConfirmed = false;
        return line;
    }
}
