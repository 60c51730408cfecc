/*
 * Turns captured activity records into per-context time rows for a slot breakdown, and supplies
 * the label and confidence helpers the views use. BuildBreakdown drops idle records and passes
 * each one through Resolve, which cleans the window title and derives a secondary detail and a
 * grouping key. Records that share a process name and key are then merged, and each merged row
 * gets one capture interval per record. Processes whose name starts with "claude" take a separate
 * path: they prefer a verified session title and otherwise fall back to a fixed placeholder.
 */
namespace Syderio.Modules.TimeTracker.Views;

internal static class ActivityBreakdownPresentation
{
    /// <summary>
    /// Used as both label and grouping key when an IsClaude process has no usable title, so all
    /// such records merge into one row per process name.
    /// </summary>
    private const string ClaudeUnavailable = "Claude (name unavailable)";

    internal static List<Syderio.Models.SlotActivityBreakdown> BuildBreakdown(
        IEnumerable<Syderio.Models.ActivityRecord> activities,
        int captureIntervalSeconds,
        Func<string, string>? shortenPath = null)
    {
        // With no shortener, paths are shown exactly as captured.
        shortenPath ??= path => path;

        return activities
            .Where(activity => !activity.IsIdle)
            .Select(activity => Resolve(activity, shortenPath))
            .GroupBy(item => item.ProcessName + "\0" + item.ContextKey, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Records sharing a key can still carry different labels, so the row takes the
                // longest one.
                var first = group.OrderByDescending(item => item.Label.Length).First();
                // Picks the longest non-blank secondary detail; a group with none gets an empty
                // string.
                var detail = group.Select(item => item.SecondaryDetail)
                                  .Where(value => !string.IsNullOrWhiteSpace(value))
                                  .OrderByDescending(value => value.Length)
                                  .FirstOrDefault() ?? "";

                // Each record stands for one capture interval, so 3 records at a 10-second
                // interval give 30 seconds. Detail holds the process name.
                return new Syderio.Models.SlotActivityBreakdown
                {
                    Label = first.Label,
                    Detail = first.ProcessName,
                    SecondaryDetail = detail,
                    Seconds = group.Count() * captureIntervalSeconds
                };
            })
            .OrderByDescending(item => item.Seconds)
            .ToList();
    }

    /// <summary>
    /// IsClaude processes are resolved directly: a verified title, else the cleaned window title,
    /// else the placeholder when that title is generic. Every other process reuses the label
    /// Resolve computes, with paths left unshortened.
    /// </summary>
    internal static string GetContextLabel(Syderio.Models.ActivityRecord activity)
    {
        if (IsClaude(activity.ProcessName))
        {
            var verifiedTitle = GetVerifiedClaudeTitle(activity);
            if (verifiedTitle is not null)
                return verifiedTitle;

            var rawTitle = MainWindow.CleanWindowTitle(activity.WindowTitle, activity.ProcessName);
            return IsGenericClaudeTitle(rawTitle)
                ? ClaudeUnavailable
                : rawTitle;
        }

        return Resolve(activity, path => path).Label;
    }

    internal static bool IsClaude(string? processName)
        => processName?.StartsWith("claude", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Returns 2 when the project name is blank or confidence is "Unknown", 1 for "Uncertain", and
    /// 0 otherwise, including a null confidence with a project set. Matching trims and ignores
    /// case, so " uncertain " gives 1.
    /// </summary>
    internal static int InitialConfidenceIndex(string? confidence, string? projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName)
            || string.Equals(confidence?.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return string.Equals(confidence?.Trim(), "Uncertain", StringComparison.OrdinalIgnoreCase)
            ? 1
            : 0;
    }

    private static ResolvedActivity Resolve(Syderio.Models.ActivityRecord activity, Func<string, string> shortenPath)
    {
        // A blank process name becomes "Unknown", so the grouping key always has a process part.
        var processName = string.IsNullOrWhiteSpace(activity.ProcessName) ? "Unknown" : activity.ProcessName.Trim();
        var title = MainWindow.CleanWindowTitle(activity.WindowTitle, processName);
        var rawDetail = activity.Detail ?? "";
        var detail = BuildSecondaryDetail(rawDetail, title, shortenPath);

        // The secondary detail already holds the "From:" part, so the title is cut just before the
        // marker: "Inbox | From: A" becomes "Inbox".
        if (rawDetail.Contains("| From:", StringComparison.Ordinal) && title.Contains("| From:", StringComparison.Ordinal))
            title = title[..title.IndexOf("| From:", StringComparison.Ordinal)].Trim();

        // For IsClaude processes the label doubles as the grouping key, and verified or
        // placeholder rows carry no secondary detail.
        if (IsClaude(processName))
        {
            var verifiedTitle = GetVerifiedClaudeTitle(activity);
            if (verifiedTitle is not null)
                return new ResolvedActivity(processName, verifiedTitle, verifiedTitle, "");

            if (IsGenericClaudeTitle(title))
                return new ResolvedActivity(processName, ClaudeUnavailable, ClaudeUnavailable, "");

            return new ResolvedActivity(processName, title, title, detail);
        }

        var genericCodex = string.Equals(processName, "Codex", StringComparison.OrdinalIgnoreCase)
            && Syderio.Services.AppSignal.IsGenericCodexSignal(title);
        var label = title;
        // If the title adds nothing beyond the process name, or is a generic Codex signal, a
        // non-blank detail is promoted to the label and then cleared so it is not shown twice.
        if (!string.IsNullOrWhiteSpace(detail)
            && (string.Equals(label, processName, StringComparison.OrdinalIgnoreCase) || genericCodex))
        {
            label = detail;
            detail = "";
        }

        // The key comes from the raw detail, not from the shortened or promoted text. Two
        // different full paths that shorten alike therefore still form separate rows.
        var contextKey = GetContextIdentity(rawDetail, title, label);

        return new ResolvedActivity(processName, contextKey, label, detail);
    }

    /// <summary>
    /// A "| From:" detail returns everything from "From:" on, with the +2 skipping "| ": "Re: plan
    /// | From: A" gives "From: A". Backslash text not starting with "[" is treated as a path and
    /// shortened. For "[tag] rest", rest is returned unless it is blank, equals the title, or is a
    /// generic Claude title. Anything else yields an empty string.
    /// </summary>
    private static string BuildSecondaryDetail(string raw, string title, Func<string, string> shortenPath)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        if (raw.Contains("| From:", StringComparison.Ordinal))
        {
            var stateIndex = raw.IndexOf("| From:", StringComparison.Ordinal);
            return raw[(stateIndex + 2)..].Trim();
        }

        if (raw.Contains('\\') && !raw.StartsWith("[", StringComparison.Ordinal))
            return shortenPath(raw);

        if (raw.StartsWith("[", StringComparison.Ordinal) && raw.Contains(']'))
        {
            var afterBracket = raw[(raw.IndexOf(']') + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(afterBracket)
                && !string.Equals(afterBracket, title, StringComparison.OrdinalIgnoreCase)
                && !IsGenericClaudeTitle(afterBracket))
            {
                return afterBracket;
            }
        }

        return "";
    }

    /// <summary>
    /// Follows BuildSecondaryDetail's cases but returns the full trimmed raw text for "From:" and
    /// path details. For bracketed details it skips the title comparison. Otherwise it falls back
    /// to the trimmed title, or to the label when the title is blank.
    /// </summary>
    private static string GetContextIdentity(string rawDetail, string title, string label)
    {
        if (rawDetail.Contains("| From:", StringComparison.Ordinal)
            || (rawDetail.Contains('\\') && !rawDetail.StartsWith("[", StringComparison.Ordinal)))
        {
            return rawDetail.Trim();
        }

        if (rawDetail.StartsWith("[", StringComparison.Ordinal) && rawDetail.Contains(']'))
        {
            var afterBracket = rawDetail[(rawDetail.IndexOf(']') + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(afterBracket) && !IsGenericClaudeTitle(afterBracket))
                return afterBracket;
        }

        return string.IsNullOrWhiteSpace(title) ? label : title;
    }

    /// <summary>
    /// Checks a "[Claude]" tag at the start of the detail first. If that fails, it uses the focused
    /// document title from DeepContext, which counts only when it ends with " - Claude Code": "Fix
    /// parser - Claude Code" yields "Fix parser". A generic tag, or a stripped title shorter than
    /// two characters, gives null.
    /// </summary>
    private static string? GetVerifiedClaudeTitle(Syderio.Models.ActivityRecord activity)
    {
        if (!IsClaude(activity.ProcessName))
            return null;

        var detail = (activity.Detail ?? "").Trim();
        if (detail.StartsWith("[Claude]", StringComparison.OrdinalIgnoreCase))
        {
            var taggedTitle = detail["[Claude]".Length..].Trim();
            if (!IsGenericClaudeTitle(taggedTitle))
                return taggedTitle;
        }

        var focusedTitle = Syderio.Modules.AiAssistant.Services.AiTimesheetAllocator.ExtractVerifiedClaudeFocusedDocumentTitle(activity.DeepContext);
        if (string.IsNullOrWhiteSpace(focusedTitle))
            return null;

        const string suffix = " - Claude Code";
        if (!focusedTitle.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            return null;

        var verifiedTitle = focusedTitle[..^suffix.Length].Trim();
        return verifiedTitle.Length >= 2 ? verifiedTitle : null;
    }

    /// <summary>
    /// True for blank text and a fixed set of placeholder titles, compared after trimming and
    /// ignoring case. Callers use it to reject these as labels, details or keys.
    /// </summary>
    private static bool IsGenericClaudeTitle(string? value)
    {
        var normalized = (value ?? "").Trim();
        return normalized.Length == 0
            || string.Equals(normalized, "Claude", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "Claude Code", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "Editor", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "(switching)", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "(no session)", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "[Claude] (no session)", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ContextKey decides grouping and Label is what is displayed. They differ when a detail is
    /// promoted or the key comes from the raw detail.
    /// </summary>
    private sealed record ResolvedActivity(
        string ProcessName,
        string ContextKey,
        string Label,
        string SecondaryDetail);
}
