using System.Text.RegularExpressions;

namespace Syderio.Modules.TimeTracker.Services;

public sealed class MeetingProjectDecider
{
    public const string LearnedTag = "Meeting";

    // Ambiguity is remembered as its own outcome, so a repeated code cannot
    // overrule it by count.
    public const string CodeTag = "MeetingCode";
    public const string AmbiguousCode = "(ambiguous)";

    private readonly Func<IReadOnlyList<string>> _activeProjects;
    private readonly Func<string, string, string?>? _learnedLookup;
    private readonly Func<string, string, CancellationToken, Task<string?>>? _ai;
    private readonly Func<string, string, string, bool>? _learn;

    public MeetingProjectDecider(
        Func<IReadOnlyList<string>> activeProjects,
        Func<string, string, string?>? learnedLookup,
        Func<string, string, CancellationToken, Task<string?>>? ai,
        Func<string, string, string, bool>? learn = null)
    {
        _activeProjects = activeProjects;
        _learnedLookup = learnedLookup;
        _ai = ai;
        _learn = learn;
    }

    /// <summary>Words that say nothing about a project - generic team meeting talk.</summary>
    private static readonly HashSet<string> GenericTitleWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "meeting", "meet", "call", "teams", "zoom", "webex", "google", "microsoft", "chat",
        "sync", "catch", "up", "catchup", "weekly", "daily", "monthly", "check", "in", "checkin",
        "standup", "stand", "huddle", "the", "a", "with", "and", "of", "for", "online", "video", "voice",
        "conference", "session", "quick", "new", "untitled", "whatsapp", "slack", "skype", "personal", "work", "compact", "view", "join", "pinned", "window", "shared", "content", "presentation", "media",
    };

    /// <summary>A title is worth learning from only if it is long enough and contains a non-generic
    /// word (a client surname, a project name, a code).</summary>
    public static bool IsSpecificTitle(string? title)
    {
        // Titles under eight characters after trimming are never learned from, so short generic
        // labels cannot become rules.
        var t = (title ?? "").Trim();
        if (t.Length < 8)
            return false;
        // A person's name is only as good as that one call: a memory that projects
        // whoever is with you now misbills separate chats the same morning.
        if (Syderio.Services.PersonKeyedSignalPolicy.LooksLikePersonName(t))
            return false;
        // Specific if it holds a real word that is not a generic
        // team-meeting word: a client or project name. Codes and letters
        // ("may053", "N027-001-0001") are real words too, once their
        // digits separate them ("may", "053", "001", "0001").
        var words = Regex.Matches(t, @"[\p{L}\p{N}]+").Select(m => m.Value).ToList();
        // Short tokens count only when they hold a digit, so "053" qualifies but "ab" does not.
        return words.Any(w => !GenericTitleWords.Contains(w)
                              && (w.Length >= 3 || w.Any(char.IsDigit)));
    }

    /// <summary>The key under which a meeting's title is remembered.</summary>
    public static string TitleSignal(string? title)
        => Regex.Replace((title ?? "").Trim(), @"\s+", " ").ToLowerInvariant();

    /// <summary>
    /// Remember the project confirmed for a meeting's title and its reference
    /// codes. Titles are learned only when specific; a code already claimed by
    /// another project is remembered as ambiguous.
    /// </summary>
    public static bool Learn(Syderio.Services.AllocationMemory? memory, string? title, string? project)
    {
        if (memory is null || string.IsNullOrWhiteSpace(project))
            return false;

        var learnedCode = LearnCodes(
            (tag, key) => memory.Lookup(tag, key),
            (tag, key, p) => memory.Learn(tag, key, p),
            title, project!);
        if (!IsSpecificTitle(title))
            return learnedCode > 0;

        // The title is stored under its lowercased, whitespace-collapsed form, which is the same
        // key DecideAsync looks up.
        return memory.Learn(LearnedTag, TitleSignal(title), project!.Trim()) || learnedCode > 0;
    }

    public static int LearnCodes(
        Func<string, string, string?> lookup,
        Func<string, string, string, bool>? learn,
        string? text,
        string project)
    {
        if (learn is null || string.IsNullOrWhiteSpace(project))
            return 0;
        var p = project.Trim();
        var learned = 0;
        foreach (var code in MeetingReferenceCode.Extract(text))
        {
            var prior = lookup?.Invoke(CodeTag, code);
            // A code first seen for this project keeps it; a code already remembered for a
            // different project, or already marked ambiguous, is stored as ambiguous, so later
            // counts cannot tip it back to one project.
            var verdict = prior is null || prior.Equals(p, StringComparison.OrdinalIgnoreCase)
                ? p : AmbiguousCode;
            if (learn(CodeTag, code, verdict))
                learned++;
        }
        return learned;
    }

    public async Task<MeetingProjectDecision> DecideAsync(MeetingEvidence evidence, CancellationToken ct = default)
    {
        var projects = _activeProjects().Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

        // The calendar item is tried before learned title rules and codes, and only its first item
        // is consulted. A hit here also teaches the codes in the title and subject, so later
        // meetings with the same code resolve without the calendar.
        if (evidence.UseCalendarProject
            && CalendarProject(evidence.CalendarEvents.FirstOrDefault(), projects, EvidenceText(evidence)) is var grounded
            && grounded is not null)
        {
            // The learned lookup is dereferenced without a null check; LearnCodes only calls it
            // when a learn delegate is present, and it invokes it with a null-conditional call.
            LearnCodes(_learnedLookup!, _learn,
                evidence.Title + " " + evidence.CalendarEvents[0].Subject, grounded.Value.Project);
            return new MeetingProjectDecision(grounded.Value.Project, "Uncertain", grounded.Value.Basis, "calendar item project");
        }

        if (IsSpecificTitle(evidence.Title) && _learnedLookup is not null)
        {
            var named = Resolve(_learnedLookup(LearnedTag, TitleSignal(evidence.Title)), ref projects);
            if (named is not null)
                return new MeetingProjectDecision(named, "Learned", evidence.Title, "learned meeting-title rule");
        }

        if (CodeProject(evidence, projects) is var coded && coded is not null)
        {
            return new MeetingProjectDecision(coded.Value.Project, "Uncertain", coded.Value.Basis, coded.Value.Reason);
        }

        if (_ai is null || projects.Count == 0)
            return Red("no AI available");

        var evidenceText = EvidenceText(evidence);
        if (!HasAnyEvidence(evidence))
            return Red("no meeting title, calendar item or participant");

        string? reply;
        try
        {
            // ConfigureAwait(false) keeps the continuation off the UI thread; cancellation is
            // rethrown so the caller sees it, while any other failure leaves the meeting unknown.
            reply = await _ai(SystemPrompt(projects), evidenceText, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[MeetingLane] AI decision failed: " + ex.Message);
            return Red("AI request failed");
        }

        var (name, basis) = ParseReply(reply);
        var chosen = Resolve(name, ref projects);
        if (chosen is null)
            return Red(string.IsNullOrWhiteSpace(name) ? "AI could not tell" : "AI named no active project");
        if (!IsGrounded(evidenceText, basis))
            return Red("AI basis is not quoted from the evidence");
        // A quotation that merely exists in the evidence is not a decision: it supports
        // no project unless it names the one chosen. Otherwise the meeting stays red.
        if (!BasisNamesProject(chosen, basis))
            return Red("AI basis does not name the project");
        // A project that is no meeting at all - a reporting bucket such as
        // "Department Meeting" - is chosen only where the call itself says so:
        // the meeting's own title and its calendar subject.
        if (IsBucketProject(chosen) && !BucketBasisFromTheCall(evidence, chosen, basis))
            return Red("bucket project named only by another calendar item");

        return new MeetingProjectDecision(chosen, "Uncertain", basis!.Trim(), "AI with quoted evidence");
    }

    private static MeetingProjectDecision Red(string reason)
        => new(null, "Unknown", "", reason);

    /// <summary>
    /// A project with nothing distinctive in its name: no stem, no reference
    /// code and no contract number - a reporting bucket such as "Department Meeting".
    /// </summary>
    internal static bool IsBucketProject(string? project)
        => !Syderio.Services.ProjectResolver.DistinctiveStems(project).Any()
           && !MeetingReferenceCode.Extract(project).Any()
           && !ContractCode.IsMatch(project ?? "");

    /// <summary>
    /// A reporting bucket is chosen only by words the call itself carries: its own
    /// title, unless generic, or its calendar subject.
    /// </summary>
    private static bool BucketBasisFromTheCall(MeetingEvidence evidence, string project, string? basis)
    {
        var sources = new List<string>();
        if (!MeetingPresenceRule.IsGenericTitle(evidence.Title, evidence.App))
            sources.Add(evidence.Title);
        if (evidence.CalendarEvents.Count > 0)
            sources.Add(evidence.CalendarEvents[0].Subject ?? "");
        return sources.Any(src => IsGrounded(src, basis)) && BasisNamesProject(project, basis);
    }

    /// <summary>A reference code written into the meeting's own words that names exactly
    /// one active project.</summary>
    private (string Project, string Basis, string Reason)? CodeProject(
        MeetingEvidence evidence, IReadOnlyList<string> projects)
    {
        var text = evidence.Title + " " + (evidence.CalendarEvents.Count > 0 ? evidence.CalendarEvents[0].Subject : "");
        var codes = MeetingReferenceCode.Extract(text);
        if (codes.Count == 0 || projects.Count == 0)
            return null;

        var direct = projects
            .Select(p => (Project: p, Code: codes.FirstOrDefault(c => MeetingReferenceCode.Extract(p)
                .Any(pc => MeetingReferenceCode.SameCode(c, pc)))))
            .Where(x => x.Code is not null)
            .ToList();
        // A code shared with exactly one project name decides at once; two or more projects
        // carrying the code leave the meeting undecided instead of falling through to learned
        // codes.
        if (direct.Count == 1)
            return (direct[0].Project, direct[0].Code!, "reference code in the project name");
        if (direct.Count > 1)
            return null;

        if (_learnedLookup is null)
            return null;
        // A code records its project and nothing else - the call's other words
        // are not in the evidence to quote - so its basis is the code itself.
        var matched = new List<(string Project, string Code)>();
        foreach (var code in codes)
        {
            var raw = _learnedLookup(CodeTag, code);
            if (raw is null)
                continue;
            var learned = projects.FirstOrDefault(p => p.Equals(raw.Trim(), StringComparison.OrdinalIgnoreCase));
            // A learned code whose project is no longer active makes the whole code lane give up,
            // rather than letting the other codes decide alone.
            if (learned is null)
                return null;
            matched.Add((learned, code));
        }
        var distinct = matched.Select(l => l.Project).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Several codes agreeing on one project decide; the basis is the first matched code. Codes
        // pointing to different projects yield none.
        return distinct.Count == 1 ? (distinct[0], matched[0].Code, "learned reference-code rule") : null;
    }

    /// <summary>
    /// The project a calendar item's own words name. Folder paths in the body, location
    /// or subject come first: a segment equal to a project name wins, then a segment that
    /// names a project. Without a path hit, the subject, location and categories are
    /// tried in turn. Any ambiguity yields none.
    /// </summary>
    public static (string Project, string Basis)? CalendarProject(
        MeetingCalendarEvent? item, IReadOnlyList<string> projects, string evidenceText)
    {
        if (item is null || projects.Count == 0)
            return null;

        var codeHits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nameHits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sources = new[] { item.BodyExcerpt ?? "", item.Location ?? "", item.Subject ?? "" };
        foreach (var source in sources)
        {
            foreach (Match found in FolderPath.Matches(source))
            {
                var path = found.Value.TrimEnd(' ', '.', ';', ',', '\t');
                var offset = 0;
                foreach (var seg in path.Split('\\'))
                {
                    var end = offset + seg.Length;
                    offset = end + 1;
                    var name = seg.Trim();
                    if (name.Length < 3 || name.EndsWith(':'))
                        continue; // drive letter or too short to be a project name
                    // The quoted path runs to the end of the match or 200 characters, whichever is
                    // further along but not past the path; if that longer form is not in the
                    // evidence, only the path up to this segment is quoted.
                    var whole = path.Substring(0, Math.Min(path.Length, Math.Max(end, Math.Min(path.Length, 200)))).Trim();
                    if (!IsGrounded(evidenceText, whole))
                        whole = path.Substring(0, Math.Min(path.Length, end)).Trim();
                    if (!IsGrounded(evidenceText, whole))
                        continue;
                    foreach (var p in projects)
                    {
                        // An exact segment-to-name match ranks above a segment that merely names a
                        // project, and TryAdd keeps the first basis found for each project.
                        if (name.Equals(p.Trim(), StringComparison.OrdinalIgnoreCase))
                            codeHits.TryAdd(p, whole);
                        else if (BasisNamesProject(p, name))
                            nameHits.TryAdd(p, whole);
                    }
                }
            }
        }

        if (codeHits.Count == 1)
            return (codeHits.Keys.First(), codeHits.Values.First());
        if (codeHits.Count > 1)
            return null;
        if (nameHits.Count == 1)
            return (nameHits.Keys.First(), nameHits.Values.First());
        if (nameHits.Count > 1)
            return null;

        var fields = new[] { item.Subject ?? "", item.Location ?? "", item.Categories ?? "" };
        for (var pass = 0; pass < fields.Length; pass++)
        {
            var quote = Regex.Replace(fields[pass].Trim(), @"\s+", " ");
            if (quote.Length < 4 || quote.Length > 300 || !IsGrounded(evidenceText, quote))
                continue;
            var hits = projects
                .Where(p => (pass == 0 || !IsBucketProject(p)) && BasisNamesProject(p, quote))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Example: a subject naming two projects where only one shares its reference code
            // picks that one; without such a code the item stays ambiguous.
            if (hits.Count > 1)
            {
                // Several names in one quote: a reference code naming exactly one of them decides.
                var coded = hits
                    .Where(p => CodeNamesProject(p, quote))
                    .ToList();
                if (coded.Count == 1)
                    hits = coded;
            }
            if (hits.Count == 1)
                return (hits[0], quote);
            if (hits.Count > 1)
                return null;
        }
        return null;
    }

    private static bool HasAnyEvidence(MeetingEvidence e)
        => !MeetingPresenceRule.IsGenericTitle(e.Title, e.App) || e.CalendarEvents.Count > 0;

    /// <summary>
    /// The meeting's evidence as text: the app, the title unless generic, and each
    /// calendar item's time, subject, location, categories, organiser, participants
    /// and invitation text.
    /// </summary>
    public static string EvidenceText(MeetingEvidence e)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Meeting app: " + e.App);
        if (!MeetingPresenceRule.IsGenericTitle(e.Title, e.App))
            sb.AppendLine("Meeting title: " + e.Title);
        foreach (var item in e.CalendarEvents)
        {
            sb.AppendLine($"Calendar item {item.Start:HH:mm}-{item.End:HH:mm}: {item.Subject}");
            if (!string.IsNullOrWhiteSpace(item.Location))
                sb.AppendLine("Location: " + item.Location);
            if (!string.IsNullOrWhiteSpace(item.Categories))
                sb.AppendLine("Categories: " + item.Categories);
            if (!string.IsNullOrWhiteSpace(item.Organizer))
                sb.AppendLine("Organiser: " + item.Organizer);
            if (item.Attendees.Count > 0)
                sb.AppendLine("Participants: " + string.Join("; ", item.Attendees.Take(30)));
            if (!string.IsNullOrWhiteSpace(item.BodyExcerpt))
                sb.AppendLine("Invitation text: " + Limit(item.BodyExcerpt, 1200));
        }
        return sb.ToString();
    }

    private static string Limit(string s, int max) => s.Length <= max ? s : s[..max];

    private static string SystemPrompt(IReadOnlyList<string> projects)
        => "You decide which project a work meeting belongs to, for a consulting engineer's timesheet.\n"
           + "Active projects (answer with one of these names exactly, or none):\n"
           + "- " + string.Join("\n- ", projects) + "\n\n"
           + "Answer only with JSON: {\"project\": \"<exact name or none>\", \"basis\": \"<a short phrase copied word for word "
           + "from the evidence that names that project>\"}.\n"
           + "Choose a project only when the evidence itself names it (a place, client, code or the project's own name). "
           + "A person's name, a generic word such as meeting, call or weekly, or a guess is not enough: then answer none.";

    internal static (string? project, string? basis) ParseReply(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return (null, null);
        // The reply may wrap the JSON in prose; the greedy match takes the first brace to the
        // last. Unparsable JSON counts as no answer.
        var m = Regex.Match(reply, @"\{[\s\S]*\}");
        if (!m.Success) return (null, null);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(m.Value);
            string? project = doc.RootElement.TryGetProperty("project", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : null;
            string? basis = doc.RootElement.TryGetProperty("basis", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.String ? b.GetString() : null;
            if (project is not null && project.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                project = null;
            return (project, basis);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// The cited basis must be words the meeting actually had - quoted, whitespace-normalised,
    /// otherwise the decision is ungrounded and fails closed.
    /// </summary>
    internal static bool IsGrounded(string evidence, string? basis)
    {
        var quote = Regex.Replace((basis ?? "").Trim(), @"\s+", " ");
        // Quotes under four characters are refused so that a stray short word cannot count as
        // grounding; whitespace is collapsed on both sides before comparison.
        if (quote.Length < 4) return false;
        return Regex.Replace(evidence ?? "", @"\s+", " ")
            .Contains(quote, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A cited basis that merely exists in the evidence is not a decision: the project's
    /// contract number, one of its reference codes, its distinctive stems or, failing those,
    /// all of its words must appear in the cited words.
    /// </summary>
    internal static bool BasisNamesProject(string project, string? basis)
    {
        var quote = (basis ?? "").Trim();
        if (quote.Length == 0) return false;

        // The contract number is the strongest naming of a project.
        var code = Regex.Match(project, @"(?<![A-Za-z0-9])N\d{3}-\d{3}-\d{4}(?![A-Za-z0-9])").Value;
        if (code.Length > 0
            && Regex.IsMatch(quote, @"(?<![A-Za-z0-9])" + Regex.Escape(code) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase))
            return true;

        if (CodeNamesProject(project, quote)) return true;

        var distinctive = Syderio.Services.ProjectResolver.DistinctiveStems(project);
        // When the project has distinctive stems, only stem overlap counts and the all-words
        // fallback is not used.
        if (distinctive.Count > 0)
            return Syderio.Services.ProjectResolver.DistinctiveStems(quote).Overlaps(distinctive);

        var projectWords = Regex.Matches(project, @"[\p{L}\p{N}]+")
            .Select(m => Syderio.Services.ProjectResolver.SingularWord(m.Value)).ToList();
        if (projectWords.Count == 0) return false;
        var citedWords = " " + string.Join(' ',
            Regex.Matches(quote, @"[\p{L}\p{N}]+").Select(m => Syderio.Services.ProjectResolver.SingularWord(m.Value))) + " ";
        // Padding with spaces makes this a whole-word test after singularising, so "site" does not
        // match "website".
        return projectWords.All(w => citedWords.Contains(" " + w + " "));
    }

    /// <summary>
    /// A reference code in the quote is the same code as one of the project's own,
    /// by <see cref="MeetingReferenceCode.SameCode"/>.
    /// </summary>
    internal static bool CodeNamesProject(string project, string quote)
    {
        var mine = MeetingReferenceCode.Extract(project);
        if (mine.Count == 0)
            return false;
        return MeetingReferenceCode.Extract(quote).Any(c => mine.Any(m => MeetingReferenceCode.SameCode(c, m)));
    }

    // A contract number carries no letter stem; recognised here for IsBucketProject.
    private static readonly Regex ContractCode = new(@"(?<![A-Za-z0-9])N\d{3}-\d{3}-\d{4}(?![A-Za-z0-9])",
        RegexOptions.CultureInvariant);

    /// <remarks>A drive letter followed by a path, up to the end of the line.</remarks>
    private static readonly Regex FolderPath
        = new(@"(?<![A-Za-z])[A-Za-z]:\\[^\r\n]*", RegexOptions.CultureInvariant);

    private static string? Resolve(string? name, ref List<string> projects)
        => name is null
            ? null
            : projects.FirstOrDefault(p => p.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// A calendar reference code copied from a meeting title or invitation: an
/// optional acronym prefix, then two or more segments separated by / or -
/// ("ABC-DEF-KICKOFF-2", "XY 12/BASE/MEET"). A prefixed code must carry a digit
/// in its segments, and every code must hold a letter and a digit: an all-letter
/// token ("RECORD/UPDATE") is grammar. Normalised uppercase with spaces and dots
/// removed, so teaching and lookup agree.
/// </summary>
public static class MeetingReferenceCode
{
    private static readonly Regex Code = new(
        @"(?<![A-Za-z0-9/.:\-])(?:(?<pre>[A-Z]{2,5})[ \t]+)?(?<core>[A-Za-z0-9.]*[A-Za-z0-9](?:[/-][A-Za-z0-9.]*[A-Za-z0-9])+)(?![A-Za-z0-9])",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> Extract(string? text)
    {
        var found = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
            return found;
        foreach (Match m in Code.Matches(text))
        {
            var pre = m.Groups["pre"].Value;
            var core = m.Groups["core"].Value;
            // A prefixed code must carry its digit inside the segments.
            if (pre.Length > 0 && !core.Any(char.IsDigit)) continue;
            var code = Normalise(pre + core);
            if (code.Any(char.IsLetter) && code.Any(char.IsDigit) && !found.Contains(code))
                found.Add(code);
        }
        return found;
    }

    /// <summary>Uppercase, dots and whitespace removed.</summary>
    public static string Normalise(string? code)
        => Regex.Replace((code ?? "").ToUpperInvariant(), @"[\s.]", "");

    /// <summary>
    /// Two codes denote the same engagement when equal, or when one is the
    /// other's prefix and the cut falls on a segment edge ("MAY-053" vs
    /// "MAY-053-001"): people truncate delivery codes, and a truncation must
    /// teach where its long form would.
    /// </summary>
    public static bool SameCode(string a, string b)
    {
        if (a.Equals(b, StringComparison.OrdinalIgnoreCase))
            return true;
        var (shorter, longer) = a.Length <= b.Length ? (a, b) : (b, a);
        // The boundary check prevents "MAY-05" from matching "MAY-053". Example: "MAY-053" and
        // "MAY-053-001" agree because the cut lands on '-'; the four-character minimum keeps very
        // short codes from matching broadly.
        return shorter.Length >= 4
               && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase)
               && (longer[shorter.Length] == '/' || longer[shorter.Length] == '-');
    }
}
