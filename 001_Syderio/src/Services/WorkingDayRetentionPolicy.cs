namespace Syderio.Services;

/// <summary>
/// Deterministic retention cutoff: a fixed number of hours (72 by default)
/// before the current UTC time.
/// </summary>
public sealed class RollingHoursRetentionPolicy : ILocalWorkflowAuditRetentionPolicy
{
    public RollingHoursRetentionPolicy(double hours = 72d)
    {
        // NaN fails every comparison, so the first test alone would let it through.
        if (hours <= 0d || double.IsNaN(hours) || double.IsInfinity(hours))
        {
            throw new ArgumentOutOfRangeException(nameof(hours));
        }

        Hours = hours;
    }

    public double Hours { get; }

    public DateTimeOffset GetCutoffUtc(DateTimeOffset nowUtc)
    {
        // Any incoming offset is normalised first; the same instant always yields the same cutoff.
        return nowUtc.ToUniversalTime().AddHours(-Hours);
    }
}

/// <summary>
/// Retention cutoff that walks back a number of working days in local time.
///
/// Default weekend rule is Saturday and Sunday are non-working days. The local
/// time of day is kept while whole days are walked back. Holiday calendars
/// belong outside this pure service and should be passed by callers.
/// </summary>
public sealed class WorkingDayRetentionPolicy : ILocalWorkflowAuditRetentionPolicy
{
    private readonly Func<DateOnly, bool> _isWorkingDay;
    private readonly TimeZoneInfo _timeZone;

    public const int LocalEvidenceWorkingDays = 5;

    public WorkingDayRetentionPolicy(
        int workingDays = 3,
        Func<DateOnly, bool>? isWorkingDay = null,
        TimeZoneInfo? timeZone = null)
    {
        if (workingDays < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(workingDays));
        }

        WorkingDays = workingDays;
        _isWorkingDay = isWorkingDay ?? DefaultIsWorkingDay;
        _timeZone = timeZone ?? TimeZoneInfo.Local;
    }

    public int WorkingDays { get; }

    public static DateTimeOffset GetThreeWorkingDayCutoffUtc(
        DateTimeOffset nowUtc,
        Func<DateOnly, bool>? isWorkingDay = null,
        TimeZoneInfo? timeZone = null)
    {
        return new WorkingDayRetentionPolicy(3, isWorkingDay, timeZone).GetCutoffUtc(nowUtc);
    }

    public DateTimeOffset GetCutoffUtc(DateTimeOffset nowUtc)
    {
        var cutoffLocal = TimeZoneInfo.ConvertTime(nowUtc.ToUniversalTime(), _timeZone).DateTime;
        // Unspecified kind makes ConvertTimeToUtc read the value in _timeZone instead of checking
        // it against the machine's local zone.
        cutoffLocal = DateTime.SpecifyKind(cutoffLocal, DateTimeKind.Unspecified);
        var counted = 0;

        // The predicate must return true for some day, or this loop never ends.
        while (counted < WorkingDays)
        {
            // Today never counts because the step back comes first. With 3 days and default
            // weekends, Monday 10:00 gives the previous Wednesday 10:00.
            cutoffLocal = cutoffLocal.AddDays(-1);
            var date = DateOnly.FromDateTime(cutoffLocal);
            if (_isWorkingDay(date))
            {
                counted++;
            }
        }

        // A kept time of day that falls in a skipped daylight-saving hour is invalid for
        // ConvertTimeToUtc, which then throws.
        return new DateTimeOffset(
            TimeZoneInfo.ConvertTimeToUtc(cutoffLocal, _timeZone),
            TimeSpan.Zero);
    }

    private static bool DefaultIsWorkingDay(DateOnly date)
    {
        return date.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday;
    }
}
