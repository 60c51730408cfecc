using System.Globalization;

namespace Syderio.Services;

/// <summary>
/// Staleness lapse for learned suggestion rules.
///
/// Activity dated on or after <see cref="NewRulesFrom"/> uses the 14-day lapse;
/// earlier activity keeps the legacy 60-day lapse. The choice is keyed on the
/// activity date rather than the machine clock, so a replay gives the same
/// answer at any time. The lapse test itself compares UTC timestamps.
/// </summary>
public static class LearnedRuleLapsePolicy
{
    /// <summary>Lapse in days for activity dated on or after NewRulesFrom.</summary>
    public const int LapseDays = 14;

    /// <summary>Lapse in days for activity dated before NewRulesFrom.</summary>
    public const int LegacyLapseDays = 60;

    /// <summary>
    /// First activity date on which the shorter lapse applies.
    /// </summary>
    public static readonly DateOnly NewRulesFrom = new(2026, 10, 7);

    /// <summary>
    /// Staleness window applying to an activity dated on or after
    /// <see cref="NewRulesFrom"/>: 14, otherwise the legacy 60.
    /// </summary>
    public static int LapseDaysFor(DateOnly activityDate, DateOnly? newRulesFrom = null)
    {
        if (!UsesNewRules(activityDate, newRulesFrom))
        {
            return LegacyLapseDays;
        }

        return LapseDays;
    }

    /// <summary>True when the 14-day window is the one applying for this activity date.</summary>
    public static bool UsesNewRules(DateOnly activityDate, DateOnly? newRulesFrom = null)
    {
        // Inclusive: activity dated exactly on the start date uses the 14-day lapse. A supplied
        // date replaces NewRulesFrom for this call only.
        return activityDate >= (newRulesFrom ?? NewRulesFrom);
    }

    /// <summary>
    /// True when the rule has been confirmed but not exercised within the
    /// 14-day lapse window.
    ///
    /// A null timestamp is never lapsed.
    /// Callers pass a 60-day window for pre-NewRulesFrom activity or 14 days
    /// for later activity, see <see cref="LapseDaysFor"/>.
    /// </summary>
    public static bool IsLapsed(DateTime? lastConfirmedUtc, DateTime nowUtc)
    {
        // This overload always uses 14 days whatever the activity date; for older activity take
        // the window from LapseDaysFor and call the three-argument overload.
        return IsLapsed(lastConfirmedUtc, nowUtc, LapseDays);
    }

    /// <summary>
    /// True when the rule has been confirmed but not exercised within
    /// <paramref name="lapseDays"/>.
    ///
    /// The comparison is strict: a rule exactly <paramref name="lapseDays"/>
    /// old is not yet lapsed.
    /// </summary>
    public static bool IsLapsed(DateTime? lastConfirmedUtc, DateTime nowUtc, int lapseDays)
    {
        if (lastConfirmedUtc is not DateTime value)
        {
            return false;
        }

        // Fractional days count: exactly 14.0 days is not lapsed, 14.01 is. The subtraction
        // ignores DateTimeKind, so both values must already be UTC.
        return (nowUtc - value).TotalDays > lapseDays;
    }

    /// <summary>
    /// Days remaining before a confirmed rule becomes stale under the 14-day
    /// lapse. Returns the lapse horizon for a never-confirmed rule and zero
    /// once the window has elapsed.
    /// The inverse of <see cref="IsLapsed(DateTime?, DateTime)"/>.
    /// </summary>
    public static int DaysUntilLapse(DateTime? lastConfirmedUtc, DateTime nowUtc)
    {
        return DaysUntilLapse(lastConfirmedUtc, nowUtc, LapseDays);
    }

    /// <inheritdoc cref="DaysUntilLapse(DateTime?, DateTime)" />
    public static int DaysUntilLapse(DateTime? lastConfirmedUtc, DateTime nowUtc, int lapseDays)
    {
        if (lastConfirmedUtc is not DateTime value)
        {
            return lapseDays;
        }

        // With 14 days: confirmed 10.5 days ago leaves 3.5, reported as 4; confirmed exactly 14
        // days ago leaves 0.
        var remaining = lapseDays - (nowUtc - value).TotalDays;
        if (remaining <= 0)
        {
            return 0;
        }

        // Rounding up keeps the result at 1 or more whenever IsLapsed is still false for the same
        // window.
        return (int)Math.Ceiling(remaining);
    }

    /// <summary>
    /// Parses stored timestamp text as a UTC value.
    /// Returns null when the value is absent or cannot be parsed.
    /// </summary>
    public static DateTime? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // AssumeUniversal reads text without an offset as UTC; AdjustToUniversal shifts text
        // carrying an offset, so "+02:00" moves back two hours and the result is UTC.
        if (!DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return null;
        }

        return parsed;
    }
}
