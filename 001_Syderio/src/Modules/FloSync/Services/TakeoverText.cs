/*
 * Turns a folder's takeover state into a one-line status text. A reported problem wins, then the
 * current activity while a check runs, then a reason, and last a fixed text per phase. The helpers
 * add counts, the time a scan has run and notes on local-only and set-aside files, with invariant
 * number formatting.
 */
using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

public static class TakeoverText
{
    /// <summary>
    /// Short form for callers without activity details: no activity, unknown percent and no reason.
    /// </summary>
    public static string Row(
        TakeoverPhase phase,
        long checkedFiles,
        long totalFiles,
        int clashes,
        string problem,
        string sourceName) =>
        Row(phase, checkedFiles, totalFiles, clashes, problem, sourceName,
            JoinActivity.None, -1, null, null);

    public static string Row(
        TakeoverPhase phase,
        long checkedFiles,
        long totalFiles,
        int clashes,
        string problem,
        string sourceName,
        JoinActivity activity,
        int scanPercent,
        string? reason,
        DateTime? scanSinceUtc = null,
        DateTime? nowUtc = null)
    {
        if (!string.IsNullOrWhiteSpace(problem))
        {
            return "problem: " + problem.Trim();
        }

        // Activity texts apply only while checking. Fetching and AlmostDone are skipped for
        // Starting, which falls through to "starting".
        var checking = phase is TakeoverPhase.Starting or TakeoverPhase.Joining or TakeoverPhase.Settling;

        if (checking && activity == JoinActivity.Recounting)
        {
            return Recounting(checkedFiles, totalFiles, scanPercent)
                   + ScanRunning(scanPercent, scanSinceUtc, nowUtc ?? DateTime.UtcNow);
        }

        if (checking && activity == JoinActivity.Fetching && phase != TakeoverPhase.Starting)
        {
            return totalFiles <= 0
                ? "fetching"
                : "fetching " + Num(Math.Min(checkedFiles, totalFiles)) + " of " + Num(totalFiles) + " files";
        }

        if (checking && activity == JoinActivity.AlmostDone && phase != TakeoverPhase.Starting)
        {
            return string.IsNullOrWhiteSpace(reason)
                ? "almost done"
                : "almost done (" + reason!.Trim() + ")";
        }

        if (phase == TakeoverPhase.WaitingForSource && !string.IsNullOrWhiteSpace(reason))
        {
            return reason!.Trim();
        }

        // Done with a reason, such as the first-scan reason set on finishing, reads "done
        // (reason)", with the clash count in place of "done" when there are clashes.
        if (phase == TakeoverPhase.Done && !string.IsNullOrWhiteSpace(reason))
        {
            return (clashes > 0 ? Clashes(clashes) : "done") + " (" + reason!.Trim() + ")";
        }

        return phase switch
        {
            TakeoverPhase.LettingGo => "letting Resilio go",
            TakeoverPhase.WaitingForSource =>
                "waiting for " + (string.IsNullOrWhiteSpace(sourceName) ? "the owner's PC" : sourceName),
            TakeoverPhase.Starting => "starting",
            TakeoverPhase.Joining =>
                totalFiles > 0
                    ? "checking " + Num(Math.Min(checkedFiles, totalFiles)) + " of " + Num(totalFiles) + " files"
                    : "checking",
            TakeoverPhase.Settling => "almost done",
            TakeoverPhase.Source or TakeoverPhase.Done =>
                clashes > 0 ? Clashes(clashes) : "done",
            TakeoverPhase.NotHere => "not synced by FloSync here",
            _ => ""
        };
    }

    /// <summary>
    /// A known percent wins, capped at 100. Otherwise counts show only while partial, as in
    /// "recounting 1,500 of 3,000 files", and zero or a full count gives the bare word.
    /// </summary>
    static string Recounting(long counted, long total, int percent)
    {
        if (percent >= 0)
        {
            return "recounting, " + Math.Min(100, percent) + "%";
        }

        return total > 0 && counted > 0 && counted < total
            ? "recounting " + Num(counted) + " of " + Num(total) + " files"
            : "recounting";
    }

    internal static string ScanRunning(int percent, DateTime? sinceUtc, DateTime nowUtc)
    {
        // The time note appears only when no percent is known. Example: 45 s gives "under a
        // minute", 59.9 min gives "59 min" and 95 min gives "1 h 35 min"; a negative span gives
        // nothing.
        if (percent >= 0 || sinceUtc is null)
        {
            return "";
        }

        var elapsed = nowUtc - sinceUtc.Value.ToUniversalTime();
        if (elapsed < TimeSpan.Zero)
        {
            return "";
        }

        var span = elapsed.TotalMinutes < 1
            ? "under a minute"
            : elapsed.TotalHours < 1
                ? ((int)elapsed.TotalMinutes) + " min"
                : ((int)elapsed.TotalHours) + " h " + elapsed.Minutes + " min";
        return ", reading files for " + span;
    }

    public static string Clashes(int n) =>
        n == 1 ? "1 clash kept as a copy" : n + " clashes kept as copies";




    /// <summary>
    /// The local-only note is added only to Joining or Settling rows with no problem. A count of 1
    /// reads "1 file" and 2,500 reads "2,500 files".
    /// </summary>
    public static string WithLocalOnly(string row, TakeoverPhase phase, long localOnlyFiles, string problem)
    {
        var show = localOnlyFiles > 0
                   && string.IsNullOrWhiteSpace(problem)
                   && phase is TakeoverPhase.Joining or TakeoverPhase.Settling;
        return show ? row + ", " + (localOnlyFiles == 1 ? "1 file" : Num(localOnlyFiles) + " files") + " only on this PC, shared when it finishes" : row;
    }
    public static string WithSetAside(string row, int setAside) =>
        setAside > 0
            ? row + ", " + (setAside == 1 ? "1 file" : Num(setAside) + " files") + " set aside outside the drive"
            : row;

    /// <summary>
    /// Invariant grouping keeps the text independent of the current culture: 1234567 gives
    /// "1,234,567".
    /// </summary>
    public static string Num(long n) => n.ToString("N0", CultureInfo.InvariantCulture);
}
