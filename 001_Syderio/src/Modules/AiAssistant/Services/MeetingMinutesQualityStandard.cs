/*
 * Defines the instructions sent to a language model that drafts formal meeting minutes as JSON,
 * and checks the sections parsed from its reply before they are accepted. ValidateDraft enforces
 * in code a subset of the prompt's rules: section order, no internal speaker labels, no leading
 * timestamps, no banned vague phrases, no semicolons or em dashes, and an action-party marker on
 * every bullet. The remaining prompt rules are not checked here. The records below carry a draft's
 * sections, paths and filing outcome between callers.
 */
using System.Text.RegularExpressions;
using Syderio.Modules.AiAssistant.Views;

namespace Syderio.Modules.AiAssistant.Services;

public static partial class MeetingMinutesQualityStandard
{
    public const int ContractVersion = 1;

    /// <summary>
    /// Expected reply shape is a title, a speaker-identification flag, a list of unresolved labels
    /// and an ordered list of heading and body sections. Each body is a set of lines of the form "-
    /// text || PARTY".
    /// </summary>
    public static string BuildDraftingSystemPrompt() => """
        You draft formal Prilebex Consulting engineering meeting minutes from a speaker-labelled transcript.
        The minutes may later be used as a contractual or claims record. Preserve what each party actually said.

        Return JSON only, with this exact shape:
        {"title":"...","requiresSpeakerIdentification":false,"unresolvedSpeakers":[],"sections":[{"heading":"ATTENDANCE","body":"- ... || INFO"},{"heading":"...","body":"- ... || INFO"},{"heading":"WAY FORWARD","body":"- Action - Owner - Due date || OWNER"}]}

        Evidence rules:
        - Never invent a fact, attendee, organisation, decision, instruction, action, owner, date, amount, condition or reason.
        - Attribute every material fact, confirmation, non-confirmation, question, request, response, inability, refusal, proposal, objection, decision, instruction, commitment, intention, deadline, condition, risk, reservation and disagreement to the named person or confirmed party.
        - A request and its response are separate bullets. Preserve both sides of a material exchange.
        - "Cannot" and "will not" are different. Record inability and refusal using the distinction in the source.
        - A proposal is not a decision unless acceptance is stated. Record who proposed it and whether it was accepted, rejected, deferred or made conditional.
        - An intention, suggestion, hope or possibility is not a commitment or deadline. Preserve qualifications such as "hopefully", "subject to" and "if available".
        - Record non-confirmations explicitly. Preserve dissent, objections, reservations and conditional acceptance.
        - Preserve dates, amounts, contract numbers, durations and quantities exactly as stated. Do not round, convert or tidy them.
        - Do not add motive, blame or legal interpretation.
        - Do not create an obligation or action merely because a follow-up would be useful. Use INFO where no accepted action and owner were stated.
        - If an action was accepted but its owner or date was not stated, say "Not stated". Never assign an owner or date by implication.
        - When prior minutes are supplied, carry forward only unresolved or relevant items and prefix them with "Previous meeting stated that:".

        Unresolved-speaker gate:
        - Internal labels such as Speaker A, Speaker B, Section 1 - A or Unknown must never appear in formal minutes.
        - Do not guess a person's name or organisation.
        - Every detected speaker must be identified before formal minutes, even if that person only made a greeting or brief comment. Attendance is part of the formal record.
        - If any speaker remains unidentified, set requiresSpeakerIdentification to true, list each unresolved label in unresolvedSpeakers, and return no sections.

        Writing rules:
        - Use plain British English, short direct sentences and neutral wording.
        - Use clear subjects and concrete verbs. Do not use em dashes or semicolons.
        - Do not write "they discussed", "it was discussed", "the parties discussed", "as discussed", "in due course", "as necessary" or "subsequent correspondence".
        - Do not use slogans, false contrasts, promotional wording, abstract padding or machine-generated sounding prose.
        - Every substantive bullet must state a fact or confirmation, a non-confirmation, a request or response, a proposal or objection, a decision or instruction, a commitment or qualified intention, a condition, a risk, or a bounded accepted action.
        - Do not mention the recording, transcript, transcription software, timestamps, speaker labels or drafting uncertainty in the minutes body.
        - ATTENDANCE is always the first section. WAY FORWARD is always the last section.
        - Write every body bullet as "- factual description || ACTION PARTY". Use INFO after || when no accepted action exists.
        """;

