using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FarmGent.Services;

// Pure SAST-dated day-diary helpers the FarmGent desktop module shares.
// Every function is side-effect free.
public static class FarmGentDayLabel
{
    // South Africa doesn't observe DST, so it's a fixed UTC+02:00 for the
    // whole year — no timezone database needed.
    private static readonly TimeSpan Sast = TimeSpan.FromHours(2);

    // Short weekday names ("Mon").
    private static readonly string[] Weekdays = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    // Flock herd count: both counts must be whole numbers, else there's no
    // meaningful total to show.
    private static readonly Regex Whole = new Regex("^[0-9]+$", RegexOptions.CultureInvariant);

    // The SAST calendar date (YYYY-MM-DD) for a moment (default: now) —
    // the day a diary entry/edit belongs to. Always shifts to +02:00
    // first, so a differently-zoned host or data timestamp still resolves
    // to the right SA day.
    public static string SastDate(DateTimeOffset? at = null)
    {
        DateTimeOffset sast = (at ?? DateTimeOffset.UtcNow).ToOffset(Sast);
        return sast.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // The current SAST day as a DateOnly.
    public static DateOnly SastToday(DateTimeOffset? at = null)
    {
        return ParseDate(SastDate(at));
    }

    // The SAST YYYY-MM-DD day a stored timestamp belongs to, or null when
    // the timestamp can't be parsed.
    public static string SastDayOf(string timestamp)
    {
        if (string.IsNullOrEmpty(timestamp))
        {
            return null;
        }
        // A timestamp with no offset is read as UTC, so 23:30 with no zone lands on the next SA
        // day (01:30 SAST).
        if (!DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return null;
        }
        return SastDate(parsed);
    }

    // Shift a YYYY-MM-DD day key by whole calendar days (negative goes back).
    public static string ShiftDate(string date, int days)
    {
        // AddDays crosses month and year ends, so the 1st of a month shifted by -1 gives the
        // previous month's last day.
        return ParseDate(date).AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // Only today or yesterday (SAST) are editable days — everything older
    // is read-only.
    public static bool IsEditableDay(string date, string today)
    {
        // This is plain string equality, so both keys must be exact yyyy-MM-dd, and a malformed
        // today makes ShiftDate throw. Future days fall outside the window.
        return date == today || date == ShiftDate(today, -1);
    }

    // Same window, expressed on the desktop's DateOnly day keys.
    public static bool IsEditableDay(DateOnly date, DateOnly today)
    {
        return IsEditableDay(Format(date), Format(today));
    }

    // Editing requires the capture grant and a day no later than today.
    // The owner may then edit anything; everyone else only their own
    // entries, and only for today or yesterday (SAST).
    public static bool CanEditEntry(DateOnly date, DateOnly today, bool isOwner, bool canCapture, Guid? authorId, Guid me)
    {
        // The future check comes first, so even the owner can't edit a day after today.
        if (!canCapture || date > today) return false;
        if (isOwner) return true;
        // A null author isn't treated as someone else's entry. It falls through to the
        // today/yesterday window.
        if (authorId != null && authorId.Value != me) return false;
        return IsEditableDay(date, today);
    }

    // Display label for a day relative to "today" (SAST).
    public static string DayLabel(string date, string today)
    {
        if (date == today) return "Today";
        if (date == ShiftDate(today, -1)) return "Yesterday";
        DateOnly d = ParseDate(date);
        // Day then month, unpadded: the 5th of March on a Wednesday is "Wed 5/3".
        return Weekdays[(int)d.DayOfWeek] + " " + d.Day + "/" + d.Month;
    }

    // Same label expressed on the desktop's DateOnly day keys.
    public static string DayLabel(DateOnly date, DateOnly today)
    {
        return DayLabel(Format(date), Format(today));
    }

    // Total head count for the flock header, e.g. "12". Null unless both
    // counts are whole numbers — anything else and there is no meaningful
    // total to show.
    public static string HerdTotal(string sheep, string goats)
    {
        // Trim comes first so " 5 " counts as whole. Signs, decimals and empty strings fail the
        // pattern and give null.
        string s = (sheep ?? "").Trim();
        string g = (goats ?? "").Trim();
        if (!Whole.IsMatch(s) || !Whole.IsMatch(g)) return null;
        // Leading zeros are allowed, so "5" and "07" give "12".
        return FarmGentJs.NumberToString(FarmGentJs.ToNumber(s) + FarmGentJs.ToNumber(g));
    }

    public static string Format(DateOnly date)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static DateOnly ParseDate(string date)
    {
        return DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
    }
}
