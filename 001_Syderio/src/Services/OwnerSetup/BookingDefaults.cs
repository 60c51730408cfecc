using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Services.OwnerSetup;

/// <summary>
/// One practical default for the booking dropdown.
/// </summary>
public sealed record BookingDefault(string Name, bool Ticked, bool Locked);

/// <summary>
/// The practical booking defaults.
/// </summary>
public static class BookingDefaults
{
    public const string Leave = "Leave";
    public const string PublicHoliday = "Public Holiday";
    public const string BreakPrivate = "Break/Private";

    public const string UnallocatedCloudOnly = "Unallocated";

    public const string BookingsDepartment = "General";

    public const string ProjectsDepartment = "Projects";

    /// <summary>
    /// True when <paramref name="name"/> is one of the locked built-in bookings.
    /// </summary>
    public static bool IsLocked(string? name) => All.Any(b => b.Locked && string.Equals(b.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Why <paramref name="name"/> cannot become a project name, or null when it can.
    /// </summary>
    public static string? NameProblem(string name)
    {
        var s = name?.Trim() ?? "";
        // Names longer than 300 characters, blank names and names with control characters are
        // rejected before any reserved-name check.
        if (s.Length == 0 || s.Length > 300 || s.Any(char.IsControl))
            return "This name cannot be used as a project name.";
        // Unallocated is checked on its own because it is not in All, so IsLocked never covers it.
        if (string.Equals(s, UnallocatedCloudOnly, StringComparison.OrdinalIgnoreCase))
            return "The app uses this name itself. Rename the folder first.";
        // Locked built-in names are accepted before the reserved-name policy runs, so that policy
        // can never reject them.
        if (IsLocked(s)) return null;
        return ProjectCandidatePolicy.IsReservedName(s) ? "The app uses this name itself. Rename the folder first." : null;
    }

    /// <summary>
    /// Only the Leave, Public Holiday and Break/Private entries are locked. IsLocked and
    /// NameProblem both read this list.
    /// </summary>
    public static readonly IReadOnlyList<BookingDefault> All = new List<BookingDefault>
    {
        new("Admin", Ticked: true, Locked: false),
        new("Finance", Ticked: true, Locked: false),
        new("Meetings", Ticked: true, Locked: false),
        new("Training", Ticked: true, Locked: false),
        new(Leave, Ticked: true, Locked: true),
        new(PublicHoliday, Ticked: true, Locked: true),
        new(BreakPrivate, Ticked: true, Locked: true),
        new("Tenders", Ticked: false, Locked: false),
        new("Systems", Ticked: false, Locked: false),
        new("Marketing", Ticked: false, Locked: false),
        new("Personnel", Ticked: false, Locked: false),
    };
}
