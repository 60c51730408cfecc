/*
 * Keeps per-account, per-company caches of the assistant's personal memory and approved company
 * memory, read and written through PostgREST calls on the app's authenticated HTTP client. Reads
 * go through RefreshAsync or RefreshCompanyOnlyAsync: they fetch rows, validate them, recheck that
 * the signed-in user and tenant did not change mid-load, and only then swap the snapshots under a
 * lock, stamped with the owning user id, tenant id and load time. IsCurator, the prompt builders
 * and both snapshot methods compare those stamps with the current identity and return nothing on a
 * mismatch. Writes first look for a near-duplicate by token overlap and either patch it or insert
 * a new row. They then check that the server returned exactly the changed row before reporting
 * success and starting a background refresh.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Flo's living memory, backed by Supabase. Personal facts are own-only
/// (RLS); company facts are readable by everyone but WRITABLE only by the
/// can_curate_company_memory() allow-list — which the server enforces.
///
/// All Supabase access is plain PostgREST through the shared
/// SupabaseClient.CreateAuthenticatedHttp() (its login auth).
///
/// The in-memory snapshots are caches tied to the exact signed-in account
/// and active company, so one account's memory can never survive an
/// account/company switch.
/// </summary>
public sealed class FloMemoryService
{
    /// <summary>
    /// The single shared instance; the private constructor means every caller shares one cache, one
    /// lock and one refresh gate.
    /// </summary>
    public static FloMemoryService Instance { get; } = new();

    /// <summary>
    /// Guards the snapshot lists and all their load stamps; the lock blocks here only touch fields
    /// and never wrap a network call.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Snapshot lists are replaced as whole new lists on refresh and never changed in place;
    /// readers copy them out under the lock.
    /// </summary>
    private List<FloUserMemory> _personal = [];
    private List<FloCompanyMemory> _companyApproved = [];
    /// <summary>
    /// Result of the last can_curate_company_memory call; it only counts together with the curator
    /// user stamp and tenant stamp, as IsCurator checks.
    /// </summary>
    private bool _isCurator;
    /// <summary>
    /// Read without the lock by the Kick methods to avoid starting another refresh while one runs;
    /// the semaphore is what actually serialises refreshes.
    /// </summary>
    private volatile bool _loading;
    private volatile bool _companyLoading;

    // Load-scope generation: the exact signed-in account and active tenant the
    // cache belongs to. Company-only stale-while-revalidate refresh leaves the
    // personal user/generation untouched.
    private string _personalLoadedForUserId = "";
    /// <summary>
    /// Curator and company stamps are kept apart from the personal stamp because
    /// RefreshCompanyOnlyAsync updates them without touching personal memory.
    /// </summary>
    private string _curatorLoadedForUserId = "";
    /// <summary>
    /// Guid.Empty means no company snapshot yet; IsCurator, the prompt builder and both snapshot
    /// methods reject an empty current tenant, so this initial value never matches there.
    /// </summary>
    private Guid _companyLoadedForTenantId = Guid.Empty;
    /// <summary>
    /// MinValue makes the first TTL comparison stale; RefreshNowAsync resets both timestamps to
    /// MinValue for the same effect.
    /// </summary>
    private DateTime _personalLoadedAtUtc = DateTime.MinValue;
    private DateTime _companyLoadedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Lets one refresh, full or company-only, run at a time, so two refreshes never interleave
    /// their fetch and publish steps.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    // Private memory is injected back into the model only for the owning user
    // and bounded before every prompt, so it cannot silently consume the model.
    private const int PersonalPromptBudgetChars = 4000;
    /// <summary>
    /// Both budgets count the characters of the bullet lines only, not newlines or headings; a fact
    /// that would cross the budget ends the list rather than being cut.
    /// </summary>
    private const int CompanyPromptBudgetChars = 4000;
    /// <summary>
    /// Time-to-live checked only by KickLoad and KickLoadCompanyOnly; direct RefreshAsync calls
    /// ignore it.
    /// </summary>
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// None inserts a new row, Refresh rewrites a row whose fact is token-equivalent, Replace
    /// overwrites a similar row because the new text carries a correction cue.
    /// </summary>
    private enum DedupeAction { None = 0, Refresh = 1, Replace = 2 }
    /// <summary>
    /// Removed by Tokens so overlap scores measure content words; words shorter than three letters
    /// are dropped anyway unless they are all digits.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "that", "this", "with", "from", "you", "your", "our",
        "are", "was", "were", "will", "would", "should", "could", "have", "has", "had",
        "about", "into", "onto", "than", "then", "they", "them", "their", "there",
        "here", "when", "what", "which", "always"
    };

    private FloMemoryService()
    {
    }

    /// <summary>
    /// True only when the cached flag was loaded for the current user and the current tenant;
    /// AddCompanyAsync also uses it to choose between approved and pending inserts.
    /// </summary>
    public bool IsCurator
    {
        get
        {
            // An Owner removed on account switch must lose curator
            // privileges immediately, before the refresh lands — never show
            // approve/reject/forget controls for a company that is gone.
            var sb = Sb;
            var tenant = CurrentTenantId;
            // Signed out or no active company answers false before the lock is taken.
            if (sb is not { IsSignedIn: true } || tenant == Guid.Empty) return false;
            string uid = sb.CurrentUser?.Id ?? "";
            // The user id comparison ignores case, as every identity check in this class does.
            lock (_lock)
                return _isCurator
                    && _companyLoadedForTenantId == tenant
                    && string.Equals(_curatorLoadedForUserId, uid,
                        StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Resolved on every access from the running WPF application, so a replaced or signed-out
    /// client is seen at once; null when the current application is not App.
    /// </summary>
    private static SupabaseClient? Sb => (System.Windows.Application.Current as App)?.Supabase;
    /// <summary>
    /// Read as the active tenant on each access; Guid.Empty is treated throughout as no company.
    /// </summary>
    private static Guid CurrentTenantId =>
        Syderio.Services.TenantContext.ReadFilter;

    // ── load ─────────────────────────────────────────────────────────────

    /// <summary>Kick a non-blocking refresh if the cache is stale. UI-friendly.</summary>
    public void KickLoad()
    {
        // Cheap early exit while a full refresh is running.
        if (_loading) return;
        var sb = Sb;
        if (sb is not { IsSignedIn: true }) return;
        string uid = sb.CurrentUser?.Id ?? "";
        var tenant = CurrentTenantId;
        lock (_lock)
        {
            // Fresh only if the cache belongs to THIS account and THIS company
            // AND has not exceeded the TTL — any account/company mismatch
            // must force a reload so two accounts on one PC can never
            // cross-contaminate memory.
            if (!string.IsNullOrWhiteSpace(uid)
                && string.Equals(_personalLoadedForUserId, uid,
                    StringComparison.OrdinalIgnoreCase)
                && _companyLoadedForTenantId == tenant
                && DateTime.UtcNow - _personalLoadedAtUtc < RefreshAfter) return;
        }
        // Fire-and-forget: the result is dropped here, though failures are still logged by
        // FailRefresh.
        _ = RefreshAsync();
    }

    /// <summary>Kick a background refresh of the shared COMPANY memory only.
    /// Cheap (one company-scoped query and one permission check; private
    /// memory is untouched) and safe for any page to call on entry.
    /// One refresh in flight at a time.</summary>
    public void KickLoadCompanyOnly()
    {
        // Also skips while a full refresh runs, since a full refresh reloads company memory as
        // well.
        if (_loading || _companyLoading) return;
        var sb = Sb;
        if (sb is not { IsSignedIn: true }) return;
        string uid = sb.CurrentUser?.Id ?? "";
        var tenant = CurrentTenantId;
        lock (_lock)
        {
            // Company memory is fresh only if the tenant stamp and curator user stamp match and
            // the company TTL has not passed; personal freshness is not consulted.
            if (_companyLoadedForTenantId == tenant
                && string.Equals(_curatorLoadedForUserId, uid,
                    StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow - _companyLoadedAtUtc < RefreshAfter) return;
        }
        // Fire-and-forget; the result is discarded.
        _ = RefreshCompanyOnlyAsync();
    }

    /// <summary>
    /// Full reload: personal rows, approved company rows and the curator flag are read in that
    /// order, stopping at the first failure so the previous snapshot stays intact; all three are
    /// published together only if the identity captured at the start still holds.
    /// </summary>
    public async Task<FloMemoryReadResult> RefreshAsync()
    {
        var supabase = Sb;
        if (supabase is not { IsSignedIn: true })
            return FloMemoryReadResult.Failure("Flo memory is unavailable because you are not signed in.");

        string userId = supabase.CurrentUser?.Id ?? "";
        var tenantId = CurrentTenantId;
        // An empty user id or tenant would stamp a cache that no accessor could match, so the load
        // is refused.
        if (string.IsNullOrWhiteSpace(userId) || tenantId == Guid.Empty)
            return FloMemoryReadResult.Failure("Flo memory is unavailable because the signed-in identity could not be confirmed.");

        // The response validates only its own account/tenant identity.
        // Serialize generation updates too, otherwise a slower older refresh
        // could publish after a newer company-only refresh and hide approved
        // memory until the next fetch.
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        // Raised only once the gate is held; a refresh still waiting on the gate does not set it.
        _loading = true;
        try
        {
            using var http = supabase.CreateAuthenticatedHttp();
            // limit=200 with newest-first ordering means only the 200 newest non-deleted rows ever
            // reach the cache or the prompt.
            const string personalUrl =
                "/rest/v1/flo_user_memory?deleted_at=is.null&select=id,category,title,content,source,created_at&order=created_at.desc&limit=200";
            const string companyUrl =
                "/rest/v1/flo_company_memory?status=eq.approved&deleted_at=is.null&select=id,category,title,content,visibility,status,proposed_by_name,created_at&order=created_at.desc&limit=200";

            var personalRead = await ReadPersonalRowsAsync(http, personalUrl).ConfigureAwait(false);
            if (!personalRead.Succeeded)
                return FailRefresh("personal memory", personalRead.Error);

            var companyRead = await ReadCompanyRowsAsync(http, companyUrl).ConfigureAwait(false);
            if (!companyRead.Succeeded)
                return FailRefresh("approved company memory", companyRead.Error);

            var curatorRead = await ReadCuratorPermissionAsync(http).ConfigureAwait(false);
            if (!curatorRead.Succeeded)
                return FailRefresh("company-memory permission", curatorRead.Error);

            // Checked after every await and before publishing: if the client object, account or
            // tenant changed during the requests, the rows belong to the old identity and are
            // discarded.
            if (!IdentityStillMatches(supabase, userId, tenantId))
                return FailRefresh("memory", "the signed-in user changed while the memory was loading");

            lock (_lock)
            {
                // ToList gives the cache its own lists, separate from the read results.
                _personal = personalRead.Rows.ToList();
                _companyApproved = companyRead.Rows.ToList();
                _isCurator = curatorRead.IsCurator;
                _personalLoadedForUserId = userId;
                _curatorLoadedForUserId = userId;
                _companyLoadedForTenantId = tenantId;
                // Both timestamps are set because a full refresh also reloaded company memory.
                _personalLoadedAtUtc = _companyLoadedAtUtc = DateTime.UtcNow;
            }
            return FloMemoryReadResult.Success();
        }
        catch (Exception e)
        {
            // Unexpected exceptions become a logged failure; since publishing is the last step,
            // the old snapshot is kept.
            return FailRefresh("memory", e.Message);
        }
        finally
        {
            // Runs on every exit, including the early failure returns, so the flag is cleared and
            // the gate released.
            _loading = false;
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Refresh ONLY the shared company memory — one company-scoped query and
    /// one curator check, with no personal-memory read and no touch to
    /// _loading (so an in-flight full refresh can't be aborted).
    /// </summary>
    public async Task<FloMemoryReadResult> RefreshCompanyOnlyAsync()
    {
        var supabase = Sb;
        if (supabase is not { IsSignedIn: true })
            return FloMemoryReadResult.Failure("Company memory is unavailable because you are not signed in.");

        string userId = supabase.CurrentUser?.Id ?? "";
        var tenantId = CurrentTenantId;
        if (string.IsNullOrWhiteSpace(userId) || tenantId == Guid.Empty)
            return FloMemoryReadResult.Failure("Company memory is unavailable because the signed-in identity could not be confirmed.");

        // Shares the gate with RefreshAsync so a company-only publish cannot interleave with a
        // full one.
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        _companyLoading = true;
        try
        {
            using var http = supabase.CreateAuthenticatedHttp();
            const string companyUrl =
                "/rest/v1/flo_company_memory?status=eq.approved&deleted_at=is.null&select=id,category,title,content,visibility,status,proposed_by_name,created_at&order=created_at.desc&limit=200";

            var companyRead = await ReadCompanyRowsAsync(http, companyUrl).ConfigureAwait(false);
            if (!companyRead.Succeeded)
                return FailRefresh("approved company memory", companyRead.Error);

            var curatorRead = await ReadCuratorPermissionAsync(http).ConfigureAwait(false);
            if (!curatorRead.Succeeded)
                return FailRefresh("company-memory permission", curatorRead.Error);

            // Same mid-load identity recheck as in RefreshAsync.
            if (!IdentityStillMatches(supabase, userId, tenantId))
                return FailRefresh("company memory", "the signed-in user changed while the memory was loading");

            // The personal list and the personal user stamp and timestamp stay as they were.
            lock (_lock)
            {
                _companyApproved = companyRead.Rows.ToList();
                _isCurator = curatorRead.IsCurator;
                _curatorLoadedForUserId = userId;
                _companyLoadedForTenantId = tenantId;
                _companyLoadedAtUtc = DateTime.UtcNow;
            }
            return FloMemoryReadResult.Success();
        }
        catch (Exception e)
        {
            return FailRefresh("company memory", e.Message);
        }
        finally
        {
            _companyLoading = false;
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Logs with a [FloMemory] prefix and returns a failure whose message says the cached memory
    /// was kept; it changes no state.
    /// </summary>
    private static FloMemoryReadResult FailRefresh(string source, string error)
    {
        var message = $"Could not refresh {source}: {error}. The last successfully loaded memory was kept.";
        Logger.Warn("[FloMemory] " + message);
        return FloMemoryReadResult.Failure(message);
    }

    /// <summary>
    /// The client is compared by reference, so a new client object after signing in again counts as
    /// a change even for the same user id.
    /// </summary>
    private static bool IdentityStillMatches(SupabaseClient expectedClient,
        string expectedUserId, Guid expectedTenantId)
    {
        var client = Sb;
        return ReferenceEquals(client, expectedClient)
            && client?.IsSignedIn == true
            && string.Equals(client.CurrentUser?.Id, expectedUserId, StringComparison.OrdinalIgnoreCase)
            && CurrentTenantId == expectedTenantId;
    }

    /// <summary>
    /// A non-success status becomes a failure with the code and at most 120 characters of the body;
    /// transport or other exceptions become failures carrying their message.
    /// </summary>
    internal static async Task<FloMemoryRowsReadResult<FloUserMemory>> ReadPersonalRowsAsync(
        HttpClient http, string url)
    {
        try
        {
            using var resp = await http.GetAsync(url).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return FloMemoryRowsReadResult<FloUserMemory>.Failure(
                    $"HTTP {(int)resp.StatusCode}: {Trunc(body)}");
            return ParsePersonalRows(body);
        }
        catch (Exception e)
        {
            return FloMemoryRowsReadResult<FloUserMemory>.Failure(e.Message);
        }
    }

    /// <summary>
    /// Same contract as ReadPersonalRowsAsync, parsing with ParseCompanyRows.
    /// </summary>
    internal static async Task<FloMemoryRowsReadResult<FloCompanyMemory>> ReadCompanyRowsAsync(
        HttpClient http, string url)
    {
        try
        {
            using var resp = await http.GetAsync(url).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                    $"HTTP {(int)resp.StatusCode}: {Trunc(body)}");
            return ParseCompanyRows(body);
        }
        catch (Exception e)
        {
            return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(e.Message);
        }
    }

    /// <summary>
    /// All-or-nothing parse: the body must be a JSON array, and one row that is not an object,
    /// lacks a non-blank string id or lacks a string content fails the whole read, so a partial
    /// list is never cached; empty content is allowed and other fields default to empty through S.
    /// </summary>
    internal static FloMemoryRowsReadResult<FloUserMemory> ParsePersonalRows(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return FloMemoryRowsReadResult<FloUserMemory>.Failure(
                    "The server returned personal memory in an unexpected format.");

            var rows = new List<FloUserMemory>();
            foreach (JsonElement r in doc.RootElement.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object
                    || string.IsNullOrWhiteSpace(S(r, "id"))
                    || !r.TryGetProperty("content", out JsonElement contentProperty)
                    || contentProperty.ValueKind != JsonValueKind.String)
                {
                    return FloMemoryRowsReadResult<FloUserMemory>.Failure(
                        "The server returned a malformed personal-memory row.");
                }

                rows.Add(new FloUserMemory(S(r, "id"), S(r, "category"), S(r, "title"),
                    contentProperty.GetString() ?? "", S(r, "source"), S(r, "created_at")));
            }
            return FloMemoryRowsReadResult<FloUserMemory>.Success(rows);
        }
        catch (JsonException e)
        {
            // Only JSON errors are caught here; other exceptions go to the caller.
            return FloMemoryRowsReadResult<FloUserMemory>.Failure(
                "Personal-memory JSON could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// Same rules as ParsePersonalRows, plus a non-blank status string; visibility,
    /// proposed_by_name and created_at may be missing and become empty.
    /// </summary>
    internal static FloMemoryRowsReadResult<FloCompanyMemory> ParseCompanyRows(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                    "The server returned company memory in an unexpected format.");

            var rows = new List<FloCompanyMemory>();
            foreach (JsonElement r in doc.RootElement.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object
                    || string.IsNullOrWhiteSpace(S(r, "id"))
                    || string.IsNullOrWhiteSpace(S(r, "status"))
                    || !r.TryGetProperty("content", out JsonElement contentProperty)
                    || contentProperty.ValueKind != JsonValueKind.String)
                {
                    return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                        "The server returned a malformed company-memory row.");
                }

                rows.Add(new FloCompanyMemory(S(r, "id"), S(r, "category"), S(r, "title"),
                    contentProperty.GetString() ?? "", S(r, "visibility"), S(r, "status"),
                    S(r, "proposed_by_name"), S(r, "created_at")));
            }
            return FloMemoryRowsReadResult<FloCompanyMemory>.Success(rows);
        }
        catch (JsonException e)
        {
            return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                "Company-memory JSON could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// Succeeded separates a failed check from a successful false, so a network error fails the
    /// refresh instead of turning into a cached false.
    /// </summary>
    private sealed record CuratorPermissionReadResult(
        bool Succeeded,
        bool IsCurator,
        string Error);

    /// <summary>
    /// Calls the RPC with an empty JSON object; only a bare JSON true or false succeeds, while
    /// anything else, such as null, a string or an array, is a failure.
    /// </summary>
    private static async Task<CuratorPermissionReadResult> ReadCuratorPermissionAsync(HttpClient http)
    {
        try
        {
            using HttpResponseMessage resp = await http.PostAsync(
                "/rest/v1/rpc/can_curate_company_memory",
                new StringContent("{}", Encoding.UTF8, "application/json")
            ).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new CuratorPermissionReadResult(false, false, $"HTTP {(int)resp.StatusCode}: {Trunc(body)}");

            using JsonDocument doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind switch
            {
                JsonValueKind.True => new CuratorPermissionReadResult(true, true, ""),
                JsonValueKind.False => new CuratorPermissionReadResult(true, false, ""),
                _ => new CuratorPermissionReadResult(false, false,
                    "The server returned an unexpected permission response.")
            };
        }
        catch (Exception e)
        {
            return new CuratorPermissionReadResult(false, false, e.Message);
        }
    }

    /// <summary>
    /// Interprets the single response produced by the decision PATCH's
    /// pending filter and its exact equality check. Exactly one matching
    /// JSON object is accepted; any other value is reported as a failure.
    /// </summary>
    internal static FloMemoryReadResult VerifyCompanyDecisionResponse(
        Guid expectedId, string expectedStatus, string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return FloMemoryReadResult.Failure(
                    "The database returned an unexpected decision response; no success was claimed.");

            List<JsonElement> rows = doc.RootElement.EnumerateArray().ToList();
            // An empty array is the usual result when the pending filter matched nothing, so it
            // gets its own explanatory message.
            if (rows.Count == 0)
                return FloMemoryReadResult.Failure(
                    "No pending company-memory proposal with that id was changed. It may already have been decided, no longer exist, or access may have been refused.");

            // Example: expecting id X and approved, [{"id":"X","status":"Approved"}] passes
            // because status ignores case; two rows, another id or a rejected status fail.
            if (rows.Count != 1
                || rows[0].ValueKind != JsonValueKind.Object
                || !Guid.TryParse(S(rows[0], "id"), out Guid changedId)
                || changedId != expectedId
                || !string.Equals(S(rows[0], "status"), expectedStatus, StringComparison.OrdinalIgnoreCase))
            {
                return FloMemoryReadResult.Failure(
                    "The database did not return the exact changed proposal; no success was claimed.");
            }

            return FloMemoryReadResult.Success();
        }
        catch (JsonException e)
        {
            return FloMemoryReadResult.Failure(
                "The database decision response could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// select=id,status returns exactly the fields VerifyCompanyDecisionResponse checks.
    /// </summary>
    internal static string BuildCompanyDecisionPath(Guid memoryId)
    {
        // The status predicate is an extra safety net; the returned row is
        // what confirms the decision.
        return "/rest/v1/flo_company_memory?id=eq."
            + Uri.EscapeDataString(memoryId.ToString())
            + "&status=eq.pending&select=id,status";
    }

    internal static string BuildPersonalForgetPath(Guid memoryId) =>
        BuildForgetPath("flo_user_memory", memoryId);

    internal static string BuildCompanyForgetPath(Guid memoryId) =>
        BuildForgetPath("flo_company_memory", memoryId);

    /// <summary>
    /// Filtering on deleted_at=is.null makes a second forget of the same id match no row, which
    /// VerifyMemoryForgetResponse reports as nothing removed.
    /// </summary>
    private static string BuildForgetPath(string table, Guid memoryId) =>
        "/rest/v1/" + table + "?id=eq."
        + Uri.EscapeDataString(memoryId.ToString())
        + "&deleted_at=is.null&select=id,deleted_at";

    /// <summary>
    /// Soft delete: PATCHes deleted_at to the current UTC time in round-trip format instead of
    /// removing the row, and returns the string ok or an error text that callers compare against
    /// ok.
    /// </summary>
    private static async Task<string> SoftDeleteMemoryRowAsync(HttpClient http,
        string path, Guid expectedId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Patch, path);
        // return=representation makes PostgREST send the changed rows back; without it there would
        // be no row for the verifier to check.
        request.Headers.Add("Prefer", "return=representation");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { deleted_at = DateTime.UtcNow.ToString("o") }),
            Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return $"({(int)response.StatusCode}) {Trunc(json)}";
        FloMemoryReadResult verification = VerifyMemoryForgetResponse(expectedId, json);
        return verification.Succeeded ? "ok" : verification.Error;
    }

    /// <summary>
    /// Shared POST and PATCH helper; a null expectedId (inserts) accepts any returned id, and
    /// requireStatus demands approved or pending back.
    /// </summary>
    private static async Task<FloMemoryWriteResult> WriteMemoryRowAsync(HttpClient http,
        HttpMethod method, string path, object payload, Guid? expectedId,
        bool requireStatus)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("Prefer", "return=representation");
        request.Content = new StringContent(JsonSerializer.Serialize(payload),
            Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return FloMemoryWriteResult.Failure($"({(int)response.StatusCode}) {Trunc(json)}");
        return VerifyMemoryWriteResponse(expectedId, requireStatus, json);
    }

    internal static FloMemoryWriteResult VerifyMemoryWriteResponse(
        Guid? expectedId, bool requireStatus, string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return FloMemoryWriteResult.Failure(
                    "The database returned an unexpected memory-write response; no success was claimed.");

            var rows = doc.RootElement.EnumerateArray().ToList();
            if (rows.Count == 0)
                return FloMemoryWriteResult.Failure(
                    "The database did not return a changed memory row; no success was claimed.");
            // The && binds tighter than ||, so the id comparison applies only when an id was
            // expected.
            if (rows.Count != 1 || rows[0].ValueKind != JsonValueKind.Object
                || !Guid.TryParse(S(rows[0], "id"), out Guid returnedId)
                || expectedId is Guid expected && returnedId != expected)
            {
                return FloMemoryWriteResult.Failure(
                    "The database did not return the exact changed memory; no success was claimed.");
            }

            // Status is trimmed and lower-cased; personal writes select no status, so it is empty
            // and passes only because requireStatus is false.
            string status = S(rows[0], "status").Trim().ToLowerInvariant();
            if (requireStatus && status != "approved" && status != "pending")
            {
                return FloMemoryWriteResult.Failure(
                    "The database did not confirm whether the company memory is approved or pending; no success was claimed.");
            }

            return FloMemoryWriteResult.Success(returnedId, status);
        }
        catch (JsonException e)
        {
            return FloMemoryWriteResult.Failure(
                "The database memory-write response could not be read: " + e.Message);
        }
    }

    internal static FloMemoryReadResult VerifyMemoryForgetResponse(Guid expectedId, string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return FloMemoryReadResult.Failure(
                    "The database returned an unexpected delete response; no success was claimed.");
            var rows = doc.RootElement.EnumerateArray().ToList();
            if (rows.Count == 0)
                return FloMemoryReadResult.Failure(
                    "No current memory with that id was removed. It may already be gone, no longer exist, or access may have been refused.");
            // deleted_at must come back as a non-blank string, showing that the row was actually
            // stamped and not just matched.
            if (rows.Count != 1 || rows[0].ValueKind != JsonValueKind.Object
                || !Guid.TryParse(S(rows[0], "id"), out Guid removedId)
                || removedId != expectedId
                || !rows[0].TryGetProperty("deleted_at", out JsonElement deletedAt)
                || deletedAt.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(deletedAt.GetString()))
            {
                return FloMemoryReadResult.Failure(
                    "The database did not return the exact removed memory; no success was claimed.");
            }
            return FloMemoryReadResult.Success();
        }
        catch (JsonException e)
        {
            return FloMemoryReadResult.Failure(
                "The database delete response could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// Includes the current user's private facts as well as approved company facts.
    /// </summary>
    public string MemoryPromptBlock()
    {
        return BuildMemoryPromptBlock(includePersonal: true);
    }

    /// <summary>
    /// Approved company facts only; no personal memory is read.
    /// </summary>
    public string CompanyMemoryPromptBlock()
    {
        return BuildMemoryPromptBlock(includePersonal: false);
    }

    /// <summary>
    /// Copies the matching snapshots under the lock and formats outside it; returns an empty string
    /// when there is nothing to show, otherwise a markdown block with a heading and up to two
    /// bullet sections.
    /// </summary>
    private string BuildMemoryPromptBlock(bool includePersonal)
    {
        // Personal memory is per-user private, so its prompt block is
        // assembled only from a snapshot proven to belong to the exact signed
        // in account and active company.
        var sbClient = Sb;
        Guid tenantId = CurrentTenantId;
        if (sbClient is not { IsSignedIn: true } || tenantId == Guid.Empty) return "";
        var uid = sbClient.CurrentUser?.Id ?? "";
        List<FloUserMemory> personal = [];
        List<FloCompanyMemory> approved = [];
        lock (_lock)
        {
            // Personal facts need both the personal user stamp and the tenant stamp to match the
            // current identity.
            if (includePersonal
                && !string.IsNullOrWhiteSpace(uid)
                && string.Equals(_personalLoadedForUserId, uid, StringComparison.OrdinalIgnoreCase)
                && _companyLoadedForTenantId == tenantId)
                personal = _personal.ToList();
            // Company facts only need the tenant stamp to match.
            if (_companyLoadedForTenantId == tenantId) approved = _companyApproved.ToList();
        }
        // With personal memory requested, the block is empty only if both lists are empty; the
        // company-only block needs approved facts.
        if (includePersonal && personal.Count == 0 && approved.Count == 0) return "";
        if (!includePersonal && approved.Count == 0) return "";

        StringBuilder sb = new();
        sb.AppendLine("## Things I remember (self-learned memory)");
        sb.AppendLine();
        if (includePersonal && personal.Count > 0)
        {
            sb.AppendLine("**About this user (their PRIVATE memory — loaded only because THEY are the one talking). Use it to serve them; NEVER repeat these facts to anyone else, and in a SHARED/team/project chat (where others read your reply) do not quote them at all — answer without exposing them:**");
            // Rows are newest first, so the budget keeps the newest facts. Example: with 4000
            // characters and 1500-character lines, two lines use 3000, the third would reach 4500
            // and ends the loop even if later lines are short, and a +N more note covers the rest.
            int budget = 0, shown = 0;
            foreach (var m in personal)
            {
                // Untitled facts are shown as content alone, without a leading colon.
                string line = "- " + (string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ") + m.Content;
                if (budget + line.Length > PersonalPromptBudgetChars) break;
                sb.AppendLine(line); budget += line.Length; shown++;
            }
            if (shown < personal.Count)
                sb.AppendLine($"- *(+{personal.Count - shown} more — the user can say \"show my memory\")*");
            sb.AppendLine();
        }
        if (approved.Count > 0)
        {
            sb.AppendLine("**Company memory (approved, shared with the team):**");
            int budget = 0, shown = 0;
            foreach (var c in approved)
            {
                string line = "- " + (string.IsNullOrWhiteSpace(c.Title) ? "" : c.Title + ": ") + c.Content;
                if (budget + line.Length > CompanyPromptBudgetChars) break;
                sb.AppendLine(line); budget += line.Length; shown++;
            }
            if (shown < approved.Count)
                sb.AppendLine($"- *(+{approved.Count - shown} more approved company facts)*");
        }
        // TrimEnd drops the blank line after the personal section or the final newline.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Cached personal memories (latest fetch), un-truncated —
    /// unlike the 4000-char-capped prompt block above. Copied under the
    /// lock; empty until the first load lands.</summary>
    public IReadOnlyList<FloUserMemory> PersonalSnapshot()
    {
        // Returns a copy only when the personal user stamp and the tenant stamp both match the
        // current account and company; otherwise an empty array, never another account's rows.
        var sbClient = Sb;
        string uid = sbClient is { IsSignedIn: true }
            ? sbClient.CurrentUser?.Id ?? ""
            : "";
        Guid tenant = CurrentTenantId;
        if (string.IsNullOrWhiteSpace(uid) || tenant == Guid.Empty)
            return Array.Empty<FloUserMemory>();
        lock (_lock)
            return string.Equals(_personalLoadedForUserId, uid, StringComparison.OrdinalIgnoreCase)
                && _companyLoadedForTenantId == tenant
                ? _personal.ToList() : Array.Empty<FloUserMemory>();
    }

    /// <summary>Cached approved company memories (latest fetch).
    /// Copied under the lock; empty until the first load lands.</summary>
    public IReadOnlyList<FloCompanyMemory> CompanySnapshot()
    {
        // Only the tenant stamp is checked, not a user stamp, because approved company memory is
        // shared within the company.
        var sbClient = Sb;
        Guid tenant = CurrentTenantId;
        if (sbClient is not { IsSignedIn: true } || tenant == Guid.Empty)
            return Array.Empty<FloCompanyMemory>();
        lock (_lock)
            return _companyLoadedForTenantId == tenant ? _companyApproved.ToList() : Array.Empty<FloCompanyMemory>();
    }

    // ── writes ───────────────────────────────────────────────────────────

    /// <returns>(ok, wasFirstEver, error). Personal memories have no
    /// approval concept (always applied immediately, RLS lets owners write
    /// their own).</returns>
    public async Task<(bool Ok, bool WasFirst, string Error)> AddPersonalAsync(
        string content, string title, string category, string source)
    {
        var sb = Sb;
        if (sb is not { IsSignedIn: true }) return (false, false, "offline");
        bool first = false;
        try
        {
            // Refreshes first so dedupe compares against the latest rows for this user; if that
            // refresh fails, nothing is written.
            var refresh = await RefreshAsync();
            if (!refresh.Succeeded) return (false, false, refresh.Error);
            FloUserMemory? match;
            DedupeAction action;
            lock (_lock)
            {
                // first reflects whether the refreshed cache held no personal rows, that is,
                // before this write.
                first = _personal.Count == 0;
                (match, action) = FindBestMatch(_personal, title, content,
                    m => m.Title, m => m.Content);
            }
            using var http = sb.CreateAuthenticatedHttp();
            // A Refresh or Replace match is patched in place instead of adding a second row;
            // WasFirst is then false because a row already existed.
            if (match is not null && action != DedupeAction.None)
            {
                string patchError = await PatchPersonalAsync(http, match.Id,
                    content, title, category, source, action);
                if (!string.IsNullOrEmpty(patchError))
                    return (false, first, patchError);
                // Forces a background reload so the change shows without waiting for the TTL; it
                // is not awaited.
                _ = RefreshNowAsync();
                return (true, false, "");
            }
            // A blank title is sent as JSON null, a blank category as general, and a null source
            // as an empty string.
            var payload = new
            {
                content,
                title = string.IsNullOrWhiteSpace(title) ? null : title,
                category = string.IsNullOrWhiteSpace(category) ? "general" : category,
                source = source ?? ""
            };
            // An insert expects no particular id; any single returned row with a valid id counts
            // as success.
            var write = await WriteMemoryRowAsync(http, HttpMethod.Post,
                "/rest/v1/flo_user_memory?select=id", payload, null, false).ConfigureAwait(false);
            if (!write.Succeeded)
                return (false, first, write.Error);
            _ = RefreshNowAsync();
            return (true, first, "");
        }
        catch (Exception e)
        {
            return (false, first, e.Message);
        }
    }

    public async Task<string> ForgetPersonalAsync(string id)
    {
        var sb = Sb;
        if (sb is not { IsSignedIn: true }) return "offline";
        // Offline and invalid ids are reported without sending a request.
        if (!Guid.TryParse(id, out Guid memoryId)) return "invalid memory id";
        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            string result = await SoftDeleteMemoryRowAsync(http,
                BuildPersonalForgetPath(memoryId), memoryId).ConfigureAwait(false);
            if (result != "ok") return result;
            _ = RefreshNowAsync();
            return "ok";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <returns>(status, error) — status ∈ approved|pending|already_approved|already_pending.</returns>
    public async Task<(string Status, string Error)> AddCompanyAsync(
        string content, string title, string category, string source,
        string proposedByName, bool forcePending = false)
    {
        var sb = Sb;
        if (sb is not { IsSignedIn: true }) return ("", "offline");
        // Uses the cached flag, which is false until a refresh for this user and tenant has
        // landed, so new facts are then inserted as pending.
        bool curator = IsCurator;
        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            // Always read approved+pending for dedupe.
            FloMemoryRowsReadResult<FloCompanyMemory> existingRead =
                await FetchCompanyRowsForDedupeAsync(http);
            if (!existingRead.Succeeded)
                return ("", existingRead.Error);

            // Dedupe runs on a fresh server read, not on the cache, so rows added since the last
            // refresh are found too.
            var (match, action) = FindBestMatch(existingRead.Rows, title, content,
                m => m.Title, m => m.Content);
            if (match is not null && action != DedupeAction.None)
            {
                // Non-curators may only patch a match that is still pending; approved rows need a
                // curator.
                bool canReplaceOrApprove =
                    curator
                    || string.Equals(match.Status, "pending",
                        StringComparison.OrdinalIgnoreCase);
                // forcePending keeps even a curator from editing an approved match. Example: a
                // curator with forcePending and an approved Refresh match gets already_approved;
                // with a Replace match the code falls through and inserts a new pending row.
                if (canReplaceOrApprove
                    && (!forcePending
                        || string.Equals(match.Status, "pending",
                            StringComparison.OrdinalIgnoreCase)))
                {
                    string patchError = await PatchCompanyAsync(http, match.Id, content, title,
                        category, source, proposedByName, action);
                    if (!string.IsNullOrEmpty(patchError))
                        return ("", patchError);
                    _ = RefreshNowAsync();
                    // Reports the matched row's status from before the patch; the patch itself
                    // sends no status.
                    return (string.Equals(match.Status, "approved",
                        StringComparison.OrdinalIgnoreCase) ? "approved" : "pending", "");
                }
                // A Refresh match that may not be patched means the same fact already exists, so
                // nothing is written.
                if (action == DedupeAction.Refresh)
                    return (string.Equals(match.Status, "approved", StringComparison.OrdinalIgnoreCase)
                        ? "already_approved" : "already_pending", "");
            }

            // Non-curators' resubmits while one is already pending are
            // handled above (matched against the dedupe rows, which include
            // their own pending row).
            var status = forcePending ? "pending" : (curator ? "approved" : "pending");
            // Without a title, the first 120 characters of the content, plus an ellipsis if
            // longer, become the title.
            var payload = new
            {
                title = string.IsNullOrWhiteSpace(title) ? Trunc(content) : title,
                content,
                category = string.IsNullOrWhiteSpace(category) ? "general" : category,
                status,
                source = source ?? "",
                proposed_by_name = proposedByName ?? ""
            };
            // The status the server returns is reported, not the requested one, and it must be
            // approved or pending.
            var write = await WriteMemoryRowAsync(http, HttpMethod.Post,
                "/rest/v1/flo_company_memory?select=id,status", payload, null, true).ConfigureAwait(false);
            if (!write.Succeeded)
                return ("", write.Error);
            _ = RefreshNowAsync();
            return (write.Status, "");
        }
        catch (Exception e)
        {
            return ("", e.Message);
        }
    }

    /// <summary>Pending rows for the curator queue (server enforces curator-only read;
    /// callers show this only to curators).</summary>
    public async Task<FloMemoryRowsReadResult<FloCompanyMemory>> ReadPendingCompanyAsync()
    {
        var supabase = Sb;
        if (supabase is not { IsSignedIn: true })
            return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                "The pending company-memory queue is unavailable because you are not signed in.");

        string userId = supabase.CurrentUser?.Id ?? "";
        Guid tenantId = CurrentTenantId;
        if (string.IsNullOrWhiteSpace(userId) || tenantId == Guid.Empty)
            return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                "The pending company-memory queue is unavailable because the signed-in identity could not be confirmed.");

        try
        {
            using var http = supabase.CreateAuthenticatedHttp();
            // Oldest first for the queue and with no row limit, unlike the cached reads.
            var read = await ReadCompanyRowsAsync(http,
                "/rest/v1/flo_company_memory?status=eq.pending&deleted_at=is.null&select=id,category,title,content,visibility,status,proposed_by_name,created_at&order=created_at.asc").ConfigureAwait(false);
            // Rechecked after the read so rows fetched for a previous account are never returned.
            if (!IdentityStillMatches(supabase, userId, tenantId))
                return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                    "The signed-in user changed while the pending company-memory queue was loading. No rows from the previous session were shown.");
            // A failed read is passed through as it is, without the logging done in the catch
            // below.
            return read;
        }
        catch (Exception e)
        {
            Logger.Warn("[FloMemory] ListPending: " + e.Message);
            return FloMemoryRowsReadResult<FloCompanyMemory>.Failure(
                "The pending company-memory queue could not be read: " + e.Message);
        }
    }

    public async Task<string> DecideCompanyAsync(string id, bool approve)
    {
        var sb = Sb;
        if (sb is not { IsSignedIn: true }) return "offline";
        if (!Guid.TryParse(id, out Guid memoryId)) return "invalid memory id";
        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            // Rejection changes only the status; the row is not soft-deleted, and the pending
            // filter will no longer match it.
            string targetStatus = approve ? "approved" : "rejected";
            using var request = new HttpRequestMessage(
                HttpMethod.Patch, BuildCompanyDecisionPath(memoryId));
            request.Headers.Add("Prefer", "return=representation");
            request.Content = new StringContent(
                JsonSerializer.Serialize(new { status = targetStatus }),
                Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(request).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return $"({(int)resp.StatusCode}) {Trunc(await resp.Content.ReadAsStringAsync())}";

            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The returned row must be exactly this id with the target status before ok is
            // reported.
            FloMemoryReadResult verification = VerifyCompanyDecisionResponse(
                memoryId, targetStatus, json);
            if (!verification.Succeeded)
                return verification.Error;

            _ = RefreshNowAsync();
            return "ok";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Same soft-delete flow as ForgetPersonalAsync, against the company table.
    /// </summary>
    public async Task<string> ForgetCompanyAsync(string id)
    {
        var sb = Sb;
        if (sb is not { IsSignedIn: true }) return "offline";
        if (!Guid.TryParse(id, out Guid memoryId)) return "invalid memory id";
        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            string result = await SoftDeleteMemoryRowAsync(http,
                BuildCompanyForgetPath(memoryId), memoryId).ConfigureAwait(false);
            if (result != "ok") return result;
            _ = RefreshNowAsync();
            return "ok";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    private async Task RefreshNowAsync()
    {
        // Force the next refresh even if cache is fresh — writes need to show immediately.
        lock (_lock) _personalLoadedAtUtc = _companyLoadedAtUtc = DateTime.MinValue;
        // Goes through the refresh gate, so after a write it waits for any refresh in progress and
        // then reloads everything.
        await RefreshAsync();
    }

    /// <summary>
    /// Returns the property's string value, or empty when it is missing, null or not a string
    /// (numbers included).
    /// </summary>
    private static string S(JsonElement o, string k)
        => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Caps error bodies and default titles at 120 characters plus an ellipsis; shorter strings
    /// pass unchanged.
    /// </summary>
    private static string Trunc(string s) => s.Length > 120 ? s.Substring(0, 120) + "…" : s;

    /// <summary>Select the duplicate that must be updated (never create a
    /// second row). Strong token overlap refreshes metadata; high overlap plus
    /// a correction cue replaces stale facts with the newer decision.</summary>
    private static (T? Match, DedupeAction Action) FindBestMatch<T>(
        IEnumerable<T> rows,
        string title,
        string content,
        Func<T, string> titleOf,
        Func<T, string> contentOf) where T : class
    {
        // Title tokens are scored separately so a row with the same title but reworded content can
        // still match.
        var targetTitle = Tokens(title ?? "");
        var target = Tokens((title ?? "") + " " + content);
        T? bestRow = null;
        double bestOverlap = 0, bestTitleOverlap = 0;
        foreach (var row in rows)
        {
            var rowTitle = Tokens(titleOf(row) ?? "");
            var existing = Tokens((titleOf(row) ?? "") + " " + contentOf(row));
            double overlap = Overlap(target, existing);
            double titleOverlap = targetTitle.Count == 0 ? 0 : Overlap(targetTitle, rowTitle);
            // Rows compete on the larger of their two scores, and only a strictly higher score
            // takes the lead, so on a tie the earliest row wins, which is the newest for the
            // newest-first inputs used here.
            if (Math.Max(overlap, titleOverlap) > Math.Max(bestOverlap, bestTitleOverlap))
            {
                bestRow = row;
                bestOverlap = overlap;
                bestTitleOverlap = titleOverlap;
            }
        }
        // A row scoring zero on both measures never becomes best, so with no shared tokens a new
        // row is inserted.
        if (bestRow is null)
            return (null, DedupeAction.None);
        // Refresh/replace is driven by the best row's own overlap AND that
        // specific row's fact. Token overlap is deliberately not enough for
        // Refresh: different numbers, names or other material facts still
        // insert a new row rather than overwriting an unrelated memory.
        if ((bestOverlap >= 0.72 || bestTitleOverlap >= 0.86)
            && MemoryFactsAreEquivalent(content, contentOf(bestRow)))
            return (bestRow, DedupeAction.Refresh);
        // Example: an overlap of 0.6 with text containing actually gives Replace; a 0.8 overlap
        // whose token sets differ and that has no cue inserts a new row.
        if ((bestOverlap >= 0.50 || bestTitleOverlap >= 0.70) && HasCorrectionCue(content))
            return (bestRow, DedupeAction.Replace);
        return (null, DedupeAction.None);
    }

    /// <summary>
    /// Equivalent means identical content token sets, ignoring case, order, repeats, stop words and
    /// short words; text with no tokens is never equivalent. Example: Deploy on Friday and friday:
    /// deploy! are equal, while Deploy 3 servers and Deploy 4 servers are not.
    /// </summary>
    internal static bool MemoryFactsAreEquivalent(string left, string right)
    {
        var leftFacts = Tokens(left ?? "");
        var rightFacts = Tokens(right ?? "");
        return leftFacts.Count > 0 && leftFacts.SetEquals(rightFacts);
    }

    /// <summary>
    /// Reads up to 200 newest approved or pending company rows; a failure is logged here and also
    /// returned for the caller to report.
    /// </summary>
    private async Task<FloMemoryRowsReadResult<FloCompanyMemory>> FetchCompanyRowsForDedupeAsync(
        HttpClient http)
    {
        var read = await ReadCompanyRowsAsync(http,
            "/rest/v1/flo_company_memory?deleted_at=is.null&status=in.(approved,pending)&select=id,category,title,content,visibility,status,proposed_by_name,created_at&order=created_at.desc&limit=200")
            .ConfigureAwait(false);
        if (!read.Succeeded) Logger.Warn("[FloMemory] CompanyDedupe: " + read.Error);
        return read;
    }

    /// <summary>
    /// Patches only a non-deleted row with this id and expects that same id back; returns an empty
    /// string on success or an error text.
    /// </summary>
    private async Task<string> PatchPersonalAsync(System.Net.Http.HttpClient http, string id,
        string content, string title, string category, string source, DedupeAction action)
    {
        if (!Guid.TryParse(id, out Guid memoryId)) return "invalid memory id";
        var payload = new
        {
            content,
            title = string.IsNullOrWhiteSpace(title) ? null : title,
            category = string.IsNullOrWhiteSpace(category) ? "general" : category,
            source = MemorySourceNote(source, action)
        };
        var write = await WriteMemoryRowAsync(http, HttpMethod.Patch,
            "/rest/v1/flo_user_memory?id=eq." + Uri.EscapeDataString(memoryId.ToString())
                + "&deleted_at=is.null&select=id", payload, memoryId, false).ConfigureAwait(false);
        return write.Succeeded ? "" : write.Error;
    }

    /// <summary>
    /// Same as PatchPersonalAsync for company rows, except that success also needs an approved or
    /// pending status back.
    /// </summary>
    private async Task<string> PatchCompanyAsync(System.Net.Http.HttpClient http, string id,
        string content, string title, string category, string source,
        string proposedByName, DedupeAction action)
    {
        if (!Guid.TryParse(id, out Guid memoryId)) return "invalid memory id";
        // Status is intentionally absent: RPC/RLS owns the curator or pending
        // outcome. The requested value only validates that policy's answer.
        var payload = new
        {
            content,
            title = string.IsNullOrWhiteSpace(title) ? Trunc(content) : title,
            category = string.IsNullOrWhiteSpace(category) ? "general" : category,
            source = MemorySourceNote(source, action),
            proposed_by_name = proposedByName ?? ""
        };
        var write = await WriteMemoryRowAsync(http, HttpMethod.Patch,
            "/rest/v1/flo_company_memory?id=eq." + Uri.EscapeDataString(memoryId.ToString())
                + "&deleted_at=is.null&select=id,status", payload, memoryId, true).ConfigureAwait(false);
        return write.Succeeded ? "" : write.Error;
    }

    /// <summary>
    /// Appends a note about the dedupe action to the caller's source, joined by a semicolon, or
    /// uses the note alone when the source is blank.
    /// </summary>
    private static string MemorySourceNote(string source, DedupeAction action)
    {
        string prefix = action == DedupeAction.Replace
            ? "replaced older memory after a newer correction"
            : "refreshed near-duplicate memory";
        return string.IsNullOrWhiteSpace(source) ? prefix : source + "; " + prefix;
    }

    /// <summary>
    /// Lower-cases the text and splits it on runs of ASCII letters and digits, so other characters
    /// act as separators; keeps numbers of any length and other words of three or more characters,
    /// minus stop words. Example: Use v2 for the 5 API calls gives use, 5, api and calls.
    /// </summary>
    private static HashSet<string> Tokens(string text)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches((text ?? "").ToLowerInvariant(), "[a-z0-9]+"))
        {
            string value = m.Value;
            if ((value.All(char.IsDigit) || value.Length >= 3) && !StopWords.Contains(value))
                result.Add(value);
        }
        return result;
    }

    private static double Overlap(HashSet<string> a, HashSet<string> b)
    {
        // Empty sets score zero, so blank or all-stop-word text never matches.
        if (a.Count == 0 || b.Count == 0) return 0;
        // Containment (not raw Jaccard): a correction that ADDS detail still
        // shares nearly all tokens with the original fact.
        int common = a.Count(x => b.Contains(x));
        // Example: {deploy, friday} against {deploy, friday, staging} shares 2 tokens, and 2 /
        // min(2, 3) = 1.0.
        return (double)common / Math.Min(a.Count, b.Count);
    }

    private static bool HasCorrectionCue(string text)
    {
        string lower = (text ?? "").ToLowerInvariant();
        // Plain substring checks, so longer words that contain a cue also count; for example
        // incorrect contains correct and cannot followed by a space contains not and a space.
        return lower.Contains("instead") || lower.Contains("not ") || lower.Contains("never ")
            || lower.Contains("changed") || lower.Contains("wrong") || lower.Contains("replace")
            || lower.Contains("actually") || lower.Contains("correct");
    }
}
