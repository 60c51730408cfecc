using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// Private work: work-hours work with no client and no chargeable project.
/// It is kept under its own name, shown redacted, and carries the treatment
/// the company's rule assigns (default: unpaid; otherwise paid or
/// must-be-made-up).
/// </summary>
public static class PrivateWork
{
    public const string Name = "Private work";
    /// <summary>The system tag that makes an activity episode private.</summary>
    public const string Tag = "PrivateWork";
    public const string CloudEntryKind = "private";
    public const string TreatmentColumn = "private_work_treatment";
    public const int ConfirmedHits = 2;
    public const string Redacted = "(private work)";
    public const string FixedDescription = "Private work";
    private const string ChatKeySeparator = ": ";
    public const string TitlePrefix = "title:";
    public const PrivateWorkTreatment DefaultTreatment = PrivateWorkTreatment.Unpaid;

    public static bool IsName(string? name) =>
        string.Equals((name ?? "").Trim(), Name, System.StringComparison.OrdinalIgnoreCase);

    public static string TreatmentValue(PrivateWorkTreatment treatment) => treatment switch
    {
        PrivateWorkTreatment.Paid => "paid",
        PrivateWorkTreatment.MakeUp => "make_up",
        _ => "unpaid",
    };

    public static PrivateWorkTreatment ParseTreatment(string? value) =>
        (value ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_') switch
        {
            "paid" => PrivateWorkTreatment.Paid,
            "make_up" or "makeup" or "must_be_made_up" or "made_up" => PrivateWorkTreatment.MakeUp,
            _ => PrivateWorkTreatment.Unpaid,
        };

    public static string TreatmentLabel(PrivateWorkTreatment treatment) => treatment switch
    {
        PrivateWorkTreatment.Paid => "Paid",
        PrivateWorkTreatment.MakeUp => "Must be made up",
        _ => "Unpaid",
    };

    public static readonly IReadOnlyList<PrivateWorkTreatment> AllTreatments =
    [
        PrivateWorkTreatment.Unpaid,
        PrivateWorkTreatment.Paid,
        PrivateWorkTreatment.MakeUp
    ];

    /// <summary>A system tag naming a chat app whose window title is the chat
    /// title.</summary>
    public static bool IsChatTag(string? tag) =>
        (tag ?? "").Trim() is "WhatsApp" or "Claude" or "ChatGPT" or "Codex" or "Grok Bot" or "Teams";

    public static bool IsPathSignal(string? signal) =>
        FolderOverrideLearning.IsRootedPath(signal);

    public static bool IsTitleSignal(string? signal) =>
        (signal ?? "").StartsWith(TitlePrefix, System.StringComparison.OrdinalIgnoreCase)
        && (signal ?? "").Length > TitlePrefix.Length;

    /// <summary>True when the candidate key is a chat: a chat app's system tag
    /// followed by the chat title.</summary>
    public static bool IsChatSignal(string? signal) =>
        !IsPathSignal(signal) && !IsTitleSignal(signal)
        && (signal ?? "").Contains(ChatKeySeparator, System.StringComparison.Ordinal)
        && IsChatTag(ChatTagOf(signal));

    /// <summary>The candidate key for a website or app: its system tag
    /// separated from its page title.</summary>
    public static string AppSignalKey(string? tag, string? signal) =>
        $"{(tag ?? "").Trim()}{ChatKeySeparator}{(signal ?? "").Trim()}";

    /// <summary>The candidate key for a window with no system tag: the title
    /// behind the title prefix.</summary>
    public static string TitleKey(string? windowTitle) =>
        $"{TitlePrefix}{(windowTitle ?? "").Trim()}";

    private static string ChatTagOf(string? signal)
    {
        var value = signal ?? "";
        int index = value.IndexOf(ChatKeySeparator, System.StringComparison.Ordinal);
        // A separator at position zero means no tag, so an empty tag is returned and IsChatTag
        // fails.
        return index > 0 ? value[..index].Trim() : "";
    }

    /// <summary>The chat title the candidate answers for — the part after the
    /// system tag — or null when the candidate is not a chat.</summary>
    public static string? ChatTitleOf(string? signal)
    {
        if (!IsChatSignal(signal)) return null;
        var value = signal!;
        int index = value.IndexOf(ChatKeySeparator, System.StringComparison.Ordinal);
        // Only the first separator splits, so "Teams: A: B" yields the chat title "A: B".
        var title = value[(index + ChatKeySeparator.Length)..].Trim();
        return title.Length > 0 ? title : null;
    }

    /// <summary>A candidate must carry real content: at least three
    /// characters, and for a title or an app a text after the prefix or tag
    /// that does not start with a parenthesis.</summary>
    public static bool IsValidSignal(string? signal)
    {
        var value = (signal ?? "").Trim();
        if (value.Length < 3) return false;
        if (IsPathSignal(value)) return true;
        // A title is rejected when its text after the prefix starts with "(", matching the rule in
        // SignalOf.
        if (IsTitleSignal(value)) return !value[TitlePrefix.Length..].TrimStart().StartsWith('(');
        var index = value.IndexOf(ChatKeySeparator, System.StringComparison.Ordinal);
        // The separator must follow a non-empty tag and be followed by text, so ": x" and "Teams:
        // " are both invalid.
        return index > 0
            && index + ChatKeySeparator.Length < value.Length
            && !value[(index + ChatKeySeparator.Length)..].TrimStart().StartsWith('(');
    }

    /// <summary>
    /// The folder a file episode names, or null when there is none. The
    /// detail is tried first, then the window title.
    /// </summary>
    public static string? PathOf(string? windowTitle, string? detail)
    {
        var value = (detail ?? "").Trim();
        if (IsPathSignal(value)) return NormalisePath(value);
        // An embedded path is only searched in the detail when the detail is not an app entry, so
        // a page title holding a path-like text does not become a folder.
        if (!AppSignal.Parse(value).HasValue)
        {
            var embedded = EmbeddedPath.Match(value);
            if (embedded.Success && IsPathSignal(embedded.Value)) return NormalisePath(embedded.Value);
        }
        var title = (windowTitle ?? "").Trim();
        if (IsPathSignal(title)) return NormalisePath(title);
        var match = EmbeddedPath.Match(title);
        // The title fallback searches for an embedded path even when the detail was an app entry.
        return match.Success && IsPathSignal(match.Value) ? NormalisePath(match.Value) : null;
    }

    /// <summary>
    /// Slashes become backslashes and trailing separators drop, so "C:/Work/A/" and "C:\Work\A"
    /// compare as one folder.
    /// </summary>
    private static string NormalisePath(string path) =>
        path.Trim().Replace('/', '\\').TrimEnd('\\', ' ');

    /// <summary>
    /// The folder one level above a file candidate, for the stronger offer.
    /// A drive root or a bare network share is never offered.
    /// </summary>
    public static string? ParentFolderOf(string? path)
    {
        if (!IsPathSignal(path)) return null;
        var value = path!.Trim().Replace('/', '\\').TrimEnd('\\');
        var index = value.LastIndexOf('\\');
        // No backslash, or only a leading one, leaves no parent to offer.
        if (index <= 0) return null;
        var parent = value[..index];
        // A parent of two characters or fewer is a bare drive such as "C:", which is never
        // offered.
        if (parent.Length <= 2) return null;
        // A UNC parent with fewer than three backslashes, such as "\\server\share", is a bare
        // share: "\\server\share\dir" has three and is kept.
        if (parent.StartsWith(@"\\", System.StringComparison.Ordinal)
            && parent.Count(c => c == '\\') < 3) return null;
        return parent;
    }

    /// <summary>
    /// The signal an episode could be classed by, or null: its path, else its
    /// app tag with the app's title, else its window title.
    /// </summary>
    public static string? SignalOf(string? windowTitle, string? detail)
    {
        var path = PathOf(windowTitle, detail);
        if (path is not null) return path;
        var app = AppSignal.Parse(detail);
        if (app is not null) return AppSignalKey(app.Value.Tag, app.Value.Signal);
        var title = (windowTitle ?? "").Trim();
        // Titles shorter than three characters or starting with "(" carry no usable content and
        // give no signal.
        if (title.Length < 3 || title.StartsWith('(')) return null;
        return TitleKey(title);
    }

    public static string? SignalOf(ActivityRecord? row) =>
        row is null ? null : SignalOf(row.WindowTitle, row.Detail);

    /// <summary>Whether an episode falls under a signal — exactly, or inside a
    /// folder candidate.</summary>
    public static bool Covers(string? signal, string? windowTitle, string? detail)
    {
        if (string.IsNullOrWhiteSpace(signal)) return false;
        var value = signal!.Trim();
        if (IsPathSignal(value))
        {
            var path = PathOf(windowTitle, detail);
            return path is not null && FolderOverrideLearning.Covers(value, path);
        }
        // A title signal answers to the window title alone, any other signal
        // to the app's tag-and-title key.
        if (IsTitleSignal(value))
            return string.Equals((windowTitle ?? "").Trim(), value[TitlePrefix.Length..].Trim(), System.StringComparison.OrdinalIgnoreCase);
        var app = AppSignal.Parse(detail);
        return app is not null
               && string.Equals(AppSignalKey(app.Value.Tag, app.Value.Signal), value, System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool Covers(string? signal, ActivityRecord? row) =>
        row is not null && Covers(signal, row.WindowTitle, row.Detail);

    /// <summary>The plain name shown to the director: a path signal shows its
    /// folder, a title signal its title, a chat signal its chat title.</summary>
    public static string LabelOf(string? signal)
    {
        var value = (signal ?? "").Trim();
        if (IsPathSignal(value))
        {
            var trimmed = value.Replace('/', '\\').TrimEnd('\\');
            var index = trimmed.LastIndexOf('\\');
            // A trailing segment is the folder name; "C:\Work\Client" shows "Client".
            return index >= 0 && index < trimmed.Length - 1 ? trimmed[(index + 1)..] : trimmed;
        }
        if (IsTitleSignal(value)) return value[TitlePrefix.Length..].Trim();
        return ChatTitleOf(value) ?? value;
    }

    /// <summary>
    /// The text that is safe to show or send out: the redaction placeholder
    /// when the project is the private-work name.
    /// </summary>
    public static (string WindowTitle, string Detail) Redact(string? projectName, string? windowTitle, string? detail)
    {
        // Only an entry filed under the private-work name is redacted; both title and detail then
        // show the same placeholder.
        if (!IsName(projectName)) return (windowTitle ?? "", detail ?? "");
        return (Redacted, Redacted);
    }

    private static readonly Regex EmbeddedPath = new(
        @"(?<![A-Za-z0-9])(?:[A-Za-z]:\\|\\\\[^\\\s]+\\)[^|""<>\r\n]*",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// The candidates a block's recording offers for private work: one per
    /// valid signal, most frequent first, and after the first folder
    /// candidate the folder one level above it. This is a guess from the
    /// recording, never a decision.
    /// </summary>
    public static List<Candidate> CandidatesOf(
        IEnumerable<ActivityRecord>? blockRows,
        System.Func<string, bool>? isInsideProjectFolder = null)
    {
        // Idle rows and rows whose confidence the user cleared never become candidates, so a
        // cleared classification cannot be offered back as private work.
        var rows = (blockRows ?? System.Array.Empty<ActivityRecord>())
            .Where(row => row is not null
                          && !row.IsIdle
                          && !TimeBlockPolicy.IsUserClearedActivityConfidence(row.Confidence))
            .ToList();
        // Signals group case-insensitively, so "title:Mail" and "TITLE:mail" count as one
        // candidate; order keeps first-seen order for ties.
        var groups = new Dictionary<string, List<ActivityRecord>>(System.StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var row in rows)
        {
            var signal = SignalOf(row);
            if (signal is null || !IsValidSignal(signal)) continue;
            if (!groups.TryGetValue(signal, out var members))
            {
                groups[signal] = members = [];
                order.Add(signal);
            }
            members.Add(row);
        }
        var offered = new List<Candidate>();
        // OrderByDescending is stable, so candidates with equal counts keep the order their signal
        // was first seen in the block.
        foreach (var signal in order.OrderByDescending(s => groups[s].Count))
        {
            // Unsaved rows (Id zero or below) are counted for ranking but contribute no activity
            // id.
            var ids = groups[signal].Where(a => a.Id > 0).Select(a => a.Id).Distinct().ToList();
            offered.Add(new Candidate(signal, LabelOf(signal), ChatTitleOf(signal), ids));
        }
        // The folder one level above a file candidate, offered additionally,
        // unless that folder lies inside a project folder.
        var top = offered.FirstOrDefault(c => IsPathSignal(c.Signal));
        if (top is not null)
        {
            var folder = ParentFolderOf(top.Signal);
            // The parent is skipped when it is already a candidate, or when the caller reports it
            // inside a project folder; with no callback every parent is allowed.
            if (folder is not null
                && !(isInsideProjectFolder?.Invoke(folder) ?? false)
                && !offered.Any(c => string.Equals(c.Signal, folder, System.StringComparison.OrdinalIgnoreCase)))
            {
                // The parent's ids are gathered from every remaining row it covers, so they
                // include rows of sibling folders as well as the top candidate's.
                var ids = rows.Where(a => a.Id > 0 && Covers(folder, a)).Select(a => a.Id).Distinct().ToList();
                offered.Insert(offered.IndexOf(top) + 1, new Candidate(folder, LabelOf(folder), null, ids, IsFolderOffer: true));
            }
        }
        return offered;
    }

    /// <summary>
    /// One candidate: its signal, the label shown for it, its chat title when
    /// it is a chat, the activities it covers, and whether it is the parent
    /// folder offer.
    /// </summary>
    public sealed record Candidate(string Signal, string Label, string? ChatTitle, IReadOnlyList<long> ActivityIds, bool IsFolderOffer = false);
}
