using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What the cloud sent back to one request. <c>Ok</c> only when the
/// status is in the 2xx range, so a 404 or a denial reads as a denial, never a
/// success. <c>Body</c> is the JSON the cloud sent, untouched.</summary>
public sealed record SupabaseReply(bool Ok, int Status, string Body, string Code, string Message,
                                   long? Total = null)
{
    /// <summary>An answer that could not be had at all. <c>Status</c> 0 means no
    /// HTTP answer was received.</summary>
    public static SupabaseReply NoAnswer(string message) => new(false, 0, "", "", message);

    /// <summary>True when the cloud actually answered. False for a dead network,
    /// a timeout, a wrong address or a request that could not start.</summary>
    public bool Answered => Status != 0;

    /// <summary>The cloud answered but refused: a 401 or 403, or the row-security
    /// code PostgREST gives when Row Level Security blocks the row.</summary>
    public bool Denied => Status is 401 or 403 || Code == "42501";

    /// <summary>A row already exists with the same key.</summary>
    public bool Conflict => Status == 409 || Code == "23505";

    /// <summary>The reply's rows, or <c>null</c> when the reply is empty or is not
    /// a list. Callers must not assume a successful answer carries a body.</summary>
    public JsonArray? Rows()
    {
        // A body that is not valid JSON is treated like an empty one: the parse failure is
        // swallowed and the caller sees null.
        try
        {
            return string.IsNullOrWhiteSpace(Body) ? null : JsonNode.Parse(Body) as JsonArray;
        }
        catch { return null; }
    }

    /// <summary>One line on what the cloud said, fit to show the operator.</summary>
    public string Reason => Answered
        ? Message.Length > 0 ? $"{Message}{(Code.Length > 0 ? $" ({Code})" : "")}" : $"the cloud answered {Status}"
        : Message;
}

/// <summary>What a whole list came back as: every row, in order, or a failure with
/// the reason. <c>Ok</c> only when every page was read and the list stayed still
/// long enough to be read whole, so a caller that gets a count can trust it.</summary>
public sealed record SupabaseRows(bool Ok, JsonArray Rows, string Error)
{
    /// <summary>
    /// A failed read still carries an empty list rather than null, so callers can enumerate Rows
    /// without a check.
    /// </summary>
    public static SupabaseRows Failed(string error) => new(false, new JsonArray(), error);
}

/// <summary>
/// The one road to the cloud's tables. It speaks PostgREST, the read-write plane
/// Supabase runs on top of Postgres, so the timeout and the retry after a lapsed
/// sign-in live in one place.
/// </summary>
/// <remarks>
/// <para>
/// The client either comes from a factory, borrowed for one request and disposed
/// with it, or is a fixed one handed in by the caller and never disposed here.
/// </para>
/// <para>
/// Failures come back as data, not as throws, so a caller always ends with a state
/// it can draw instead of a banner.
/// </para>
/// </remarks>
public sealed class SupabaseRest
{
    /// <summary>The <c>/rest/v1/</c> prefix every table route starts with.</summary>
    public const string RestPath = "/rest/v1/";

    /// <summary>How long a single request may take.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Page size for the ordinary case. Supabase hands back at most 1000
    /// rows per response, so <see cref="GetAll(string, string, string, int)"/>
    /// keeps reading until it has every row rather than trusting any bound.</summary>
    public const int PageSize = 1_000;

    /// <summary>The most pages one list read will ask for.</summary>
    public const int MaxPages = 50;

