using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One answer whose body is read as a stream. Disposed after the caller has read it.</summary>
public sealed class FloSyncStreamResponse : IDisposable
{
    public int Status { get; }
    public Stream Body { get; }
    /// <summary>Content-Length of the answer. It is the number of bytes waiting on <see cref="Body"/>, and 0 when the server did not say.</summary>
    public long ContentLength { get; }
    /// <summary>Content-Range size of a ranged answer, which is the full size of the file and not the part that follows.</summary>
    public long FileSize { get; }
    public string Version { get; }
    public string Error { get; }
    private readonly HttpResponseMessage? _response;

    public FloSyncStreamResponse(int status, Stream body, long contentLength, long fileSize, string version, string error, HttpResponseMessage? response)
    {
        Status = status;
        Body = body;
        ContentLength = contentLength;
        FileSize = fileSize;
        Version = version;
        Error = error;
        _response = response;
    }

    public void Dispose()
    {
        // Each part is disposed on its own, so a throw from the body does not keep the response
        // from being disposed.
        try { Body?.Dispose(); } catch { }
        try { _response?.Dispose(); } catch { }
    }
}

public sealed record FloSyncEngineHold(
    bool Supported,
    bool Active,
    DateTime? UntilUtc)
{
    public static readonly FloSyncEngineHold CannotHold =
        new(false, false, null);

    public static FloSyncEngineHold Parse(string body)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(body) ||
                JsonNode.Parse(body) is not JsonObject root)
            {
                // An empty or non-object body still counts as supported, but with no hold, unlike
                // CannotHold.
                return new FloSyncEngineHold(true, false, null);
            }

            var active = root["active"] is JsonValue av &&
                         av.TryGetValue<bool>(out var parsedActive) && parsedActive;
            DateTime? untilUtc = null;
            if (root["untilUtc"] is JsonValue uv &&
                uv.TryGetValue<string?>(out var raw) && raw != null &&
                DateTimeOffset.TryParse(
                    raw,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsedUntil))
            {
                untilUtc = parsedUntil.UtcDateTime;
            }

            return new FloSyncEngineHold(
                true,
                active && untilUtc.HasValue,
                active ? untilUtc : null);
        }
        catch
        {
            // A body that fails to parse also reads as supported with no hold, never as
            // CannotHold.
            return new FloSyncEngineHold(true, false, null);
        }
    }
}

public sealed record FloSyncDeleteResponse(
    int Status,
    int Deleted,
    int Held,
    string Error)
{
    /// <summary>
    /// Only 200 counts as Ok. Any other 2xx status reads as not Ok.
    /// </summary>
    public bool Ok => Status == 200;
}
