using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A client of the Box's own Syncthing, reached over its loopback REST. FloSync
/// never embeds Syncthing's BEP code — it drives the Syncthing it was installed
/// beside, through the same API the Syncthing GUI uses.
///
/// Two clocks. Everything that answers at once — the ping, the config, a
/// status — runs on the quick timeout given to the constructor, fifteen
/// seconds by default, so a Syncthing that has stopped answering cannot park
/// a caller forever.
///
/// A write to the config may not return at all while the computers it names
/// are still building a connection to Syncthing: it answers only once the
/// config has been carried out, and that is as slow as the connection itself.
/// So those calls ride a second client, with no transfer timeout, and a
/// wall-clock limit of their own — ten minutes by default — whose running out
/// is a TimeoutException worded for a person. The second client runs on the
/// first one's message handler, so the two share one connection pool, and it
/// carries the same API key.
/// </summary>
// Why there are two clocks: a write of Syncthing's config is not quick.
// Syncthing acknowledges the PUT only once the config has been applied — and
// applying a device entry means contacting that device. Against a computer
// that is switched off, a PUT on the quick clock is cancelled before the host
// answers, and the retry finds Syncthing still occupied with the previous one.
//
// So a PUT needs headroom the other calls do not, while every QUICK call
// (ping, status, the config read) keeps the client's own short timeout, so
// that a Syncthing that silently hangs is still noticed promptly.
public sealed class SyncthingApiClient : IDisposable
{
    public static readonly TimeSpan DefaultQuickLimit = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan DefaultLongLimit = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;

    // The long-call client — see LongCallAsync. It shares the message handler
    // (so the API key still rides along and the connection pool is one) but
    // has no transfer timeout.
    private readonly HttpClient _streamHttp;

    private readonly HttpMessageHandler _handler;

    private readonly bool _ownsHandler;

    // How long a call that depends on the OTHER computers waits before it gives
    // up — a write of the config, a scan, a long read of a folder. These are
    // answered only once the whole request has been carried out. A bound all
    // the same: a Syncthing that has stopped answering must not park a caller
    // for good.
    private readonly TimeSpan _longLimit;

    public SyncthingApiClient(
        string baseUrl,
        string apiKey,
        TimeSpan? timeout = null,
        HttpMessageHandler? handler = null,
        TimeSpan? longCallTimeout = null)
    {
        // One handler, two clients, the same connection pool. The handler is
        // disposed here only when this client created it.
        _ownsHandler = handler is null;
        // When no handler is given, one is created here and this client owns it.
        _handler = handler ?? new HttpClientHandler();
        // The long call's limit is injected by the caller; a missing or
        // non-positive value falls back to the default of ten minutes.
        var longPart = longCallTimeout is { } l && l > TimeSpan.Zero ? l : DefaultLongLimit;
        _longLimit = longPart;
        // disposeHandler is false on both clients because they share one handler. Disposing either
        // client must not tear down the pool the other still uses; the handler's own lifetime is
        // settled in Dispose.
        _http = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = timeout ?? DefaultQuickLimit,
        };
        // The key is added to each client's default headers. A client made without it would get an
        // authorization failure from every call.
        _http.DefaultRequestHeaders.Add("X-API-Key", apiKey);

