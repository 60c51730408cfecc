/*
 * Turns injected recovery signals into what the repair wait window should display, and forwards
 * the user's repair-now request. Each Refresh call reads the recovery flag, the start of the
 * unhealthy period and the latest repair summary, then builds a view. The view says whether the
 * window should close, what status line to show, and whether the repair-now option and a problem
 * sentence appear after three minutes of waiting. Delegate exceptions are absorbed so polling
 * never throws, and summary text is mapped to plain sentences by case-insensitive substring
 * matching.
 */
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

internal sealed record FloDriveRepairWaitView(
bool ShouldClose, string StatusLine, bool ShowRepairNow, string ProblemSentence);

internal sealed class FloDriveRepairWaitSession
{
private readonly Func<bool> _isRecovering;
private readonly Func<DateTimeOffset?> _unhealthySinceUtc;
private readonly Func<string?> _latestSummary;
private readonly Func<bool> _queueRepairRequest;
private readonly Func<DateTimeOffset> _utcNow;

private static string Drive => CompanyDrive.Current.Root;
internal static string Headline =>
    $"Your {Drive} drive is being repaired.";
internal static string Explanation =>
    $"This usually takes a minute or two. You can keep this window open; Syderio opens by itself when {Drive} is back.";
/// <summary>
/// The repair-now option and the problem sentence appear only once the wait reaches this threshold.
/// </summary>
internal static readonly TimeSpan RepairNowAfter = TimeSpan.FromMinutes(3);

internal FloDriveRepairWaitSession(
    Func<bool> isRecovering,
    Func<DateTimeOffset?> unhealthySinceUtc,
    Func<string?> latestSummary,
    Func<bool> queueRepairRequest,
    Func<DateTimeOffset>? utcNow = null)
{
    _isRecovering = isRecovering;
    _unhealthySinceUtc = unhealthySinceUtc;
    _latestSummary = latestSummary;
    _queueRepairRequest = queueRepairRequest;
    // Without an injected clock, the system UTC time is used; supplying one makes the elapsed time
    // controllable.
    _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
}

internal FloDriveRepairWaitView Refresh()
{
    bool recovering;
    // A failing check counts as still recovering, so the window stays open rather than announcing
    // the drive is back.
    try { recovering = _isRecovering(); }
    catch { recovering = true; }

    if (!recovering)
        return new FloDriveRepairWaitView(true, $"{Drive} is back. Syderio is starting.", false, "");

    var now = _utcNow();
    DateTimeOffset? since;
    try { since = _unhealthySinceUtc(); } catch { since = null; }
    // The wait is zero when no start time is known or the clock is not past it. For example, a
    // start of 10:00:00 and now 10:03:05 gives 3 min 05 s, which meets RepairNowAfter.
    var waited = since is null || now <= since.Value ? TimeSpan.Zero : now - since.Value;
    string? last = null;
    try { last = _latestSummary(); } catch { }

    // The minutes value is the truncated total, and the seconds value is the seconds component,
    // padded to two digits.
    var line = $"Waiting for {Drive} ({(int)waited.TotalMinutes} min {waited.Seconds:00} s so far). " +
               $"Last repair attempt: {PlainAttemptText(last)}";
    bool showBypass = waited >= RepairNowAfter;
    return new FloDriveRepairWaitView(
        false,
        line,
        showBypass,
        showBypass ? ProblemSentence(last) : "");
}

/// <summary>Ask the repair worker to run now.</summary>
internal string RepairNow()
{
    bool queued;
    // An exception from the queue delegate is reported the same way as a refused request.
    try { queued = _queueRepairRequest(); }
    catch { queued = false; }
    if (!queued)
        return "Syderio could not send the repair request. It keeps trying by itself every minute.";
    return "Repair requested. Windows picks it up within a minute.";
}

/// <summary>Should FloSync show this window instead of silently ignoring a dead Q?</summary>
internal static bool ShouldShowInsteadOfIgnoring(
    bool hasSharedData, bool farmOnly, bool startupRecoveringQ)
    => !hasSharedData && !farmOnly && startupRecoveringQ;

/// <summary>
/// Plain words for the recorded outcome.
/// </summary>
internal static string ProblemSentence(string? summary)
{
    var s = summary ?? "";
    // Checks run in order and the first match wins, so a summary containing both "denied access"
    // and "direct route could not be loaded" gets the direct-route sentence.
    if (Has(s, "disk file smaller"))
        return $"Windows is making the {Drive} disk file smaller before it connects {Drive}. " +
               "This happens once and can take several minutes.";
    if (Has(s, "direct route could not be loaded"))
        return $"Windows would not open the {Drive} disk file, and this PC blocked " +
               "Syderio's second way to open it. Syderio keeps trying every minute.";
    if (Has(s, "denied access"))
        return $"Windows would not open the {Drive} disk file. Syderio keeps trying every minute.";
    if (Has(s, "storage file is missing"))
        return $"Windows cannot find the {Drive} disk file. Syderio keeps checking every minute.";
    if (Has(s, "belongs to another disk"))
        return $"Another disk is using the letter {Drive}, so Syderio cannot put your drive there.";
    if (Has(s, "did not pass FloDrive verification") || Has(s, "foreign volume label"))
        return $"Windows opened a disk, but it did not look like your {Drive} drive, so Syderio did not use it.";
    return $"{Drive} has not come back yet. Syderio keeps trying every minute.";
}

private static string PlainAttemptText(string? summary)
{
    var s = summary ?? "";
    // Null and empty summaries both read as no attempt recorded.
    if (s.Length == 0) return "none recorded yet.";
    if (Has(s, "disk file smaller")) return $"Windows is making the {Drive} disk file smaller, once.";
    if (Has(s, "Q ready")) return $"Windows reported {Drive} as reconnected, Syderio is checking it.";
    if (Has(s, "already in progress")) return "a repair is running now.";
    // Matching ignores case, so "failed" also matches, but only if none of the earlier phrases
    // appear.
    if (Has(s, "FAILED")) return "it did not work yet.";
    return "in progress.";
}

private static bool Has(string text, string part) =>
    text.Contains(part, StringComparison.OrdinalIgnoreCase);
}
