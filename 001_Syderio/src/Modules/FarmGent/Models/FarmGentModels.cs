using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.FarmGent.Models;

public sealed record LastWeight(
    string Weight,
    string Date,
    string Species);

public sealed record NameSuggestion(
    string Name,
    string LastDate,
    int Count);

public sealed record FarmScreen(
    string Id,
    string Label,
    string Hint);

public sealed class FarmGentConflictException : Exception
{
    public FarmGentConflictException(string message) : base(message) { }
}

public sealed class FarmGentServiceException : Exception
{
    public string? Code { get; }
    /// <summary>
    /// Holds the HTTP status code the error carries, with Code as an optional code string beside
    /// it.
    /// </summary>
    public int StatusCode { get; }

    public FarmGentServiceException(string message, int statusCode, string? code) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }
}

/// <summary>
/// One picture known to the cloud (metadata only).
/// OriginalStatus is the pipeline status of the stored original; it is ready
/// once the status is "ready" and an object key is present.
/// </summary>
public sealed record FarmCloudPicture(
    Guid Id,
    string Name,
    long SizeBytes,
    DateTimeOffset? SourceModifiedAt,
    string OriginalStatus,
    string? OriginalObjectKey)
{
    /// <summary>
    /// Both a "ready" status and a non-empty object key are needed; a ready status with no key
    /// still counts as not ready.
    /// </summary>
    public bool IsReady => OriginalStatus == "ready" && !string.IsNullOrEmpty(OriginalObjectKey);
    /// <summary>
    /// Only "error" counts as failed, so any other status that is not ready is neither ready nor
    /// failed.
    /// </summary>
    public bool IsFailed => OriginalStatus == "error";
}
