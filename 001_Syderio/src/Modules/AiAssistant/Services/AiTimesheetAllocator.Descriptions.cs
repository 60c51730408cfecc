using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public partial class AiTimesheetAllocator
{
    static string BuildUserEvidenceItem(int index, ReviewItem item)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(index).Append(". block=")
          .Append(item.BlockStart?.ToString("HH:mm") ?? "?")
          .Append('-')
          .Append(item.BlockEnd?.ToString("HH:mm") ?? "?")
          .Append(" dominant_app=").Append(LimitEvidence(item.Tag, 100))
          .Append(" dominant_signal=").Append(LimitEvidence(item.Signal, MaxProjectDescriptionChars))
          .Append(" dominant_samples=").Append(item.DominantSamples)
          .Append(" description_only=").Append(item.DescriptionOnly ? "true" : "false")
          .Append('\n');
        if (!string.IsNullOrWhiteSpace(item.Evidence)) sb.Append("   dominant_evidence:\n").Append(item.Evidence).Append('\n');
        if (!string.IsNullOrWhiteSpace(item.DescriptionEvidence)) sb.Append("   description_evidence:\n").Append(item.DescriptionEvidence).Append('\n');
        return sb.ToString();
    }

    /// <summary>Assemble the bounded user-only evidence sequence used to
    /// write a time description. These sources describe visible work, but
    /// are never sufficient project-resolution evidence on their own.</summary>
    static string BuildDescriptionSequence(
        IReadOnlyList<ActivityRecord> dominantRows,
        IReadOnlyList<ActivityRecord> scoped,
        TimeBlock block,
        IReadOnlyList<ConversationEvidenceRecord>? conversations = null,
        string? catalogPath = null,
        string? sidebarStatePath = null,
        Func<DateTime, DateTime, string>? workflowContextReader = null)
    {
        var text = new List<(DateTime Time, string Evidence)>();
        foreach (var activity in dominantRows.OrderBy(row => row.Timestamp))
        {
            // Detail is preferred over the window title; the title is used only when detail is
            // blank.
            var captured = string.IsNullOrWhiteSpace(activity.Detail) ? activity.WindowTitle : activity.Detail;
            if (ContainsDiscriminatingEvidence(captured))
                text.Add((activity.Timestamp, "capture=" + LimitEvidence(captured, 420)));
            var context = EnrichChatGptProjectEvidence(activity.DeepContext, catalogPath, sidebarStatePath);
            if (ContainsDiscriminatingEvidence(context))
                text.Add((activity.Timestamp, "capture_context=" + LimitEvidence(context, 500)));
            // Document text is not passed through the discriminating-evidence check; anything the
            // policy extracts is kept, tagged so the bounded sequence can pin it.
            var activeDocument = DocumentTextEvidencePolicy.ExtractActiveWorkText(activity.DocumentText);
            if (!string.IsNullOrWhiteSpace(activeDocument))
                text.Add((activity.Timestamp, "[ACTIVE WORK CAPTURE] " + LimitEvidence(activeDocument, 1400)));
        }
        if (workflowContextReader != null)
        {
            try
            {
                // The workflow context is keyed to the block start so it sorts ahead of the
                // captures; a failing reader only logs a warning and the sequence is still built.
                var workflow = workflowContextReader(block.StartTime, block.EndTime);
                if (!string.IsNullOrWhiteSpace(workflow))
                    text.Add((block.StartTime, "WORKFLOW CONTEXT (description only, not project evidence): " + LimitEvidence(workflow, 1800)));
            }
            catch (Exception ex) { Logger.Warn("[AiAllocate] workflow description context lookup failed: " + ex.Message); }
        }
        // Conversation rows are already project-ledger/capture backed. Keep
        // only the nearest overlapping row, preventing a month of chat summaries
        // from overwhelming an hour whose end supplies the decisive wording.
        foreach (var row in conversations ?? [])
        {
            // Each conversation row is tied to the scoped activity nearest in time; it is kept
            // only within five seconds and only if that activity shares a context key with a
            // dominant row, so chats from other windows or other times stay out.
            var nearest = scoped.OrderBy(activity => Math.Abs((activity.Timestamp - row.Timestamp).TotalSeconds)).FirstOrDefault();
            if (nearest != null && Math.Abs((nearest.Timestamp - row.Timestamp).TotalSeconds) <= 5 &&
                dominantRows.Any(dominant => ActivityIdentity(dominant)
                    .Equals(ActivityIdentity(nearest), StringComparison.OrdinalIgnoreCase)))
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(row.ChatTitle)) parts.Add("chat=" + row.ChatTitle);
                if (!string.IsNullOrWhiteSpace(row.ProjectChip)) parts.Add("project_chip=" + row.ProjectChip);
                parts.AddRange((row.UserMessages ?? Array.Empty<string>())
                    .Where(message => !string.IsNullOrWhiteSpace(message))
                    .Select(message => "message=" + message.Trim()));
                // A row with no title, chip or non-blank message adds nothing, rather than a bare
                // "conversation" line.
                if (parts.Count > 0)
                    text.Add((row.Timestamp, LimitEvidence("conversation " + string.Join("; ", parts), 1800)));
            }
        }
        return BuildBoundedDescriptionSequence(text);
    }

    static string BuildBoundedDescriptionSequence(IReadOnlyList<(DateTime Time, string Evidence)> events)
    {
        var ordered = new List<(DateTime Time, string Evidence)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in events.OrderBy(e => e.Time))
        {
            var normalized = NormalizeEvidence(item.Evidence);
            // Duplicates are judged on normalized text, case-insensitively, so only the earliest
            // copy of a repeated capture survives; events that normalize to nothing are dropped.
            if (normalized.Length == 0 || !seen.Add(normalized)) continue;
            ordered.Add(item);
        }
        // With no usable events the header alone is returned, so callers always receive the same
        // opening line.
        if (ordered.Count == 0) return "DOMINANT CAPTURES IN TIME ORDER. Use this only to describe the work.\n";
        const string header = "DOMINANT CAPTURES IN TIME ORDER. Use this only to describe the work.\n";
        var remaining = MaxDescriptionEvidenceChars - header.Length;
        // The first and last events are always kept so the sequence spans the whole block; with
        // one event both indices are 0 and the set holds one entry.
        var selected = new HashSet<int> { 0, ordered.Count - 1 };
        var gatedDocument = ordered.FindIndex(e => e.Evidence.StartsWith("[ACTIVE WORK CAPTURE] ", StringComparison.OrdinalIgnoreCase));
        // The earliest and latest active-work captures are also pinned, so a long run of document
        // text keeps its opening and closing state even when the middle is dropped.
        if (gatedDocument >= 0) { selected.Add(gatedDocument); selected.Add(ordered.FindLastIndex(e => e.Evidence.StartsWith("[ACTIVE WORK CAPTURE] ", StringComparison.OrdinalIgnoreCase))); }
        var chosen = selected.OrderBy(i => i).ToList();
        var used = chosen.Sum(i => FormatEvidenceLine(ordered[i]).Length);
        // Greedy fill in time order: a line that does not fit is skipped rather than ending the
        // loop, so a later, shorter line can still use the room left. Pinned lines are counted
        // first and may alone exceed the budget.
        for (var i = 0; i < ordered.Count && used < remaining; i++)
        {
            if (selected.Contains(i)) continue;
            var length = FormatEvidenceLine(ordered[i]).Length;
            if (used + length > remaining) continue;
            chosen.Add(i);
            used += length;
        }
        var sb = new StringBuilder(header);
        foreach (var i in chosen.OrderBy(i => i)) sb.Append(FormatEvidenceLine(ordered[i]));
        return sb.ToString();
    }

    /// <summary>Allocation may be reasoned, but its displayed/logged account
    /// must be auditable against the exact user evidence.</summary>
    internal static bool DescriptionBasisIsGrounded(ReviewItem item, string? basis, string description)
    {
        var cited = (basis ?? "").Trim();
        // Zero discriminating tokens also rejects boilerplate such as
        // "scoped description evidence", so the engine cannot fence the check
        // with a generic-looking phrase and still reach the log.
        if (cited.Length < 5 || !ContainsDiscriminatingEvidence(StripCaptureLabels(cited))) return false;
            if (string.IsNullOrWhiteSpace(description) ||
                UnsupportedOutcomeClaim.IsMatch(description) ||
                // An exact substring only: a split-and-math pass would let
                // "report" stand in for "report.pdf", "Compose" (the supplier)
                // under a Composer citation, and "Test" — a title observed here
                // — under a "Tests running" citation long after the run ended.
                !item.DescriptionEvidence.Contains(cited, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>Whether the cited basis names the proposed project: by its
    /// project number, by a tender or project folder path, by its distinctive
    /// stems, or else by every word of the project name.</summary>
    internal static bool ProjectBasisNamesProject(ReviewItem item, string project, string? basis)
    {
        var quote = (basis ?? "").Trim();
        if (quote.Length == 0 || string.IsNullOrWhiteSpace(project)) return false;
        // A project number of the form N followed by 3-3-4 digits, bounded by non-alphanumerics,
        // must appear whole in the quote; "N123-456-7890" matches but "N123-456-78901" does not.
        var number = Regex.Match(project, @"(?<![A-Za-z0-9])N\d{3}-\d{3}-\d{4}(?![A-Za-z0-9])").Value;
        if (number.Length > 0 && Regex.IsMatch(quote, @"(?<![A-Za-z0-9])" + Regex.Escape(number) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase))
            return true;
        var path = ProjectResolver.ExtractEmbeddedLocalPath(quote);
        // Once the quote holds a tender path, that path alone decides: a different tender bucket
        // returns false without trying stems or words.
        if (path != null && ProjectResolver.IsTenderPath(path))
            return string.Equals(ProjectResolver.ResolveTenderBucket(path), project, StringComparison.OrdinalIgnoreCase);
        if (path != null &&
            (string.Equals(ProjectResolver.MatchProjectFolder(path), project, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(ProjectResolver.MatchFolderOverride(path), project, StringComparison.OrdinalIgnoreCase)))
            return true;
        var stems = ProjectResolver.DistinctiveStems(project);
        // When the project has distinctive stems, sharing any one stem is enough, and having none
        // shared is a final no; the all-words test runs only for projects without stems.
        if (stems.Count > 0) return ProjectResolver.DistinctiveStems(quote).Overlaps(stems);
        var projectWords = Regex.Matches(project, @"[\p{L}\p{N}]+")
            .Select(m => ProjectResolver.SingularWord(m.Value)).ToList();
        if (projectWords.Count == 0) return false;
        // Padding with spaces lets each singular project word match only as a whole word: "site"
        // matches " site " but not "website".
        var normalizedQuote = " " + string.Join(' ', Regex.Matches(quote, @"[\p{L}\p{N}]+")
            .Select(m => ProjectResolver.SingularWord(m.Value))) + " ";
        return projectWords.All(w => normalizedQuote.Contains(" " + w + " "));
    }

    /// <summary>Whether an open document in the dominant evidence lives in a
    /// tender or project folder that belongs to a different project.</summary>
    internal static bool OpenDocumentContradicts(ReviewItem item, string project)
    {
        // Dominant evidence is split on " || "; the first open path whose tender bucket or project
        // folder names another project is a contradiction. Paths that resolve to no folder are
        // ignored.
        foreach (var segment in (item.DominantEvidence ?? "").Split(" || ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var path = ProjectResolver.ExtractEmbeddedLocalPath(segment);
            if (path == null) continue;
            if (ProjectResolver.IsTenderPath(path))
            {
                if (!string.Equals(ProjectResolver.ResolveTenderBucket(path), project, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else
            {
                var folder = ProjectResolver.MatchProjectFolder(path) ?? ProjectResolver.MatchFolderOverride(path);
                if (folder != null && !string.Equals(folder, project, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    /// <summary>Reject wording that cannot be traced to the evidence the
    /// model was shown. Conservative grammar and context-only nouns remain
    /// allowed; project names, account/contact names, numbers, suppliers and
    /// named counterparties may only use words observed in the logged work.
    /// Compared on a prefix of five characters, as TimesheetFactCoverage
    /// compares subjects and as this seam's own project matcher already did:
    /// the evidence is Australian while the wording tests American English,
    /// so an exact equality walked straight past everything the fact capture
    /// describes — "recognized"/"recognised", "categorized"/"categorised" —
    /// and collapsed to the app fallback for no reason the user could see.</summary>
    static string DescriptionWordKey(string word) =>
        (word.Length >= 5 ? word[..5] : word).ToLowerInvariant();

    internal static bool DescriptionUsesOnlyEvidenceWords(ReviewItem item, string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return false;
        // Both description and dominant evidence count, with headers, timestamps, bracket tags and
        // labels removed so scaffolding words cannot vouch for a description.
        var evidence = StripEvidenceScaffolding(item.DescriptionEvidence) + "\n" + StripEvidenceScaffolding(item.DominantEvidence);
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Regex.Matches(evidence, @"[\p{L}\p{N}]+"))
        {
            words.Add(match.Value);
            keys.Add(DescriptionWordKey(match.Value));
        }
        // Standalone digits still need an exact observed match — a prefix key
        // would let "20" pass on the evidence of "2024" — and so does anything
        // whose leading character is a digit, because the key is five
        // characters deep and would otherwise silently drop every further
        // digit a client-facing sentence gave away. The rest compares the
        // same way TimesheetFactCoverage compares a subject.
        foreach (Match match in Regex.Matches(description, @"[\p{L}\p{N}]+"))
        {
            var word = match.Value;
            if (NeutralDescriptionWords.Contains(word)) continue;
            // Digit-led words need an exact match: "20" fails against "2024".
            if (char.IsDigit(word[0]))
            {
                if (!words.Contains(word)) return false;
            }
            else if ((word.Length >= 3 || char.IsUpper(word[0])) && !keys.Contains(DescriptionWordKey(word))) return false;
        }
        return true;
    }

    /// <summary>True when the process or the app tag is exactly one of the names.</summary>
    static bool EvidenceIs(string process, string label, params string[] names)
        => names.Contains(process) || names.Contains(label);

    /// <summary>True when the process or the app tag contains one of the names.</summary>
    static bool EvidenceContains(string process, string label, params string[] names)
        => names.Any(name => process.Contains(name) || label.Contains(name));

    internal static string StripEvidenceScaffolding(string? evidence)
    {
        var text = evidence ?? "";
        text = EvidenceHeaderLine.Replace(text, "");
        text = EvidenceTimestamp.Replace(text, "");
        text = EvidenceBracketTag.Replace(text, " ");
        return EvidenceLabel.Replace(text, " ");
    }

            /// <summary>Neutral narration fallback: paraphrase the dominant work using only
            /// text already shown to the model. Project documents remain factual evidence,
            /// so this avoids fabricating "focused work" when a proposal omits its summary.</summary>
        internal static string DescriptionAction(string? processName, string? tag, string? evidence)
        {
            var process = (processName ?? "").Trim().ToLowerInvariant();
            var label = (tag ?? "").Trim().ToLowerInvariant();
            // Order matters: process and tag are checked against editors before viewers, and an
            // unmatched app returns an empty action, which callers replace with "Worked on".
            if (EvidenceIs(process, label, "winword", "word", "excel", "powerpnt", "powerpoint", "acad", "autocad", "acadlt")) return "Edited";
            if (EvidenceContains(process, label, "acrord", "acrobat", "foxit") || EvidenceIs(process, label, "pdf")) return "Viewed";
            if (EvidenceIs(process, label, "outlook", "olk"))
                return OutlookComposeMarker.IsMatch(evidence ?? "") ? "Wrote email" : "Read email";
            if (EvidenceContains(process, label, "chatgpt", "claude", "codex", "grok")) return "Discussed in chat";
            if (EvidenceIs(process, label, "teams", "ms-teams", "msteams")) return "Meeting";
            if (EvidenceIs(process, label, "explorer")) return "Browsed";
            return "";
        }

        /// Guard-only fallback used only when a complete allocation proposal
        /// leaves the narrative blank. Its neutral descriptor does not attempt
        /// to summarize the body of work represented by the block.
            internal static string BuildFallbackDescription(ReviewItem item)
            {
        var segments = (item.DominantEvidence ?? "").Split(" || ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        static string? Label(List<string> values, string label) => values
            .FirstOrDefault(s => s.StartsWith(label, StringComparison.OrdinalIgnoreCase))?[label.Length..].Trim();
        var action = DescriptionAction(item.ProcessName, item.Tag, item.DominantEvidence);
        var structuredTitle = segments.FirstOrDefault(s => !LabelledSegment.IsMatch(s));
        var document = Label(segments, "document=");
        var activeCapture = document?.TrimStart().StartsWith("[ACTIVE WORK CAPTURE] ", StringComparison.OrdinalIgnoreCase) == true;
        var documentTitle = activeCapture ? null : document;
        var activeHint = activeCapture ? document : null;
        // Chat work prefers the conversation title; other work prefers the focused document, then
        // the document title. An active-work capture is always tried last.
        var chatOrder = new[] { Label(segments, "conversation="), Label(segments, "focused document="), structuredTitle, documentTitle, activeHint };
        var otherOrder = new[] { Label(segments, "focused document="), documentTitle, structuredTitle, Label(segments, "conversation="), activeHint };
        foreach (var source in action == "Discussed in chat" ? chatOrder : otherOrder)
        {
            if (source == null) continue;
            var title = CleanDescriptionTitle(source, action);
            // A title equal to the app tag or process name says nothing about the work and is
            // skipped in favour of the next source.
            if (title.Length == 0 || new[] { item.Tag, item.ProcessName }.Any(generic =>
                !string.IsNullOrWhiteSpace(generic) && title.Equals(generic, StringComparison.OrdinalIgnoreCase))) continue;
            // Example: a 150-character title keeps its first 120 characters, trailing spaces
            // trimmed.
            if (title.Length > 120) title = title[..120].TrimEnd();
            return (action.Length > 0 ? action : "Worked on") + " " + title;
        }
        // Empty when every source is missing or generic; callers must handle a blank fallback.
        return "";
    }

    static string CleanDescriptionTitle(string raw, string action)
    {
        var title = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (title.StartsWith("[", StringComparison.Ordinal))
        {
            var close = title.IndexOf(']');
            if (close > 0) title = title[(close + 1)..].Trim();
        }
        if (action == "Discussed in chat")
        {
            // Chat titles lose a leading project-chip part and "chat " prefix, and keep only the
            // text before the first " | ".
            title = Regex.Replace(title, @"^(?:project chip [^|]*\|\s*)", "", RegexOptions.IgnoreCase);
            title = Regex.Replace(title, @"^chat\s+", "", RegexOptions.IgnoreCase);
            var separator = title.IndexOf(" | ", StringComparison.Ordinal);
            if (separator > 0) title = title[..separator];
        }
        var path = ProjectResolver.ExtractEmbeddedLocalPath(title);
        if (path != null)
        {
            // For a path, only the last segment (the file or folder name) is kept, trailing
            // separators removed first.
            var trimmed = path.TrimEnd('\\', '/');
            var slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            title = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        }
        if (action is "Read email" or "Wrote email")
        {
            if (title.StartsWith("subj:", StringComparison.OrdinalIgnoreCase))
            {
                title = title["subj:".Length..];
                var from = title.IndexOf("|from:", StringComparison.OrdinalIgnoreCase);
                if (from >= 0) title = title[..from];
            }
            var parts = title.Split(" — ", StringSplitOptions.None).Select(p => p.Trim()).ToList();
            // For an " — " split in two where the second part looks like an address, the first
            // part is the subject; otherwise the second part is taken.
            if (parts.Count >= 2) title = parts.Count == 2 && (parts[1].Contains('@') || parts[1].EndsWith('>')) ? parts[0] : parts[1];
            title = Regex.Replace(title, @"\s+-\s+Message(?:\s*\([^)]*\))?\s*$", "", RegexOptions.IgnoreCase);
            // A "(no folder)" title gives no usable subject, so the fallback moves to the next
            // source.
            if (title.StartsWith("(no folder)", StringComparison.OrdinalIgnoreCase)) return "";
        }
        string previous;
        // Suffixes are stripped until none remain, so stacked endings like "X - App - App" reduce
        // fully.
        do { previous = title; title = AppSuffix.Replace(title, "").Trim(); } while (title != previous);
        title = FileExtension.Replace(title, "").Trim();
        return string.Join(' ', title.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Whether the AI may name, change or create a timesheet project.
    /// A budget-empty request operates on the non-AI timesheet evidence and
    /// description model only; it cannot silently move work to the fallback.</summary>
    internal static bool AllowsProjectMutation(ReviewItem item) => !item.DescriptionOnly;

    /// <summary>Applied allocation text is evidence too: labels and project
    /// chips are application scaffolding, not a basis for allowing an
    /// unrelated noun such as a contact name into the log.</summary>
    static string StripCaptureLabels(string value)
    {
        var labels = new[] { "capture=", "capture_context=", "conversation=", "document=" };
        var text = value;
        foreach (var label in labels)
        {
            var index = text.IndexOf(label, StringComparison.OrdinalIgnoreCase);
            // Each label drops everything up to and including its first occurrence, checked in
            // this order, so text before a later label is cut as well.
            if (index >= 0) text = text[(index + label.Length)..];
        }
        return text;
    }
}
