using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed class SyncthingApiException : HttpRequestException   // an HttpRequestException, so every "is it a connection/timeout/cancel hiccup" retry path keeps working
{
    /// The response body Syncthing answered with (trimmed; "" when none) - the WHY behind the status code.
    public string Body { get; }

    public SyncthingApiException(string message, HttpStatusCode? status, string body)
        : base(message, null, status) { Body = Clip(body); }

    private static string Clip(string s)
    {
        // A null body becomes empty, and anything over 500 characters is cut to 500 plus "...", so
        // a 2,000-character error page stays short enough for a log line.
        s = (s ?? "").Trim();
        return s.Length <= 500 ? s : s.Substring(0, 500) + "...";
    }

    /// Turn a non-success HTTP response into a typed exception carrying Syncthing's own explanation.
    public static async Task ThrowIfFailedAsync(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode) return;
        string body = "";
        // Cancellation by the caller's token still propagates; any other failure to read the body
        // is swallowed so the status code is still reported.
        try { body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch { }
        string b = Clip(body);
        // Names the method and relative path, e.g. " to POST rest/system/shutdown", so the message
        // says which call failed.
        string on = r.RequestMessage == null ? "" : " to " + r.RequestMessage.Method + " " + PathOf(r.RequestMessage.RequestUri);
        throw new SyncthingApiException("Syncthing answered " + (int)r.StatusCode + " (" + r.ReasonPhrase + ")" + on + (b.Length > 0 ? ": " + b : ""),
            r.StatusCode, b);
    }

    /// Only the PATH takes part.
    private static string PathOf(Uri u) => u == null ? "" : u.IsAbsoluteUri ? u.PathAndQuery.TrimStart('/') : u.ToString();

    /// The body Syncthing answered with, or the exception's message when there is none.
    public static string BodyOf(Exception ex)
        => ex is SyncthingApiException s && s.Body.Length > 0 ? s.Body : ex.Message;

    /// True when Syncthing says the folder is paused.
    public static bool SaysPaused(Exception ex) => BodyOf(ex).Contains("folder is paused", StringComparison.OrdinalIgnoreCase);

    /// True when Syncthing says the folder is not running.
    public static bool SaysNotRunning(Exception ex) => BodyOf(ex).Contains("folder is not running", StringComparison.OrdinalIgnoreCase);

    /// A 503 whose reason names a FloSync hold.
    public static bool SaysHold(Exception ex) => ex is HttpRequestException { StatusCode: HttpStatusCode.ServiceUnavailable }
        && BodyOf(ex).Contains("FloSync hold", StringComparison.OrdinalIgnoreCase);
}
