/*
 * Defines immutable records for meeting evidence: transcript windows that group segments within a
 * time span, speaker labels mapped to display names, evidence entries citing segment ids, and a
 * ledger that pairs those entries with excluded segments.
 */
using System.Text.Json.Serialization;

namespace Syderio.Modules.AiAssistant.Services;

public sealed record MeetingTranscriptWindow(
    int Number,
    TimeSpan Start,
    TimeSpan End,
    IReadOnlyList<MeetingTranscriptSegment> Segments);

/// <summary>
/// Links a raw speaker label from the transcript to the display name and kind used for evidence
/// actors.
/// </summary>
public sealed record MeetingSpeakerIdentity(
    string SourceSpeakerLabel,
    string DisplayName,
    MeetingEvidenceActorKind Kind);

public sealed record MeetingEvidenceActor(
    string DisplayName,
    MeetingEvidenceActorKind Kind);

/// <summary>
/// Action owner, due date and qualification stay null unless given.
/// </summary>
public sealed record MeetingEvidenceEntry(
    string Id,
    MeetingEvidenceKind Kind,
    MeetingEvidenceActor Actor,
    string Statement,
    IReadOnlyList<string> SourceSegmentIds,
    string? ActionOwner = null,
    string? DueDate = null,
    string? Qualification = null);

public sealed record MeetingExcludedSegment(
    string SegmentId,
    string Reason);

public sealed record MeetingEvidenceLedger(
    IReadOnlyList<MeetingEvidenceEntry> Entries,
    IReadOnlyList<MeetingExcludedSegment> ExcludedSegments);

public sealed record MeetingParticipantSource(
    string Id,
    string DisplayName,
    string? Organisation = null);