        _streamHttp = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = _http.BaseAddress,
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        _streamHttp.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        // Syncthing's REST needs the host to be loopback (or listed in
        // options.insecureAllowedHosts), so we send no Host override and rely
        // on the loopback default.
    }

    public void Dispose()
    {
        _http.Dispose();
        _streamHttp.Dispose();
        // A handler passed in by the caller stays the caller's to dispose; only the one built in
        // the constructor is disposed here.
        if (_ownsHandler) _handler.Dispose();
    }

    // ---- Small reads: the client's quick timeout is right for them --------------

    // The reads that answer at once — the status fields, the folder's error
    // list, its pending names — take the same quick timeout as the ping: a
    // Syncthing that has stopped answering must be noticed promptly.
    private Task<JsonNode?> GetAsync(string path, CancellationToken ct) =>
        ReadJsonAsync(_http, path, ct);

    // The same read on the long client, under the long limit.
    private Task<JsonNode?> GetLongAsync(string path, string what, CancellationToken ct) =>
        LongCallAsync(what, (http, t) => ReadJsonAsync(http, path, t), ct);

    // GET a path and parse its body; an empty body reads as null.
    private static async Task<JsonNode?> ReadJsonAsync(HttpClient http, string path, CancellationToken ct)
    {
        using var r = await http.GetAsync(path, ct).ConfigureAwait(false);
        await SyncthingApiException.ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
        var text = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty or whitespace-only body reads as null rather than a parse failure; a body that
        // is not valid JSON still throws from JsonNode.Parse.
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    // Sends a JSON body on the long client; a failed answer becomes a
    // SyncthingApiException carrying the status and Syncthing's own text.
    private Task SendJsonLongAsync(HttpMethod method, string path, JsonNode body, string what, CancellationToken ct) =>
        LongCallAsync(what, async (http, t) =>
        {
            using var req = new HttpRequestMessage(method, path)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            using var r = await http.SendAsync(req, t).ConfigureAwait(false);
            if (!r.IsSuccessStatusCode)
            {
                var error = await r.Content.ReadAsStringAsync(t).ConfigureAwait(false);
                // The message reads, for example, "PUT rest/config/folders/abc -> 500 <Syncthing's
                // text>". The status and raw text are also kept as separate fields for callers
                // that branch on them.
                throw new SyncthingApiException($"{method} {path} -> {(int)r.StatusCode} {error}", r.StatusCode, error);
            }
            // The bool only satisfies LongCallAsync's generic result; nothing reads it.
            return true;
        }, ct);

    // Runs a call on the long client under the long limit. Running out of that
    // limit (not the caller's own cancellation) is a TimeoutException naming
    // what was being done.
    private async Task<T> LongCallAsync<T>(string what, Func<HttpClient, CancellationToken, Task<T>> call, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on whichever comes first, the caller's token or the long limit,
        // so every long call is bounded even when the caller passes CancellationToken.None.
        cts.CancelAfter(_longLimit);
        try
        {
            // The call is always handed the long client, whose transfer timeout is infinite, so
            // the linked token is the only clock on it.
            return await call(_streamHttp, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested && cts.IsCancellationRequested)
        {
            throw new TimeoutException(
                "Syncthing did not finish " + what + " within " + BoundedStep.LimitText(_longLimit) + ".", e);
        }
    }

    // GET /system/ping — reports whether Syncthing is up. `false` is a
    // connectivity problem; the caller decides what to do about it.
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        // Every failure, including a timeout, an HTTP error or a parse error, reads as false. So
        // does an empty body, because GetAsync turns that into null.
        try { return await GetAsync("rest/system/ping", ct).ConfigureAwait(false) is not null; }
        catch { return false; }
    }

    public async Task<string?> GetMyIdAsync(CancellationToken ct)
        => (await GetAsync("rest/system/status", ct).ConfigureAwait(false))?["myID"]?.GetValue<string>();

    // GET /config — the whole configuration, the thing FloSync exists to steer.
    // A null means an empty or non-object answer.
    public async Task<JsonObject?> GetConfigAsync(CancellationToken ct)
        => await GetAsync("rest/config", ct).ConfigureAwait(false) as JsonObject;

    // GET /config/folders — the folders configured on this PC, with their path and type.
    public async Task<IReadOnlyList<SyncthingFolderInfo>> GetFoldersAsync(CancellationToken ct)
    {
        var list = new List<SyncthingFolderInfo>();
        if (await GetAsync("rest/config/folders", ct).ConfigureAwait(false) is JsonArray folders)
        {
            foreach (var f in folders.OfType<JsonObject>())
            {
                var id = f["id"]?.GetValue<string>();
                if (string.IsNullOrEmpty(id)) continue;
                list.Add(new SyncthingFolderInfo(id, f["path"]?.GetValue<string>() ?? "", f["type"]?.GetValue<string>() ?? ""));
            }
        }
        return list;
    }

    public Task PutDeviceAsync(string id, JsonObject device, CancellationToken ct)
        => SendJsonLongAsync(HttpMethod.Put, "rest/config/devices/" + Uri.EscapeDataString(id), device,
            what: "changing computer " + id, ct);

    public Task PutFolderAsync(string id, JsonObject folder, CancellationToken ct)
        => SendJsonLongAsync(HttpMethod.Put, "rest/config/folders/" + Uri.EscapeDataString(id), folder,
            what: "changing folder " + id, ct);

    // PATCH /config/folders/{id} {"paused": true|false} — pause or resume a
    // folder without rewriting the rest of its configuration.
    //
    // Long call: a PATCH of one folder option can wait on the same config
    // lock as every other config write.
    public Task SetFolderPausedAsync(string id, bool paused, CancellationToken ct)
        => SendJsonLongAsync(HttpMethod.Patch, "rest/config/folders/" + Uri.EscapeDataString(id),
            new JsonObject { ["paused"] = paused },
            what: (paused ? "pausing" : "resuming") + " folder " + id, ct);

    public async Task<JsonObject?> GetSystemStatusAsync(CancellationToken ct)
        => await GetAsync("rest/system/status", ct).ConfigureAwait(false) as JsonObject;

    // DELETE /config/folders/{id} — takes a folder out of Syncthing's config.
    // A long call for the same reason as PUT; it answers 200 with no JSON body,
    // so we report "done". Any failed answer is thrown.
    public Task DeleteFolderAsync(string id, CancellationToken ct)
        => LongCallAsync("taking folder " + id + " out of the config", async (http, t) =>
        {
            using var r = await http.DeleteAsync("rest/config/folders/" + Uri.EscapeDataString(id), t).ConfigureAwait(false);
            await SyncthingApiException.ThrowIfFailedAsync(r, t).ConfigureAwait(false);
            return true;
        }, ct);

    // DELETE /config/devices/{id} — takes a computer out of Syncthing's config.
    // A device this Syncthing never knew is a 404 — not a failure.
    public Task DeleteDeviceAsync(string id, CancellationToken ct)
        => LongCallAsync("taking computer " + id + " out of the config", async (http, t) =>
        {
            using var r = await http.DeleteAsync("rest/config/devices/" + Uri.EscapeDataString(id), t).ConfigureAwait(false);
            // 404 is skipped before the check, so deleting an unknown device counts as done; every
            // other failed status still throws.
            if (r.StatusCode != HttpStatusCode.NotFound)
                await SyncthingApiException.ThrowIfFailedAsync(r, t).ConfigureAwait(false);
            return true;
        }, ct);

    // ---- Pending folders ---------------------------------------------------------

    // GET /cluster/pending/folders — folders offered by another computer that
    // this Syncthing does not share yet, each waiting for a decision. One
    // (folder, offering device) pair per offer.
    //
    // An empty list when there is nothing waiting or the answer is not an
    // object.
    public async Task<List<(string FolderId, string DeviceId)>> GetPendingFolderOffersAsync(
        CancellationToken ct)
    {
        var result = new List<(string FolderId, string DeviceId)>();
        // Shape: { "<folderId>": { "offeredBy": { "<deviceId>": {time, label,
        // receiveOnly, ...} } } }.
        if (await GetAsync("rest/cluster/pending/folders", ct).ConfigureAwait(false)
            is JsonObject pending)
        {
            foreach (var kv in pending)     // KeyValuePair<string, JsonNode?>
            {
                // An offer entry without an "offeredBy" object is skipped silently rather than
                // failing the whole list.
                if (kv.Value?["offeredBy"] is not JsonObject offeredBy) continue;
                // A folder offered by three devices yields three pairs with the same FolderId.
                foreach (var who in offeredBy)      // KeyValuePair<string, JsonNode?>
                    result.Add((kv.Key, who.Key));
            }
        }
        return result;
    }

    // DELETE /cluster/pending/folders?folder={id}&device={id} — drop one
    // offer without accepting it. Any failed answer is thrown.
    public async Task DismissPendingFolderAsync(string folder, string device, CancellationToken ct)
    {
        using var r = await _http.DeleteAsync(
            "rest/cluster/pending/folders?folder=" + Uri.EscapeDataString(folder) +
            "&device=" + Uri.EscapeDataString(device),
            ct).ConfigureAwait(false);
        await SyncthingApiException.ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
    }

    // The folder's .stignore, as wanted: adds whatever the FloSync module holds and
    // takes back the lines given in `remove`. Returns true when Syncthing's copy
    // was changed — and Syncthing then rescans on its own, so the lines take hold
    // at once.
    //
    // Scope, precisely: this guarantees what the folder REFUSES to handle. It
    // does NOT keep the ignored files from being created on disk.
    public async Task<bool> EnsureIgnoresAsync(string folderId, IEnumerable<string> patterns, CancellationToken ct,
        IEnumerable<string>? remove = null)
    {
        // GET /db/ignores returns { ignore: string[] | null, ... }.
        var deviceIgnores = (await GetAsync("rest/db/ignores?folder=" + Uri.EscapeDataString(folderId), ct).ConfigureAwait(false))?["ignore"] as JsonArray;
        // A null array element becomes an empty string, so a blank line keeps its place and the
        // comparison below sees the same length as Syncthing's list.
        var current = deviceIgnores is null ? null : deviceIgnores.Select(n => n?.GetValue<string>() ?? "").ToList();
        current ??= new List<string>();

        var wanted = SyncthingConfigPlanner.MergeIgnoreList(current, patterns, remove);
        // The comparison is ordinal and positional. The POST is skipped, and no rescan is set off,
        // only when the merged list matches Syncthing's line for line. A reorder alone counts as a
        // change.
        if (wanted.SequenceEqual(current, StringComparer.Ordinal)) return false;

        var body = new JsonArray();
        foreach (var line in wanted) body.Add(line);

        // The long client, not the quick one: Syncthing writes .stignore and
        // rescans before answering.
        await SendJsonLongAsync(HttpMethod.Post,
            "rest/db/ignores?folder=" + Uri.EscapeDataString(folderId),
            new JsonObject { ["ignore"] = body },
            "writing the ignore lines of folder " + folderId, ct).ConfigureAwait(false);
        return true;
    }

    public async Task<JsonObject?> GetConnectionsAsync(CancellationToken ct)
        => await GetAsync("rest/system/connections", ct).ConfigureAwait(false) as JsonObject;

    // With longCall: Syncthing's db/status can take long on a large folder, so
    // a caller may ask for the long client. The quick client keeps every other
    // caller quick.
    public async Task<JsonObject?> GetFolderStatusAsync(string folderId, CancellationToken ct, bool longCall = false)
    {
        var path = "rest/db/status?folder=" + Uri.EscapeDataString(folderId);
        // Both branches cast to JsonObject, so a non-object answer is null whichever client was
        // used.
        return longCall
            ? await GetLongAsync(path, "reading the status of folder " + folderId, ct).ConfigureAwait(false) as JsonObject
            : await GetAsync(path, ct).ConfigureAwait(false) as JsonObject;
    }

    // The folder's own errors, now: `GET /rest/folder/errors?folder={id}`,
    // the same page Syncthing's own GUI shows. Each error carries the
    // offending path. Null when the answer is not an object; an empty list
    // when the folder is clean. `path` is the folder-relative path Syncthing
    // reports. One page only, of at most `perPage` paths.
    public async Task<List<string>?> GetFolderErrorPathsAsync(string folderId, int perPage, CancellationToken ct)
    {
        // perPage is put into the query as given, with no clamping.
        if (await GetAsync("rest/folder/errors?folder=" + Uri.EscapeDataString(folderId)
                + "&page=1&perpage=" + perPage, ct).ConfigureAwait(false)
            is not JsonObject page)
            return null;

        var result = new List<string>();
        if (page["errors"] is JsonArray errors)
            foreach (var entry in errors)
                if (entry is JsonObject o
                    && o["path"] is JsonValue v && v.TryGetValue<string>(out var p)
                    && p.Length > 0)
                    result.Add(p);
        return result;
    }

    // /rest/system/version — the Syncthing actually running, with the operating
    // system it runs on.
    public async Task<JsonObject?> GetVersionAsync(CancellationToken ct)
        => await GetAsync("rest/system/version", ct).ConfigureAwait(false) as JsonObject;

    // GET /rest/folder/errors?folder={id}&page=1&perpage={n} → { errors: [...] }
    public async Task<JsonObject?> GetFolderErrorsAsync(string folderId, int perPage, CancellationToken ct)
        => await GetAsync("rest/folder/errors?folder=" + Uri.EscapeDataString(folderId) + "&page=1&perpage=" + perPage, ct)
            .ConfigureAwait(false) as JsonObject;

    // The folder's unfinished business, by name: GET /rest/db/need — its three
    // lists being the items in progress, the queued items and the rest. Null
    // when the answer is not an object. One page, names from all three lists.
    public async Task<List<string>?> GetFolderNeedNamesAsync(string folderId, int perPage, CancellationToken ct)
    {
        if (await GetAsync("rest/db/need?folder=" + Uri.EscapeDataString(folderId)
                + "&page=1&perpage=" + perPage, ct).ConfigureAwait(false)
            is not JsonObject page)
            return null;

        var result = new List<string>();
        // Names are taken in this section order, so in-progress items always come before queued
        // ones and the rest. A name that appears in two sections is added twice.
        foreach (var section in new[] { "progress", "queued", "rest" })
            if (page[section] is JsonArray items)
                foreach (var item in items)
                    if (item is JsonObject o
                        && o["name"] is JsonValue v && v.TryGetValue<string>(out var name)
                        && name.Length > 0)
                        result.Add(name);
        return result;
    }

    // ---- Events ------------------------------------------------------------------

    // GET /rest/events — a read of the event log: ItemFinished and
    // DownloadProgress events since (an exclusive id). Timeout asks for no
    // wait at all, because every caller here reads on a timer and can afford
    // the next read.
    public async Task<JsonArray?> GetEventsAsync(long since, CancellationToken ct)
        => await GetAsync($"rest/events?events=ItemFinished,DownloadProgress&since={since}&timeout=0", ct)
            .ConfigureAwait(false) as JsonArray;

    // GET /rest/events with a REAL long-poll (timeout, in seconds) and a
    // caller-asked subset of the event types. It rides the client without a
    // transfer timeout, so Syncthing may hold the request open for the whole
    // wait.
    //
    // `limit` caps the number of events in the batch. Syncthing treats a
    // missing limit as unlimited; the caller supplies a positive cap.
    public async Task<JsonArray?> GetEventsWaitAsync(
        string events,
        long since,
        int timeoutSeconds,
        int? limit,
        CancellationToken ct)
    {
        // limit is added only when it has a value; with a null limit, Syncthing's own default
        // applies.
        var url = $"rest/events?events={Uri.EscapeDataString(events)}" +
                  $"&since={since}&timeout={timeoutSeconds}" +
                  (limit is { } lim ? $"&limit={lim}" : "");
        // This call runs on the client with no transfer timeout and outside LongCallAsync. Only
        // the caller's token bounds it, so timeoutSeconds is what keeps the long-poll from waiting
        // forever.
        using var r = await _streamHttp.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        await SyncthingApiException.ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An answer that is JSON but not an array also comes back as null, the same as an empty
        // body.
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonArray;
    }

    // ---- Ignore lines as the list they live in ----------------------------------

    // GET /rest/db/ignores → the folder's ignore lines as Syncthing has them
    // (empty when the folder has none).
    public async Task<List<string>> GetIgnoreLinesAsync(string folderId, CancellationToken ct)
    {
        var arr = (await GetAsync("rest/db/ignores?folder=" + Uri.EscapeDataString(folderId), ct).ConfigureAwait(false))?["ignore"] as JsonArray;
        return (arr is null ? (List<string>?)null : arr.Select(n => n?.GetValue<string>() ?? "").ToList())
            ?? new List<string>();
    }

    // POST /rest/db/ignores → setting, no merging. Same long client and same
    // reason as EnsureIgnoresAsync's POST: Syncthing writes .stignore and
    // rescans before it answers.
    public Task SetIgnoreLinesAsync(string folderId, IEnumerable<string> lines, CancellationToken ct)
    {
        var body = new JsonArray();
        foreach (var line in lines) body.Add(line);
        return SendJsonLongAsync(HttpMethod.Post,
            "rest/db/ignores?folder=" + Uri.EscapeDataString(folderId),
            new JsonObject { ["ignore"] = body },
            "writing the ignore lines of folder " + folderId, ct);
    }

    // ---- The index, by hand -------------------------------------------------------

    // GET /rest/db/browse?folder=…&prefix=…&levels=… — the folder entries of
    // its global tree, as Syncthing has them right now.
    public async Task<JsonArray?> BrowseGlobalAsync(string folderId, string? prefix, int levels, CancellationToken ct)
    {
        var url = "rest/db/browse?folder=" + Uri.EscapeDataString(folderId) + "&levels=" + levels;
        // A null or empty prefix is left out of the query entirely rather than sent empty.
        if (!string.IsNullOrEmpty(prefix)) url += "&prefix=" + Uri.EscapeDataString(prefix);
        return await GetLongAsync(url, "listing the files of folder " + folderId, ct).ConfigureAwait(false) as JsonArray;
    }

    // GET /rest/db/file?folder=…&file=… — one entry's global record, or null
    // when Syncthing does not know the file under that name.
    public async Task<JsonObject?> GetFileInfoAsync(string folderId, string file, CancellationToken ct)
    {
        using var r = await _http.GetAsync(
            "rest/db/file?folder=" + Uri.EscapeDataString(folderId) + "&file=" + Uri.EscapeDataString(file), ct).ConfigureAwait(false);
        // 404 is checked before the failure check, so an unknown file is null rather than an
        // exception.
        if (r.StatusCode == HttpStatusCode.NotFound) return null;
        await SyncthingApiException.ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
    }

    // GET /rest/db/completion — how much of a folder another connected device
    // still needs (completionPct; needItems/needBytes; 100 = it has everything).
    // Null for a device Syncthing does not know (404). It walks the whole
    // index, so it rides the long client.
    public Task<JsonObject?> GetCompletionAsync(string folderId, string deviceId, CancellationToken ct)
        => LongCallAsync<JsonObject?>("counting what another computer still needs of folder " + folderId, async (http, t) =>
        {
            using var r = await http.GetAsync("rest/db/completion?folder=" + Uri.EscapeDataString(folderId) +
                                              "&device=" + Uri.EscapeDataString(deviceId), t).ConfigureAwait(false);
            // The same 404 rule applies here: a device Syncthing does not know gives null.
            if (r.StatusCode == HttpStatusCode.NotFound) return null;
            await SyncthingApiException.ThrowIfFailedAsync(r, t).ConfigureAwait(false);
            var body = await r.Content.ReadAsStringAsync(t).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
        }, ct);

    // POST /rest/db/scan?folder=…[&sub=…] — long call: the scan answers only
    // when done. A null sub scans the whole folder; `sub` a folder-relative
    // subtree.
    public Task ScanAsync(string folderId, string? sub, CancellationToken ct)
    {
        var url = "rest/db/scan?folder=" + Uri.EscapeDataString(folderId);
        // An empty sub is treated like a null one, and the whole folder is scanned.
        if (!string.IsNullOrEmpty(sub)) url += "&sub=" + Uri.EscapeDataString(sub);
        return LongCallAsync("scanning folder " + folderId, async (http, t) =>
        {
            using var r = await http.PostAsync(url, null, t).ConfigureAwait(false);
            await SyncthingApiException.ThrowIfFailedAsync(r, t).ConfigureAwait(false);
            return true;
        }, ct);
    }

    // POST /rest/db/scan with repeated `sub` parameters — one HTTP call with
    // however many paths are given, so several changed items do not queue
    // several blocking REST calls. Callers chunk through ScanBatches first
    // when `subs` is large.
    public Task ScanSubsAsync(string folderId, IReadOnlyCollection<string> subs, CancellationToken ct)
    {
        // A null collection and empty entries are both tolerated. When nothing is left, no request
        // is made at all and the task is already complete.
        var path = (subs ?? Array.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        if (path.Count == 0) return Task.CompletedTask;
        var url = "rest/db/scan?folder=" + Uri.EscapeDataString(folderId);
        foreach (var s in path) url += "&sub=" + Uri.EscapeDataString(s);
        return LongCallAsync("scanning folder " + folderId, async (http, t) =>
        {
            using var r = await http.PostAsync(url, null, t).ConfigureAwait(false);
            await SyncthingApiException.ThrowIfFailedAsync(r, t).ConfigureAwait(false);
            return true;
        }, ct);
    }

    // Splits distinct scan subpaths into successive batches whose encoded
    // `&sub=` parameters stay under maxUrlChars. A single oversized first item
    // still gets its own batch rather than being dropped.
    public static IReadOnlyList<IReadOnlyList<string>> ScanBatches(
        IEnumerable<string> subs,
        int maxUrlChars = 6000)
    {
        var distinct = new List<string>();
        // Duplicates are found case-insensitively, and the first spelling seen is the one kept.
        // "Docs" and "docs" give one entry, "Docs".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in subs ?? Array.Empty<string>())
        {
            // Leading and trailing slashes are trimmed, so "/a/b/" and "a/b" are the same entry; a
            // path of only slashes is dropped.
            var s = (raw ?? "").Trim('/');
            if (s.Length == 0) continue;
            if (seen.Add(s)) distinct.Add(s);
        }

        // A path whose ancestor is also listed is already covered by the
        // ancestor's scan, so it is dropped, whichever order the two came in.
        var pruned = distinct
            .Where(p => !distinct.Any(o =>
                o.Length < p.Length &&
                p.StartsWith(o + "/", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        var result = new List<IReadOnlyList<string>>();
        var batch = new List<string>();
        var used = 0;
        foreach (var s in pruned)
        {
            // The cost counts only the sub parameter, not the base URL or folder id. "docs/x"
            // costs 5 + 6 = 11. A name with a space costs more, because each space encodes as %20.
            var cost = "&sub=".Length + Uri.EscapeDataString(s).Length;
            // batch.Count > 0 is why an item longer than maxUrlChars on its own still goes out
            // alone, in a batch of its own, instead of looping or being dropped.
            if (batch.Count > 0 && used + cost > maxUrlChars)
            {
                result.Add(batch);
                batch = new List<string>();
                used = 0;
            }

            batch.Add(s);
            used += cost;
        }

        // An empty or fully pruned input returns an empty list, not a list holding one empty
        // batch.
        if (batch.Count > 0) result.Add(batch);
        return result;
    }

    // GET /rest/db/localchanged — the names this Host has on disk that differ
    // from the index in a receive-only folder, first page of up to 1000, on
    // the long client.
    public async Task<JsonNode?> GetLocalChangedAsync(string folderId, CancellationToken ct)
        => await GetLongAsync(
                "rest/db/localchanged?folder=" + Uri.EscapeDataString(folderId) +
                "&page=1&perpage=1000",
                "listing the local changes of folder " + folderId,
                ct)
            .ConfigureAwait(false);

    // GET /rest/db/localchanged — one bounded page for the Modules report.
    // page is 1-based (clamped to at least 1). perPage is clamped to 1..10000.
    // Null when Syncthing answers with an empty body.
    public async Task<JsonNode?> GetLocalChangedPageAsync(
        string folderId,
        int page,
        int perPage,
        CancellationToken ct)
    {
        // A page of 0 becomes 1, and a perPage of 20000 becomes 10000 while 0 becomes 1, so
        // Syncthing never sees a page below 1.
        var pageClamped = Math.Max(1, page);
        var perClamped = Math.Clamp(perPage, 1, 10000);
        var url = "rest/db/localchanged?folder=" + Uri.EscapeDataString(folderId) +
                  "&page=" + pageClamped +
                  "&perpage=" + perClamped;
        return await GetLongAsync(
                url,
                "listing the local changes of folder " + folderId,
                ct)
            .ConfigureAwait(false);
    }

    // POST /rest/db/revert — undo every local change on a receive-only folder
    // at once. This cannot be undone, and Syncthing may answer before the
    // revert has finished, so 200 means STARTED, not finished.
    public Task RevertFolderAsync(string folderId, CancellationToken ct)
        => LongCallAsync("undoing the local changes of folder " + folderId, async (http, t) =>
        {
            using var r = await http.PostAsync(
                "rest/db/revert?folder=" + Uri.EscapeDataString(folderId),
                null,
                t).ConfigureAwait(false);
            await SyncthingApiException.ThrowIfFailedAsync(r, t).ConfigureAwait(false);
            return true;
        }, ct);

    // ---- The FloSync relay -----------------------------------------------------------

    // The file's raw bytes, optionally from `offset`, at most `length`. The
    // response content is made for streaming — the caller's buffer size is the
    // memory limit. A non-200 answer comes back as its status and message;
    // thrown when the connection cannot be started or times out before the
    // headers arrive.
    public async Task<FloSyncStreamResponse> OpenFloSyncStreamAsync(
        string folderId,
        string file,
        long? offset,
        long? length,
        TimeSpan headerTimeout,
        CancellationToken ct)
    {
        var url = "rest/flosync/stream" +
                  "?folder=" + Uri.EscapeDataString(folderId) +
                  "&file=" + Uri.EscapeDataString(file.Replace('\\', '/'));
        // An offset of zero or below is left out, which reads from the start; a length is sent
        // whenever one is given, whatever its value.
        if (offset is { } o && o > 0)
            url += "&offset=" + o.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (length is { } l)
            url += "&length=" + l.ToString(System.Globalization.CultureInfo.InvariantCulture);

        return await OpenFloSyncStreamCoreAsync(url, headerTimeout, ct).ConfigureAwait(false);
    }

    private async Task<FloSyncStreamResponse> OpenFloSyncStreamCoreAsync(
        string url,
        TimeSpan headerTimeout,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit covers only the awaits inside this method. The source is disposed on return,
        // so the caller's later reads of the body are bounded only by its own token.
        cts.CancelAfter(headerTimeout);

        // headerTimeout bounds only the wait for the response headers; the
        // body is then read as a stream by the caller.
        HttpResponseMessage? response = null;
        try
        {
            response = await _streamHttp.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);

            // Any status but 200, including other 2xx codes, is reported back rather than thrown.
            // The lengths are -1 and there is no stream, and the response is disposed here because
            // no stream escapes.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var msg = "";
                // A failure while reading the error body leaves the message empty, so the status
                // is still reported.
                try { msg = (await response.Content.ReadAsStringAsync(cts.Token)
                    .ConfigureAwait(false)).Trim(); }
                catch { }
                var statusCode = response.StatusCode;
                response.Dispose();
                return new FloSyncStreamResponse(
                    (int)statusCode, null, -1, -1, null, msg, null);
            }

            long fileSize = -1;
            // NumberStyles.None rejects a sign, spaces and separators. A missing, negative or
            // malformed header leaves fileSize at -1.
            if (response.Headers.TryGetValues("X-FloSync-File-Size", out var fs) &&
                long.TryParse(fs.FirstOrDefault(),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var fsv))
                fileSize = fsv;
            string? version =
                response.Headers.TryGetValues("X-FloSync-Version", out var vv)
                    ? vv.FirstOrDefault()
                    : null;
            // -1 stands for an unknown length, for example a chunked body.
            var contentLength = response.Content.Headers.ContentLength ?? -1L;
            var content = await response.Content.ReadAsStreamAsync(cts.Token)
                .ConfigureAwait(false);
            // The response is not disposed on success. It is handed over with its stream, so the
            // content stays open until whoever holds the result disposes it.
            return new FloSyncStreamResponse(
                200,
                content,
                contentLength,
                fileSize,
                version,
                null,
                response);
        }
        catch
        {
            // On any failure after the send, the timeout included, the response is disposed before
            // the exception goes on, so no connection is left held.
            response?.Dispose();
            throw;
        }
    }

    // POST /rest/flosync/delete?folder=…&file=…
    public async Task<FloSyncDeleteResponse> FloSyncDeleteAsync(
        string folderId,
        string file,
        CancellationToken ct)
    {
        var url = "rest/flosync/delete" +
                  "?folder=" + Uri.EscapeDataString(folderId) +
                  "&file=" + Uri.EscapeDataString(file.Replace('\\', '/'));

        using var response = await _http
            .PostAsync(url, null, ct)
            .ConfigureAwait(false);
        // A body that cannot be read stays empty; the status code is still returned.
        string body = "";
        try
        {
            body = (await response.Content.ReadAsStringAsync(ct)
                .ConfigureAwait(false)).Trim();
        }
        catch { }

        int deleted = 0, held = 0;
        // The counts are parsed only from a successful answer. A body that is empty, malformed or
        // missing the fields leaves them at 0 rather than throwing.
        if (response.IsSuccessStatusCode)
        {
            try
            {
                var obj = JsonNode.Parse(body) as JsonObject;
                deleted = obj?["deleted"]?.GetValue<int>() ?? 0;
                held = obj?["held"]?.GetValue<int>() ?? 0;
            }
            catch { }
        }

        // The body is carried as the error text only when the status is not a success.
        return new FloSyncDeleteResponse(
            (int)response.StatusCode,
            deleted,
            held,
            response.IsSuccessStatusCode ? null : body);
    }

    // ---- Syncthing's engine hold ----------------------------------------------------

    // GET /rest/flosync/hold — on the quick client. A 404 means this endpoint
    // is not there to answer, which reads as "cannot hold" rather than an
    // error; any other failure is thrown.
    public async Task<FloSyncEngineHold> GetHoldAsync(CancellationToken ct)
    {
        using var response = await _http.GetAsync(
            "rest/flosync/hold",
            ct).ConfigureAwait(false);
        // 404 is checked before the failure check, so an engine without this endpoint gives
        // CannotHold instead of an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return FloSyncEngineHold.CannotHold;
        await SyncthingApiException.ThrowIfFailedAsync(
            response, ct).ConfigureAwait(false);
        return FloSyncEngineHold.Parse(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    // POST /rest/flosync/hold?until=<RFC 3339 in UTC> — the same quick client
    // and the same 404 rule as GetHoldAsync above.
    public async Task<FloSyncEngineHold> SetHoldAsync(DateTime untilUtc, CancellationToken ct)
    {
        // SpecifyKind relabels the value as UTC without shifting it, which makes ToUniversalTime a
        // no-op. A Local 14:30 is sent as 14:30Z, unconverted. Fractions of a second are dropped
        // by the format.
        var until = DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc)
            .ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        using var response = await _http.PostAsync(
            "rest/flosync/hold?until=" + Uri.EscapeDataString(until),
            null,
            ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return FloSyncEngineHold.CannotHold;
        await SyncthingApiException.ThrowIfFailedAsync(
            response, ct).ConfigureAwait(false);
        return FloSyncEngineHold.Parse(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    // DELETE /rest/flosync/hold — the same quick client and the same 404 rule
    // as GetHoldAsync above; the answer's body is parsed like the others.
    public async Task<FloSyncEngineHold> EndHoldAsync(CancellationToken ct)
    {
        using var response = await _http.DeleteAsync(
            "rest/flosync/hold",
            ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return FloSyncEngineHold.CannotHold;
        await SyncthingApiException.ThrowIfFailedAsync(
            response, ct).ConfigureAwait(false);
        return FloSyncEngineHold.Parse(
            await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    // ---- Proof exit: POST /rest/system/shutdown ----------------------------------

    // Syncthing's own API stops it at once; the process exits on its own as
    // soon as the reply is sent, so the response is allowed to arrive late or
    // not at all. Never proof on its own: the caller checks afterwards that
    // the process is gone.
    public async Task ShutdownAsync(CancellationToken ct)
    {
        try
        {
            // The reply is disposed at once and never checked; a failed status here is not thrown.
            using var r = await _http.PostAsync("rest/system/shutdown", null, ct).ConfigureAwait(false);
        }
        catch
        {
            // Any transport outcome here — closed connection, 503 "stopping",
            // the process already gone before we read the reply — is fine: the
            // caller verifies by its own call afterwards.
        }
    }
}

/// <summary>One folder of Syncthing's configuration: its id, its path on this PC and its type.</summary>
public sealed record SyncthingFolderInfo(string Id, string Path, string Type)
{
    /// <summary>The folder sends this PC's changes (send and receive, or send only).</summary>
    public bool TypeIsSending => Type is "sendreceive" or "sendonly";
}
