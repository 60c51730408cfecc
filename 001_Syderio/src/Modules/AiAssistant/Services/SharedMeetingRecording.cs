/*
 * Holds one shared meeting recording as an immutable record that System.Text.Json reads and writes
 * under snake_case names. It carries who recorded it, the audio file's details and hash, which
 * outputs to keep, the processing state and the current claim with its tokens. Every property is
 * init-only, so a changed copy is made with a `with` expression instead of being mutated.
 */
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

public sealed record SharedMeetingRecording
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public Guid Id { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("tenant_id")]
    public Guid TenantId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("project_id")]
    public Guid ProjectId { get; init; }

    /// <summary>
    /// The serializer skips ProjectName both ways, so it is empty after deserialising and must be
    /// set separately, for example with `with { ProjectName = name }`.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProjectName { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("recorder_user_id")]
    public Guid RecorderUserId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("recorder_name")]
    public string RecorderName { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("recorder_machine")]
    public string RecorderMachine { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("original_file_name")]
    public string OriginalFileName { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("audio_content_type")]
    public string AudioContentType { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("audio_bytes")]
    public long AudioBytes { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("audio_sha256")]
    public string AudioSha256 { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("keep_recording")]
    public bool KeepRecording { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("keep_transcript")]
    public bool KeepTranscript { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("keep_minutes")]
    public bool KeepMinutes { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("keep_summary")]
    public bool KeepSummary { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("storage_path")]
    public string StoragePath { get; init; } = "";

    /// <summary>
    /// Metadata and TranscriptCheckpoint are non-nullable JsonElement values: a missing key leaves
    /// default(JsonElement), whose ValueKind is Undefined, so check ValueKind before reading them.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("metadata")]
    public System.Text.Json.JsonElement Metadata { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("transcript_checkpoint")]
    public System.Text.Json.JsonElement TranscriptCheckpoint { get; init; }

    /// <summary>
    /// ProcessingStage, ClaimName and ClaimMachine have no initial value, so unlike the other
    /// strings they are null when their keys are absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("processing_stage")]
    public string ProcessingStage { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("uploaded_at")]
    public DateTimeOffset? UploadedAt { get; init; }

    /// <summary>
    /// UploadedAt can be null, but UploadActivityAt cannot; a missing upload_activity_at becomes
    /// DateTimeOffset.MinValue.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("upload_activity_at")]
    public DateTimeOffset UploadActivityAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("claim_user_id")]
    public Guid? ClaimUserId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("claim_name")]
    public string ClaimName { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("claim_machine")]
    public string ClaimMachine { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("claim_expires_at")]
    public DateTimeOffset? ClaimExpiresAt { get; init; }

    /// <summary>
    /// ClaimFencingToken is a plain long that defaults to 0, while the finalising and cleanup
    /// tokens are nullable. Only for those two can "no token" be told apart from 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("claim_fencing_token")]
    public long ClaimFencingToken { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("finalising_fencing_token")]
    public long? FinalisingFencingToken { get; init; }

    /// <summary>
    /// This nullable JsonElement becomes null for a JSON null, unlike Metadata, which would hold an
    /// element of kind Null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("provisional_output_receipt")]
    public System.Text.Json.JsonElement? ProvisionalOutputReceipt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("provisional_output_prepared_at")]
    public DateTimeOffset? ProvisionalOutputPreparedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("cleanup_fencing_token")]
    public long? CleanupFencingToken { get; init; }

    /// <summary>
    /// CreatedAt and UpdatedAt are non-nullable and fall back to DateTimeOffset.MinValue when
    /// absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; init; }
}
