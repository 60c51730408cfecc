using System.Collections.Generic;
using System.Linq;

namespace Syderio.Services;

/// <summary>
/// The normal/additional split of reported hours. An additional-time entry adds its percentage
/// of its hours as additional time (4h at 50% is 2h additional); the rest of its hours, and every
/// other entry's hours, are normal.
/// </summary>
public static class ReportHours
{
    public static double Additional(TimesheetEntry e)
        => e.IsAdditionalTime ? e.Hours * e.AdditionalPct / 100.0 : 0;

    public static double Normal(TimesheetEntry e) => e.Hours - Additional(e);

    /// <summary>Normal, additional and total hours of the entries.</summary>
    public static (double Normal, double Additional, double Total) Split(IEnumerable<TimesheetEntry> entries)
    {
        double normal = 0, additional = 0, total = 0;
        foreach (var e in entries)
        {
            additional += Additional(e);
            normal += Normal(e);
            total += e.Hours;
        }
        return (normal, additional, total);
    }
}
