using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// One row of the private-work view: an employee's private-work hours on one
/// day.
/// </summary>
public sealed record PrivateWorkDayRow(
    string Employee,
    DateTime Date,
    string Day,
    double Hours);

public static class PrivateWorkSummary
{
    public static List<PrivateWorkDayRow> Build(IEnumerable<TimesheetEntry> privateWorkEntries) =>
        (privateWorkEntries ?? [])
        .Where(e => e is not null && TimeBlockPolicy.IsPrivateWorkName(e.Project))
        .GroupBy(e => (Employee: e.Employee ?? "", Date: e.Date.Date))
        .Select(g => new PrivateWorkDayRow(
            g.Key.Employee, g.Key.Date, DayLabel(g.Key.Date), g.Sum(e => e.Hours)))
        .OrderBy(r => r.Employee, StringComparer.OrdinalIgnoreCase)
        .ThenBy(r => r.Date)
        .ToList();

    /// <summary>The cloud's rows unioned with this device's own CSV rows, by
    /// the same merge the unallocated summary uses.</summary>
    public static List<TimesheetEntry> Merge(
        IEnumerable<TimesheetEntry>? cloud,
        IEnumerable<TimesheetEntry>? ownCsv,
        string? ownName,
        string? employeeFilter) =>
        UnallocatedSummary.Merge(cloud, ownCsv, ownName, employeeFilter);

    /// <summary>The heading for the treatment status card. No recognised
    /// treatment shows the default, named as the fallback.</summary>
    public static string Heading(PrivateWorkTreatment? treatment) =>
        "Private work hours (own jobs in work hours, never on a project). Company rule: "
        + (treatment is null
            ? "could not be read, " + PrivateWork.TreatmentLabel(PrivateWorkTreatment.Unpaid) + " is assumed."
            : PrivateWork.TreatmentLabel(treatment.Value) + ".");

    public static string DayLabel(DateTime day) =>
        day.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture);
}
