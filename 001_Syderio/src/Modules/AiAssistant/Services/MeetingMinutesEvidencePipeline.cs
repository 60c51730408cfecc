using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The evidence path of formal minutes. The speaker-labelled transcript is cut into numbered
/// segments and time windows; the AI extracts an evidence ledger for each window, in which every
/// segment is either cited or excluded with a reason; the ledgers are merged and checked; the
/// minutes are drafted from the ledger alone; and a last pass checks the draft's meaning against
/// the transcript. Every reply is strict JSON and is checked here against the ids it was given,
/// so nothing the AI invents can reach a document.
/// </summary>
internal static class MeetingMinutesEvidencePipeline
{
    public static readonly TimeSpan FormalMinutesEvidenceWindowLength = TimeSpan.FromMinutes(15);

    // One transcript line: "[mm:ss] Speaker: text" or "[h:mm:ss] Speaker: text".
    private static readonly Regex LabelledLine = new(
        @"^\s*\[(?<time>(?:\d{1,2}:)?\d{1,2}:\d{2})\]\s*(?<speaker>[^:\]]{1,80}?)\s*:\s*(?<text>.*\S)\s*$",
        RegexOptions.CultureInvariant);

    // Labels a transcription service gives a voice it could not name.
    private static readonly Regex UnconfirmedSpeaker = new(
        @"^(?:speaker(?:\s+[a-z0-9]+)?|unknown(?:\s+speaker)?|section\s+\d+\s*-\s*[a-z0-9]+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions PromptJson = new() { WriteIndented = false };

    /// <summary>
    /// The transcript's labelled lines as segments S0001, S0002… in order. An unlabelled line
    /// continues the segment before it; text before the first labelled line is refused.
    /// </summary>
    public static IReadOnlyList<MeetingTranscriptSegment> ParseTranscript(string labelledTranscript)
    {
        var segments = new List<MeetingTranscriptSegment>();
        foreach (var raw in (labelledTranscript ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var m = LabelledLine.Match(raw);
            if (m.Success)
            {
                var time = m.Groups["time"].Value;
                segments.Add(new MeetingTranscriptSegment($"S{segments.Count + 1:0000}", ParseOffset(time), time,
                    m.Groups["speaker"].Value.Trim(), m.Groups["text"].Value.Trim(), raw.Trim()));
            }
            else if (segments.Count > 0)
            {
                var last = segments[^1];
                segments[^1] = last with { Text = last.Text + " " + raw.Trim(), SourceLine = last.SourceLine + "\n" + raw.Trim() };
            }
            else
            {
                throw new InvalidDataException("The transcript starts with a line that names no speaker.");
            }
        }
        if (segments.Count == 0)
            throw new InvalidDataException("The transcript has no speaker-labelled lines.");
        return segments;
    }

    private static TimeSpan ParseOffset(string time)
    {
        var parts = time.Split(':').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        return parts.Length == 3
            ? new TimeSpan(parts[0], parts[1], parts[2])
            : new TimeSpan(0, parts[0], parts[1]);
    }

    /// <summary>
    /// One identity per speaker, each a named person. A voice the service could not name
    /// ("Speaker A", "Unknown speaker") stops the draft until it is named.
    /// </summary>
    public static IReadOnlyList<MeetingSpeakerIdentity> CreateConfirmedPersonIdentities(
        IReadOnlyList<MeetingTranscriptSegment> segments)
    {
        var labels = segments.Select(s => s.SpeakerLabel.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var unnamed = labels.Where(l => l.Length == 0 || UnconfirmedSpeaker.IsMatch(l)).ToList();
        if (unnamed.Count > 0)
            throw new InvalidOperationException(
                "Name every speaker before Flo drafts formal minutes. Still unnamed: " + string.Join(", ", unnamed) + ".");
        return labels.Select(l => new MeetingSpeakerIdentity(l, l, MeetingEvidenceActorKind.Person)).ToList();
    }

    /// <summary>
    /// Consecutive windows of the given length from the start of the meeting; windows with no
    /// speech are skipped and the rest numbered 1, 2, 3….
    /// </summary>
    public static IReadOnlyList<MeetingTranscriptWindow> SplitIntoWindows(
        IReadOnlyList<MeetingTranscriptSegment> segments, TimeSpan windowLength)
    {
        if (windowLength <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(windowLength));
        return segments
            .GroupBy(s => (long)(s.Offset.Ticks / windowLength.Ticks))
            .OrderBy(g => g.Key)
            .Select((g, index) => new MeetingTranscriptWindow(index + 1,
                TimeSpan.FromTicks(g.Key * windowLength.Ticks),
                TimeSpan.FromTicks((g.Key + 1) * windowLength.Ticks),
                g.ToList()))
            .ToList();
    }

    private static string SegmentLines(IEnumerable<MeetingTranscriptSegment> segments)
        => string.Join("\n", segments.Select(s => $"{s.Id} [{s.Timestamp}] {s.SpeakerLabel}: {s.Text}"));

    public static string BuildEvidenceExtractionPrompt(
        MeetingTranscriptWindow window, IReadOnlyList<MeetingSpeakerIdentity> identities)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Extract the evidence ledger of transcript part {window.Number} ({window.Start:hh\\:mm\\:ss} to {window.End:hh\\:mm\\:ss}).");
        sb.AppendLine("Rules:");
        sb.AppendLine($"- Give every entry an id \"W{window.Number:000}-E001\", \"W{window.Number:000}-E002\" and so on.");
        sb.AppendLine("- One entry is one thing a speaker actually said: a " + string.Join(", ", Enum.GetNames<MeetingEvidenceKind>()) + ".");
        sb.AppendLine("- speaker is exactly one of the confirmed names below; never guess who spoke.");
        sb.AppendLine("- statement restates only what the cited segments say; segment_ids lists them.");
        sb.AppendLine("- action_owner and due_date only when the speech states them; otherwise null.");
        sb.AppendLine("- Every segment id below appears in some entry's segment_ids or in excluded with a reason (small talk, inaudible, repeated).");
        sb.AppendLine();
        sb.AppendLine("Confirmed speakers: " + string.Join("; ", identities.Select(i => i.DisplayName)));
        sb.AppendLine();
        sb.AppendLine("Segments:");
        sb.AppendLine(SegmentLines(window.Segments));
        return sb.ToString();
    }

    /// <summary>
    /// The window's ledger from the AI's reply, after checking every entry cites only this
    /// window's segments, names a confirmed speaker and a known kind, and that every segment is
    /// cited or excluded.
    /// </summary>
    public static MeetingEvidenceLedger ParseEvidenceLedgerJson(string json,
        IReadOnlyList<MeetingTranscriptSegment> windowSegments, IReadOnlyList<MeetingSpeakerIdentity> identities)
    {
        using var doc = Parse(json, "evidence");
        var root = doc.RootElement;
        var segmentIds = windowSegments.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var speakers = identities.ToDictionary(i => i.DisplayName, StringComparer.OrdinalIgnoreCase);
        var entries = new List<MeetingEvidenceEntry>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in ArrayOf(root, "entries"))
        {
            var id = Text(e, "id");
            if (id.Length == 0 || !ids.Add(id)) throw Invalid("an evidence entry has a missing or repeated id");
            if (!Enum.TryParse<MeetingEvidenceKind>(Text(e, "kind"), true, out var kind))
                throw Invalid($"evidence {id} has an unknown kind");
            if (!speakers.TryGetValue(Text(e, "speaker"), out var speaker))
                throw Invalid($"evidence {id} names a speaker who is not confirmed");
            var statement = Text(e, "statement");
            var cited = ArrayOf(e, "segment_ids").Select(s => s.GetString() ?? "").ToList();
            if (statement.Length == 0 || cited.Count == 0 || cited.Any(s => !segmentIds.Contains(s)))
                throw Invalid($"evidence {id} has no statement or cites segments outside this part");
            entries.Add(new MeetingEvidenceEntry(id, kind, new MeetingEvidenceActor(speaker.DisplayName, speaker.Kind),
                statement, cited, NullableText(e, "action_owner"), NullableText(e, "due_date"), NullableText(e, "qualification")));
        }
        var excluded = ArrayOf(root, "excluded")
            .Select(x => new MeetingExcludedSegment(Text(x, "segment_id"), Text(x, "reason")))
            .ToList();
        if (excluded.Any(x => !segmentIds.Contains(x.SegmentId) || x.Reason.Length == 0))
            throw Invalid("an excluded segment is outside this part or has no reason");
        var accounted = entries.SelectMany(e => e.SourceSegmentIds).Concat(excluded.Select(x => x.SegmentId)).ToHashSet();
        var missing = segmentIds.Where(s => !accounted.Contains(s)).ToList();
        if (missing.Count > 0)
            throw Invalid("segments " + string.Join(", ", missing.Take(5)) + " were neither used nor excluded");
        return new MeetingEvidenceLedger(entries, excluded);
    }

    /// <summary>
    /// The windows' ledgers as one, checked as a whole: ids unique, every speaker confirmed and
    /// every segment of the transcript accounted for.
    /// </summary>
    public static MeetingEvidenceLedger MergeAndValidateLedgers(IReadOnlyList<MeetingTranscriptSegment> segments,
        IReadOnlyList<MeetingSpeakerIdentity> identities, IReadOnlyList<MeetingEvidenceLedger> ledgers)
    {
        var entries = ledgers.SelectMany(l => l.Entries).ToList();
        var excluded = ledgers.SelectMany(l => l.ExcludedSegments).ToList();
        if (entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != entries.Count)
            throw Invalid("two evidence entries share an id");
        var names = identities.Select(i => i.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (entries.Any(e => !names.Contains(e.Actor.DisplayName)))
            throw Invalid("an evidence entry names a speaker who is not confirmed");
        var accounted = entries.SelectMany(e => e.SourceSegmentIds).Concat(excluded.Select(x => x.SegmentId)).ToHashSet();
        if (segments.Any(s => !accounted.Contains(s.Id)))
            throw Invalid("part of the transcript was neither used nor excluded");
        if (entries.Count == 0)
            throw Invalid("no evidence was found in the transcript");
        return new MeetingEvidenceLedger(entries, excluded);
    }

    public static string BuildDraftingPrompt(MeetingEvidenceLedger ledger,
        IReadOnlyList<MeetingParticipantSource> participants, IReadOnlyList<MeetingPriorMinutesSource> priorMinutes)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Draft formal minutes from this evidence ledger only.");
        sb.AppendLine("Rules:");
        sb.AppendLine("- Write in British English, in the past tense, naming who said or agreed each point.");
        sb.AppendLine("- Group items under upper-case section headings. Include ATTENDANCE (one item per participant, source_kind Participant) and WAY FORWARD (the actions, instructions, commitments and deadlines).");
        sb.AppendLine("- Every item cites exactly one source: source_kind Evidence with an evidence id, Participant with a participant id, or PriorMinutes with a prior-minutes id.");
        sb.AppendLine("- Give every item an id D001, D002 and so on. action_owner and due_date only as the cited evidence states them; otherwise null.");
        sb.AppendLine("- Never add anything the ledger does not contain, and never use vague phrases such as 'it was discussed'.");
        sb.AppendLine();
        sb.AppendLine("Participants:");
        foreach (var p in participants) sb.AppendLine($"{p.Id} {p.DisplayName}" + (string.IsNullOrWhiteSpace(p.Organisation) ? "" : $" ({p.Organisation})"));
        if (priorMinutes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Open items from the previous minutes:");
            foreach (var m in priorMinutes.Where(m => m.IsUnresolved)) sb.AppendLine($"{m.Id} {m.Text}");
        }
        sb.AppendLine();
        sb.AppendLine("Evidence ledger:");
        sb.AppendLine(LedgerLines(ledger));
        return sb.ToString();
    }

    private static string LedgerLines(MeetingEvidenceLedger ledger)
        => string.Join("\n", ledger.Entries.Select(e => JsonSerializer.Serialize(new
        {
            id = e.Id, kind = e.Kind.ToString(), speaker = e.Actor.DisplayName, statement = e.Statement,
            segments = e.SourceSegmentIds, action_owner = e.ActionOwner, due_date = e.DueDate, qualification = e.Qualification,
        }, PromptJson)));

    /// <summary>
    /// The draft from the AI's reply, after checking every item has text, a section and one
    /// source that exists, and that any owner named is a participant.
    /// </summary>
    public static MeetingMinutesStructuredDraft ParseDraftJson(string json, MeetingEvidenceLedger ledger,
        IReadOnlyList<MeetingParticipantSource> participants, IReadOnlyList<MeetingPriorMinutesSource> priorMinutes)
    {
        using var doc = Parse(json, "draft");
        var root = doc.RootElement;
        var evidence = ledger.Entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
        var participantIds = participants.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        var participantNames = participants.Select(p => p.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var priorIds = priorMinutes.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<MeetingMinutesDraftItem>();
        foreach (var i in ArrayOf(root, "items"))
        {
            var id = Text(i, "id");
            if (id.Length == 0 || !ids.Add(id)) throw Invalid("a draft item has a missing or repeated id");
            var section = Text(i, "section");
            var text = Text(i, "text");
            if (section.Length == 0 || text.Length == 0) throw Invalid($"draft item {id} has no section or text");
            if (!Enum.TryParse<MeetingDraftSourceKind>(Text(i, "source_kind"), true, out var sourceKind))
                throw Invalid($"draft item {id} has an unknown source kind");
            var sourceId = Text(i, "source_id");
            var known = sourceKind switch
            {
                MeetingDraftSourceKind.Evidence => evidence.ContainsKey(sourceId),
                MeetingDraftSourceKind.Participant => participantIds.Contains(sourceId),
                _ => priorIds.Contains(sourceId),
            };
            if (!known) throw Invalid($"draft item {id} cites a source that does not exist");
            MeetingEvidenceKind? evidenceKind = null;
            if (NullableText(i, "evidence_kind") is { } kindText)
            {
                if (!Enum.TryParse<MeetingEvidenceKind>(kindText, true, out var parsedKind))
                    throw Invalid($"draft item {id} has an unknown evidence kind");
                evidenceKind = parsedKind;
            }
            else if (sourceKind == MeetingDraftSourceKind.Evidence)
            {
                evidenceKind = evidence[sourceId].Kind;
            }
            var owner = NullableText(i, "action_owner");
            if (owner != null && !participantNames.Contains(owner))
                throw Invalid($"draft item {id} names an owner who is not a participant");
            items.Add(new MeetingMinutesDraftItem(id, section, text, new MeetingDraftSourceReference(sourceKind, sourceId),
                evidenceKind, owner, NullableText(i, "due_date")));
        }
        if (items.Count == 0) throw Invalid("the draft has no items");
        return new MeetingMinutesStructuredDraft(Text(root, "title"), items);
    }

    public static string BuildSemanticVerificationPrompt(IReadOnlyList<MeetingTranscriptSegment> segments,
        MeetingEvidenceLedger ledger, IReadOnlyList<MeetingSpeakerIdentity> identities,
        MeetingMinutesStructuredDraft draft, IReadOnlyList<MeetingParticipantSource> participants,
        IReadOnlyList<MeetingPriorMinutesSource> priorMinutes)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Check these draft minutes against the transcript and the evidence ledger.");
        sb.AppendLine("Accept only when every item says what its source says, attributes it to the right person, and every decision, instruction, commitment, action and deadline in the ledger is covered.");
        sb.AppendLine("List each problem in issues, and the ids of the evidence entries the draft covers in covered_evidence_ids.");
        sb.AppendLine();
        sb.AppendLine("Confirmed speakers: " + string.Join("; ", identities.Select(i => i.DisplayName)));
        sb.AppendLine("Participants: " + string.Join("; ", participants.Select(p => p.Id + " " + p.DisplayName)));
        if (priorMinutes.Count > 0)
            sb.AppendLine("Previous minutes: " + string.Join("; ", priorMinutes.Select(m => m.Id + " " + m.Text)));
        sb.AppendLine();
        sb.AppendLine("Transcript:");
        sb.AppendLine(SegmentLines(segments));
        sb.AppendLine();
        sb.AppendLine("Evidence ledger:");
        sb.AppendLine(LedgerLines(ledger));
        sb.AppendLine();
        sb.AppendLine("Draft: " + draft.Title);
        foreach (var item in draft.Items)
            sb.AppendLine($"{item.Id} [{item.Section}] {item.Text} (source {item.Source.Kind} {item.Source.Id}"
                          + (item.ActionOwner is null ? "" : ", owner " + item.ActionOwner)
                          + (item.DueDate is null ? "" : ", due " + item.DueDate) + ")");
        return sb.ToString();
    }

    /// <summary>
    /// The final check's verdict. An acceptance that leaves a decision, instruction, commitment,
    /// action or deadline of the ledger uncovered, or cites evidence that does not exist, is
    /// turned into a rejection.
    /// </summary>
    public static MeetingSemanticVerification ParseVerificationJson(string json, MeetingEvidenceLedger ledger)
    {
        using var doc = Parse(json, "verification");
        var root = doc.RootElement;
        if (!root.TryGetProperty("accepted", out var acceptedElement)
            || acceptedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw Invalid("the final check gave no verdict");
        var issues = ArrayOf(root, "issues").Select(x => x.GetString() ?? "").Where(x => x.Trim().Length > 0).ToList();
        var covered = ArrayOf(root, "covered_evidence_ids").Select(x => x.GetString() ?? "").ToList();
        var known = ledger.Entries.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        var accepted = acceptedElement.GetBoolean();
        if (covered.Any(id => !known.Contains(id)))
        {
            accepted = false;
            issues.Add("The check cited evidence that is not in the ledger.");
        }
        var mustCover = ledger.Entries.Where(e => e.Kind is MeetingEvidenceKind.Decision or MeetingEvidenceKind.Instruction
                or MeetingEvidenceKind.Commitment or MeetingEvidenceKind.Action or MeetingEvidenceKind.Deadline)
            .Select(e => e.Id).Where(id => !covered.Contains(id)).ToList();
        if (accepted && mustCover.Count > 0)
        {
            accepted = false;
            issues.Add("The draft leaves out " + string.Join(", ", mustCover.Take(5)) + ".");
        }
        return new MeetingSemanticVerification(accepted, issues, covered);
    }

    private static JsonDocument Parse(string json, string what)
    {
        try
        {
            var doc = JsonDocument.Parse(json ?? "");
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                throw Invalid($"the {what} reply is not a JSON object");
            }
            return doc;
        }
        catch (JsonException)
        {
            throw Invalid($"the {what} reply is not valid JSON");
        }
    }

    private static IEnumerable<JsonElement> ArrayOf(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToList()
            : Enumerable.Empty<JsonElement>();

    private static string Text(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString() ?? "").Trim()
            : "";

    private static string? NullableText(JsonElement parent, string name)
    {
        var text = Text(parent, name);
        return text.Length == 0 ? null : text;
    }

    private static InvalidOperationException Invalid(string problem)
        => new("Flo could not accept the minutes evidence: " + problem + ". The recording remains safe and unfinished.");
}

/// <summary>
/// The strict JSON shapes the three minutes passes must answer in.
/// </summary>
internal static class MeetingMinutesAiSchemas
{
    private static object NullableString => new { type = new[] { "string", "null" } };

    public static readonly AiStructuredOutputFormat Evidence = new("meeting_evidence_ledger", new
    {
        type = "object",
        additionalProperties = false,
        required = new[] { "entries", "excluded" },
        properties = new
        {
            entries = new
            {
                type = "array",
                items = new
                {
                    type = "object",
                    additionalProperties = false,
                    required = new[] { "id", "kind", "speaker", "statement", "segment_ids", "action_owner", "due_date", "qualification" },
                    properties = new
                    {
                        id = new { type = "string" },
                        kind = new { type = "string", @enum = Enum.GetNames<MeetingEvidenceKind>() },
                        speaker = new { type = "string" },
                        statement = new { type = "string" },
                        segment_ids = new { type = "array", items = new { type = "string" } },
                        action_owner = NullableString,
                        due_date = NullableString,
                        qualification = NullableString,
                    },
                },
            },
            excluded = new
            {
                type = "array",
                items = new
                {
                    type = "object",
                    additionalProperties = false,
                    required = new[] { "segment_id", "reason" },
                    properties = new { segment_id = new { type = "string" }, reason = new { type = "string" } },
                },
            },
        },
    });

    public static readonly AiStructuredOutputFormat Draft = new("meeting_minutes_draft", new
    {
        type = "object",
        additionalProperties = false,
        required = new[] { "title", "items" },
        properties = new
        {
            title = new { type = "string" },
            items = new
            {
                type = "array",
                items = new
                {
                    type = "object",
                    additionalProperties = false,
                    required = new[] { "id", "section", "text", "source_kind", "source_id", "evidence_kind", "action_owner", "due_date" },
                    properties = new
                    {
                        id = new { type = "string" },
                        section = new { type = "string" },
                        text = new { type = "string" },
                        source_kind = new { type = "string", @enum = Enum.GetNames<MeetingDraftSourceKind>() },
                        source_id = new { type = "string" },
                        evidence_kind = NullableString,
                        action_owner = NullableString,
                        due_date = NullableString,
                    },
                },
            },
        },
    });

    public static readonly AiStructuredOutputFormat Verification = new("meeting_minutes_verification", new
    {
        type = "object",
        additionalProperties = false,
        required = new[] { "accepted", "issues", "covered_evidence_ids" },
        properties = new
        {
            accepted = new { type = "boolean" },
            issues = new { type = "array", items = new { type = "string" } },
            covered_evidence_ids = new { type = "array", items = new { type = "string" } },
        },
    });
}
