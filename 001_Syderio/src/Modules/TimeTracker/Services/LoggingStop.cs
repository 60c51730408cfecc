using System.Globalization;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Pure bits of the "stop logging" switch: the user can park time logging for a fixed
/// while. The stop is stored as a UTC moment; while it stands the tick publishes nothing.
/// A stop that has run out, or one lying further in the future than <see cref="MaxLength"/>
/// (a clock that jumped), does not hold the tick. Entirely local — nothing syncs.
/// </summary>
public static class LoggingStop
{
    /// <summary>The app_settings key the stop is stored under.</summary>
    public const string SettingKey = "LoggingStoppedUntilUtc";

    /// <summary>The tray item's texts for stopping and resuming.</summary>
    public const string StopButtonText = "Stop logging time";
    public const string ResumeButtonText = "Resume logging";

    /// <summary>The log lines written when logging resumes.</summary>
    public const string ResumedByUserLog = "[Capture] logging resumed by the user";
    public const string ResumedTimeUpLog = "[Capture] logging resumed (time up)";

    /// <summary>Maximum length of a stop. A stored stop beyond this is treated as invalid
    /// rather than obeyed forever.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromHours(26);

    /// <summary>The choices the tray submenu offers, mildest first. 'Until tomorrow' pauses
    /// until local midnight.</summary>
    public static readonly IReadOnlyList<LoggingStopChoice> Choices = new[]
    {
        LoggingStopChoice.Minutes15, LoggingStopChoice.Minutes30, LoggingStopChoice.Hour1,
        LoggingStopChoice.Hours4, LoggingStopChoice.Hours8, LoggingStopChoice.UntilTomorrow,
    };

    /// <summary>The tray submenu label for a choice.</summary>
    public static string Label(LoggingStopChoice choice) => choice switch
    {
        LoggingStopChoice.Minutes15 => "15 minutes",
        LoggingStopChoice.Minutes30 => "30 minutes",
        LoggingStopChoice.Hour1 => "1 hour",
        LoggingStopChoice.Hours4 => "4 hours",
        LoggingStopChoice.Hours8 => "8 hours",
        LoggingStopChoice.UntilTomorrow => "Until tomorrow",
        _ => throw new ArgumentOutOfRangeException(nameof(choice)),
    };

    /// <summary>The moment a choice pauses until, from "now" (local): a span from now, or local
    /// midnight for 'Until tomorrow'.</summary>
    public static DateTime Until(DateTime now, LoggingStopChoice choice) => choice switch
    {
        LoggingStopChoice.Minutes15 => now.AddMinutes(15),
        LoggingStopChoice.Minutes30 => now.AddMinutes(30),
        LoggingStopChoice.Hour1 => now.AddHours(1),
        LoggingStopChoice.Hours4 => now.AddHours(4),
        LoggingStopChoice.Hours8 => now.AddHours(8),
        LoggingStopChoice.UntilTomorrow => now.Date.AddDays(1),
        _ => throw new ArgumentOutOfRangeException(nameof(choice)),
    };