    // Exactly one of the two clients below is set. `_shared` is the client handed in
    // by the caller, used for every request and never disposed here. `_factory`
    // hands out a fresh one for each request, which is disposed after it.
    private readonly HttpClient? _shared;
    /// <summary>
    /// Set only by the factory constructor; the retry after a 401 depends on it being set.
    /// </summary>
    private readonly Func<HttpClient>? _factory;
    // When set, a request that comes back 401 runs this once and tries again.
    private readonly Func<Task>? _onUnauthorized;
    private readonly string _base;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// With a fixed client no refresh hook can be given, so a 401 here is always returned as it
    /// came.
    /// </summary>
    public SupabaseRest(HttpClient http, string baseUrl, TimeSpan? timeout = null)
    {
        _shared = http ?? throw new ArgumentNullException(nameof(http));
        _base = CleanBase(baseUrl);
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>
    /// A factory gives each attempt a fresh client, which is what lets a refreshed sign-in take
    /// effect on the retry.
    /// </summary>
    public SupabaseRest(Func<HttpClient> factory, string baseUrl, Func<Task>? onUnauthorized = null, TimeSpan? timeout = null)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _onUnauthorized = onUnauthorized;
        _base = CleanBase(baseUrl);
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>The address this client was built against, already cleaned.</summary>
    public string BaseUrl => _base;

    private static string CleanBase(string baseUrl)
    {
        // Only absolute http or https addresses pass; a relative path, another scheme or blank
        // text throws here rather than failing later on the first request.
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var u)
            || u.Scheme is not ("https" or "http"))
            throw new ArgumentException("The cloud address is not valid.", nameof(baseUrl));
        // The trailing slash is cut so that joining with RestPath, which starts with one, never
        // yields a double slash.
        return baseUrl.Trim().TrimEnd('/');
    }

    /// <summary>An equality test on a query string, the form PostgREST's filter
    /// syntax uses (<c>col=eq.value</c>). The value is escaped.</summary>
    public static string Eq(string column, string value) => column + "=eq." + Uri.EscapeDataString(value ?? "");

    /// <summary>Joins several filters into one query string, for an AND.</summary>
    public static string And(params string[] parts) => string.Join("&", parts.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>A whole list, in order, one page after another, until the count the
    /// cloud gave is reached, or, without a count, until a short page says there
    /// is no more. A list that changes while it is read fails rather than coming
    /// back half-old, half-new.</summary>
    public SupabaseRows GetAll(string table, string filter, string order, int pageSize = PageSize)
    {
        // A zero or negative size would never end a page and would make offset stand still, so it
        // falls back to the default.
        if (pageSize < 1) pageSize = PageSize;
        var rows = new JsonArray();
        long? total = null;
        for (var page = 0; page < MaxPages; page++)
        {
            // The offset is the number of rows already gathered, so the pages only line up when
            // the order is stable and unique; ties in the order column can repeat or skip rows
            // across pages.
            var q = And("select=*", filter, "order=" + order, "limit=" + pageSize, "offset=" + rows.Count);
            var r = Send(HttpMethod.Get, table, q, null, "count=exact");
            if (!r.Ok) return SupabaseRows.Failed(r.Reason);
            var got = r.Rows();
            if (got == null) return SupabaseRows.Failed("the cloud sent something that is not a list");
            // Every page repeats the count. If it changed between pages the list was
            // written while it was being read, and the slices cannot be trusted
            // together, so the whole read fails rather than passing a count off as real.
            if (r.Total is { } seen)
            {
                // With a count of 5123 on page one and 5124 on page two, the read fails even
                // though each page was fine alone.
                if (total is { } was && was != seen) return SupabaseRows.Failed("the list changed while it was read");
                total = seen;
            }
            // Deep-cloned: a JsonNode can belong to only one parent.
            foreach (var item in got) rows.Add(item?.DeepClone());
            if (total is { } t)
            {
                // With a total of 2500 and pages of 1000, this returns after the third page once
                // 2500 rows are in hand.
                if (rows.Count == t) return new SupabaseRows(true, rows, "");
                // More rows than the count can only come from rows added between pages that the
                // count did not yet show.
                if (rows.Count > t) return SupabaseRows.Failed("the list changed while it was read");
                // An empty page before the total is a list that shrank or a broken
                // page; asking again cannot grow it.
                if (got.Count == 0) return SupabaseRows.Failed("the list ended before all of it was read");
            }
            else if (got.Count < pageSize) return new SupabaseRows(true, rows, "");
        }
        // At MaxPages 50 and the default size this caps a read at 50,000 rows; a larger list
        // always fails instead of coming back cut short.
        return SupabaseRows.Failed("the list is too long to read");
    }


    /// <summary>A read, optionally with a count. The total comes off the reply's
    /// <c>Content-Range</c>, so a caller reads it with <see cref="SupabaseReply.Total"/>.</summary>
    public SupabaseReply Get(string table, string query, bool countExact = false)
        => Send(HttpMethod.Get, table, query, null, countExact ? "count=exact" : null);

    /// <summary>Writes a row.</summary>
    public SupabaseReply Insert(string table, JsonNode rows, SupabaseConflict conflict = SupabaseConflict.Fail,
                                string? onConflict = null, bool returnRows = true)
    {
        var prefer = new List<string>();
        if (conflict == SupabaseConflict.Merge) prefer.Add("resolution=merge-duplicates");
        if (conflict == SupabaseConflict.Ignore) prefer.Add("resolution=ignore-duplicates");
        prefer.Add(returnRows ? "return=representation" : "return=minimal");
        // on_conflict only matters for merge or ignore; with Fail it is left off so a duplicate
        // still comes back as a conflict.
        var q = conflict != SupabaseConflict.Fail && !string.IsNullOrEmpty(onConflict) ? "on_conflict=" + onConflict : "";
        return Send(HttpMethod.Post, table, q, rows, string.Join(",", prefer));
    }

    /// <summary>Changes rows. A filter is required: without one this would change
    /// every row, which is easier to do by mistake than to intend.</summary>
    public SupabaseReply Patch(string table, string filter, JsonObject values)
    {
        // The refusal is returned as NoAnswer with status 0, so callers see it as not answered
        // rather than as a denial by the cloud.
        if (string.IsNullOrEmpty(filter)) return SupabaseReply.NoAnswer("refused: a change without a filter");
        return Send(HttpMethod.Patch, table, filter, values, "return=representation");
    }

    /// <summary>Removes rows. Requires a filter, for the same reason as
    /// <see cref="Patch(string, string, JsonObject)"/>.</summary>
    public SupabaseReply Delete(string table, string filter)
    {
        if (string.IsNullOrEmpty(filter)) return SupabaseReply.NoAnswer("refused: a delete without a filter");
        return Send(HttpMethod.Delete, table, filter, null, "return=representation");
    }

    /// <summary>
    /// Every throw, including one from the hook or the client factory, becomes a NoAnswer reply,
    /// keeping the no-throw rule for callers.
    /// </summary>
    private SupabaseReply Send(HttpMethod method, string table, string query, JsonNode? body, string? prefer)
    {
        try
        {
            // Run on the thread pool so the caller's SynchronizationContext is not
            // captured by the request and then waited on below.
            var task = System.Threading.Tasks.Task.Run(() => SendAsync(method, table, query, body, prefer));
            // Blocking is safe from deadlock only because the work runs on the pool and every
            // await inside uses ConfigureAwait(false).
            return task.GetAwaiter().GetResult();
        }
        catch (Exception ex) { return SupabaseReply.NoAnswer("could not reach the cloud: " + ex.Message); }
    }

    /// <summary>
    /// Each pass through the loop builds a new request message; an HttpRequestMessage cannot be
    /// sent twice.
    /// </summary>
    private async Task<SupabaseReply> SendAsync(HttpMethod method, string table, string query, JsonNode? body, string? prefer)
    {
        // A 401 is retried once, and only when a refresh hook is set. After a retry
        // the answer stands, so a genuine denial cannot ask for another one.
        int attempt = 0;
        while (true)
        {
            var sentTable = table;
            // Recorded before the try so the finally knows whether this attempt's client is its
            // own to dispose.
            var borrowed = _factory != null;
            // A client borrowed for one request and disposed with it closes that
            // request's socket on every attempt.
            var http = _factory != null ? _factory() : _shared!;
            try
            {
                using var req = new HttpRequestMessage(method, _base + RestPath + sentTable + (query.Length > 0 ? "?" + query : ""));
                if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                if (prefer != null) req.Headers.TryAddWithoutValidation("Prefer", prefer);
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // Keep any agent the caller set.
                if (http.DefaultRequestHeaders.UserAgent.Count == 0)
                    req.Headers.TryAddWithoutValidation("User-Agent", "Syderio-FloSync");

                // One token covers both the send and the body read, so the timeout bounds the
                // whole exchange, not just the headers.
                using var cts = new CancellationTokenSource(_timeout);
                string txt;
                int status;
                using (var resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false))
                {
                    txt = resp.Content == null ? "" : await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    status = (int)resp.StatusCode;
                    // attempt is 0 only on the first pass, so at most two requests are sent for
                    // one call.
                    if (status == 401 && attempt == 0 && _onUnauthorized != null)
                    {
                        // Only when the client comes from the factory. With a single
                        // fixed client there is nothing new to ask for.
                        if (_factory != null) { try { await _onUnauthorized().ConfigureAwait(false); } catch { } attempt++; continue; }
                    }
                    // Any 2xx counts as success, including 201 and 204 with no body; Rows() then
                    // gives null.
                    var ok = (status >= 200 && status < 300);
                    var (code, msg) = ok ? ("", "") : ErrorOf(txt);
                    // The total is read off every reply, so a caller that did not ask for a count
                    // may still get one if the cloud sends it.
                    return new SupabaseReply(ok, status, txt, code, msg, TotalOf(resp));
                }
            }
            catch (OperationCanceledException)
            {
                return SupabaseReply.NoAnswer("the cloud did not answer in time");
            }
            catch (HttpRequestException ex)
            {
                return SupabaseReply.NoAnswer("could not reach the cloud: " + ex.Message);
            }
            finally
            {
                // A failure while disposing is swallowed so it cannot replace the reply already
                // being returned.
                if (borrowed) { try { http.Dispose(); } catch { } }
            }
        }
    }

    /// <summary>The PostgREST error shape: <c>{ "code", "message" }</c>.</summary>
    internal static (string Code, string Message) ErrorOf(string body)
    {
        try
        {
            if (JsonNode.Parse(body) is JsonObject o)
            {
                // A code or message that is not a string, such as a number, reads as empty instead
                // of throwing.
                var code = o["code"] is JsonValue c && c.TryGetValue<string>(out var s) ? s ?? "" : "";
                var message = o["message"] is JsonValue m && m.TryGetValue<string>(out var t) ? t ?? "" : "";
                // Capped at 300 characters because the message is shown to the operator as one
                // line.
                if (message.Length > 300) message = message.Substring(0, 300);
                // A code longer than 16 characters is dropped so Denied and Conflict, which
                // compare the code, only ever see short codes.
                return (code.Length > 16 ? "" : code, message);
            }
        }
        catch { }
        return ("", "");
    }

    /// <summary>The <c>Content-Range</c> total from a reply. PostgREST writes it as
    /// <c>0-999/5123</c> when asked with an exact count. Null when the reply carries
    /// no total.</summary>
    internal static long? TotalOf(HttpResponseMessage resp)
    {
        // Content headers are checked first, since HttpClient files Content-Range there; the
        // response headers are a fallback.
        foreach (var headers in new System.Net.Http.Headers.HttpHeaders?[] { resp.Content?.Headers, resp.Headers })
        {
            if (headers == null) continue;
            if (!headers.NonValidated.TryGetValues("Content-Range", out var vs)) continue;
            foreach (var v in vs)
            {
                // `0-24/24`, `0-24/*`, or `*/0` on a resource that is not a list.
                var slash = v.LastIndexOf('/');
                if (slash < 0) continue;
                if (long.TryParse(v.Substring(slash + 1).Trim(), out var total) && total >= 0) return total;
            }
        }
        return null;
    }
}
