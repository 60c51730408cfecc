/*
 * Decides whether the disk file behind the drive is worth shrinking, when a shrink or ReTrim may
 * be asked for again, and what the Files page should say about it. Decide compares the file's size
 * with what the volume holds. ShouldRequestShrink adds the rules for network shares, a request
 * already waiting and backing off after the last run, which it reads from the
 * FloDriveShrinkOutcome that Parse builds from the run's JSON. Every method is a pure function of
 * its arguments and the clock value passed in, apart from the drive root read for messages.
 */
using System;
using System.Globalization;
using System.Text.Json;
using FCompanyDrive = Syderio.Modules.FloSync.Services.CompanyDrive;

namespace Syderio.Modules.FloDrive.Services;

internal static class FloDriveShrinkPolicy
    {
        internal const long Gib = 1024L * 1024 * 1024;

        internal const long MinGapBytes = 10 * Gib;

        internal const long MinGapFractionDivisor = 4;

        internal const long FloorGapBytes = 2 * Gib;

        internal const long RegrowBytes = 5 * Gib;

        internal const long FreeUpDropBytes = 1 * Gib;

        internal const string ReTrimKind = "retrim";

        internal const string ShrinkKind = "shrink";

        internal static readonly TimeSpan RetryAfter = TimeSpan.FromDays(3);

        internal static readonly TimeSpan FailedTwiceWait = TimeSpan.FromDays(30);

        internal static readonly TimeSpan DoneLineShownFor = TimeSpan.FromDays(14);

        internal static readonly TimeSpan IdleNeeded = TimeSpan.FromMinutes(10);

        internal static readonly TimeSpan DailyEvery = TimeSpan.FromHours(24);

        internal static readonly TimeSpan MinReTrimGap = TimeSpan.FromMinutes(10);

        internal static readonly TimeSpan ReTrimSettle = TimeSpan.FromMinutes(10);

        internal static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(2);

        internal static readonly TimeSpan FreeUpSettle = TimeSpan.FromMinutes(3);

        internal static readonly TimeSpan FreeUpDropExpiry = TimeSpan.FromMinutes(30);

        internal static FloDriveShrinkDecision Decide(long fileBytes, long usedBytes)
        {
            // Zero or negative sizes mean the caller could not measure, so nothing is claimed
            // about the gap.
            if (fileBytes <= 0 || usedBytes < 0)
            {
                return new(Worth: false, GapBytes: 0, Reason: "The sizes are not known.");
            }

            long gap = fileBytes - usedBytes;
            if (gap <= 0)
            {
                return new(Worth: false, GapBytes: 0, Reason: $"The file is not bigger than what {FCompanyDrive.Current.Root} holds.");
            }

            // The tests run in order: under 2 GiB is never worth it, 10 GiB or more always is, and
            // the range between needs the quarter rule.
            if (gap < FloorGapBytes)
            {
                return new(Worth: false, GapBytes: gap, Reason: "The gap is under 2 GB.");
            }

            if (gap >= MinGapBytes)
            {
                return new(Worth: true, GapBytes: gap, Reason: "The gap is at least 10 GB.");
            }

            // Multiplying instead of dividing keeps the test exact; gap is under 10 GiB here, so
            // gap times four cannot overflow. For a 20 GiB file holding 14 GiB the gap is 6 GiB
            // and 24 ≥ 20 passes, but a 30 GiB file holding 24 GiB gives 24 < 30 and fails.
            if (gap * MinGapFractionDivisor >= fileBytes)
            {
                return new(Worth: true, GapBytes: gap, Reason: "The gap is at least a quarter of the file.");
            }

            return new(Worth: false, GapBytes: gap, Reason: "The gap is small.");
        }

        internal static bool ShouldRequestShrink(FloDriveShrinkDecision decision, bool requestWaiting, FloDriveShrinkOutcome? last, long fileBytes, DateTimeOffset now, bool sharedOverNetwork = false)
        {
            // A network share vetoes the request before any other rule is checked.
            if (sharedOverNetwork)
            {
                return false;
            }

            // A request already waiting is not queued a second time.
            if (!decision.Worth || requestWaiting)
            {
                return false;
            }

            // With no readable outcome, which includes an outcome file that failed to parse, a
            // worthwhile gap is requested straight away.
            if (last is null)
            {
                return true;
            }

            if (string.Equals(last.Outcome, FloDriveShrinkOutcome.Compacted, StringComparison.Ordinal) && last.FinishedUtc is { } finished)
            {
                if (now - finished < RetryAfter)
                {
                    return false;
                }

                // After a successful shrink the file must grow back by at least 5 GiB or a tenth
                // of its shrunk size, whichever is larger. A file shrunk to 80 GiB needs 8 GiB
                // more and must reach 88 GiB. One shrunk to 20 GiB needs 5 GiB more and must reach
                // 25 GiB.
                long regrow = Math.Max(RegrowBytes, last.AfterBytes / 10);
                return fileBytes >= last.AfterBytes + regrow;
            }

            // A compacted outcome with no finish time also falls through to here. Once the last
            // try timed out, this method never asks again.
            if (last.LastTryTimedOut)
            {
                return false;
            }

            // The last attempt time is preferred over the finish time. When neither is known, the
            // wait is treated as over.
            DateTimeOffset? when = last.LastAttemptUtc ?? last.FinishedUtc;
            TimeSpan wait = last.FailedTwiceInARow ? FailedTwiceWait : RetryAfter;
            return when is null || now - when.Value >= wait;
        }

        internal static bool DailyReTrimDue(DateTimeOffset? lastRequestUtc, DateTimeOffset now, TimeSpan idle)
        {
            if (idle < IdleNeeded)
            {
                return false;
            }

            // Both conditions must hold: at least 10 minutes of idle time, and a full 24 hours
            // since the last request. A null time means no request was ever made.
            return lastRequestUtc is null || now - lastRequestUtc.Value >= DailyEvery;
        }

        internal static bool ReTrimAllowed(DateTimeOffset? lastRequestUtc, DateTimeOffset now)
        {
            return lastRequestUtc is null || now - lastRequestUtc.Value >= MinReTrimGap;
        }

        internal static bool ReTrimSettled(DateTimeOffset? lastRequestUtc, DateTimeOffset now, bool reTrimRequestStillQueued)
        {
            // A request file still queued means the watchdog has not taken it yet, so the ReTrim
            // cannot have settled however long ago it was asked for.
            if (reTrimRequestStillQueued)
            {
                return false;
            }

            return lastRequestUtc is null || now - lastRequestUtc.Value >= ReTrimSettle;
        }

        // GB with one decimal under 10, whole numbers above.
        internal static string FormatGb(long bytes)
        {
            // Negative byte counts are shown as 0.0 GB. For example, 2.5 GiB reads "2.5 GB", and
            // 15.5 GiB rounds away from zero to "16 GB".
            double gb = Math.Max(0, bytes) / 1_073_741_824.0;
            return gb >= 10
                ? ((long)Math.Round(gb, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + " GB"
                : gb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        // What the Files page reads while a shrink is asked for and Windows has not done it yet.
        internal static string WaitingLine(long fileBytes, long usedBytes)
        {
            // The measured sizes are left out of the text when either one is unknown.
            if (fileBytes <= 0 || usedBytes < 0)
            {
                return $"The {FCompanyDrive.Current.Root} disk file will be made smaller the next time Windows starts.";
            }

            return $"The {FCompanyDrive.Current.Root} disk file is {FormatGb(fileBytes)} but holds {FormatGb(usedBytes)}. It will be made smaller the next time Windows starts.";
        }

        // What the page reads once Windows has done one, for a short while after the next start.
        internal static string DoneLine(long beforeBytes, long afterBytes)
        {
            return $"The {FCompanyDrive.Current.Root} disk file was made smaller at the last start, from {FormatGb(beforeBytes)} to {FormatGb(afterBytes)}.";
        }

        // The line the Files page shows, or nothing. A shrink that is on its way always wins, so the page never
        // says done before the file has really been made smaller.
        internal static string PageLine(bool requestWaiting, long fileBytes, long usedBytes, FloDriveShrinkOutcome? last, DateTimeOffset now)
        {
            if (requestWaiting)
            {
                return WaitingLine(fileBytes, usedBytes);
            }

            // The done line needs a compacted outcome with two positive sizes, where the after
            // size is strictly smaller than the before size. It is shown for up to 14 days after
            // the finish time, that day included.
            if (last is { Outcome: FloDriveShrinkOutcome.Compacted } && last.BeforeBytes > 0 && last.AfterBytes > 0 && last.AfterBytes < last.BeforeBytes &&
                last.FinishedUtc is { } finished && now - finished <= DoneLineShownFor)
            {
                return DoneLine(last.BeforeBytes, last.AfterBytes);
            }

            return "";
        }
    }

/// <summary>What the shrink writes at the end of a run, read back by the page.</summary>
internal sealed record FloDriveShrinkOutcome(
    string Outcome,
    int Attempts,
    long LastAttemptUnix,
    long FinishedUnix,
    long BeforeBytes,
    long AfterBytes,
    bool GaveUp,
    string Message)
    {
        internal const string Compacted = "compacted";

        internal const string TimedOut = "timeout";

        /// <summary>
        /// Outcomes outside this list, other than compacted, are not failed tries, so they never
        /// earn the 30-day wait.
        /// </summary>
        internal bool IsFailedTry => Outcome is TimedOut or "error" or "not-safe" or "left-attached" or "lock" or "gave-up";

        internal bool LastTryTimedOut => string.Equals(Outcome, TimedOut, StringComparison.Ordinal);

        internal bool FailedTwiceInARow => IsFailedTry && (GaveUp || Attempts >= 2);

        /// <summary>
        /// Zero or negative seconds read as no time at all, and missing JSON fields become 0, so
        /// absent timestamps end up null.
        /// </summary>
        internal DateTimeOffset? LastAttemptUtc => LastAttemptUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(LastAttemptUnix) : null;

        internal DateTimeOffset? FinishedUtc => FinishedUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(FinishedUnix) : null;

        internal static FloDriveShrinkOutcome? Parse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Malformed JSON and any other exception while reading give null, the same result as
            // an empty input.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                return new FloDriveShrinkOutcome(
                    Outcome: Text(root, "outcome"),
                    Attempts: (int)Math.Clamp(Number(root, "attempts"), 0, 1000),
                    LastAttemptUnix: Number(root, "lastAttemptUnix"),
                    FinishedUnix: Number(root, "finishedUnix"),
                    BeforeBytes: Number(root, "beforeBytes"),
                    AfterBytes: Number(root, "afterBytes"),
                    GaveUp: root.TryGetProperty("gaveUp", out JsonElement gaveUp) && gaveUp.ValueKind == JsonValueKind.True,
                    Message: Text(root, "message"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Text(JsonElement root, string name)
        {
            // A missing field or a field of the wrong type yields an empty string, never null.
            return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "") : "";
        }

        private static long Number(JsonElement root, string name)
        {
            // A value that does not fit a whole Int64, such as 1.5, reads as 0, just as a missing
            // field does.
            return root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number) ? number : 0;
        }
    }
