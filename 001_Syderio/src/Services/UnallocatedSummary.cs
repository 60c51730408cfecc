using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Services;

/// <summary>One person's Unallocated time over the report period.</summary>
public sealed record UnallocatedPeriodRow(string Employee, int Days, double Hours);

/// <summary>
/// Unallocated time per person for the reports: the cloud's rows for the team joined with this
/// device's own CSV rows.
/// </summary>
public static class UnallocatedSummary
{
    /// <summary>
    /// The cloud rows and the own CSV rows as one list, a row both hold counted once (the own CSV
    /// copy kept), narrowed to <paramref name="employeeFilter"/> unless it is "(All)" or blank.
    /// Own rows without an employee are the own user's.
    /// </summary>
    public static List<TimesheetEntry> Merge(
        IEnumerable<TimesheetEntry>? cloud,
        IEnumerable<TimesheetEntry>? ownCsv,
        string? ownName,
        string? employeeFilter)
    {
        var merged = new List<TimesheetEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in ownCsv ?? [])
        {
            if (e is null) continue;
            if (string.IsNullOrWhiteSpace(e.Employee)) e.Employee = ownName ?? "";
            if (seen.Add(Key(e))) merged.Add(e);
        }
        foreach (var e in cloud ?? [])
        {
            if (e is null) continue;
            if (seen.Add(Key(e))) merged.Add(e);
        }

        bool all = string.IsNullOrWhiteSpace(employeeFilter) || employeeFilter == "(All)";
        return all
            ? merged
            : merged.Where(e => string.Equals(e.Employee, employeeFilter, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>One row per person: the days with Unallocated time and its hours.</summary>
    public static List<UnallocatedPeriodRow> Build(IEnumerable<TimesheetEntry> entries)
        => entries.Where(e => e is not null && e.Hours > 0)
            .GroupBy(e => e.Employee ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => new UnallocatedPeriodRow(g.Key, g.Select(e => e.Date.Date).Distinct().Count(),
                Math.Round(g.Sum(e => e.Hours), 2)))
            .OrderBy(r => r.Employee, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static string Key(TimesheetEntry e)
        => string.Join("|", e.Employee?.Trim(), e.Date.ToString("yyyy-MM-dd"), e.Start?.Trim(), e.End?.Trim(),
            e.Project?.Trim(), Syderio.Models.TimeBlockLane.Normalize(e.Lane));
}
