/*
 * Data types for a shared meeting workflow: the outcome of a processing claim, a JSON completion
 * receipt with snake_case property names, the completion phase with optional project and receipt,
 * upload progress, and an exception type for an unavailable backend.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Won records whether this caller got the claim; the other fields describe the session, its holder
/// and expiry.
/// </summary>
public sealed record SharedMeetingProcessingClaim(
    bool Won,
    Guid SessionId,
    long FencingToken,
    Guid? ClaimantUserId,
    string ClaimantName,
    string ClaimantMachine,
    DateTimeOffset? ExpiresAt,
    string Status);

public sealed record SharedMeetingCompletionReceipt
{
    [JsonPropertyName("session_id")]
    public Guid SessionId { get; init; }

    [JsonPropertyName("tenant_id")]
    public Guid TenantId { get; init; }

    [JsonPropertyName("project_id")]
    public Guid ProjectId { get; init; }

    [JsonPropertyName("completed_by_user_id")]
    public Guid CompletedByUserId { get; init; }

    [JsonPropertyName("completed_by_name")]
    public string CompletedByName { get; init; } = "";

    [JsonPropertyName("completed_by_machine")]
    public string CompletedByMachine { get; init; } = "";

    [JsonPropertyName("completed_at")]
    public DateTimeOffset CompletedAt { get; init; }

    /// <summary>
    /// Holds arbitrary nested JSON as it was read.
    /// </summary>
    [JsonPropertyName("output_receipt")]
    public JsonElement OutputReceipt { get; init; }
}

public sealed record SharedMeetingCompletionState(
    SharedMeetingCompletionPhase Phase,
    Guid? ProjectId,
    JsonElement? OutputReceipt);

public sealed record SharedMeetingUploadProgress(long BytesUploaded, long BytesTotal)
{
    /// <summary>
    /// For example, 50 of 200 bytes gives 25; a total of zero or less gives 0, and the clamp caps
    /// overshoot at 100.
    /// </summary>
    public double Percentage
        => BytesTotal > 0 ? Math.Clamp(BytesUploaded * 100.0 / BytesTotal, 0, 100) : 0;
}

/// <summary>
/// Any catch for InvalidOperationException also catches this type.
/// </summary>
public sealed class SharedMeetingBackendUnavailableException : InvalidOperationException
{
    public SharedMeetingBackendUnavailableException(string message) : base(message)
    {
    }
}
