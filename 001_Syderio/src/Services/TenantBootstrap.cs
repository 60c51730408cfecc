using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Syderio.Services;

/// <summary>
/// Binds a signed-in session to its partner (<c>tenants.id</c>).
///
/// Two entry points:
///   1. <see cref="FetchMyTenantIdAsync"/> — asks the server which partner the signed-in
///      account belongs to, rather than guessing from the email address.
///   2. <see cref="TryCompleteWebSignupAsync"/> — asks the server to finish a website
///      sign-up; the server returns <c>created = false</c> when the partner already exists.
///
/// <see cref="LoadWithWebSignupAsync"/> takes its environment-specific steps as functions,
/// so the decision logic does not depend on how the caller loads its data.
/// </summary>
internal static class TenantBootstrap
{
    /// <summary>
    /// The signed-in account's partner from the server, or <c>null</c> when the server has
    /// no mapping yet, the call failed, or nobody is signed in.
    /// </summary>
    internal static async Task<Guid?> FetchMyTenantIdAsync(SupabaseClient supabase)
    {
        if (supabase == null || !supabase.IsSignedIn) return null;

        using var http = supabase.CreateAuthenticatedHttp();
        using var resp = await http.PostAsync("/rest/v1/rpc/get_my_tenant_id",
            new StringContent("{}", Encoding.UTF8, "application/json")).ConfigureAwait(false);
        // A failed status reads as "no mapping"; unlike the sign-up call, transport exceptions are
        // not caught here.
        if (!resp.IsSuccessStatusCode) return null;

        var raw = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
        // PostgREST may return a scalar either bare or as a quoted JSON string.
        raw = raw.Trim('"');
        // An empty GUID is treated as no mapping, so a server that answers with all zeros reads
        // the same as null.
        return Guid.TryParse(raw, out var guid) && guid != Guid.Empty ? guid : null;
    }

    /// <summary>
    /// Asks the server to create this session's partner from a website sign-up. Returns the
    /// partner id, or <c>null</c> when there's nothing to do (an invited staffer, not a website
    /// partner) or the call itself failed. Never throws.
    /// </summary>
    internal static async Task<Guid?> TryCompleteWebSignupAsync(SupabaseClient supabase)
    {
        if (supabase == null || !supabase.IsSignedIn) return null;
        try
        {
            using var http = supabase.CreateAuthenticatedHttp();
            using var resp = await http.PostAsync("/rest/v1/rpc/complete_web_signup",
                new StringContent("{}", Encoding.UTF8, "application/json")).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var why = ReadErrorMessage(body);
                // Invited staff are an expected outcome, logged at Info; every other failure goes
                // through the once-per-process warning under a shared key.
                if (why.Contains("not_a_website_signup", StringComparison.OrdinalIgnoreCase))
                    Helpers.Logger.Info("Website sign-up check: not a website sign-up (invited staff), no company created.");
                else
                    TenantContext.LogDeferredOnce("complete_web_signup", $"Website sign-up completion ({(int)resp.StatusCode} {why})");
                return null;
            }

            // An empty body is parsed as an empty object so it reaches the "no company id
            // returned" path instead of throwing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            // A set-returning function comes back as an array; only its first row is read, and an
            // empty array falls through to "no company id returned".
            if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0) root = root[0];
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("tenant_id", out var idEl)
                && idEl.ValueKind == JsonValueKind.String
                && Guid.TryParse(idEl.GetString(), out var guid)
                && guid != Guid.Empty)
            {
                // A missing or non-boolean "created" is reported as "already existed"; it only
                // affects the log text.
                var created = root.TryGetProperty("created", out var c) && c.ValueKind == JsonValueKind.True;
                Helpers.Logger.Info($"Website sign-up completed: company {guid} ({(created ? "created now" : "already existed")}).");
                return guid;
            }
            TenantContext.LogDeferredOnce("complete_web_signup", "Website sign-up completion (no company id returned)");
            return null;
        }
        catch (Exception ex)
        {
            // Any exception, including malformed JSON, is logged once and turned into null so
            // callers never see a throw.
            TenantContext.LogDeferredOnce("complete_web_signup", "Website sign-up completion (" + ex.Message + ")");
            return null;
        }
    }

    /// <summary>
    /// Loads, then makes sure the session is bound to a partner.
    ///
    /// 1. Run the caller's load (<paramref name="loadAll"/>).
    /// 2. If <paramref name="currentTenant"/> is already known, return it.
    /// 3. Otherwise, if signed in and <paramref name="tryClaimWebSignupAttempt"/> grants the
    ///    attempt, ask the server once to complete a website sign-up
    ///    (<see cref="TryCompleteWebSignupAsync"/>) and, if that yields a partner, load again.
    ///
    /// Returns <c>null</c> when no partner could be resolved; it never throws for that reason.
    /// </summary>
    internal static async Task<Guid?> LoadWithWebSignupAsync(
        SupabaseClient supabase,
        Func<Task> loadAll,
        Func<Guid?> currentTenant,
        Func<bool> tryClaimWebSignupAttempt)
    {
        // The load always runs first, so a partner that is already bound skips the sign-up call
        // entirely.
        await loadAll().ConfigureAwait(false);
        var first = currentTenant();
        if (first.HasValue) return first.Value;
        if (supabase == null || !supabase.IsSignedIn) return null;
        // Attempt already spent — don't re-fire the same RPC.
        if (!tryClaimWebSignupAttempt()) return null;

        // This runs at most once per claim granted by the caller; a failure is not retried here.
        var created = await TryCompleteWebSignupAsync(supabase).ConfigureAwait(false);
        if (!created.HasValue) return null;
        // A second load is needed because the new partner only becomes current after the caller
        // reloads; the result may still be null if that load does not bind it.
        await loadAll().ConfigureAwait(false);
        return currentTenant();
    }

    private static string ReadErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var m))
                return m.GetString() ?? "";
        }
        catch { }
        // Non-JSON bodies are cut to 200 characters to keep log lines bounded.
        return body.Length > 200 ? body[..200] : body;
    }
}
