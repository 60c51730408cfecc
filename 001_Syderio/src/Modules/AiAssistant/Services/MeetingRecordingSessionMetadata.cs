/*
 * Holds the state of one meeting recording session as an immutable record: its identity and
 * timing, the shared audio object with its length and SHA-256 hash, meeting details, protected
 * audio files, current and earlier transcript and summary drafts, filed output receipts, and a
 * status with error text. Properties are init-only, so a change means a new instance, for example
 * from a with expression, whose lists and dictionary are the same objects as the original's.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.AiAssistant.Services;

public sealed record MeetingRecordingSessionMetadata
{
    /// <summary>
    /// New instances start at 4 unless an initializer sets another value.
    /// </summary>
    public int SchemaVersion { get; init; } = 4;
    public string SessionId { get; init; } = "";
    public string AudioIdentity { get; init; } = "";
    public string Source { get; init; } = "";
    public DateTimeOffset StartedUtc { get; init; }
    public double DurationSeconds { get; init; }
    public DateTime? MeetingDate { get; init; }
    public Guid? SharedRecordingId { get; init; }
    public Guid? ProjectId { get; init; }
    public string Project { get; init; } = "";
    public MeetingOutputSelection OutputSelection { get; init; }

    public string SharedAudioObjectPath { get; init; } = "";
    public long SharedAudioFileLength { get; init; }
    public string SharedAudioSha256 { get; init; } = "";
    public string MeetingType { get; init; } = "Progress meeting";
    public int? MeetingNumber { get; init; }
    public string ResponsiblePerson { get; init; } = "";
    public string Description { get; init; } = "";
    public string Venue { get; init; } = "";
    public string ManualMeetingsFolder { get; init; } = "";
    public string Language { get; init; } = "af";
    public bool UseHighestAssuranceModel { get; init; }
    /// <summary>
    /// Keys match case-insensitively, so "Speaker A" and "speaker a" are one entry; assigning a new
    /// dictionary in an initializer drops this comparer.
    /// </summary>
    public Dictionary<string, string> SpeakerNames { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string ProtectedAudioStem { get; init; } = "";
    public DateTimeOffset? AudioProtectedUtc { get; init; }
    public List<ProtectedMeetingRecordingFile> ProtectedAudioFiles { get; init; } = [];
    public MeetingDraftReceipt CurrentDraft { get; init; }
    public List<MeetingDraftReceipt> PreviousDrafts { get; init; } = [];
    public MeetingDraftReceipt CurrentSummaryDraft { get; init; }
    public List<MeetingDraftReceipt> PreviousSummaryDrafts { get; init; } = [];
    public List<MeetingSelectedOutputReceipt> FiledOutputReceipts { get; init; } = [];
    /// <summary>
    /// A newly built session counts as ready to review until a status is set.
    /// </summary>
    public MeetingRecordingSessionStatus Status { get; init; } = MeetingRecordingSessionStatus.ReadyToReview;
    public string Error { get; init; } = "";
    public DateTimeOffset UpdatedUtc { get; init; }
}
