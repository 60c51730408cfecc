/*
 * Computes pause windows for a computer's syncing and decides whether and how the sync engine's
 * own hold must follow them. New starts a window at the current whole second, and Change moves
 * only its end while keeping the start. Effective checks a stored window against the clock,
 * clamping it to the two-day limit and dropping it once it has ended or starts too far in the
 * future. CannotPauseReason and EngineStep turn the computer's state into a user-facing refusal or
 * an engine action.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

public sealed record FloSyncPause(DateTime SinceUtc, DateTime UntilUtc, string By);

public sealed record FloSyncPauseAbility(bool CanPause, string Reason)
{
    /// <summary>
    /// A null Reason means pausing is allowed.
    /// </summary>
    public static readonly FloSyncPauseAbility Yes = new FloSyncPauseAbility(true, null);
}

public readonly record struct FloSyncWaitingToSend(int Files, long Bytes)
{
    public static readonly FloSyncWaitingToSend None = new FloSyncWaitingToSend(0, 0L);
}

public sealed record FloSyncPauseResult(bool Ok, string Error)
{
    public static readonly FloSyncPauseResult Done = new FloSyncPauseResult(true, null);

    public static FloSyncPauseResult No(string why) => new FloSyncPauseResult(false, why);
}

/// <summary>
/// Rules for pausing a computer's syncing: which lengths may be chosen, how long a pause may run,
/// and why a computer may not pause.
/// </summary>
public static class FloSyncPauseRules
{
    public const string ServerReason = "The server never pauses: the other computers rely on it for every file.";
    public const string KeepAllReason = "This computer keeps every file for the others, so it can't pause.";
    public const string UpdateNeededReason = "Update needed: this computer's FloSync engine cannot pause yet.";
    public const string NotAvailableReason = "Pausing is not available here.";
    public const string CheckingReason = "Checking whether this computer can pause. Try again in a moment.";
    public const string CatchUpReason = "Pause is available again once this computer has caught up.";

    /// <summary>
    /// Longest caps a pause measured from its start; ClockSlack tolerates clocks that disagree
    /// between computers; SameEnd is how far apart two end times may be and still count as equal.
    /// </summary>
    public static readonly TimeSpan Longest = TimeSpan.FromDays(2);
    public static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan SameEnd = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Listed from shortest to longest; IsChoice accepts exactly these five values.
    /// </summary>
    public static readonly IReadOnlyList<FloSyncPauseLength> Choices = new[]
    {
        FloSyncPauseLength.OneHour,
        FloSyncPauseLength.ThreeHours,
        FloSyncPauseLength.SixHours,
        FloSyncPauseLength.OneDay,
        FloSyncPauseLength.TwoDays,
    };

    public static bool IsChoice(FloSyncPauseLength length)
    {
        switch (length)
        {
            case FloSyncPauseLength.OneHour:
            case FloSyncPauseLength.ThreeHours:
            case FloSyncPauseLength.SixHours:
            case FloSyncPauseLength.OneDay:
            case FloSyncPauseLength.TwoDays:
                return true;
            default:
                return false;
        }
    }

    public static TimeSpan LengthOf(FloSyncPauseLength length)
    {
        if (!IsChoice(length))
        {
            throw new ArgumentOutOfRangeException(nameof(length), "only 1 hour, 3 hours, 6 hours, 1 day or 2 days");
        }
        // The enum's numeric value is read as a number of hours, so each choice's value must equal
        // its length in hours.
        return TimeSpan.FromHours((int)length);
    }

    public static string TextOf(FloSyncPauseLength length)
    {
        switch (length)
        {
            case FloSyncPauseLength.OneHour:
                return "1 hour";
            case FloSyncPauseLength.ThreeHours:
                return "3 hours";
            case FloSyncPauseLength.SixHours:
                return "6 hours";
            case FloSyncPauseLength.OneDay:
                return "1 day";
            case FloSyncPauseLength.TwoDays:
                return "2 days";
            default:
                throw new ArgumentOutOfRangeException(nameof(length));
        }
    }

    public static FloSyncPause New(FloSyncPauseLength length, DateTime nowUtc, string by)
    {
        DateTime since = Whole(nowUtc);
        // The end is computed from the truncated start, so both fall on whole seconds. A blank
        // name is stored as "?".
        return new FloSyncPause(since, since + LengthOf(length), string.IsNullOrWhiteSpace(by) ? "?" : by.Trim());
    }

    public static FloSyncPause Change(FloSyncPause running, FloSyncPauseLength length, DateTime nowUtc, string by)
    {
        DateTime now = Whole(nowUtc);
        DateTime since = Whole(running.SinceUtc);
        // The new length counts from now, not from the original start, and the start is kept so
        // the two-day cap still applies to the whole pause.
        DateTime until = now + LengthOf(length);
        // Example: a pause started Monday 00:00 and changed on Tuesday 12:00 to one more day would
        // end Wednesday 12:00, 60 hours after its start, so it is cut to Wednesday 00:00.
        if (until > since + Longest)
        {
            until = since + Longest;
        }
        return new FloSyncPause(since, until, string.IsNullOrWhiteSpace(by) ? "?" : by.Trim());
    }

    public static FloSyncPause Effective(FloSyncPause p, DateTime nowUtc)
    {
        if (p == null)
        {
            return null;
        }

        DateTime now = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        DateTime since = DateTime.SpecifyKind(p.SinceUtc, DateTimeKind.Utc);
        // A start more than five minutes ahead of this clock is treated as invalid and ignored; a
        // smaller lead is accepted as clock drift.
        if (since > now + ClockSlack)
        {
            return null;
        }

        DateTime until = DateTime.SpecifyKind(p.UntilUtc, DateTimeKind.Utc);
        DateTime latest = since + Longest;
        // The allowed end is the earlier of start plus two days and now plus two days, so a start
        // stamped slightly in the future cannot stretch the pause.
        if (now + Longest < latest)
        {
            latest = now + Longest;
        }
        if (until > latest)
        {
            until = Whole(latest);
        }
        if (until <= now)
        {
            return null;
        }
        // DateTime equality compares ticks only, so changing Kind alone does not make a copy; the
        // stored record is returned unchanged unless the end was actually clamped.
        if (until != p.UntilUtc)
        {
            return p with { UntilUtc = until };
        }
        return p;
    }

    /// <summary>
    /// Checked in this order, so only the first matching reason is shown. Null means the computer
    /// may pause.
    /// </summary>
    public static string CannotPauseReason(bool isServer, bool keepsEveryFile, bool engineCannotHold, bool available = true)
    {
        if (!available)
        {
            return NotAvailableReason;
        }
        if (isServer)
        {
            return ServerReason;
        }
        if (keepsEveryFile)
        {
            return KeepAllReason;
        }
        if (engineCannotHold)
        {
            return UpdateNeededReason;
        }
        return null;
    }

    public static FloSyncEngineStep EngineStep(FloSyncPause wanted, FloSyncEngineHold engine)
    {
        // An engine that cannot hold gives CannotHold even when no pause is wanted.
        if (!engine.Supported)
        {
            return FloSyncEngineStep.CannotHold;
        }
        if (wanted == null)
        {
            return engine.Active ? FloSyncEngineStep.End : FloSyncEngineStep.Nothing;
        }
        // Example: an engine hold ending at 12:00:01 against a wanted end of 12:00:00 differs by 1
        // second and gives Nothing; a 3-second difference gives Set.
        if (!engine.Active || !engine.UntilUtc.HasValue || (engine.UntilUtc.Value - wanted.UntilUtc).Duration() > SameEnd)
        {
            return FloSyncEngineStep.Set;
        }
        return FloSyncEngineStep.Nothing;
    }

    public static DateTime Whole(DateTime utc)
    {
        DateTime value = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        // The value is marked UTC without converting, then sub-second ticks are dropped. Example:
        // 10:15:30.750 becomes 10:15:30.
        return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }
}
