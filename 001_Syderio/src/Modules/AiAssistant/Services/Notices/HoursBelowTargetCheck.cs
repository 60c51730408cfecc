/*
 * Raises a weekly-hours notice from Wednesday through Saturday when the user's payable hours
 * logged since Monday fall short of a target, 40 by default. Entries come through a reader
 * delegate that wraps either TimesheetSync.TryGetTimeEntries or a plain function that returns null
 * on failure, so CheckAsync always sees one (succeeded, entries, error) shape. CheckAsync runs its
 * guards in order: owner-disabled capture gives Clear, a blank user name gives Failed, and Sunday,
 * Monday and Tuesday give Clear. It then reads Monday-to-today entries, sums payable hours and
 * returns Found only when the total is below the target. Any exception is logged and turned into
 * Failed.
 */
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services.Notices;

/// <summary>
/// From Wednesday onwards, if the signed-in user has logged less than
/// <see cref="_targetHours"/> for the current Mon–today week, raise a notice.
/// Mon/Tue are intentionally quiet — most people are still catching up at the
/// start of the week, and the notice is meant as a gentle mid-week nudge.
/// </summary>
public sealed class HoursBelowTargetCheck : IFloCheck
{
    public string Key => FloNoticeKeys.HoursBelowTarget;
    public string Label => "Hours below weekly target";
    /// <summary>
    /// The interpolation has no format provider, so the target is formatted with the current
    /// culture and no decimals, e.g. 40.0 shows as "40".
    /// </summary>
    public string Description => $"Tell me from Wednesday onwards if I'm under {_targetHours:F0} h logged for the week.";

    /// <summary>
    /// Takes the week's start and today's date and returns the read result together with an
    /// optional error text that CheckAsync appends to its failure reason.
    /// </summary>
    private readonly Func<DateTime, DateTime, (bool Succeeded, List<TimesheetEntry>? Entries, string? Error)> _readEntries;
    private readonly Func<DateTime> _today;
    private readonly string _userName;
    private readonly double _targetHours;

    /// <summary>
    /// The public path uses DateTime.Today as the clock. The internal overloads accept any clock,
    /// so the weekday rules can be driven from a fixed date.
    /// </summary>
    public HoursBelowTargetCheck(TimesheetSync sync, string userName, double targetHours = 40.0)
        : this(sync, userName, targetHours, () => DateTime.Today)
    {
    }

    internal HoursBelowTargetCheck(
        TimesheetSync sync,
        string userName,
        double targetHours,
        Func<DateTime> today)
    {
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(today);
        // The lambda captures sync and userName, so every call re-reads the source for that user
        // and never caches entries between checks.
        _readEntries = (from, to) =>
        {
            var succeeded = sync.TryGetTimeEntries(userName, from, to, out var entries, out var error);
            return (succeeded, entries, error);
        };
        _today = today;
        _userName = userName;
        _targetHours = targetHours;
    }

    /// <summary>
    /// In this overload a null list counts as a failed read, while an empty list is a successful
    /// read that sums to zero hours and therefore raises a notice.
    /// </summary>
    internal HoursBelowTargetCheck(
        Func<DateTime, DateTime, List<TimesheetEntry>?> readEntries,
        string userName,
        double targetHours,
        Func<DateTime> today)
    {
        ArgumentNullException.ThrowIfNull(readEntries);
        _readEntries = (from, to) =>
        {
            var entries = readEntries(from, to);
            return entries is null
                ? (false, null, "The timesheet source returned no result.")
                : (true, entries, null);
        };
        // userName is not checked here. A blank name is reported later by CheckAsync as a Failed
        // outcome rather than by throwing at construction.
        _today = today ?? throw new ArgumentNullException(nameof(today));
        _userName = userName;
        _targetHours = targetHours;
    }

    public Task<FloCheckOutcome> CheckAsync()
    {
        try
        {
            // If App.Current is not an App, the pattern fails and the check carries on. Only an
            // owner-disabled capture setting silences it, and it does so with Clear, not Failed.
            if (App.Current is App { EffectiveCapture.CaptureDisabledByOwner: true })
                return Task.FromResult(FloCheckOutcome.Clear());
            if (string.IsNullOrWhiteSpace(_userName))
                return Task.FromResult(FloCheckOutcome.Failed(
                    "The signed-in person is not known, so weekly hours were not checked."));

            // .Date drops any time part a custom clock returns, so the week range always starts
            // and ends on midnight boundaries.
            var today = _today().Date;

            // A Sunday has no working days, so it gets no warning.
            if (today.DayOfWeek == DayOfWeek.Sunday)
                return Task.FromResult(FloCheckOutcome.Clear());
            // Mon & Tue don't get the warning — give people the start of the week.
            if (today.DayOfWeek == DayOfWeek.Monday)
                return Task.FromResult(FloCheckOutcome.Clear());
            // Saturday is not excluded, so Wednesday through Saturday are the only days that reach
            // the read.
            if (today.DayOfWeek == DayOfWeek.Tuesday)
                return Task.FromResult(FloCheckOutcome.Clear());

            // Example: for a Wednesday, (3 - 1 + 7) % 7 = 2, so weekStart is two days earlier, the
            // Monday.
            var weekStart = StartOfIsoWeek(today);

            var read = _readEntries(weekStart, today);
            var entries = read.Entries;
            if (!read.Succeeded || entries is null)
                return Task.FromResult(FloCheckOutcome.Failed(
                    "The timesheet source failed, so weekly hours were not checked"
                    + (string.IsNullOrWhiteSpace(read.Error) ? "." : $" ({read.Error}).")));

            // This check asks "have you logged the week", so it counts payable
            // hours via the shared lane rule LaneHours.PayableHours.
            var totalHours = LaneHours.PayableHours(entries);

            // Meeting the target exactly counts as enough: 40.0 logged against 40 returns Clear.
            if (totalHours >= _targetHours)
                return Task.FromResult(FloCheckOutcome.Clear());

            // Example: 32.5 h logged against 40 gives a shortfall of 7.5, which the note prints as
            // "7.5".
            var shortfall = _targetHours - totalHours;
            // The title formats its numbers with the current culture. The note below pins its two
            // hour figures to invariant culture, so the decimal separators in the two can differ.
            var title = $"Hours below weekly target — {totalHours:F1} h of {_targetHours:F0} h logged";
            var project = FloNoticeKeys.AdminProject;
            var note =
                $"You've logged {totalHours.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} hours so far this week (Mon {weekStart:dd MMM} – today {today:dd MMM}). " +
                $"That's {shortfall.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} h below the {_targetHours:F0} h target.\n\n" +
                $"Open the Time tab to confirm any unconfirmed blocks or log a missing day.";

            return Task.FromResult(FloCheckOutcome.Found(new FloCheckResult(title, project, note)));
        }
        catch (Exception ex)
        {
            // The exception message appears both in the log and in the Failed reason returned to
            // the caller.
            Logger.Warn($"[FloNotices] HoursBelowTargetCheck failed: {ex.Message}");
            return Task.FromResult(FloCheckOutcome.Failed(
                $"The timesheet source failed while checking weekly hours ({ex.Message})."));
        }
    }

    private static DateTime StartOfIsoWeek(DateTime d)
    {
        // Monday maps to 0 and Sunday to 6. A Sunday would step back six days to the previous
        // Monday, although CheckAsync returns before reaching here on Sundays.
        var daysSinceMonday = ((int)d.DayOfWeek - 1 + 7) % 7;
        return d.Date.AddDays(-daysSinceMonday);
    }
}