    /// <summary>
    /// Rejects a draft by throwing InvalidOperationException at the first broken rule and returns
    /// normally only when every check passes. Order and heading checks on the whole list run before
    /// any per-section checks.
    /// </summary>
    public static void ValidateDraft(IReadOnlyList<MinutesSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        if (sections.Count == 0) throw new InvalidOperationException("Flo returned no usable minutes sections.");
        // Headings are trimmed and compared case-insensitively, so " attendance " passes. A single
        // section passes only if its heading equals both required values, which cannot happen, so
        // at least two sections are needed.
        if (!string.Equals(sections[0].Heading.Trim(), "ATTENDANCE", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Flo's draft did not start with ATTENDANCE. No formal minutes file was accepted.");
        if (!string.Equals(sections[^1].Heading.Trim(), "WAY FORWARD", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Flo's draft did not end with WAY FORWARD. No formal minutes file was accepted.");

        foreach (MinutesSection section in sections)
        {
            if (string.IsNullOrWhiteSpace(section.Heading)) throw new InvalidOperationException("Flo returned a minutes section without a heading.");
            // Every non-blank body line is checked, including lines in ATTENDANCE, so attendee
            // lines also need a "||" marker.
            foreach (string line in SplitLines(section.Body))
            {
                if (InternalSpeakerLabelRegex().IsMatch(line)) throw new InvalidOperationException("Flo's draft still contains an unidentified speaker. Identify that speaker before creating formal minutes.");
                if (TimestampRegex().IsMatch(line)) throw new InvalidOperationException("Flo's draft contains an internal transcript timestamp. No formal minutes file was accepted.");
                if (VagueCollectiveRegex().IsMatch(line)) throw new InvalidOperationException("Flo's draft used vague discussion wording instead of recording who said what. No formal minutes file was accepted.");
                // Checks for the U+2014 em dash only. Hyphens and en dashes pass.
                if (line.Contains(';') || line.Contains('—')) throw new InvalidOperationException("Flo's draft did not follow Prilebex's plain-language punctuation rules.");
                // The last "||" is used, so only the text after the final marker counts as the
                // party. For "- Site access confirmed || INFO" the suffix " INFO" is non-blank and
                // passes. For "- Site access confirmed ||" it is empty and the draft is rejected.
                // The party text itself is not checked against any list.
                int marker = line.LastIndexOf("||", StringComparison.Ordinal);
                if (marker < 0 || string.IsNullOrWhiteSpace(line[(marker + 2)..])) throw new InvalidOperationException("Flo's draft contains a bullet without a verified action party or INFO marker.");
            }
        }
    }

    /// <summary>
    /// A null body yields no lines. Only "\r\n" and "\n" split lines. Each line is trimmed, and
    /// whitespace-only lines are dropped.
    /// </summary>
    private static IEnumerable<string> SplitLines(string body) => (body ?? "").Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0);
    /// <summary>
    /// Matches labels such as "Speaker A", "Speaker 12", "Section 1 - A" and "Unknown speaker"
    /// anywhere in a line. Because of IgnoreCase, the word "speaker" followed by any single word
    /// also matches, for example "the speaker noted".
    /// </summary>
    [GeneratedRegex(@"\b(?:Speaker\s+[A-Z0-9]+|Section\s+\d+\s*-\s*[A-Z0-9]+|Unknown\s+speaker)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InternalSpeakerLabelRegex();
    /// <summary>
    /// Only a bracketed time at the start of a line is matched, optionally after a bullet hyphen.
    /// Examples are "[12:05]" and "- [1:02:33]". A time later in the line does not match.
    /// </summary>
    [GeneratedRegex(@"^\s*-?\s*\[(?:\d{1,2}:)?\d{1,2}:\d{2}\]", RegexOptions.CultureInvariant)]
    private static partial Regex TimestampRegex();
    /// <summary>
    /// Holds the same phrase list that the prompt forbids, matched case-insensitively on word
    /// boundaries.
    /// </summary>
    [GeneratedRegex(@"\b(?:they discussed|it was discussed|the parties discussed|as discussed|in due course|as necessary|subsequent correspondence)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VagueCollectiveRegex();
}

/// <summary>
/// Body holds newline-separated bullet lines in the "text || PARTY" form that ValidateDraft reads.
/// </summary>
public sealed record MinutesSection(string Heading, string Body);

/// <summary>
/// When no identity is given for the source minutes input, it defaults to the literal "none".
/// </summary>
public sealed record MeetingMinutesDraft(
    string DraftPath,
    string SuggestedFileName,
    string SourceMinutesPath,
    IReadOnlyList<MinutesSection> Sections,
    string SourceMinutesInputIdentity = "none");

public sealed record MeetingFilingResult(bool Success, string? MinutesPath, string? TranscriptPath, string? AudioPath, string? Error)
{
    /// <summary>
    /// True only when filing succeeded and at least one final audio file was recorded. A success
    /// with an empty FinalAudioFiles list still returns false.
    /// </summary>
    public bool LocalPendingOriginalsMayBeDeleted => Success && FinalAudioFiles.Count > 0;
    public IReadOnlyList<ProtectedMeetingRecordingFile> FinalAudioFiles { get; init; } =
        Array.Empty<ProtectedMeetingRecordingFile>();
}

public sealed record PendingMeetingAudioDeletionCheck(bool SafeToDelete, string? Error);
