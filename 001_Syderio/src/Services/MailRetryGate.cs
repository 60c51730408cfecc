/*
 * Decides whether a mail send may be tried now, and remembers why earlier sends stopped. Record
 * turns each send result into a next-day pause or a refused sign-in token, and CanSend checks both
 * on the next try.
 */
using System;

namespace Syderio.Services;

public sealed class MailRetryGate
{
    private DateTime _pausedUntilUtc = DateTime.MinValue;
    private string? _refusedToken;
    private bool _waitingForSignIn;

    /// <summary>
    /// Blocks until the pause ends, while the token is blank, or while waiting for sign-in with the
    /// same token that was refused. A different non-blank token lifts the sign-in block.
    /// </summary>
    public bool CanSend(string? currentToken, DateTime nowUtc)
    {
        if (nowUtc < _pausedUntilUtc) return false;
        if (string.IsNullOrWhiteSpace(currentToken)) return false;
        if (_waitingForSignIn && string.Equals(currentToken, _refusedToken, StringComparison.Ordinal)) return false;
        return true;
    }

    public static bool StopsPass(MailSendDisposition disposition) =>
        disposition is MailSendDisposition.RetryNextDay
            or MailSendDisposition.RetryWhenSignedIn;

    /// <summary>
    /// RetrySoon and FailedPermanent change nothing, and Sent does not end a pause that is still
    /// running.
    /// </summary>
    public void Record(MailjetService.SendResult result, string? currentToken, DateTime nowUtc)
    {
        switch (result.Disposition)
        {
            case MailSendDisposition.Sent:
                _waitingForSignIn = false;
                _refusedToken = null;
                break;
            case MailSendDisposition.RetryNextDay:
                _pausedUntilUtc = NextDayUtc(nowUtc, result.RetryAfterSeconds);
                break;
            case MailSendDisposition.RetryWhenSignedIn:
                _waitingForSignIn = true;
                _refusedToken = currentToken;
                break;
        }
    }

    /// <summary>
    /// Returns the next local midnight, as UTC, or the server's Retry-After instant if that is
    /// later. At +2, 23:30 UTC is 01:30 local the next day, so the result is 22:00 UTC on that day.
    /// </summary>
    internal static DateTime NextDayUtc(DateTime nowUtc, int? retryAfterSeconds)
    {
        var utc = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        var localNow = utc + JohannesburgOffset(utc);
        var day = DateTime.SpecifyKind(
            localNow.Date.AddDays(1) - JohannesburgOffset(utc), DateTimeKind.Utc);

        if (retryAfterSeconds is > 0)
        {
            var serverSaid = utc.AddSeconds(retryAfterSeconds.Value);
            if (serverSaid > day) day = serverSaid;
        }
        return day;
    }

    /// <summary>
    /// Tries the two zone IDs in order and uses two hours when neither can be loaded.
    /// </summary>
    private static TimeSpan JohannesburgOffset(DateTime utc)
    {
        foreach (var id in new[] { "Africa/Johannesburg", "South Africa Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id).GetUtcOffset(utc);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }
        return TimeSpan.FromHours(2);
    }
}
