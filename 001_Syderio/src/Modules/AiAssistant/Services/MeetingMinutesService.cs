/*
 * Turns a speaker-labelled meeting or call transcript into a Word draft staged in a local folder,
 * and later files a confirmed draft, its transcript and the recorded WAV streams into a project
 * Meetings folder. The formal path runs evidence extraction per transcript window, drafting from
 * the merged ledger, and a verification pass, all through one injected gateway. It then checks
 * that the newest previous minutes did not change while it ran, and writes from their snapshot as
 * the template. The two summary paths make a single chat call each and write a plain document.
 * Filing writes everything under temporary names, moves them into place and re-hashes sources and
 * copies; a later check proves the copies again before pending originals may be deleted.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Builds a DRAFT minutes-of-meeting document for a live recording: the most
/// recent (already-aligned) minutes are used as the structural template and the
/// transcript becomes new content. Nothing is filed into the project until the
/// user looks at the draft and confirms.
/// </summary>
public sealed class MeetingMinutesService
{
    /// <summary>
    /// Every formal-minutes stage (evidence, draft, verification) is sent through this gateway. The
    /// summary methods do not use it and build their own chat service instead.
    /// </summary>
    private readonly IMeetingMinutesAiGateway _formalMinutesAi;

    /// <summary>Root for draft minutes when no project file-pipeline root is supplied.</summary>
    public static string DraftRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syderio", "meeting-drafts");

    /// <summary>
    /// Chains to the internal constructor with the default gateway, so every public instance has a
    /// non-null gateway.
    /// </summary>
    public MeetingMinutesService()
        : this(new GptMeetingMinutesAiGateway())
    {
    }

    /// <summary>The service the call and meeting summaries are asked through; null asks through the app's session.</summary>
    internal SyderioApiClient? SummaryApi { get; init; }

    /// <summary>
    /// A null gateway is rejected here rather than failing later, at the first evidence call inside
    /// BuildDraftAsync.
    /// </summary>
    internal MeetingMinutesService(IMeetingMinutesAiGateway formalMinutesAi)
    {
        _formalMinutesAi = formalMinutesAi ?? throw new ArgumentNullException(nameof(formalMinutesAi));
    }

    /// <summary>
    /// Formal minutes are produced in separate bounded passes. Terra handles
    /// evidence extraction and verification and Luna drafts; the
    /// highest-assurance user option uses Sol for extraction and verification.
    /// </summary>
    internal readonly record struct FormalMinutesModelPlan(
        string EvidenceModel,
        string DraftModel,
        string VerificationModel,
        int EvidenceMaxTokens,
        int VerificationMaxTokens);

    /// <summary>
    /// Maps the one user choice to the per-stage model names and token limits. For example, false
    /// gives an evidence limit of 12000 and a verification limit of 8000, while true gives 16000
    /// for both. The drafting model is the same in both plans, and its token limit is not carried
    /// here; BuildDraftAsync passes 12000 directly.
    /// </summary>
    internal static FormalMinutesModelPlan GetFormalMinutesModelPlan(bool useHighestAssuranceModel) =>
        useHighestAssuranceModel
            ? new FormalMinutesModelPlan("gpt-5.6-sol", "gpt-5.6-luna", "gpt-5.6-sol", 16000, 16000)
            : new FormalMinutesModelPlan("gpt-5.6-terra", "gpt-5.6-luna", "gpt-5.6-terra", 12000, 8000);

    /// <summary>
    /// The stages run strictly in order: parse and window the transcript, extract evidence per
    /// window, merge, draft, verify, recheck the previous minutes, build and gate the sections,
    /// then write. Each failed check throws before anything is written to the staging folder. The
    /// progress messages are informational only and play no part in control flow.
    /// </summary>
    public async Task<MeetingMinutesDraft> BuildDraftAsync(
        string projectName,
        string meetingType,
        int meetingNumber,
        DateTime meetingDate,
        string venue,
        string description,
        string labelledTranscript,
        string meetingsFolder,
        // True when the person explicitly asked for the highest-assurance
        // draft. This changes the model tier but never relaxes verification.
        bool useHighestAssuranceModel = false,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report("Flo is checking every speaker name.");
        // Segments parsed from the labelled transcript are the single source that identities,
        // windows and the verification prompt are all built from.
        var segments = MeetingMinutesEvidencePipeline.ParseTranscript(labelledTranscript);
        // These identities are shared by every window's prompt and parser, so a speaker keeps the
        // same identity across windows.
        var speakerIdentities = MeetingMinutesEvidencePipeline.CreateConfirmedPersonIdentities(segments);
        // The participant list comes only from confirmed identities. It later becomes the
        // ATTENDANCE body, replacing whatever the model put under that heading.
        var participants = BuildParticipantSources(speakerIdentities);
        // Window length comes from the pipeline constant. Each window is sent as its own evidence
        // call below.
        var windows = MeetingMinutesEvidencePipeline.SplitIntoWindows(
            segments, MeetingMinutesEvidencePipeline.FormalMinutesEvidenceWindowLength);

        // Find the newest previous formal minutes. If one exists, bind the
        // exact completed draft to one read-only original snapshot. The
        // original may be rewritten during the long AI run; the finished draft
        // is rejected rather than silently drafted from a moved target.
        var previous = FindLatestMinutes(meetingsFolder);
        // The using declaration deletes the temporary snapshot copy when the method returns or
        // throws. It stays null when the Meetings folder holds no matching minutes, and then no
        // change check runs later.
        using var previousSnapshot = previous == null ? null : CapturePreviousMinutes(previous);
        // This empty array is what the drafting, parsing and verification calls below receive as
        // their prior-minutes sources.
        var priorMinutes = Array.Empty<MeetingPriorMinutesSource>();

        // The plan is chosen once, so every stage in this run uses the same tier.
        var models = GetFormalMinutesModelPlan(useHighestAssuranceModel);

        // This block is prepended to each of the three stage prompts, so every stage sees
        // identical heading facts along with the note that they prove nothing.
        var meetingContext = BuildMeetingContext(
            projectName, meetingType, meetingNumber, meetingDate, venue, description);

        // STEP E1: Evidence extraction, one windowed call per source part.
        // Every window receives the same confirmed-speaker registry, so each
        // segment ID has one owner and no speaker name is inferred.
        var windowLedgers = new List<MeetingEvidenceLedger>(windows.Count);
        // The windows are awaited one after another. A failure or cancellation in window N stops
        // the run before any later window is sent.
        for (var index = 0; index < windows.Count; index++)
        {
            var window = windows[index];
            // Parts are reported one-based. With three windows the messages read part 1 of 3, part
            // 2 of 3 and part 3 of 3.
            progress?.Report($"Flo is extracting the evidence, part {index + 1} of {windows.Count}.");
            var evidencePrompt = meetingContext + Environment.NewLine + Environment.NewLine +
                                 MeetingMinutesEvidencePipeline.BuildEvidenceExtractionPrompt(window, speakerIdentities);
            // The response is constrained by the evidence schema and capped by the plan's evidence
            // token limit. Cancellation flows through ct.
            var evidenceResponse = await _formalMinutesAi.SendJsonAsync(
                MeetingMinutesAiStage.Evidence,
                evidencePrompt,
                models.EvidenceModel,
                models.EvidenceMaxTokens,
                MeetingMinutesAiSchemas.Evidence,
                ct);
            // The parser receives only this window's segments and the shared identities, so each
            // per-window ledger is tied to what that window actually contained.
            var windowLedger = MeetingMinutesEvidencePipeline.ParseEvidenceLedgerJson(
                evidenceResponse, window.Segments, speakerIdentities);
            // The per-window ID prefix is checked before merging, so IDs from different windows
            // cannot collide in the merged ledger.
            ValidateWindowEvidenceIds(window, windowLedger);
            windowLedgers.Add(windowLedger);
        }
        // Merging is validated against all segments, not just one window, so source accounting
        // covers the whole transcript.
        var mergedLedger = MeetingMinutesEvidencePipeline.MergeAndValidateLedgers(
            segments, speakerIdentities, windowLedgers);

        // STEP E2: Draft from the checked ledger, not the raw transcript.
        progress?.Report("Flo is drafting the minutes from the checked evidence.");
        // The draft prompt is built from the merged ledger and participants, not from the raw
        // segments.
        var draftPrompt = meetingContext + Environment.NewLine + Environment.NewLine +
                          MeetingMinutesEvidencePipeline.BuildDraftingPrompt(mergedLedger, participants, priorMinutes);
        // The draft stage has a fixed 12000-token cap in both plan tiers.
        var draftResponse = await _formalMinutesAi.SendJsonAsync(
            MeetingMinutesAiStage.Draft,
            draftPrompt,
            models.DraftModel,
            12000,
            MeetingMinutesAiSchemas.Draft,
            ct);
        // The draft is parsed against the same ledger and participants it was prompted with, so
        // items can be tied back to ledger evidence.
        var structuredDraft = MeetingMinutesEvidencePipeline.ParseDraftJson(
            draftResponse, mergedLedger, participants, priorMinutes);

        // STEP E3: Source-truth verification. Flo's evidence checker/compiler
        // performs a final structural and semantic comparison. Any unsupported
        // identity, fact or action raises instead of writing a document.
        progress?.Report(useHighestAssuranceModel
            ? "Flo is using Sol for the final meaning check."
            : "Flo is checking the final meaning against the recording.");
        // Verification gets the full segment list alongside the ledger and the draft. This lets
        // the checker compare the draft with the source rather than only with the extracted
        // evidence.
        var verificationPrompt = meetingContext + Environment.NewLine + Environment.NewLine +
                                 MeetingMinutesEvidencePipeline.BuildSemanticVerificationPrompt(
                                     segments, mergedLedger, speakerIdentities,
                                     structuredDraft, participants, priorMinutes);
        var verificationResponse = await _formalMinutesAi.SendJsonAsync(
            MeetingMinutesAiStage.Verification,
            verificationPrompt,
            models.VerificationModel,
            models.VerificationMaxTokens,
            MeetingMinutesAiSchemas.Verification,
            ct);
        // Only the ledger is passed to the parser here. Acceptance is then decided solely by the
        // Accepted flag.
        var verification = MeetingMinutesEvidencePipeline.ParseVerificationJson(
            verificationResponse, mergedLedger);
        if (!verification.Accepted)
        {
            // The reason is built from at most five non-blank issues, trimmed and joined with
            // single spaces. For example, issues "", " Owner missing " and "Date wrong" give
            // "Owner missing Date wrong".
            var reason = string.Join(" ", verification.Issues
                .Where(static issue => !string.IsNullOrWhiteSpace(issue))
                .Take(5)
                .Select(static issue => issue.Trim()));
            // The exception type is the same with or without issues; only the message changes. No
            // file has been written at this point.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(reason)
                ? "Flo's final check did not accept the draft. The recording remains safe and unfinished."
                : "Flo's final check found a problem and did not accept the draft. " +
                  "The recording remains safe and unfinished. " + reason);
        }

        // This runs after verification so that it covers the whole long AI run. A fresh snapshot
        // of the same original path is taken and its identity is compared ordinally with the first
        // one.
        if (previousSnapshot != null)
        {
            // This second snapshot is temporary as well. Its using deletes it at the end of this
            // block, whether the identities match or not.
            using var currentPrevious = CapturePreviousMinutes(previousSnapshot.OriginalPath);
            // The identity combines the upper-cased path, the length, the binary hash and the hash
            // of the readable text. A change to any byte or to the extracted text therefore makes
            // the strings differ.
            if (!string.Equals(
                    currentPrevious.InputIdentity,
                    previousSnapshot.InputIdentity,
                    StringComparison.Ordinal))
            {
                throw new IOException(
                    "The previous minutes changed while Flo was drafting. No draft was certified; try again so Flo uses the latest version.");
            }
        }

        // Sections come only from the verified structured draft and the participant list. The
        // quality standard then sees exactly what will be written.
        var sections = BuildDocumentSections(structuredDraft, participants);
        // Final quality gate before the draft is written.
        MeetingMinutesQualityStandard.ValidateDraft(sections);
        // The description is used when present, otherwise the meeting type. Invalid file-name
        // characters are removed and spaces collapsed; for example "Site / review" becomes "Site
        // review", with a 70-character cap.
        var filePart = SanitiseFilePart(string.IsNullOrWhiteSpace(description) ? meetingType : description);
        // The date is written as year-month-day, so names in the staging folder sort by date.
        var fileName = $"{meetingDate:yyyy-MM-dd} - Minutes of meeting {meetingNumber} - {filePart}.docx";
        // The draft is staged until the user confirms it.
        Directory.CreateDirectory(DraftRootDirectory);
        // When the name already exists, UniquePath picks " (2)", " (3)" and so on before the
        // extension, so existing drafts are left untouched.
        var draftPath = UniquePath(Path.Combine(DraftRootDirectory, fileName));

        // WRITE-TIME TEMPLATE SELECTION, decided from the actual previous minutes
        // (never a UI flag): a real prior minutes file becomes the style source;
        // with no prior file the draft falls back to the standard Prilebex
        // minutes template.
        var templatePath = previousSnapshot?.SnapshotPath;
        // Only when there is no previous minutes snapshot is a fixed template file tried. It is
        // used only if that file exists on disk.
        if (templatePath == null)
        {
            var standardTemplate = @"Q:\General\Ai Skills ens\skills\prilebex-meeting-minutes\template\Prilebex_Minutes_Template.docx";
            if (File.Exists(standardTemplate)) templatePath = standardTemplate;
        }

        // The heading comes from the model's title, with a project and meeting
        // fallback; a date/venue block follows it.
        var reconstructedTitle = string.IsNullOrWhiteSpace(structuredDraft.Title)
            ? $"{projectName} - {meetingType} {meetingNumber}"
            : structuredDraft.Title.Trim();
        // This block list puts the title with a date and venue block first (a blank venue reads
        // "Not recorded"), then every section. It is passed only to the plain writer in the else
        // branch.
        var reconstructedBlocks = new List<(string Heading, string Body)>
        {
            (reconstructedTitle, $"Date: {meetingDate:dd MMMM yyyy}\nVenue: {(string.IsNullOrWhiteSpace(venue) ? "Not recorded" : venue)}")
        };
        reconstructedBlocks.AddRange(sections.Select(s => (s.Heading, s.Body)));

        // The template writer receives the sections and meeting metadata directly, not the
        // reconstructed title or blocks.
        if (templatePath != null)
        {
            // With a previous snapshot the template is the private copy, so the original minutes
            // file is only ever read.
            MeetingMinutesDocumentWriter.Write(
                templatePath, draftPath, projectName, meetingType, meetingNumber,
                meetingDate, venue, sections);
        }
        else
        {
            // No prior minutes and no template on disk: the plain structured
            // writer is the last resort (rendering fidelity is best on a template).
            OfficeWriter.WriteWord(draftPath, reconstructedTitle, reconstructedBlocks);
        }
        progress?.Report("The checked draft minutes are ready for review.");
        // The identity is "none" when there were no previous minutes.
        // BuildSourceMinutesInputIdentity yields the same value for a blank path.
        return new MeetingMinutesDraft(draftPath, fileName, previous, sections, previousSnapshot?.InputIdentity ?? "none");
    }

    /// <summary>
    /// Names are trimmed, blanks dropped, duplicates removed case-insensitively keeping the first
    /// spelling, then sorted and numbered. For example, "bob", " Ann " and "Bob" give Ann as P0001
    /// and bob as P0002. Organisation is always null here, so attendance lines carry no bracketed
    /// organisation.
    /// </summary>
    private static IReadOnlyList<MeetingParticipantSource> BuildParticipantSources(
        IReadOnlyList<MeetingSpeakerIdentity> identities)
    {
        ArgumentNullException.ThrowIfNull(identities);

        return identities.Select(static identity => identity.DisplayName.Trim())
            .Where(static name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .Select(static (name, index) => new MeetingParticipantSource(
                Id: $"P{index + 1:0000}",
                DisplayName: name,
                Organisation: null))
            .ToArray();
    }

    /// <summary>
    /// The date is formatted as year-month-day and a blank venue becomes "Not recorded". The
    /// closing sentence tells the model that these fields are identification only and not evidence.
    /// </summary>
    private static string BuildMeetingContext(
        string projectName,
        string meetingType,
        int meetingNumber,
        DateTime meetingDate,
        string venue,
        string description) =>
        "Meeting context supplied by Flo:\n" +
        $"- Project: {projectName}\n" +
        $"- Meeting type: {meetingType}\n" +
        $"- Meeting number: {meetingNumber}\n" +
        $"- Date: {meetingDate:yyyy-MM-dd}\n" +
        $"- Venue: {(string.IsNullOrWhiteSpace(venue) ? "Not recorded" : venue)}\n" +
        $"- Description: {description}\n\n" +
        "Use this context only for headings and identification. It does not prove that\n" +
        "anything was said, agreed, instructed or promised.";

    private static void ValidateWindowEvidenceIds(
        MeetingTranscriptWindow window,
        MeetingEvidenceLedger ledger)
    {
        // Window numbers are zero-padded to three digits. Window 3 expects IDs starting "W003-E",
        // so "W03-E1" or "W004-E1" fail. The comparison is ordinal, so case matters.
        var expectedPrefix = $"W{window.Number:000}-E";
        // Every entry is checked. An empty ledger has no invalid IDs and passes.
        var invalidIds = ledger.Entries
            .Select(entry => entry.Id)
            .Where(id => !id.StartsWith(expectedPrefix, StringComparison.Ordinal))
            .ToArray();
        if (invalidIds.Length > 0)
        {
            // The message reports the window number without padding, which matches the one-based
            // part numbers shown in progress.
            throw new InvalidOperationException(
                $"Evidence part {window.Number} returned invalid source-accounting IDs. " +
                "Flo kept the recording and did not accept a draft.");
        }
    }

    /// <summary>
    /// The model owns grouping and fact selection; code owns uniqueness, exact
    /// ordering and the ATTENDANCE and WAY FORWARD sections.
    /// Every generated fact must have already passed the final verifier.
    /// </summary>
    private static IReadOnlyList<MinutesSection> BuildDocumentSections(
        MeetingMinutesStructuredDraft draft,
        IReadOnlyList<MeetingParticipantSource> participants)
    {
        // Items are grouped by trimmed heading, case-insensitively. The first spelling and
        // first-seen order of each heading are kept, and those fix the section order.
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(participants);
        // A null item list throws here. An empty list gets through grouping and then fails the
        // ATTENDANCE check below.
        var items = draft.Items ??
            throw new InvalidOperationException("The formal minutes draft has no items.");
        // This list keeps heading order, while the dictionary gives grouped lookup. Both are
        // needed because dictionary enumeration order is not relied on.
        var headings = new List<string>();
        var itemsByHeading =
            new Dictionary<string, List<MeetingMinutesDraftItem>>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            var heading = item.Section.Trim();
            if (!itemsByHeading.TryGetValue(heading, out var group))
            {
                group = new List<MeetingMinutesDraftItem>();
                itemsByHeading.Add(heading, group);
                headings.Add(heading);
            }
            group.Add(item);
        }
        // ATTENDANCE must appear among the model's items, but its items are never used. The
        // section body below is rebuilt from participants.
        if (!itemsByHeading.ContainsKey("ATTENDANCE"))
        {
            throw new InvalidOperationException(
                "Flo's evidence-led draft did not include ATTENDANCE.");
        }

        // Each participant becomes one line such as "- Ann || INFO". An empty participant list
        // gives an empty ATTENDANCE body.
        var sections = new List<MinutesSection>
        {
            new(
                Heading: "ATTENDANCE",
                Body: string.Join(Environment.NewLine,
                    participants.Select(static participant =>
                        $"- {participant.DisplayName.Trim()}" +
                        (string.IsNullOrWhiteSpace(participant.Organisation)
                            ? ""
                            : $" ({participant.Organisation.Trim()})") +
                        " || INFO")))
        };

        // Model headings other than ATTENDANCE and WAY FORWARD keep their first-seen order, so the
        // code controls the first and last sections.
        foreach (var heading in headings.Where(static heading =>
                     !heading.Equals("ATTENDANCE", StringComparison.OrdinalIgnoreCase) &&
                     !heading.Equals("WAY FORWARD", StringComparison.OrdinalIgnoreCase)))
        {
            sections.Add(BuildDocumentSection(heading, itemsByHeading[heading]));
        }

        // WAY FORWARD always ends the document. When the model supplied none, a single INFO line
        // says so, so the section is never missing.
        if (itemsByHeading.TryGetValue("WAY FORWARD", out var wayForward))
        {
            sections.Add(BuildDocumentSection("WAY FORWARD", wayForward));
        }
        else
        {
            sections.Add(new MinutesSection(
                "WAY FORWARD",
                "- No further actions were recorded. || INFO"));
        }

        return sections;
    }

    private static MinutesSection BuildDocumentSection(
        string heading,
        IReadOnlyList<MeetingMinutesDraftItem> items)
    {
        // Items keep the model's order inside the section. Each one becomes one line, and
        // FormatDocumentItem throws on any unusable item.
        var body = string.Join(Environment.NewLine, items.Select(FormatDocumentItem));
        return new MinutesSection(heading.Trim(), body);
    }

    /// <summary>
    /// Whitespace runs are collapsed, any leading run of hyphens or bullets is stripped, and a due
    /// date not already in the text is appended. An owner column is then chosen. For example, "-
    /// Send drawings." due "Friday", kind Action with no owner, gives "- Send drawings. Due date:
    /// Friday. || Not stated".
    /// </summary>
    private static string FormatDocumentItem(MeetingMinutesDraftItem item)
    {
        // Clean prose, a full stop, and one provenance column.
        var text = string.Join(" ", (item.Text ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Clean a leading bullet the model echoed into the text field so Word does
        // not render two. The document writer adds its own.
        text = text.TrimStart('-', '•').Trim();
        // A blank item, or one made only of bullet characters, fails the whole draft instead of
        // writing an empty bullet.
        if (text.Length == 0)
        {
            throw new InvalidOperationException(
                $"Draft item {item.Id} has no usable text.");
        }
        // A commitment's deadline lives in the text, not a second column.
        if (!string.IsNullOrWhiteSpace(item.DueDate) &&
            !text.Contains(item.DueDate.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Trailing full stops and spaces are trimmed first, so "Send drawings." does not
            // become "Send drawings.. Due date".
            text = text.TrimEnd('.', ' ') + ". Due date: " + item.DueDate.Trim() + ".";
        }
        // Statements are credited by the transcript header; only owned work names
        // a person in the second column. Unfound ownership is said plainly.
        var speaker = !string.IsNullOrWhiteSpace(item.ActionOwner)
            ? item.ActionOwner.Trim()
            : item.EvidenceKind is MeetingEvidenceKind.Instruction or
                  MeetingEvidenceKind.Commitment or
                  MeetingEvidenceKind.Deadline or
                  MeetingEvidenceKind.Action
                ? "Not stated"
                : "INFO";
        // The writer splits each item body on its own " || ".
        return $"- {text} || {speaker}";
    }

    /// <summary>
    /// Produces a flat call summary (title, sections, decisions, actions) and
    /// writes it as a Word document in the draft staging folder.
    /// Returns the same draft shape as BuildDraftAsync so the existing filing +
    /// index flow can use it unchanged.
    /// </summary>
    public async Task<MeetingMinutesDraft> BuildCallSummaryAsync(
        string projectName,
        DateTime callDate,
        string description,
        string labelledTranscript,
        CancellationToken ct = default)
    {
        // A blank transcript is rejected before any network call is made.
        if (string.IsNullOrWhiteSpace(labelledTranscript))
            throw new InvalidOperationException("The call transcript is empty.");

        // The user turn puts the project, call date and description in plain labelled lines above
        // the transcript. The date uses the invariant year-month-day pattern.
        var turn = "PROJECT: " + projectName + "\nCALL DATE: " + callDate.ToString("yyyy-MM-dd") + "\nDESCRIPTION: " + description + "\n\nSPEAKER-LABELLED TRANSCRIPT:\n" + labelledTranscript;
        // A new chat service is built for each call. It uses SummaryApi when one was set,
        // otherwise a fresh client, and the default provider. Only the reply text and the error
        // are read from the returned tuple.
        var (summary, error, _) = await new ClaudeService(SummaryApi ?? new SyderioApiClient()) { Provider = AiProviderRegistry.Default() }.SendAsync(
            "You prepare concise engineering-project call records from a speaker-labelled transcript.\n" +
            "Return JSON only, with this exact shape:\n" +
            "{\"title\":\"...\",\"sections\":[{\"heading\":\"CALL DETAILS\",\"body\":\"...\"},{\"heading\":\"SUMMARY\",\"body\":\"...\"},{\"heading\":\"KEY POINTS\",\"body\":\"- ...\"},{\"heading\":\"DECISIONS\",\"body\":\"- ...\"},{\"heading\":\"ACTIONS\",\"body\":\"- Action - Owner - Due date\"}]}\n\n" +
            "Rules:\n" +
            "- This is a call summary, not formal meeting minutes.\n" +
            "- British English. Factual and concise. Never invent names, decisions, owners or dates.\n" +
            "- Identify participants only from confirmed speaker labels in the transcript.\n" +
            "- Record decisions, commitments, technical facts, risks and actions.\n" +
            "- Use \"None recorded\" where a section has no source material.\n" +
            "- If an owner or due date was not stated, write \"Not recorded\".",
            new List<AssistantChatMessage> { new("user", turn) },
            model: "claude-sonnet-5-5", maxTokens: 3500, ct: ct);
        // A null reply throws with the service's error text if there is one, otherwise a generic
        // message.
        if (summary == null)
            throw new InvalidOperationException(error ?? "Flo could not summarise the call.");

        // Of the parsed reply only Title and Sections are read here.
        var draft = ParseDraft(summary);
        // Sections with both heading and body blank are dropped. A missing heading or body becomes
        // an empty string, so a body without a heading is kept.
        var sections = (draft.Sections ?? new())
            .Where(s => !string.IsNullOrWhiteSpace(s.Heading) || !string.IsNullOrWhiteSpace(s.Body))
            .Select(s => new MinutesSection(s.Heading?.Trim() ?? "", s.Body?.Trim() ?? ""))
            .ToList();
        // A reply that parses but yields no usable sections is treated as a failure and no file is
        // written.
        if (sections.Count == 0)
            throw new InvalidOperationException("Flo returned no usable call summary.");

        // With no description the file part falls back to "Call".
        var filePart = SanitiseFilePart(string.IsNullOrWhiteSpace(description) ? "Call" : description);
        var fileName = $"{callDate:yyyy-MM-dd} - Call summary - {filePart}.docx";
        Directory.CreateDirectory(DraftRootDirectory);
        var destination = UniquePath(Path.Combine(DraftRootDirectory, fileName));
        var title = string.IsNullOrWhiteSpace(draft.Title) ? projectName + " - Call summary" : draft.Title.Trim();
        // Summaries always go to the plain writer. No template is looked up for this path.
        OfficeWriter.WriteWord(destination, title, sections.Select(s => (s.Heading, s.Body)));
        // No previous minutes are involved, so the previous path is null and the identity is
        // "none".
        return new MeetingMinutesDraft(destination, fileName, null, sections, "none");
    }

    /// <summary>
    /// Turns a confirmed meeting transcript into a flat, reviewable summary and
    /// writes it as a Word document in the Syderio staging area. This is the
    /// faster meeting path; it does not file the document as meeting minutes.
    /// </summary>
    public async Task<MeetingMinutesDraft> BuildMeetingSummaryAsync(
        string projectName,
        string meetingType,
        int? meetingNumber,
        DateTime meetingDate,
        string venue,
        string description,
        string labelledTranscript,
        CancellationToken ct = default)
    {
        // As with the call summary, an empty transcript stops the method before any request.
        if (string.IsNullOrWhiteSpace(labelledTranscript))
            throw new InvalidOperationException("The meeting transcript is empty.");

        // A missing, zero or negative number is shown as "Not applicable". A positive one is
        // formatted with invariant culture.
        var numberText = meetingNumber is int n && n > 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "Not applicable";
        var turn =
            $"PROJECT: {projectName}\nMEETING TYPE: {meetingType}\nMEETING NUMBER: {numberText}\n" +
            $"DATE: {meetingDate:yyyy-MM-dd}\nVENUE: {(string.IsNullOrWhiteSpace(venue) ? "Not recorded" : venue)}\n" +
            $"DESCRIPTION: {description}\n\nSPEAKER-LABELLED TRANSCRIPT:\n{labelledTranscript}";

        // The prompt matches the call summary apart from the meeting wording and an added rule
        // that keeps unresolved "Speaker A/B" labels.
        var (summary, error, _) = await new ClaudeService(SummaryApi ?? new SyderioApiClient()) { Provider = AiProviderRegistry.Default() }.SendAsync(
            "You prepare concise engineering-project meeting summaries from a speaker-labelled transcript.\n" +
            "Return JSON only, with this exact shape:\n" +
            "{\"title\":\"...\",\"sections\":[{\"heading\":\"MEETING DETAILS\",\"body\":\"...\"},{\"heading\":\"SUMMARY\",\"body\":\"...\"},{\"heading\":\"KEY POINTS\",\"body\":\"- ...\"},{\"heading\":\"DECISIONS\",\"body\":\"- ...\"},{\"heading\":\"ACTIONS\",\"body\":\"- Action - Owner - Due date\"}]}\n\n" +
            "Rules:\n" +
            "- This is a concise summary, not formal meeting minutes.\n" +
            "- British English. Factual and concise. Never invent names, decisions, owners or dates.\n" +
            "- Identify participants only from confirmed speaker labels in the transcript.\n" +
            "- Record decisions, commitments, technical facts, risks and actions.\n" +
            "- If a speaker is still labelled Speaker A/B, preserve that label rather than guessing a name.\n" +
            "- Use \"None recorded\" where a section has no source material.\n" +
            "- If an owner or due date was not stated, write \"Not recorded\".",
            new List<AssistantChatMessage> { new("user", turn) },
            model: "claude-sonnet-5-5", maxTokens: 3500, ct: ct);

        if (summary == null)
            throw new InvalidOperationException(error ?? "Flo could not summarise the meeting.");

        var draft = ParseDraft(summary);
        // Same filtering as the call summary: a section is kept if either its heading or its body
        // has text.
        var sections = (draft.Sections ?? new())
            .Where(section => !string.IsNullOrWhiteSpace(section.Heading) || !string.IsNullOrWhiteSpace(section.Body))
            .Select(section => new MinutesSection(section.Heading?.Trim() ?? "", section.Body?.Trim() ?? ""))
            .ToList();
        if (sections.Count == 0)
            throw new InvalidOperationException("Flo returned no usable meeting summary sections.");

        var filePart = SanitiseFilePart(string.IsNullOrWhiteSpace(description) ? meetingType : description);
        // A positive number becomes a leading-space suffix. Type "Progress", number 4 and a blank
        // description give "- Progress 4 - Summary - Progress.docx" after the date; with no number
        // the " 4" is absent.
        var numbered = meetingNumber is int number && number > 0 ? $" {number}" : "";
        var fileName = $"{meetingDate:yyyy-MM-dd} - {meetingType}{numbered} - Summary - {filePart}.docx";
        Directory.CreateDirectory(DraftRootDirectory);
        var draftPath = UniquePath(Path.Combine(DraftRootDirectory, fileName));
        // The fallback title reuses the same number suffix, for example "Project - Progress 4
        // summary".
        var title = string.IsNullOrWhiteSpace(draft.Title) ? $"{projectName} - {meetingType}{numbered} summary" : draft.Title.Trim();
        OfficeWriter.WriteWord(draftPath, title, sections.Select(section => (section.Heading, section.Body)));
        // The previous path is null and the identity is "none", just as for call summaries.
        return new MeetingMinutesDraft(draftPath, fileName, null, sections, "none");
    }

    /// <summary>
    /// Copies the confirmed draft into the project's Meetings folder under the
    /// draft's suggested file name. Durable audio is copied beside the
    /// transcript before the final minutes. Partial output is removed on failure.
    /// </summary>
    public MeetingFilingResult FileConfirmed(
        MeetingMinutesDraft draft,
        string projectName,
        string labelledTranscript,
        string mixedAudioPath,
        string? microphoneAudioPath,
        string? systemAudioPath,
        string meetingsFolder,
        IEnumerable<ProtectedMeetingRecordingFile>? protectedAudioFiles = null,
        string? pendingSessionDirectory = null,
        bool requireAllPendingAudio = false,
        string? additionalPendingAudioDirectory = null)
    {
        // These stay null until their paths are planned, so a failure before planning reports
        // nothing.
        string? minutesPath = null;
        string? transcriptPath = null;
        string? finalAudioPath = null;
        // Every temporary file is listed here with its final name. The same list drives the moves
        // and also the rollback deletion of temporaries.
        var temporaryToFinalPaths = new List<(string Temporary, string Final)>();
        // Only final names that were actually moved into place are recorded. Rollback therefore
        // deletes only files this call exposed and never pre-existing ones.
        var createdPaths = new List<string>();

        try
        {
            // A missing or unlinked folder returns a failed result instead of throwing. No files
            // have been touched at this point.
            if (string.IsNullOrWhiteSpace(meetingsFolder) ||
                !Directory.Exists(meetingsFolder))
            {
                return new MeetingFilingResult(
                    false, null, null, null,
                    "The project's Meetings folder is not linked on this PC. Link it in Projects before filing.");
            }

            // The folder is normalised once, and every later path is built from this full path.
            var folder = Path.GetFullPath(meetingsFolder);
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(folder, "project Meetings");

            // Use the supplied filename as the exact base; no older equivalent
            // may be touched or relabelled.
            minutesPath = UniquePath(Path.Combine(folder, draft.SuggestedFileName));
            // The transcript stem is taken from the already unique minutes name, so a " (2)"
            // suffix carries over: "X (2).docx" gives "X (2) - Transcript.txt".
            var transcriptStem = Path.GetFileNameWithoutExtension(minutesPath);
            transcriptPath = UniquePath(Path.Combine(folder, transcriptStem + " - Transcript.txt"));
            // Planning throws on a missing required recording or an unsafe folder layout. It runs
            // before any file is written, so those failures leave nothing behind.
            var audioPlans = BuildAudioFilingPlans(
                folder, transcriptStem, mixedAudioPath, microphoneAudioPath,
                systemAudioPath, protectedAudioFiles, pendingSessionDirectory,
                requireAllPendingAudio, additionalPendingAudioDirectory);
            // Mixed audio is always required during planning, so exactly one Mixed plan exists
            // here. Single would throw otherwise.
            finalAudioPath = audioPlans.Single(plan => plan.Stream == MeetingRecordingStreamKind.Mixed).FinalPath;

            // One random ID per call gives dot-prefixed temporary names that cannot clash with
            // another filing run in the same folder.
            var operationId = Guid.NewGuid().ToString("N");
            var minutesTemporaryPath = Path.Combine(folder, $".{operationId}.minutes.tmp");
            var transcriptTemporaryPath = Path.Combine(folder, $".{operationId}.transcript.tmp");
            temporaryToFinalPaths.Add((minutesTemporaryPath, minutesPath));
            temporaryToFinalPaths.Add((transcriptTemporaryPath, transcriptPath));

            // Temporary audio names are numbered from 1 across copied plans only, for example
            // audio-1 and audio-2.
            var audioIndex = 0;
            // Plans that reuse an earlier protected copy need no new file, so they get no
            // temporary path and no move.
            foreach (var plan in audioPlans.Where(static plan => !plan.ReuseProtected))
            {
                audioIndex++;
                var temporaryPath = Path.Combine(folder, $".{operationId}.audio-{audioIndex}.tmp");
                // TemporaryPath is set only here, and CopyAndVerifyAudio relies on it being
                // non-null for every plan it receives.
                plan.TemporaryPath = temporaryPath;
                temporaryToFinalPaths.Add((temporaryPath, plan.FinalPath));
            }

            // Write/copy every temporary file before exposing the named
            // artefacts. Moves are then completed one file at a time.
            File.Copy(draft.DraftPath, minutesTemporaryPath, overwrite: false);
            // The transcript text is written exactly as given, using UTF-8 encoding.
            File.WriteAllText(transcriptTemporaryPath, labelledTranscript, Encoding.UTF8);
            // Each audio copy is hashed and compared before anything is renamed, so a bad copy
            // fails the whole filing while all names are still temporary.
            foreach (var plan in audioPlans.Where(static plan => !plan.ReuseProtected))
                CopyAndVerifyAudio(plan);

            // Moves happen in list order: minutes, transcript, then audio. File.Move does not
            // overwrite, so a final name that appeared meanwhile throws and starts the rollback.
            foreach (var pair in temporaryToFinalPaths)
            {
                File.Move(pair.Temporary, pair.Final);
                // Each final path is recorded right after its own move, so a failure part-way
                // removes exactly the files already moved.
                createdPaths.Add(pair.Final);
            }

            // Every protected/pending WAV stays on disk after filing. Each
            // ready final copy must match its source byte-for-byte.
            foreach (var plan in audioPlans)
                VerifyFinalAudio(plan);

            // Each receipt stores the source path, final path, length and upper-case hex SHA-256
            // of the planned source. ReverifyBeforePendingDeletion later compares against these
            // values.
            var protectedFinalAudioFiles = audioPlans
                .Select(plan => new ProtectedMeetingRecordingFile(
                    plan.Stream,
                    plan.SourcePath,
                    plan.FinalPath,
                    plan.SourceFingerprint.Length,
                    plan.ReuseProtected,
                    Convert.ToHexString(plan.SourceFingerprint.Sha256)))
                .ToList();

            var result = new MeetingFilingResult(
                true, minutesPath, transcriptPath, finalAudioPath, null)
            {
                FinalAudioFiles = protectedFinalAudioFiles
            };
            return result;
        }
        catch (Exception ex)
        {
            // Every temporary and every moved file is deleted, and one failed delete clears the
            // flag. The exception is not rethrown; the caller always gets a result.
            var cleanedUp = true;
            foreach (var pair in temporaryToFinalPaths)
                cleanedUp &= TryDelete(pair.Temporary);
            foreach (var path in createdPaths)
                cleanedUp &= TryDelete(path);

            // When cleanup was incomplete the message tells the user to inspect the folder,
            // because partial files may remain under final names.
            var message = cleanedUp
                ? ex.Message
                : ex.Message + " Some partly filed meeting files could not be removed; check the Meetings folder before retrying.";
            var result = new MeetingFilingResult(false, null, null, null, message);
            return result;
        }
    }

    /// <summary>
    /// Re-opens the protected pending source and final project copy both. The
    /// caller may call this only after the resumable completion transaction has
    /// been committed; the returned check is all-or-nothing for the folder.
    /// </summary>
    public PendingMeetingAudioDeletionCheck ReverifyBeforePendingDeletion(
        MeetingFilingResult filingResult,
        string pendingSessionDirectory)
    {
        // The property pattern also matches a null result. A failed filing or one with no audio
        // receipts can never approve deletion.
        if (filingResult is not { Success: true, FinalAudioFiles.Count: > 0 })
        {
            return new PendingMeetingAudioDeletionCheck(
                false,
                "The final project audio copies were not available for the last safety check.");
        }

        if (string.IsNullOrWhiteSpace(pendingSessionDirectory))
        {
            return new PendingMeetingAudioDeletionCheck(
                false,
                "The pending recording folder was not available for the last safety check.");
        }

        try
        {
            // GetFullPath is inside the try, so a malformed directory string becomes a false check
            // through the exception filter instead of an escaped exception.
            var pendingRoot = Path.GetFullPath(pendingSessionDirectory);
            if (!Directory.Exists(pendingRoot))
            {
                return new PendingMeetingAudioDeletionCheck(
                    false,
                    "The pending recording folder moved or disappeared before it could be checked.");
            }

            // The enumeration throws if a linked subfolder is found. The filter below turns that
            // into a refusal.
            var pendingFiles = EnumeratePendingWavFiles(pendingRoot);
            // An empty folder is refused as well, so deletion needs at least one proven original.
            if (pendingFiles.Count == 0)
            {
                return new PendingMeetingAudioDeletionCheck(
                    false,
                    "No original WAV files were found in the pending folder, so Flo kept the folder for review.");
            }

            // A single filing call tracks only the audio copies it filed. The
            // pending deletion check must also prove every original still in the
            // folder has its own exact final project copy.
            var filedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For each receipt, both files must still exist and be independent regular files. Both
            // current hashes must match the stored hash and each other.
            foreach (var finalAudio in filingResult.FinalAudioFiles)
            {
                var sourcePath = Path.GetFullPath(finalAudio.SourcePath);
                var finalPath = Path.GetFullPath(finalAudio.FinalPath);

                if (!File.Exists(sourcePath))
                {
                    return new PendingMeetingAudioDeletionCheck(
                        false,
                        $"The pending original '{Path.GetFileName(sourcePath)}' moved or disappeared after filing.");
                }

                if (!File.Exists(finalPath))
                {
                    return new PendingMeetingAudioDeletionCheck(
                        false,
                        $"The project copy '{Path.GetFileName(finalPath)}' moved or disappeared after filing.");
                }

                // Fingerprints are taken only after the independence check, so the source and copy
                // are compared as separate files.
                MeetingAudioFileSafety.EnsureIndependentRegularFiles(sourcePath, finalPath, "meeting WAV");
                var currentSource = Fingerprint(sourcePath);
                var currentFinal = Fingerprint(finalPath);
                // A blank stored hash fails as well, so a receipt without a hash can never count
                // as proof.
                if (currentSource.Length != finalAudio.Length ||
                    string.IsNullOrWhiteSpace(finalAudio.Sha256) ||
                    !string.Equals(
                        Convert.ToHexString(currentSource.Sha256),
                        finalAudio.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new PendingMeetingAudioDeletionCheck(
                        false,
                        $"The pending original '{Path.GetFileName(sourcePath)}' changed after filing, so Flo kept every original.");
                }

                // The copy must match the stored hash and also the current source directly,
                // through the length and constant-time comparison.
                if (currentFinal.Length != finalAudio.Length ||
                    !string.Equals(
                        Convert.ToHexString(currentFinal.Sha256),
                        finalAudio.Sha256,
                        StringComparison.OrdinalIgnoreCase) ||
                    !Matches(currentSource, currentFinal))
                {
                    return new PendingMeetingAudioDeletionCheck(
                        false,
                        $"The project copy '{Path.GetFileName(finalPath)}' changed after filing and no longer exactly matches its pending original.");
                }

                // Full paths are stored case-insensitively, matching how EnumeratePendingWavFiles
                // reports its paths.
                filedSources.Add(sourcePath);
            }

            // Every WAV now in the pending folder, including ones in subfolders, needs a verified
            // receipt. One unfiled original refuses deletion of the whole folder.
            foreach (var pendingFile in pendingFiles)
            {
                if (!filedSources.Contains(pendingFile))
                {
                    return new PendingMeetingAudioDeletionCheck(
                        false,
                        $"The pending audio file '{Path.GetRelativePath(pendingRoot, pendingFile)}' has no verified project copy.");
                }
            }

            // The folder is enumerated a second time and compared in sorted order. A WAV that was
            // added, removed or renamed during the check makes it fail.
            var recheckedPendingFiles = EnumeratePendingWavFiles(pendingRoot);
            if (!pendingFiles.SequenceEqual(recheckedPendingFiles, StringComparer.OrdinalIgnoreCase))
            {
                return new PendingMeetingAudioDeletionCheck(
                    false,
                    "The pending audio files changed during the last safety check.");
            }

            // Independence of each source and copy pair is checked once more at the end, just
            // before approval.
            foreach (var filedFile in filingResult.FinalAudioFiles)
            {
                MeetingAudioFileSafety.EnsureIndependentRegularFiles(
                    filedFile.SourcePath,
                    filedFile.FinalPath,
                    "meeting WAV");
            }

            return new PendingMeetingAudioDeletionCheck(true, null);
        }
        catch (Exception ex) when (IsFilingException(ex))
        {
            return new PendingMeetingAudioDeletionCheck(
                false,
                "Flo could not complete the final audio safety check: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds one plan for each audio file to file. The three named streams come first, then every
    /// additional WAV found in the pending folders. Final names are fixed here and each source is
    /// fingerprinted once.
    /// </summary>
    private static IReadOnlyList<AudioFilingPlan> BuildAudioFilingPlans(
        string meetingsFolder,
        string stem,
        string mixedAudioPath,
        string? microphoneAudioPath,
        string? systemAudioPath,
        IEnumerable<ProtectedMeetingRecordingFile>? protectedAudioFiles,
        string? pendingSessionDirectory,
        bool requireAllPendingAudio,
        string? additionalPendingAudioDirectory)
    {
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(meetingsFolder, "project Meetings");

        // Null protected receipts are filtered out, so FindReusableProtectedPath can read their
        // fields directly.
        var protectedFiles = (protectedAudioFiles ?? [])
            .Where(static file => file is not null)
            .ToList();

        // Mixed is always required. Microphone and computer audio are required only when
        // requireAllPendingAudio is true and the file exists. An optional stream that is missing
        // is skipped.
        var sources = new List<AudioSource>
        {
            new(MeetingRecordingStreamKind.Mixed, mixedAudioPath,
                stem + " - Recording - Mixed.wav", true),

            new(MeetingRecordingStreamKind.Microphone, microphoneAudioPath,
                stem + " - Recording - Microphone.wav",
                requireAllPendingAudio &&
                    !string.IsNullOrWhiteSpace(microphoneAudioPath) && File.Exists(microphoneAudioPath)),
            new(MeetingRecordingStreamKind.SystemAudio, systemAudioPath,
                stem + " - Recording - Computer Audio.wav",
                requireAllPendingAudio &&
                    !string.IsNullOrWhiteSpace(systemAudioPath) && File.Exists(systemAudioPath))
        };

        // The full paths of the named streams are collected so that a pending WAV that is the same
        // file as a named stream is not planned twice. Paths that GetFullPath rejects are simply
        // skipped.
        var knownSourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            if (string.IsNullOrWhiteSpace(source.Path)) continue;
            try { knownSourcePaths.Add(Path.GetFullPath(source.Path)); } catch { }
        }

        // The session folder and the additional folder are normalised and de-duplicated, so the
        // same folder given twice is scanned once.
        foreach (var folderPath in new[] { pendingSessionDirectory, additionalPendingAudioDirectory }
                     .Where(static folder => !string.IsNullOrWhiteSpace(folder))
                     .Select(folder => Path.GetFullPath(folder!))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .ToArray())
        {
            // The Meetings folder itself must not sit inside a pending folder. Otherwise deleting
            // the pending folder later would also delete the final copies.
            if (IsSameOrDescendantPath(meetingsFolder, folderPath))
            {
                throw new IOException(
                    "The project Meetings folder is inside the pending recording folder. Flo kept the pending folder so a final project copy can never be deleted with it.");
            }

            // A missing pending folder is fatal only when all audio is required. Otherwise that
            // folder is skipped.
            if (!Directory.Exists(folderPath))
            {
                if (requireAllPendingAudio)
                {
                    throw new DirectoryNotFoundException(
                        $"The pending audio folder moved or disappeared before filing: '{folderPath}'.");
                }

                continue;
            }

            // The set is rebuilt for each folder from every source planned so far, so additional
            // names stay unique across both folders and against the named streams.
            var pendingStems = new HashSet<string>(
                sources.Select(static source => source.FileName),
                StringComparer.OrdinalIgnoreCase);
            foreach (var wavFile in EnumeratePendingWavFiles(folderPath))
            {
                var wavPath = Path.GetFullPath(wavFile);
                // Add returns false for a path already seen, which skips duplicates across the
                // named streams and both folders.
                if (!knownSourcePaths.Add(wavPath))
                    continue;

                var finalName = BuildAdditionalAudioFileName(stem, wavPath);
                var uniqueName = finalName;
                var collision = 2;
                // A taken name gets a counter inserted before the extension, built from the
                // original name each time: "X.wav", then "X (2).wav", "X (3).wav", never "X (2)
                // (3).wav".
                while (!pendingStems.Add(uniqueName))
                {
                    var extension = Path.GetExtension(finalName);
                    var finalStem = Path.GetFileNameWithoutExtension(finalName);
                    uniqueName = $"{finalStem} ({collision++}){extension}";
                }

                // Additional files are marked Other and are required only when all pending audio
                // is required.
                sources.Add(new AudioSource(
                    MeetingRecordingStreamKind.Other,
                    wavPath,
                    uniqueName,
                    requireAllPendingAudio));
            }
        }

        var plans = new List<AudioFilingPlan>(sources.Count);
        var plannedFinalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            // A missing source is skipped unless it is required. Only the Mixed stream is always
            // required.
            if (string.IsNullOrWhiteSpace(source.Path) || !File.Exists(source.Path))
            {
                if (source.Required)
                    throw new FileNotFoundException($"The {DisplayName(source.Stream)} recording was not found.", source.Path);
                continue;
            }

            // Existence is checked again on the normalised path, because the earlier check used
            // the path as supplied.
            var sourcePath = Path.GetFullPath(source.Path);
            if (!File.Exists(sourcePath))
            {
                if (source.Required)
                    throw new FileNotFoundException($"The {DisplayName(source.Stream)} recording was not found.", sourcePath);
                continue;
            }

            // Every source must be a regular file before it is read.
            MeetingAudioFileSafety.EnsureRegularFile(sourcePath, $"{DisplayName(source.Stream)} pending WAV");

            FileFingerprint sourceFingerprint;
            try
            {
                // An optional source that cannot be read is skipped. A required one lets the
                // exception escape and stops the filing.
                sourceFingerprint = Fingerprint(sourcePath);
            }
            catch (Exception ex) when (!source.Required && IsFilingException(ex))
            {
                continue;
            }

            // A matching earlier copy already inside this Meetings folder is reused instead of
            // being copied again.
            var reusableProtectedPath = FindReusableProtectedPath(
                source.Stream, sourcePath, sourceFingerprint, meetingsFolder, protectedFiles);
            // New names avoid both files already on disk and names already planned in this batch.
            var finalPath = reusableProtectedPath
                ?? UniquePlannedPath(Path.Combine(meetingsFolder, source.FileName), plannedFinalPaths);
            // This catches a reused protected path that equals a name already planned in this
            // batch.
            if (!plannedFinalPaths.Add(finalPath))
            {
                throw new IOException(
                    $"Two meeting recordings resolved to the same project filename '{finalPath}'.");
            }

            plans.Add(new AudioFilingPlan(
                source.Stream,
                sourcePath,
                finalPath,
                sourceFingerprint,
                reuseProtected: reusableProtectedPath != null));
        }

        return plans;
    }

    /// <summary>
    /// A previous filing may already have copied the owned WAV into the project
    /// and recorded its path/fingerprint. Reusing that exact path is
    /// filename-safe and cannot collide with an older, different meeting.
    /// </summary>
    private static string? FindReusableProtectedPath(
        MeetingRecordingStreamKind stream,
        string sourcePath,
        FileFingerprint sourceFingerprint,
        string meetingsFolder,
        IEnumerable<ProtectedMeetingRecordingFile> protectedFiles)
    {
        // Only receipts for the same stream kind are considered, and the first one that matches is
        // returned.
        foreach (var candidate in protectedFiles
                     .Where(file => file.Stream == stream))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate.FinalPath)) continue;
                // The receipt must name this exact source file, comparing full paths
                // case-insensitively.
                if (string.IsNullOrWhiteSpace(candidate.SourcePath) ||
                    !string.Equals(
                        Path.GetFullPath(candidate.SourcePath),
                        sourcePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The candidate must be directly inside the current Meetings folder, must not be
                // the source itself, and must still exist.
                var candidatePath = Path.GetFullPath(candidate.FinalPath);
                // A historical valid receipt may point at a sibling folder. Filing may
                // retry only below the currently linked Meetings folder.
                if (!IsDirectChildOfFolder(candidatePath, meetingsFolder) ||
                    string.Equals(candidatePath, sourcePath, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(candidatePath))
                {
                    continue;
                }

                MeetingAudioFileSafety.EnsureIndependentRegularFiles(sourcePath, candidatePath, $"{DisplayName(stream)} WAV");
                // Reuse requires the candidate to match the source's planned fingerprint byte for
                // byte, by length and SHA-256.
                var candidateFingerprint = Fingerprint(candidatePath);
                if (Matches(sourceFingerprint, candidateFingerprint))
                    return candidatePath;
            }
            catch (Exception ex) when (IsFilingException(ex))
            {
                // A previous recovery row with an unsafe path is not reusable.
            }
        }

        return null;
    }

    /// <summary>
    /// Copies one source to its temporary path, then re-hashes the source and the copy and compares
    /// both with the planned fingerprint.
    /// </summary>
    private static void CopyAndVerifyAudio(AudioFilingPlan plan)
    {
        using (var source = new FileStream(
            plan.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 128, FileOptions.SequentialScan))
        {
            // A length change since planning is caught before any byte is copied.
            if (source.Length != plan.SourceFingerprint.Length)
                throw new IOException($"The {DisplayName(plan.Stream)} recording changed before it could be copied.");

            // CreateNew makes the copy fail if the temporary name already exists, rather than
            // writing into some other file.
            using var destination = new FileStream(
                plan.TemporaryPath!, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1024 * 128, FileOptions.SequentialScan);
            source.CopyTo(destination);
            // The copy is flushed to disk before the streams close, so the hashes below read bytes
            // that have been persisted.
            destination.Flush(flushToDisk: true);
        }

        // Both files are hashed after the streams are closed, so the comparison reflects what is
        // stored on disk.
        var copiedSource = Fingerprint(plan.SourcePath);
        var copiedTemporary = Fingerprint(plan.TemporaryPath!);
        // The source and the temporary file must be independent regular files, so a copy that is
        // really the same file cannot pass.
        MeetingAudioFileSafety.EnsureIndependentRegularFiles(plan.SourcePath, plan.TemporaryPath!, $"{DisplayName(plan.Stream)} WAV");
        if (!Matches(plan.SourceFingerprint, copiedSource) ||
            !Matches(plan.SourceFingerprint, copiedTemporary))
        {
            throw new IOException($"The copied {DisplayName(plan.Stream)} recording does not exactly match its source.");
        }
    }

    private static void VerifyFinalAudio(AudioFilingPlan plan)
    {
        // Runs after the moves, once for every plan. It proves both the source and the final copy
        // still match the fingerprint taken during planning.
        MeetingAudioFileSafety.EnsureIndependentRegularFiles(plan.SourcePath, plan.FinalPath, $"{DisplayName(plan.Stream)} WAV");
        var sourceAfterFiling = Fingerprint(plan.SourcePath);
        var finalCopy = Fingerprint(plan.FinalPath);
        if (!Matches(plan.SourceFingerprint, sourceAfterFiling) ||
            !Matches(plan.SourceFingerprint, finalCopy))
        {
            // The label tells reused and newly filed copies apart in the error message.
            var label = plan.ReuseProtected ? "protected" : "filed";
            throw new IOException(
                $"The {label} {DisplayName(plan.Stream)} recording no longer exactly matches its source.");
        }
    }

    /// <summary>
    /// Returns the length and SHA-256 of a file. FileShare.Read blocks writers while the file is
    /// open, and the length is read before and after hashing.
    /// </summary>
    private static FileFingerprint Fingerprint(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 128, FileOptions.SequentialScan);
        var length = stream.Length;

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(stream);
        // Any length difference after hashing means the file changed during the read, and this
        // throws instead of returning a hash of mixed content.
        if (stream.Length != length)
            throw new IOException($"'{path}' changed while it was being verified.");
        return new FileFingerprint(length, hash);
    }

    /// <summary>
    /// Length is compared first. FixedTimeEquals also returns false when the two hash arrays differ
    /// in length.
    /// </summary>
    private static bool Matches(FileFingerprint expected, FileFingerprint actual) =>
        expected.Length == actual.Length &&
        CryptographicOperations.FixedTimeEquals(expected.Sha256, actual.Sha256);

    /// <summary>
    /// Only immediate children count. "M\a.wav" is a child of "M", but "M\sub\a.wav" is not.
    /// </summary>
    private static bool IsDirectChildOfFolder(string path, string folder) =>
        string.Equals(
            Path.GetDirectoryName(path),
            Path.GetFullPath(folder),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trailing separators are removed first, then the parent is matched with a separator appended.
    /// "C:\Pending\Meetings" is inside "C:\Pending", but "C:\PendingOld" is not.
    /// </summary>
    private static bool IsSameOrDescendantPath(string candidatePath, string parentPath)
    {
        var candidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidatePath));
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parentPath));
        return string.Equals(candidate, parent, StringComparison.OrdinalIgnoreCase) ||
               candidate.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All recursive WAV originals in a pending session. The folder must be
    /// real: a reparse-linked subfolder stops the enumeration rather than
    /// risking a partial project copy.
    /// </summary>
    private static IReadOnlyList<string> EnumeratePendingWavFiles(string pendingFolder)
    {
        // Uses an explicit stack with top-level-only enumeration, so every subfolder is checked
        // for a link before it is entered.
        var files = new List<string>();
        var directories = new Stack<string>();
        directories.Push(pendingFolder);
        while (directories.Count > 0)
        {
            var directory = directories.Pop();

            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
            {
                // Only the .wav extension is collected, compared case-insensitively. Other files
                // in the folder are ignored.
                if (string.Equals(Path.GetExtension(file), ".wav", StringComparison.OrdinalIgnoreCase))
                    files.Add(Path.GetFullPath(file));
            }

            foreach (var childPath in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly))
            {
                var info = new DirectoryInfo(childPath);
                // Finding a real link anywhere below the root throws, which stops the whole
                // enumeration.
                if (Syderio.Modules.FloSync.Services.ReparseLinks.IsRealLink(info))
                {
                    throw new IOException(
                        $"The pending folder contains a linked subfolder '{info.Name}', so it was kept.");
                }

                directories.Push(info.FullName);
            }
        }

        // Sorting gives a stable order, so the two enumerations in ReverifyBeforePendingDeletion
        // can be compared element by element.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <summary>
    /// "mic 2.wav" becomes "{stem} - Recording - Additional - mic 2.wav". A name that sanitises to
    /// empty becomes "Additional audio", and names are cut to 60 characters.
    /// </summary>
    private static string BuildAdditionalAudioFileName(string stem, string sourcePath)
    {
        var audioStem = SanitiseFilePart(Path.GetFileNameWithoutExtension(sourcePath));
        if (audioStem.Length == 0)
            audioStem = "Additional audio";
        if (audioStem.Length > 60)
            audioStem = audioStem[..60].TrimEnd();

        return $"{stem} - Recording - Additional - {audioStem}.wav";
    }

    /// <summary>
    /// UniquePath checks the disk only. If its answer is already reserved in this batch, the search
    /// continues from " (2)" and skips both existing files and reservations. With two plans for
    /// "X.wav" the second gets "X (2).wav".
    /// </summary>
    private static string UniquePlannedPath(string path, ISet<string> reservedPaths)
    {
        var candidate = UniquePath(path);
        if (!reservedPaths.Contains(candidate))
            return candidate;

        var directory = Path.GetDirectoryName(candidate) ?? "";
        var stem = Path.GetFileNameWithoutExtension(candidate);
        var extension = Path.GetExtension(candidate);
        for (var i = 2; i < 1000; i++)
        {
            var planned = Path.Combine(directory, $"{stem} ({i}){extension}");
            if (!File.Exists(planned) && !reservedPaths.Contains(planned))
                return planned;
        }

        // Throws after trying " (2)" to " (999)" instead of using a time-based name.
        throw new IOException($"A unique project filename could not be created for '{path}'.");
    }

    /// <summary>
    /// Used only in error messages. Additional files fall back to the generic word "audio".
    /// </summary>
    private static string DisplayName(MeetingRecordingStreamKind stream) => stream switch
    {
        MeetingRecordingStreamKind.Mixed => "mixed",
        MeetingRecordingStreamKind.Microphone => "microphone",
        MeetingRecordingStreamKind.SystemAudio => "computer-audio",
        _ => "audio"
    };

    /// <summary>
    /// This is the set of exception types treated as expected file-system or crypto failures in the
    /// catch filters above.
    /// </summary>
    private static bool IsFilingException(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException
            or CryptographicException or System.Security.SecurityException;

    /// <summary>
    /// Returns true for a blank path or when the file is gone afterwards. Returns false if any
    /// exception occurs or the file still exists.
    /// </summary>
    private static bool TryDelete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        try
        {
            if (File.Exists(path)) File.Delete(path);
            return !File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gives the same identity string that BuildDraftAsync stores, so a caller can compare it with
    /// a draft's identity. A temporary snapshot is taken and deleted before returning.
    /// </summary>
    internal static string BuildSourceMinutesInputIdentity(string sourceMinutesPath)
    {
        if (string.IsNullOrWhiteSpace(sourceMinutesPath))
            return "none";

        using var snapshot = CapturePreviousMinutes(sourceMinutesPath);
        return snapshot.InputIdentity;
    }

    /// <summary>
    /// Copies the original to a private read-only snapshot, fingerprints those
    /// same snapshot bytes and derives the readable text and input identity
    /// from that single snapshot.
    /// </summary>
    private static PreviousMinutesSnapshot CapturePreviousMinutes(string sourceMinutesPath)
    {
        // The source file's length is read once here and later compared with the snapshot's
        // length.
        var originalPath = Path.GetFullPath(sourceMinutesPath);
        var originalInfo = new FileInfo(originalPath);
        originalInfo.Refresh();
        // A missing or zero-byte original throws, so an empty file is never used as a template.
        if (!originalInfo.Exists || originalInfo.Length == 0)
        {
            throw new FileNotFoundException(
                "The previous minutes are missing or empty.", originalPath);
        }

        var snapshotRoot = Path.Combine(
            Path.GetTempPath(), "Syderio", "meeting-draft-source-snapshots");
        Directory.CreateDirectory(snapshotRoot);
        // A random name under the temp folder together with CreateNew gives each capture its own
        // copy.
        var snapshotPath = Path.Combine(
            snapshotRoot, Guid.NewGuid().ToString("N") + ".docx");

        try
        {
            // The original is opened with FileShare.Read, so writers are blocked during the copy.
            // WriteThrough plus the flush persist the snapshot.
            using (var source = new FileStream(
                originalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destination = new FileStream(
                snapshotPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 81_920, FileOptions.WriteThrough))
            {
                source.CopyTo(destination);
                destination.Flush(flushToDisk: true);
            }

            var snapshotInfo = new FileInfo(snapshotPath);
            snapshotInfo.Refresh();
            // The snapshot must be non-empty and the same length as the original was when first
            // checked.
            if (!snapshotInfo.Exists || snapshotInfo.Length == 0 ||
                snapshotInfo.Length != originalInfo.Length)
            {
                throw new IOException(
                    "Flo could not take a complete read-only copy of the previous minutes.");
            }

            // Hash the exact snapshot bytes; length alone can match across an
            // A/B swap or content-preserving rename.
            string binarySha256;
            // Hashing reads the snapshot rather than the original, so the hash and the text
            // describe the same bytes.
            using (var snapshotStream = new FileStream(
                       snapshotPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                binarySha256 = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(snapshotStream));
            }

            string readableText;
            try
            {
                // Text is read from the snapshot. Any reader exception is wrapped so drafting
                // stops with a clear message.
                readableText = DocxReader.ReadText(snapshotPath, 18_000);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(
                    "Flo could not read the previous minutes, so drafting was stopped instead of using incomplete information.",
                    ex);
            }
            // Blank text, and the reader's own failure or empty-document text, are treated as
            // unreadable.
            if (string.IsNullOrWhiteSpace(readableText) ||
                readableText.StartsWith("(couldn't read .docx:", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(readableText.Trim(), "(empty document)",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Flo could not read usable text from the previous minutes. Drafting was stopped instead of treating them as empty.");
            }

            // The text hash makes the identity sensitive to the extracted text as well as the raw
            // bytes.
            var readableSha256 = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(readableText)));
            // Shape: upper-cased full path, length, binary hash and text hash, joined by "|".
            // Upper-casing lets the same path in different letter case give the same identity.
            var inputIdentity = string.Join("|", new[]
            {
                originalPath.ToUpperInvariant(),
                snapshotInfo.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                binarySha256,
                readableSha256
            });

            return new PreviousMinutesSnapshot
            {
                OriginalPath = originalPath,
                SnapshotPath = snapshotPath,
                InputIdentity = inputIdentity,
                PriorText = readableText
            };
        }
        catch
        {
            // On any failure the partial snapshot is removed before rethrowing, so a failed
            // capture leaves no temporary file behind.
            DeleteTemporarySnapshot(snapshotPath);
            throw;
        }
    }

    /// <summary>
    /// Deletes a snapshot file only if its full path lies under the snapshot folder. Any other path
    /// is ignored.
    /// </summary>
    private static void DeleteTemporarySnapshot(string snapshotPath)
    {
        var snapshotRoot = Path.GetFullPath(
            Path.Combine(Path.GetTempPath(), "Syderio", "meeting-draft-source-snapshots"));
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(snapshotPath);
        }
        catch
        {
            return;
        }

        // The root is matched with a separator appended, so a sibling folder whose name only
        // starts the same is not matched.
        if (!fullPath.StartsWith(
                Path.TrimEndingDirectorySeparator(snapshotRoot) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Up to five attempts. Failures on the first four sleep 25, 50, 75 and 100 ms, and a
        // failure on the fifth stops quietly.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (File.Exists(fullPath)) File.Delete(fullPath);
                if (!File.Exists(fullPath)) break;
            }
            catch when (attempt < 4)
            {
                Thread.Sleep(25 * (attempt + 1));
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// The most recently written "Minutes of Meeting…" .docx in the project's
    /// linked Meetings folder (FloSync local mirror), or null. This is the
    /// previously-aligned minutes used as the structural template + numbering.
    /// </summary>
    public static string? FindLatestMinutes(string? meetingsFolder)
    {
        // Picks the newest top-level .docx whose name contains "minute", ignoring case, by last
        // write time in UTC. A missing folder or any enumeration error gives null.
        if (string.IsNullOrWhiteSpace(meetingsFolder) || !Directory.Exists(meetingsFolder)) return null;
        try
        {
            return Directory.EnumerateFiles(meetingsFolder, "*.docx", SearchOption.TopDirectoryOnly)
                .Where(p => Path.GetFileName(p).Contains("minute", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// The next meeting number in the existing sequence, counted from the
    /// minutes already on disk (1 if there are none).
    /// </summary>
    public static int SuggestMeetingNumber(string? meetingsFolder)
    {
        // Counts the same name pattern and adds one. Three matching files give 4, an empty folder
        // gives 1, and any error gives 1.
        if (string.IsNullOrWhiteSpace(meetingsFolder) || !Directory.Exists(meetingsFolder)) return 1;
        try
        {
            var count = Directory.EnumerateFiles(meetingsFolder, "*.docx", SearchOption.TopDirectoryOnly)
                .Count(p => Path.GetFileName(p).Contains("minute", StringComparison.OrdinalIgnoreCase));
            return Math.Max(1, count + 1);
        }
        catch { return 1; }
    }

    private static DraftJson ParseDraft(string reply)
    {
        // A reply wrapped in a fenced block keeps only the text between the first newline and the
        // last fence. "```json\n{...}\n```" becomes "{...}".
        var json = reply.Trim();
        if (json.StartsWith("```", StringComparison.Ordinal))
        {
            var first = json.IndexOf('\n');
            var last = json.LastIndexOf("```", StringComparison.Ordinal);
            if (first >= 0 && last > first) json = json[(first + 1)..last].Trim();
        }
        // Property names are matched case-insensitively, so "title" and "sections" map to Title
        // and Sections. A literal null reply throws the message below.
        return JsonSerializer.Deserialize<DraftJson>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidOperationException("Flo returned invalid minutes JSON.");
    }

    private static string SanitiseFilePart(string value)
    {
        // Characters invalid in file names are removed, runs of spaces collapsed, and the result
        // cut to 70 characters with trailing spaces trimmed.
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(value.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
        clean = string.Join(" ", clean.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        const int max = 70;
        if (clean.Length <= max) return clean;
        return clean[..max].TrimEnd();
    }

    private static string UniquePath(string path)
    {
        // A free name is returned unchanged. Otherwise " (2)" to " (999)" are tried, then a suffix
        // with the current hour, minute and second.
        if (!File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(directory, $"{stem} ({DateTime.Now:HHmmss}){extension}");
    }

    /// <summary>
    /// The JSON shape requested from the summary calls. Only Title and Sections are read by the
    /// methods here.
    /// </summary>
    private sealed class DraftJson
    {
        public string? Title { get; set; }
        public bool RequiresSpeakerIdentification { get; set; }
        public List<string>? UnresolvedSpeakers { get; set; }
        public List<DraftSectionJson>? Sections { get; set; }
    }

    private sealed class DraftSectionJson
    {
        public string? Heading { get; set; }
        public string? Body { get; set; }
    }

    /// <summary>
    /// Required makes a missing or unreadable source throw instead of being skipped.
    /// </summary>
    private sealed record AudioSource(
        MeetingRecordingStreamKind Stream,
        string? Path,
        string FileName,
        bool Required);

    /// <summary>
    /// Length and SHA-256 bytes, compared together through Matches.
    /// </summary>
    private sealed record FileFingerprint(long Length, byte[] Sha256);

    /// <summary>
    /// One planned audio filing. Everything is fixed at planning except TemporaryPath, which is set
    /// only for plans that need a new copy.
    /// </summary>
    private sealed class AudioFilingPlan
    {
        public AudioFilingPlan(
            MeetingRecordingStreamKind stream,
            string sourcePath,
            string finalPath,
            FileFingerprint sourceFingerprint,
            bool reuseProtected)
        {
            Stream = stream;
            SourcePath = sourcePath;
            FinalPath = finalPath;
            SourceFingerprint = sourceFingerprint;
            ReuseProtected = reuseProtected;
        }

        public MeetingRecordingStreamKind Stream { get; }
        public string SourcePath { get; }
        public string FinalPath { get; }
        public FileFingerprint SourceFingerprint { get; }
        public bool ReuseProtected { get; }
        /// <summary>
        /// Stays null for reused protected copies, which are never copied or moved.
        /// </summary>
        public string? TemporaryPath { get; set; }
    }

    /// <summary>
    /// Holds a private copy of the previous minutes and the identity derived from it. Dispose
    /// deletes only the copy, never the original.
    /// </summary>
    private sealed class PreviousMinutesSnapshot : IDisposable
    {
        public required string OriginalPath { get; init; }
        public required string SnapshotPath { get; init; }
        public required string InputIdentity { get; init; }
        public required string PriorText { get; init; }

        public void Dispose() => DeleteTemporarySnapshot(SnapshotPath);
    }
}