    /// <summary>The value stored in <see cref="SettingKey"/>: invariant round-trip text, in
    /// UTC.</summary>
    public static string Format(DateTime until) =>
        until.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>The stored value as UTC, or null. An unparseable value yields null. Accepts
    /// round-trip text and plain ISO text with or without an offset; text without an offset
    /// is read as UTC.</summary>
    public static DateTime? Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        // AssumeUniversal makes offset-free text UTC, so "2030-01-02T08:00:00" parses as 08:00 UTC
        // and not as local time.
        return DateTimeOffset.TryParseExact(stored.Trim(), StoredFormats,
                   CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                   out var parsed)
            ? parsed.UtcDateTime
            : null;
    }

    /// <summary>
    /// "o" comes first for values that Format wrote; the plain patterns with K or without a zone
    /// accept hand-edited ISO text, both whole-second and fractional.
    /// </summary>
    private static readonly string[] StoredFormats =
    {
        "o", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
        "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
    };

    /// <summary>What a stop is doing to the tick right now.</summary>
    public static LoggingTickState TickState(DateTime now, string? stored)
    {
        // Empty or whitespace means no stop was ever set, which is Running; this check runs before
        // Parse so that case is never reported as Invalid.
        if (string.IsNullOrWhiteSpace(stored)) return LoggingTickState.Running;  // never set
        var until = Parse(stored);
        if (until == null) return LoggingTickState.Invalid;                      // unreadable
        now = now.ToUniversalTime();
        // Measured against UTC now, so a stored stop more than 26 hours ahead is Invalid rather
        // than Stopped, even though the text parsed.
        if (until - now > MaxLength) return LoggingTickState.Invalid;            // future only a clock jump can explain
        // The stop ends exactly at its moment: with now equal to until the state is TimeUp, not
        // Stopped.
        if (now >= until) return LoggingTickState.TimeUp;                        // ran out
        return LoggingTickState.Stopped;                                         // in effect — nothing published
    }

    /// <summary>True while a stored stop is in effect. Only a well-formed stop that hasn't
    /// run out; anything unreadable or out of range reads as not stopped.</summary>
    public static bool IsStopped(DateTime now, string? stored) =>
        TickState(now, stored) == LoggingTickState.Stopped;

    /// <summary>Short status text while a stop is in effect, from the target moment in LOCAL
    /// time.</summary>
    public static string StatusText(DateTime now, DateTime untilLocal)
    {
        // Both values are local, so a stop set at 23:50 for 15 minutes ends at 00:05 on the next
        // date and falls through to the "tomorrow" branches.
        if (untilLocal.Date == now.Date) return "Logging stopped until " + untilLocal.ToString("HH:mm", CultureInfo.InvariantCulture);
        // This check must come before the next-day HH:mm one: local midnight (what 'Until
        // tomorrow' gives) reads "until tomorrow" instead of "until 00:00 tomorrow".
        if (untilLocal == now.Date.AddDays(1)) return "Logging stopped until tomorrow";
        if (untilLocal.Date == now.Date.AddDays(1)) return "Logging stopped until " + untilLocal.ToString("HH:mm", CultureInfo.InvariantCulture) + " tomorrow";
        return "Logging stopped until " + untilLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Stored-UTC form of <see cref="StatusText(DateTime, DateTime)"/>; "" when
    /// the value doesn't parse.</summary>
    public static string StatusText(DateTime now, string? stored)
    {
        var until = Parse(stored);
        // Parse yields UTC, so the value is converted back to local before the date comparisons in
        // the local overload.
        return until == null ? "" : StatusText(now, until.Value.ToLocalTime());
    }

    /// <summary>The moment in local display form: HH:mm within today, else
    /// yyyy-MM-dd HH:mm.</summary>
    public static string LocalTimeText(DateTime now, DateTime untilLocal)
        => untilLocal.ToString(untilLocal.Date == now.Date ? "HH:mm" : "yyyy-MM-dd HH:mm",
               CultureInfo.InvariantCulture);

    /// <summary>The log line when a stop is set: 'until' is the local moment, invariant
    /// culture.</summary>
    public static string StoppedLog(DateTime now, DateTime untilLocal, LoggingStopChoice choice)
        => $"[Capture] logging stopped until {LocalTimeText(now, untilLocal)} by the user ({Label(choice)})";

    /// <summary>Clips an idle event at the moment the user switched logging back on, so the
    /// time before that moment is not reported as idle. Null when the whole event ended by
    /// then; unchanged when it started after it or nothing was resumed.</summary>
    public static Syderio.Services.IdleEvent? ClipAway(Syderio.Services.IdleEvent? away, DateTime? loggingResumedAt)
    {
        if (away == null || loggingResumedAt == null) return away;
        var at = loggingResumedAt.Value;
        // An event ending exactly at the resume moment is dropped completely, since no part of it
        // comes after logging was switched back on.
        if (away.IdleEnd <= at) return null;
        if (away.IdleStart >= at) return away;
        // Example: an idle event from 10:00 to 10:40 with a resume at 10:15 becomes 10:15 to
        // 10:40, with Duration set to 25 minutes.
        return new Syderio.Services.IdleEvent
        {
            IdleStart = at,
            IdleEnd = away.IdleEnd,
            Duration = away.IdleEnd - at,
        };
    }

    /// <summary>Ends the tracked call: observes the tracker with no sighting at
    /// <see cref="MeetingLaneTracker.EndGrace"/> after the last sighting, or at
    /// <paramref name="now"/> when no call is tracked.</summary>
    public static MeetingLaneEvent? EndMeetingCall(MeetingLaneTracker tracker, DateTime now)
    {
        var session = tracker.Current;
        // Observing at LastSeen plus EndGrace, not at now, closes the call at the moment the grace
        // rule would have closed it, however long ago the last sighting was.
        return tracker.Observe(session != null ? session.LastSeen + MeetingLaneTracker.EndGrace : now, null);
    }
}
