/*
 * Builds the readable description for one time slot, and holds the patterns, records and per-group
 * state the allocator shares when it reads captured evidence and JSON replies.
 * BuildSlotDescription gathers one text per group, keeps the first three, and then uses AppendAlso
 * to add up to two other projects that also took time in the slot. The static regexes and word set
 * pick out parts of window titles, evidence lines and folder paths. ReviewItem carries one group's
 * evidence, per-project minutes and flags, and Decision is the shape of one item in a JSON reply
 * read with ReplyOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Syderio.Modules.AiAssistant.Services
{
    public partial class AiTimesheetAllocator
    {
        /// <summary>
        /// The contribution delegate gives a group's minutes toward a project, and title gives the
        /// name shown in parentheses. Both are used only when a winner is given.
        /// </summary>
        private string BuildSlotDescription(string date, SlotState st, string? winner, List<ReviewItem> winnerGroups,
            IReadOnlyDictionary<string, double> totals, Func<ReviewItem, string, double> contribution, Func<ReviewItem, string> title)
        {
            // With a winner, the caller's winnerGroups are used as given. Without one, every group
            // with positive minutes is listed, largest first.
            List<ReviewItem> members = winner != null
                ? winnerGroups
                : st.Groups.Where(g => g.Minutes > 0).OrderByDescending(g => g.Minutes).ToList();
            List<string> pieces = new List<string>();
            foreach (ReviewItem g in members)
            {
                // Fallback order: the slot's own non-empty description for the group, then a
                // non-empty cached entry description, then a built fallback only if evidence
                // exists and the group tells projects apart. Otherwise the text is empty and the
                // group is dropped.
                string text = st.GroupDescriptions.TryGetValue(g, out string? group) && group.Length > 0
                    ? group
                    : (EntryOf(date, g)?.Description is { Length: > 0 } cached ? cached
                        : g.EvidenceBuilt && !g.NonDiscriminating ? BuildFallbackDescription(g) : "");
                if (text.Length > 0) pieces.Add(text);
            }
            // For example, five texts a to e give "a; b; c +2 more". With no texts the result is
            // empty, and AppendAlso then starts without a separator.
            string result = string.Join("; ", pieces.Take(3));
            if (pieces.Count > 3) result += $" +{pieces.Count - 3} more";
            if (winner != null)
            {
                // Name up to two other projects that also took time in the slot, each with the group
                // that contributed most to it.
                foreach (var other in totals.Where(p => p.Key != winner && p.Value > 0.05).OrderByDescending(p => p.Value).Take(2))
                {
                    // Picks the group that gave the most to that other project. OrderByDescending
                    // is stable, so ties keep st.Groups order. When no group gives a positive
                    // amount, the result is null and the name is left out.
                    var evidence = st.Groups.Where(g => contribution(g, other.Key) > 0).OrderByDescending(g => contribution(g, other.Key)).FirstOrDefault();
                    string named = evidence is null ? "" : $" ({title(evidence)})";
                    result = AppendAlso(result, other.Value, other.Key, named);
                }
            }
            return result;
        }

        /// <summary>
        /// For example, text "Report", 12.34 minutes, project "P" and named " (Plan)" give "Report;
        /// Also 12.3m on P (Plan)". The "0.#" format drops a trailing ".0", so 12.0 shows as "12".
        /// The invariant culture keeps the dot as the decimal separator.
        /// </summary>
        internal static string AppendAlso(string text, double minutes, string project, string named)
            => text + (text.Length > 0 ? "; " : "") +
                $"Also {minutes.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}m on {project}{named}";

        internal static readonly string DefaultProjectDescriptionsPath = System.IO.Path.Combine(AppConstants.FloDriveDataPath, "project-descriptions.md");
        /// <summary>
        /// Matches whole words for finished outcomes, in any case, including both spellings of
        /// finalised.
        /// </summary>
        private static readonly Regex UnsupportedOutcomeClaim = new(@"\b(?:sent|completed|drafted|submitted|approved|issued|filed|delivered|finali[sz]ed|saved|signed|published|paid|emailed)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Generic verbs, articles, prepositions and document nouns. Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> NeutralDescriptionWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "worked", "working", "reviewed", "reviewing", "edited", "editing", "read", "reading", "viewed",
            "opened", "discussed", "prepared", "preparing", "updated", "updating", "checked", "on", "in", "the",
            "a", "an", "and", "of", "for", "to", "with", "from", "about", "between", "document", "documents",
            "drawing", "drawings", "spreadsheet", "workbook", "email", "emails", "message", "messages", "chat",
            "conversation", "folder", "files", "file", "meeting", "call", "notes", "report", "project",
            "related", "regarding", "its", "their", "wrote", "browsed"
        };

        /// <summary>
        /// Multiline, so it matches a whole line that begins with the header text anywhere in the
        /// evidence.
        /// </summary>
        private static readonly Regex EvidenceHeaderLine = new(@"^DOMINANT CAPTURES IN TIME ORDER\..*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches the "HH:mm:ss " prefix at the start of each line that FormatEvidenceLine writes.
        /// </summary>
        private static readonly Regex EvidenceTimestamp = new(@"^\d{2}:\d{2}:\d{2}\s", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a one- or two-word label of letters or underscores ending in "=", such as
        /// "title=" or "window title=", with an optional "conversation " before it. The lookbehind
        /// stops a match that starts in the middle of a word.
        /// </summary>
        private static readonly Regex EvidenceLabel = new(@"(?<![\p{L}\p{N}_])(?:conversation\s+)?[A-Za-z_]+(?: [A-Za-z_]+)?=", RegexOptions.CultureInvariant);
        /// <summary>
        /// Bracketed text of 1 to 40 characters with no closing bracket or line break inside.
        /// </summary>
        private static readonly Regex EvidenceBracketTag = new(@"\[[^\]\r\n]{1,40}\]", RegexOptions.CultureInvariant);
        /// <summary>
        /// A trailing application name after a hyphen, en dash, em dash or pipe with spaces before
        /// it, anchored to the end of the title.
        /// </summary>
        private static readonly Regex AppSuffix = new(@"\s+[-–—|]\s+(?:Microsoft\s+)?(?:Word|Excel|PowerPoint|Outlook|Teams|Google\s+Chrome|Chrome|Microsoft\s+Edge|Edge|Claude(?:\s+Code)?|ChatGPT|Adobe\s+Acrobat(?:\s+Reader)?|Acrobat|File\s+Explorer|Notepad|Paint)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only a trailing extension counts, so "report.pdf" matches but "report.pdf (1)" does not.
        /// </summary>
        private static readonly Regex FileExtension = new(@"\.(?:docx?|docm|dotx?|xlsx?|xlsm|xlsb|pptx?|pptm|pdf|dwg|dxf|dwt|msg|eml|txt|csv|rtf|odt|ods|png|jpe?g|zip|rvt|ifc|kmz?|shp)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex OutlookComposeMarker = new(@"\b(?:untitled|new message|composing?)\b|\(draft\)|\bOutlook mode: compose\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored at the start: 2 to 30 letters, underscores or spaces, then "=".
        /// </summary>
        private static readonly Regex LabelledSegment = new(@"^[A-Za-z_ ]{2,30}=", RegexOptions.CultureInvariant);
        /// <summary>
        /// A folder or view name at the start, with no "|" anywhere after it, so a title that goes
        /// on to name an item does not match.
        /// </summary>
        private static readonly Regex OutlookRootView = new(@"^(?:Inbox|Sent Items|Drafts|Outbox|Deleted Items|Junk Email|Archive|Calendar|Contacts|People|Tasks|Snoozed|Favou?rites|Search Results)\b[^|]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex BlankBrowserTab = new(@"^(?:New Tab|about:blank|Untitled|Start page|Speed Dial|Blank page)\s*(?:[-–—]\s*.*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The \W+ lets any non-word separator stand between the two words of the second browser
        /// name.
        /// </summary>
        private static readonly Regex BrowserTitleSuffix = new(@"\s+-\s+(?:Google Chrome|Microsoft\W+Edge|Mozilla Firefox|Brave)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex OutlookTitleSuffix = new(@"\s+-\s+Outlook\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// A trailing " - name@host" account part. The part before "@" may not contain spaces or
        /// hyphens.
        /// </summary>
        private static readonly Regex OutlookAccountSuffix = new(@"\s*-\s*[^\s-]+@\S+\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A bare drive or share root is always a shared workspace, never a project itself.
        private static readonly Regex DriveRoot = new(@"^[A-Za-z]:$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only the exact top-level Projects folder on a drive letter matches. Its subfolders do
        /// not.
        /// </summary>
        private static readonly Regex ProjectsRoot = new(@"^[A-Za-z]:\\Projects$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// "\\server" or "\\server\share" with nothing deeper.
        /// </summary>
        private static readonly Regex ShareRoot = new(@"^\\\\[^\\]+(?:\\[^\\]+)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Property names in replies bind regardless of case, which lets the lower-case positional
        /// names of Decision match.
        /// </summary>
        private static readonly JsonSerializerOptions ReplyOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Compared ignoring case.
        /// </summary>
        private static readonly HashSet<string> AiChatTags = new(StringComparer.OrdinalIgnoreCase) { "Claude", "ChatGPT", "Codex", "Grok Bot" };

        /// <summary>
        /// One line per capture, as the model will read it.
        /// </summary>
        internal static string FormatEvidenceLine((DateTime Time, string Line) evidence)
            => evidence.Time.ToString("HH:mm:ss") + " " + evidence.Line + "\n";

        /// <summary>
        /// Returns the text after the first segment that starts with the label, ignoring case, or
        /// null when no segment has it. A label that is a prefix of another can match the longer
        /// one.
        /// </summary>
        /// <summary>The " || " segments of one evidence text.</summary>
        private record struct EvidenceAnalysis(List<string> segments);

        private static string? SegmentValue(string label, ref EvidenceAnalysis analysis)
        {
            string? segment = analysis.segments.FirstOrDefault(s => s.StartsWith(label, StringComparison.OrdinalIgnoreCase));
            // StartsWith matched the label's full length, so slicing at label.Length leaves only
            // the value. For example, label "title=" and segment "Title=Plan" give "Plan".
            return segment == null ? null : segment[label.Length..];
        }

        /// <summary>
        /// Returns null unless the trimmed tag equals the single chat tag it checks, ignoring case,
        /// and the identity is not a "file:" one. A null tag or identity counts as empty.
        /// </summary>
        internal static string? ClaudeProjectOf(ReviewItem g)
        {
            if (!string.Equals((g.Tag ?? "").Trim(), "Claude", StringComparison.OrdinalIgnoreCase)
                || (g.Identity ?? "").StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
            return ClaudeProjectCarry.ClaudeProjectOf(g.Signal);
        }

        internal static string GroupTitle(ReviewItem g) => ShortTitle(g.Signal);

        /// <summary>
        /// One item of a JSON reply. The four positional names bind through ReplyOptions, and the
        /// rest bind by their snake_case names. A missing "g" leaves Group at 0.
        /// </summary>
        internal sealed record Decision(int i, string project, string basis, string description,
            [property: JsonPropertyName("project_basis")] string? ProjectBasis = null,
            [property: JsonPropertyName("description_basis")] string? DescriptionBasis = null,
            [property: JsonPropertyName("g")] int Group = 0,
            [property: JsonPropertyName("project_quotes")] List<string>? ProjectQuotes = null,
            [property: JsonPropertyName("project_reason")] string? ProjectReason = null);

        /// <summary>
        /// One group of captured activity. Its constructor stores the evidence, and the allocator
        /// fills the settable fields in later.
        /// </summary>
        internal sealed class ReviewItem
        {
            public ReviewItem(string tag, string signal, string currentSuggestion, long activityId,
                string evidence = "", string dominantEvidence = "", DateTime? blockStart = null, DateTime? blockEnd = null, int dominantSamples = 0, string processName = "",
                string descriptionEvidence = "", bool descriptionOnly = false)
            {
                ProcessName = processName;
                Tag = tag; Signal = signal; CurrentSuggestion = currentSuggestion;
                Evidence = evidence; DominantEvidence = dominantEvidence;
                BlockStart = blockStart; BlockEnd = blockEnd; DominantSamples = dominantSamples;
                DescriptionEvidence = descriptionEvidence; DescriptionOnly = descriptionOnly;
                // Only positive ids are recorded, so an id of 0 leaves ActivityIds empty.
                if (activityId > 0) ActivityIds.Add(activityId);
            }

            public string Tag { get; }
            public string ProcessName { get; }
            public string Signal { get; }
            public string CurrentSuggestion { get; }
            public string? Evidence { get; }
            public string? DominantEvidence { get; }
            public DateTime? BlockStart { get; }
            public DateTime? BlockEnd { get; }
            public int DominantSamples { get; }
            public List<long> ActivityIds { get; } = new();
            public List<ReviewItem> Groups { get; } = new();
            /// <summary>
            /// Keys ignore case, like the project comparisons in IdentityScoped and
            /// ExtraCompetitionMinutes.
            /// </summary>
            public Dictionary<string, double> HardMinutes { get; } = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// ExtraCompetitionMinutes adds both maps. For example, hard {A:10, B:5}, soft {B:2,
            /// C:4}, winner A and totals holding only B give 5 + 2 = 7, so a project in both maps
            /// counts twice.
            /// </summary>
            public Dictionary<string, double> SoftMinutes { get; } = new(StringComparer.OrdinalIgnoreCase);
            public string Identity { get; set; } = "";
            public List<string> AmbiguousCandidates { get; } = new();
            public string DescriptionEvidence { get; }
            public bool DescriptionOnly { get; }
            public double Minutes { get; set; }
            public double NonIdleMinutes { get; set; }
            public bool NonDiscriminating { get; set; }
            public string? ResolvedProject { get; set; }
            public double UnresolvedMinutes { get; set; }
            public int GroupIndex { get; set; }
            public double SlotMinutes { get; set; }
            public double IdleMinutes { get; set; }
            public int Rank { get; set; }
            public bool EvidenceBuilt { get; set; }
            public bool NeverCounts { get; set; }
            public bool Ambiguous { get; set; }
            public bool AiEligible { get; set; }
            public AiCacheEntry? SiblingSuggestion { get; set; }
            public bool CarriedForward { get; set; }
            public string? ClaudeProjectCarried { get; set; }
            public bool RemoteDesktopNeutral { get; set; }
            public double RemoteDesktopMinutes { get; set; }
            public bool RemoteDesktopReplaced { get; set; }
            public string? RemoteSessionHost { get; set; }
            public double RemoteSessionMinutes { get; set; }

            /// <summary>A group whose activities may be booked: it counts, tells projects apart and is not ambiguous.</summary>
            public bool Selectable => !NeverCounts && !NonDiscriminating && !Ambiguous && !RemoteDesktopNeutral;

            /// <summary>True when the group's time stands on the project: by rule, by an earlier AI booking or by its AI answer.</summary>
            public bool IdentityScoped(string project)
                => HardMinutes.ContainsKey(project) || SoftMinutes.ContainsKey(project)
                   || string.Equals(ResolvedProject, project, StringComparison.OrdinalIgnoreCase);

            /// <summary>The group's minutes on projects other than the winner that also compete in the slot.</summary>
            public double ExtraCompetitionMinutes(string winner, IReadOnlyDictionary<string, double> totals)
                => HardMinutes.Concat(SoftMinutes)
                    .Where(kv => !kv.Key.Equals(winner, StringComparison.OrdinalIgnoreCase) && totals.ContainsKey(kv.Key))
                    .Sum(kv => kv.Value);
        }

        /// <summary>
        /// ServiceFailure is not part of the two-value Deconstruct. Callers who need it must read
        /// the property or use the record's three-value positional form.
        /// </summary>
        internal readonly record struct AiCallResult(string? Reply, string? Error, bool ServiceFailure)
        {
            public void Deconstruct(out string? reply, out string? error)
            {
                reply = Reply;
                error = Error;
            }
        }

        private sealed partial record RequestPart(SlotState Slot, ReviewItem Item, int Global);
    }
}
