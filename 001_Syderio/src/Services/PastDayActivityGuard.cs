using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// Decides, for a stored activity, whether the project stamped on it belongs to a
/// past day that an automatic rebuild should treat as settled.
/// </summary>
public static class PastDayActivityGuard
{
    /// <summary>True when the activity carries a project, lies on a day before
    /// <paramref name="today"/> (both as yyyy-MM-dd), and the rebuild was not
    /// started by the user.</summary>
    public static bool KeepsStampedProject(ActivityRecord activity, string today, bool userInitiated)
    {
        if (userInitiated) return false;
        if (string.IsNullOrWhiteSpace(activity.ProjectName)) return false;
        // Ordinal comparison gives date order only while both sides are yyyy-MM-dd; a null or
        // blank date sorts first and counts as past.
        return string.CompareOrdinal((activity.Date ?? "").Trim(), (today ?? "").Trim()) < 0;
    }
}
