using System.Globalization;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// Keeps a rebuild of a past day from overwriting blocks that were already stored
/// for it. A stored block that carries a timesheet project is a fact about that
/// hour, and the rebuild does not get to change it.
/// </summary>
public static class PastDayBlockGuard
{
    /// <summary>Yesterday and earlier only, and never for a rebuild the user started.
    /// Today and the future still get a fresh rebuild.</summary>
    public static bool Applies(string date, DateTime today, bool userInitiated)
    {
        // A rebuild the user started always replaces past blocks.
        if (userInitiated) return false;
        // A date that is null, blank or not exactly yyyy-MM-dd makes the guard stand aside, so the
        // rebuild goes through.
        if (!DateTime.TryParseExact(
                (date ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            return false;
        // Only the date parts are compared, so any time of day on yesterday's date still counts as
        // past.
        return d.Date < today.Date;
    }

    /// <summary>True when the rebuilt block is allowed to replace the stored one.
    /// False only when the stored block carries a timesheet project and the rebuilt
    /// one would drop or change that project, or lose a bookable confidence.</summary>
    public static bool IsAllowed(TimeBlock stored, TimeBlock rebuilt)
    {
        // Idle or project-less stored blocks have nothing to protect, and a Manual
        // rebuilt block is one the user wrote themselves.
        if (stored.IsIdle || !TimeBlockPolicy.HasTimesheetProject(stored)) return true;
        // A stored block with a project and nothing to replace it stays.
        if (rebuilt == null) return false;
        if (string.Equals((rebuilt.Confidence ?? "").Trim(), "Manual",
                          StringComparison.OrdinalIgnoreCase)) return true;
        // From here on, Manual has already let the rebuilt block through, so a blank project only
        // blocks automatic rebuilds.
        if (string.IsNullOrWhiteSpace(rebuilt.ProjectName)) return false;

        // Same hour, different project: the rebuild does not get to change it.
        if (!string.Equals(stored.ProjectName.Trim(), rebuilt.ProjectName.Trim(),
                           StringComparison.OrdinalIgnoreCase)) return false;

        // Same project: only settle for a block that can still go on a timesheet,
        // and never let one go when the stored one could and this one could not.
        return TimeBlockPolicy.HasBookableConfidence(rebuilt)
            || !TimeBlockPolicy.HasBookableConfidence(stored);
    }

    /// <summary>
    /// Rewrites a fresh rebuild so that no block in it contradicts a stored one.
    ///
    /// The unit of protection is the STORED block: where the day already had a
    /// block with a timesheet project, the rebuild's blocks over that span are
    /// dropped and the stored one is put back in its place. When the rebuild has
    /// nothing over that span, the stored block is put back as well.
    ///
    /// Returns the reconciled rebuild, ordered by start.
    /// </summary>
    public static List<TimeBlock> Apply(
        IReadOnlyList<TimeBlock> storedAuto, IReadOnlyList<TimeBlock> rebuilt,
        IReadOnlyList<TimeBlock> confirmed, out int kept)
    {
        kept = 0;
        var outcome = rebuilt.ToList();

        foreach (var stored in storedAuto)
        {
            // Stored blocks without a project add no row and are not counted in kept.
            if (stored.IsIdle || !TimeBlockPolicy.HasTimesheetProject(stored)) continue;

            // Confirmed work outside the meeting lane over this span already stands
            // for it, so the stored block is left alone.
            if (confirmed.Any(c => !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(c))
                                   && c.StartTime < stored.EndTime && c.EndTime > stored.StartTime))
                continue;

            // The rebuild's block holds exactly the stored span: the normal case.
            var sameSpan = outcome.FirstOrDefault(b =>
                b.StartTime == stored.StartTime && b.EndTime == stored.EndTime);
            // An exact match is judged on its own; other rebuilt blocks that overlap the span are
            // left as they are.
            if (sameSpan != null)
            {
                if (IsAllowed(stored, sameSpan)) continue;
                outcome.Remove(sameSpan);
                outcome.Add(stored);
                kept++;
                continue;
            }

            // Otherwise the rebuild has other pieces over this span, or none. Unless
            // they all sit inside it and may replace it, they give up the span and
            // the stored block stands for it.
            var overlapping = outcome.Where(b =>
                b.StartTime < stored.EndTime && b.EndTime > stored.StartTime).ToList();
            // Pieces that reach outside the stored span are all removed, including the parts that
            // lie outside it.
            if (overlapping.Count > 0 && overlapping.All(b =>
                    b.StartTime >= stored.StartTime && b.EndTime <= stored.EndTime
                    && IsAllowed(stored, b))) continue;

            // Removing every overlapping piece before adding the stored block means the outcome
            // never holds the stored span twice.
            foreach (var b in overlapping) outcome.Remove(b);
            outcome.Add(stored);
            kept++;
        }

        // Re-sorted because stored blocks are appended at the end, out of time order.
        return outcome.OrderBy(b => b.StartTime).ToList();
    }
}
