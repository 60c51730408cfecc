/*
 * Defines the JSON form of a cached meeting-playback manifest, read and written through
 * System.Text.Json with explicit snake_case keys, plus a small record holding the counts from a
 * cleanup pass. The manifest links one session to its tenant and project, records the audio's
 * storage path, file name, content type, byte size and SHA-256 string, and carries four keep flags
 * with a timestamp.
 */
using System;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

internal sealed record SharedMeetingPlaybackManifest
{
    /// <summary>
    /// Defaults to 1, so a manifest built here without setting it declares version 1, and JSON
    /// lacking the key also reads as 1.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = 1;

    [System.Text.Json.Serialization.JsonPropertyName("session_id")]
    public Guid SessionId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("tenant_id")]
    public Guid TenantId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("project_id")]
    public Guid ProjectId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("storage_path")]
    public string StoragePath { get; init; } = "";

    /// <summary>
    /// The JSON key is cached_file_name, not a name derived from the property, so renaming either
    /// side stops existing manifests from reading back.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("cached_file_name")]
    public string AudioFileName { get; init; } = "";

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

    /// <summary>
    /// Stored under verified_utc even though the property says cached, so the key must stay as
    /// written to match JSON already produced.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("verified_utc")]
    public DateTimeOffset CachedAtUtc { get; init; }
}

internal sealed record SharedMeetingPlaybackCleanupResult(
    int Removed,
    int Retained,
    bool LookupUncertain);
