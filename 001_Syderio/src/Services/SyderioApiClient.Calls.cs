/*
 * Sends authenticated POST requests from the desktop app to a backend, either reading the whole
 * reply as a string or handing back an open response stream. Each public call supplies a content
 * factory to PostForStringAsync or PostForStreamAsync, which build a short-lived HttpClient over
 * one handler and call SendWithRefreshAsync. That method adds a bearer token and a client tag, and
 * on a 401 whose body has the backend's own error shape it forces a token refresh and sends once
 * more with freshly built content. Failed replies are classified by status and by where the body
 * came from, then thrown as SyderioApiException with an optional retry delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services;

public sealed class SyderioApiClient
{
    public const string DefaultBaseUrl = "https://desktop-api.example/api/desktop/";

    public const string BaseUrlEnvironmentVariable = "SYDERIO_API_BASE";

    public const string ClaudeMessagesPath = "claude";

    public const string OpenAiResponsesPath = "openai-chat";

    public const string OpenAiTranscriptionsPath = "transcribe";

    public const string MailSendPath = "mail";

    public const string JoinNotifyPath = "../join/notify";

    /// <summary>
    /// The limit covers the audio bytes plus the UTF-8 size of the speaker reference fields, as
    /// summed in TranscribeAsync.
    /// </summary>
    public const long MaxAudioUploadBytes = 4_000_000;

    public static readonly IReadOnlyList<string> AllowedUploadExtensions = new[] { ".ogg", ".webm", ".mp3", ".m4a", ".mp4", ".mpeg", ".mpga", ".wav", ".flac" };

    /// <summary>
    /// One pooled handler is shared by every client made with the public constructor; pooled
    /// connections are replaced after five minutes rather than kept open without end.
    /// </summary>
    private static readonly HttpMessageHandler SharedHandler = new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };

    private readonly HttpMessageHandler _handler;

    private readonly ISyderioTokenSource? _tokens;

    /// <summary>
    /// When true, the token source is looked up from the running app on every call instead of being
    /// read from _tokens.
    /// </summary>
    private readonly bool _useAppSession;

    public static bool IsAllowedUploadExtension(string fileNameOrExtension)
    {
        // Null is treated as empty and so rejected; the list lookup ignores case, so "Talk.MP3"
        // passes.
        var extension = Path.GetExtension(fileNameOrExtension ?? "");
        // If no extension was found but the input starts with a dot, the whole input is used as
        // the extension.
        if (extension.Length == 0 && (fileNameOrExtension ?? "").StartsWith('.'))
            extension = fileNameOrExtension;
        return AllowedUploadExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps by lowercased extension; anything not listed, ".opus" included, falls back to
    /// application/octet-stream, which is why names are normalized first.
    /// </summary>
    public static string UploadMimeFor(string fileName) =>
        Path.GetExtension(fileName ?? "").ToLowerInvariant() switch
        {
            ".ogg" => "audio/ogg",
            ".webm" => "audio/webm",
            ".mp3" or ".mpga" or ".mpeg" => "audio/mpeg",
            ".m4a" or ".mp4" => "audio/mp4",
            ".wav" => "audio/wav",
            ".flac" => "audio/flac",
            _ => "application/octet-stream"
        };

    public static string NormalizeUploadFileName(string fileName)
    {
        // A blank name becomes "audio.bin", which the allowed-extension check then rejects;
        // "memo.opus" becomes "memo.ogg", so it passes the list and is sent as audio/ogg.
        var name = string.IsNullOrWhiteSpace(fileName) ? "audio.bin" : fileName;
        return Path.GetExtension(name).Equals(".opus", StringComparison.OrdinalIgnoreCase)
            ? Path.ChangeExtension(name, ".ogg")
            : name;
    }

    /// <summary>
    /// Uses the shared handler and reads tokens from the app session at call time, not at
    /// construction.
    /// </summary>
    public SyderioApiClient()
    {
        _handler = SharedHandler;
        _useAppSession = true;
    }

    /// <summary>
    /// Takes its handler and token source directly and never touches the app session; a null
    /// handler throws here, while a null token source makes every send fail as NotSignedIn.
    /// </summary>
    internal SyderioApiClient(HttpMessageHandler handler, ISyderioTokenSource? tokens)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _tokens = tokens;
        _useAppSession = false;
    }

    public static Uri BaseUri
    {
        get
        {
            // Read on every request, so a changed environment variable takes effect on the next
            // call.
            var configured = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
            var baseUrl = string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim();
            // The trailing slash decides how relative paths resolve: with it, "claude" lands under
            // /api/desktop/ and "../join/notify" resolves to /api/join/notify; without it the last
            // segment would be replaced.
            if (!baseUrl.EndsWith('/'))
                baseUrl += "/";
            return new Uri(baseUrl, UriKind.Absolute);
        }
    }

    /// <summary>
    /// Kinds without their own case, ServiceFailed among them, get the last, general message.
    /// </summary>
    public static string FriendlyMessage(SyderioApiErrorKind kind) =>
        kind switch
        {
            SyderioApiErrorKind.NotSignedIn => "Not signed in to Syderio",
            SyderioApiErrorKind.TooLarge => "That file is too big to send",
            SyderioApiErrorKind.LimitReached => "Usage limit reached, try again later",
            SyderioApiErrorKind.BadRequest => "The Syderio service could not accept that request",
            SyderioApiErrorKind.NotAllowed => "Your account is not active in a Syderio company",
            _ => "The Syderio service is not available right now"
        };

    /// <summary>
    /// Evaluated per call; with the app session it is null when no app or session exists, which
    /// SendWithRefreshAsync turns into NotSignedIn.
    /// </summary>
    private ISyderioTokenSource? Tokens =>
        _useAppSession
            ? AppSession()
            : _tokens;

    /// <summary>The app's session, read in a method of its own so a client given its tokens runs without WPF.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ISyderioTokenSource? AppSession() => (System.Windows.Application.Current as App)?.Supabase;

    /// <summary>
    /// The JSON goes through unchanged; passing a factory rather than content lets the retry in
    /// SendWithRefreshAsync build a fresh body.
    /// </summary>
    public Task<string> PostClaudeAsync(string json, TimeSpan timeout, CancellationToken ct = default) =>
        PostForStringAsync(ClaudeMessagesPath, () => JsonContent(json), timeout, ct);

    /// <summary>
    /// Returns once response headers arrive; the caller then owns the stream and what it holds.
    /// </summary>
    public Task<SyderioApiStream> PostClaudeStreamAsync(string json, TimeSpan timeout, CancellationToken ct = default) =>
        PostForStreamAsync(ClaudeMessagesPath, () => JsonContent(json), timeout, ct);

    public Task<string> PostOpenAiChatAsync(string json, TimeSpan timeout, CancellationToken ct = default) =>
        PostForStringAsync(OpenAiResponsesPath, () => JsonContent(json), timeout, ct);

    public Task<SyderioApiStream> PostOpenAiChatStreamAsync(string json, TimeSpan timeout, CancellationToken ct = default) =>
        PostForStreamAsync(OpenAiResponsesPath, () => JsonContent(json), timeout, ct);

    public Task<string> TranscribeAsync(
        byte[] audio,
        string fileName,
        string mime,
        IEnumerable<KeyValuePair<string, string>> fields,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // Null and empty audio are rejected before any size or type check.
        if (audio == null || audio.Length == 0)
            throw new ArgumentException("Audio is required.", nameof(audio));
        // Materialized once so the size sum and every rebuilt multipart body read the same fields.
        var fieldList = (fields ?? Array.Empty<KeyValuePair<string, string>>()).ToList();
        // Only fields whose key starts with "known_speaker_references" count; 3,900,000 audio
        // bytes plus 150,000 reference bytes gives 4,050,000, over the limit, so TooLarge is
        // thrown before any request.
        var metadata = fieldList
            .Where(f => f.Key.StartsWith("known_speaker_references", StringComparison.Ordinal))
            .Sum(f => (long)Encoding.UTF8.GetByteCount(f.Value ?? ""));
        if (audio.Length + metadata > MaxAudioUploadBytes)
            throw new SyderioApiException(SyderioApiErrorKind.TooLarge);
        var name = NormalizeUploadFileName(fileName);
        if (!IsAllowedUploadExtension(name))
            throw new SyderioApiException(SyderioApiErrorKind.BadRequest, responseBody: null,
                friendly: "That audio type cannot be sent for transcription");
        // The file part's content type comes from the normalized name.
        var baseMime = UploadMimeFor(name);
        // Builds a new multipart body on each call, since a retry needs fresh content; the audio
        // array itself is shared between builds.
        HttpContent BuildContent()
        {
            var multipart = new MultipartFormDataContent();
            var file = new ByteArrayContent(audio);
            file.Headers.ContentType = new MediaTypeHeaderValue(baseMime);
            multipart.Add(file, "file", name);
            foreach (var field in fieldList)
                multipart.Add(new StringContent(field.Value ?? "", Encoding.UTF8), field.Key);
            return multipart;
        }

        return PostForStringAsync(OpenAiTranscriptionsPath, BuildContent, timeout, ct);
    }

    /// <summary>
    /// The cast selects the enumerable overload, so this forwards rather than calling itself.
    /// </summary>
    public Task<string> TranscribeAsync(
        byte[] audio,
        string fileName,
        string mime,
        IDictionary<string, string> fields,
        TimeSpan timeout,
        CancellationToken ct = default) =>
        TranscribeAsync(audio, fileName, mime, (IEnumerable<KeyValuePair<string, string>>)fields, timeout, ct);

    public Task<string> SendMailAsync(object request, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // A string is sent as already-serialized JSON; any other object is serialized with default
        // JsonSerializer options, and the timeout defaults to 60 seconds.
        var json = request as string ?? JsonSerializer.Serialize(request);
        return PostForStringAsync(
            MailSendPath,
            () => JsonContent(json),
            timeout ?? TimeSpan.FromSeconds(60),
            ct);
    }

    /// <summary>
    /// Uses a fixed 30-second timeout; the path climbs out of the desktop segment, as resolved in
    /// BaseUri.
    /// </summary>
    public Task<string> PostJoinNotifyAsync(string json, CancellationToken ct = default) =>
        PostForStringAsync(JoinNotifyPath, () => JsonContent(json), TimeSpan.FromSeconds(30), ct);

    private static HttpContent JsonContent(string json) =>
        new StringContent(json ?? "", Encoding.UTF8, "application/json");

    private async Task<string> PostForStringAsync(
        string path,
        Func<HttpContent> content,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Client and response are disposed when this returns, after the whole body has been read.
        using var http = CreateHttp(timeout);
        using var response = await SendWithRefreshAsync(
            http, path, content, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    private async Task<SyderioApiStream> PostForStreamAsync(
        string path,
        Func<HttpContent> content,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The body timer and HttpClient are handed to SyderioApiStream on success, which then
        // owns their disposal; on any failure they are disposed here.
        var bodyTimer = new CancellationTokenSource(timeout);
        // The inner catch disposes the response only when opening its body fails; the outer catch
        // then disposes the client and timer, so no failure leaves them open.
        var http = CreateHttp(timeout);
        try
        {
            var response = await SendWithRefreshAsync(
                http, path, content, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            try
            {
                var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                return new SyderioApiStream(body, response, http, bodyTimer);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
        catch
        {
            http.Dispose();
            bodyTimer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A zero or negative timeout becomes two minutes; disposeHandler false keeps the shared
    /// handler alive when each short-lived client is disposed.
    /// </summary>
    private HttpClient CreateHttp(TimeSpan timeout) =>
        new(_handler, disposeHandler: false)
        {
            Timeout = timeout > TimeSpan.Zero ? timeout : TimeSpan.FromMinutes(2)
        };

    private async Task<HttpResponseMessage> SendWithRefreshAsync(
        HttpClient http,
        string path,
        Func<HttpContent> content,
        HttpCompletionOption completion,
        CancellationToken ct)
    {
        var tokens = Tokens;
        if (tokens == null)
            throw new SyderioApiException(SyderioApiErrorKind.NotSignedIn, fromSyderio: true);

        // Refreshes ahead of the first send, so the forced refresh below is needed only when the
        // backend still rejects the token.
        await tokens.EnsureFreshTokenAsync().ConfigureAwait(false);

        // At most two sends: the first, and one more after a forced refresh.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Read on each pass so the second pass carries the refreshed token.
            var token = tokens.CurrentAccessToken;
            if (string.IsNullOrWhiteSpace(token))
                throw new SyderioApiException(SyderioApiErrorKind.NotSignedIn, fromSyderio: true);

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, path));
            // The request, and with it its content, is disposed at the end of each pass, so the
            // factory must supply new content every time.
            request.Content = content();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation("X-Syderio-Client", ClientTag);

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, completion, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                // Network and I/O failures become ServiceFailed with the original exception kept
                // as inner.
                throw new SyderioApiException(SyderioApiErrorKind.ServiceFailed, innerException: ex);
            }

            if (response.IsSuccessStatusCode)
                return response;

            var status = (int)response.StatusCode;
            string body = "";
            try
            {
                // Reading the error body is best effort; any failure other than cancellation
                // leaves it empty, and an empty body counts as not from the backend.
                body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                response.Dispose();
                throw;
            }
            catch { }

            // Retry delay and status are captured before the response is disposed.
            var retryAfter = ParseRetryAfterSeconds(response);
            var httpStatus = response.StatusCode;
            response.Dispose();

            // A null result means the body did not come from the Syderio backend; an empty string
            // still counts as Syderio, so fromSyderio stays true even without a message.
            var syderioMessage = TryReadDesktopApiError(body);
            var fromSyderio = syderioMessage != null;

            // Refreshes only on the first pass and only for a backend-marked 401; a provider 401
            // is classified as ServiceFailed with no refresh.
            if (status == 401 && fromSyderio && attempt == 0)
            {
                Logger.Info("[SyderioApi] 401 on " + path + "; refreshing the session token and retrying once.");
                await tokens.ForceRefreshTokenAsync().ConfigureAwait(false);
                continue;
            }

            var kind = Classify(status, fromSyderio);
            Logger.Warn($"[SyderioApi] {path} answered {status} ({kind}, {(fromSyderio ? "Syderio" : "provider")}).");
            // For NotAllowed no backend message is passed as friendly text; other kinds pass it
            // along, and it may be null or empty.
            throw new SyderioApiException(kind, httpStatus, body, retryAfter,
                friendly: kind == SyderioApiErrorKind.NotAllowed ? null : syderioMessage,
                fromSyderio: fromSyderio);
        }

        // Reached only when the retry after a refresh also ended in a Syderio 401 that was
        // skipped by continue on the last pass; the loop otherwise returns or throws.
        throw new SyderioApiException(SyderioApiErrorKind.NotSignedIn, fromSyderio: true);
    }

    /// <summary>
    /// Statuses from the Syderio backend map to specific kinds; the same statuses from an upstream
    /// provider mostly collapse to ServiceFailed, because they say nothing about this user's
    /// session or plan. Example: 429 with fromSyderio true is LimitReached, without it
    /// ServiceFailed.
    /// </summary>
    internal static SyderioApiErrorKind Classify(int status, bool fromSyderio)
    {
        // 413 is TooLarge from either source, and 404 is BadRequest from either source.
        if (fromSyderio)
        {
            return status switch
            {
                401 => SyderioApiErrorKind.NotSignedIn,
                403 => SyderioApiErrorKind.NotAllowed,
                413 => SyderioApiErrorKind.TooLarge,
                429 => SyderioApiErrorKind.LimitReached,
                >= 500 => SyderioApiErrorKind.ServiceFailed,
                _ => SyderioApiErrorKind.BadRequest
            };
        }

        return status switch
        {
            401 or 403 or 429 or >= 500 => SyderioApiErrorKind.ServiceFailed,
            413 => SyderioApiErrorKind.TooLarge,
            _ => SyderioApiErrorKind.BadRequest
        };
    }

    /// <summary>
    /// Returns null for blank text, invalid JSON or any other shape;
    /// {"error":{"type":"desktop_api","message":"Quota"}} gives "Quota", the same without a string
    /// message gives "", and {"error":"x"} gives null.
    /// </summary>
    internal static string? TryReadDesktopApiError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body!);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var err) &&
                err.ValueKind == JsonValueKind.Object &&
                err.TryGetProperty("type", out var t) &&
                t.ValueKind == JsonValueKind.String &&
                string.Equals(t.GetString(), "desktop_api", StringComparison.Ordinal))
            {
                return err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() ?? ""
                    : "";
            }
        }
        catch (JsonException) { /* not JSON */ }
        return null;
    }

    private static string ClientTag
    {
        get
        {
            var version = typeof(SyderioApiClient).Assembly.GetName().Version?.ToString(3) ?? "0";
            return "Syderio-Desktop/" + version;
        }
    }

    /// <summary>
    /// Returns whole seconds or null; callers get no value when the header is absent, past or
    /// unusable.
    /// </summary>
    internal static int? ParseRetryAfterSeconds(HttpResponseMessage response)
    {
        try
        {
            var headers = response.Headers;
            if (headers.RetryAfter is { } ra)
            {
                // A delta is rounded up with a floor of one, so 2.3 seconds gives 3 and zero gives
                // 1.
                if (ra.Delta is { } delta)
                    return Math.Max(1, (int)Math.Ceiling(delta.TotalSeconds));
                // A date gives the seconds left until it, rounded up; a date already past gives
                // nothing from this branch.
                if (ra.Date is { } date)
                {
                    var until = (date - DateTimeOffset.UtcNow).TotalSeconds;
                    if (until > 0)
                        return (int)Math.Ceiling(until);
                }
            }
            // Falls back to the raw header parsed as an integer when the typed value gave nothing;
            // zero and negative values are ignored.
            if (headers.TryGetValues("retry-after", out var raw) &&
                int.TryParse(raw.FirstOrDefault(), out var secs) &&
                secs > 0)
            {
                return secs;
            }
        }
        catch { /* a malformed Retry-After header must not break the error path */ }
        return null;
    }
}

/// <summary>
/// Positional record holding four values; its generated equality compares Paths by list reference,
/// not by the paths it contains.
/// </summary>
public sealed record FolderSlotEvidence(
    string FolderProject,
    string Root,
    string Signal,
    IReadOnlyList<string> Paths);
