using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// Re-stamps the project for unattributed ChatGPT activity by matching the
/// captured chat title and capture time against ChatGPT's local session store,
/// then resolving the project from the session's title and working directory.
/// </summary>
public static class ChatGptPastCaptures
{
    /// <summary>Returns (ActivityId, Project, Confidence) for every unattributed ChatGPT activity the log can prove.</summary>
    public static List<(long Id, string? Project, string Confidence)> Restamps(
        IEnumerable<ActivityRecord> activities, ChatLookup lookup, ProjectResolver resolver)
    {
        var output = new List<(long, string?, string)>();
        // The capture log writes one row per poll, so a single sitting is
        // many identical rows. Memoising on (title, 15-min bucket) collapses
        // them to one folder resolution each.
        var memo = new Dictionary<string, (string? Id, string Name)>(StringComparer.Ordinal);
        foreach (var activity in activities ?? [])
        {
            // Idle rows and rows that already have a project are never restamped.
            if (activity.IsIdle || !string.IsNullOrWhiteSpace(activity.ProjectName)) continue;
            if (!(activity.ProcessName ?? "").StartsWith("chatgpt", StringComparison.OrdinalIgnoreCase)) continue;
            // Historical restamps must never reattribute an activity the owner
            // already cleared or resolved by hand.
            if (TimeBlockPolicy.IsUserClearedActivityConfidence(activity.Confidence)) continue;
            var title = TitleOnly(activity.Detail);
            if (title.Length == 0) continue;
            var capturedUtc = activity.Timestamp.ToUniversalTime();

            // The key is the title plus the UTC hour and quarter, for example 14:37 gives "...14"
            // plus "2", so rows in the same quarter hour share one lookup.
            var memoKey = title + "\u0001" + capturedUtc.ToString("yyyyMMddHH") + (capturedUtc.Minute / 15);
            if (!memo.TryGetValue(memoKey, out var resolved))
            {
                // Failed lookups are also memoised as "Unknown" with no id, and rows with no id
                // are not output.
                resolved = (null, "Unknown");
                var match = lookup(title, capturedUtc);
                // A session with neither a title nor a working directory gives the resolver
                // nothing, so it is skipped.
                if (match is { } session && (!string.IsNullOrEmpty(session.Title) || !string.IsNullOrEmpty(session.Cwd)))
                {
                    var detail = CodexContextProvider.FormatChatGptDetail(
                        "ChatGPT", session.Title, title, session.Cwd);
                    var hit = resolver.Resolve(activity.ProcessName ?? "ChatGPT",
                        activity.WindowTitle ?? "ChatGPT", detail, activity.Date);
                    if (!string.IsNullOrWhiteSpace(hit.Project)) resolved = (hit.Project, hit.Confidence);
                }
                memo[memoKey] = resolved;
            }
            if (resolved.Id != null) output.Add((activity.Id, resolved.Id, resolved.Name));
        }
        return output;
    }

    /// <summary>Strip the "[ChatGPT]" prefix and a leading signal-category label.</summary>
    internal static string TitleOnly(string? detail)
    {
        var trimmed = (detail ?? "").Trim();
        if (!trimmed.StartsWith("[ChatGPT]", StringComparison.OrdinalIgnoreCase)) return "";
        trimmed = trimmed["[ChatGPT]".Length..].Trim();
        var (_, payload, evidence) = CodexContextProvider.SplitSignal(trimmed);
        // Rows carrying evidence text are not plain chat titles and are excluded.
        if (evidence.Length > 0) return "";
        // When a category label is present it is dropped and only the payload is used as the
        // title.
        return CodexContextProvider.IsMeaningfulTaskTitle(payload) && !AppSignal.IsGenericChatGptSignal(payload) ? payload : "";
    }

    /// <summary>Title+time lookup into the ChatGPT session store.</summary>
    public delegate (string? Title, string? Cwd)? ChatLookup(string title, DateTime capturedUtc);

    /// <summary>
    /// Lookup into this computer's own store under the user profile's .codex folder.
    /// </summary>
    public static ChatLookup ThisComputer()
    {
        // The folder is only located here; it is read later by each lookup call.
        var codex = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        return (title, utc) =>
            ChatGptProjectStore.TryResolve(codex, title, utc, out var chatTitle, out var cwd)
                ? (chatTitle, cwd) : null;
    }
}
