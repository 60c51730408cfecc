using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services.CompanyJoin;

/// <summary>
/// Talks to the database functions that decide who gets into which firm. Every rule is
/// enforced there — this class only asks and carries the answer back.
///
/// The calls are written here as HTTP against PostgREST, on the signed-in session of this
/// process (see <see cref="SupabaseClient.CreateAuthenticatedHttp"/>), with the RPC path in one place.
///
/// Every call fails <b>closed</b>. A reply that cannot be read, an error status, a timeout, no
/// signed-in user: each comes back as a failed result the screen can show, and none of them is
/// ever taken to mean "approved". The functions decide on the server; this code cannot add access,
/// only withhold an answer.
/// </summary>
public sealed class CompanyJoinService : ICompanyJoinClient
{
    private readonly SupabaseClient _supabase;
    private readonly Func<PlanProduct> _installerProduct;

    // One PostgREST call needs a fresh token and then one round trip. Twenty-five seconds is a margin,
    // not a target: a slow call still ends as `network`, never as a guess.
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(25);

    public CompanyJoinService(SupabaseClient supabase, Func<PlanProduct>? installerProduct = null)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        // By default, the product is read from the registry key under the current installation.
        // Tests can pass their own reader.
        _installerProduct = installerProduct ?? (() => InstallerProduct.Read("Software\\Syderio"));
    }

    /// <summary>
    /// The product a newly created firm is recorded with: what this installed copy is for, as the
    /// argument the server expects — and the unknown product's argument when that cannot be established.
    ///
    /// This only ever applies when the call <i>founds</i> a row; the server decides what happens
    /// with an existing one.
    /// </summary>
    internal string ProductForNewCompany()
    {
        // Any exception from the reader, not only a missing key, falls back to the unknown
        // product, so founding a firm never fails on this step.
        try { return ProductPlanPolicy.ProductArgument(_installerProduct()); }
        catch { return ProductPlanPolicy.ProductArgument(PlanProduct.Unknown); }
    }

    /// <summary>
    /// One call to a database function, asked through PostgREST on the running
    /// Supabase session.
    /// </summary>
    /// <param name="rpc">The function name.</param>
    /// <param name="args">The JSON arguments, or <c>null</c> for a function that takes none.</param>
    /// <returns>
    /// A <see cref="Reply"/> with the body parsed, or a failed reply carrying a vocabulary word.
    /// Never throws past this method.
    /// </returns>
    private async Task<Reply> CallAsync(string rpc, object? args)
    {
        // Stays "?" when the call throws before a response arrives, so the catch-all log still
        // shows that no status was ever received.
        var status = "?";
        try
        {
            // A token that has run out is refreshed on this very call rather than relying on the
            // background timer having got to it first.
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);

            using var http = _supabase.CreateAuthenticatedHttp();
            // The timeout covers the whole request on this client. When it expires, the
            // cancellation is caught below and reported as `network`.
            http.Timeout = CallTimeout;

            // Functions without arguments still get an empty JSON object as their body.
            var json = args is null ? "{}" : JsonSerializer.Serialize(args);
            using var body = new StringContent(json, Encoding.UTF8, "application/json");

            using var resp = await http.PostAsync("/rest/v1/rpc/" + rpc, body).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The status is recorded only after the body has been read, so a failure while reading
            // logs "?".
            status = ((int)resp.StatusCode).ToString();

            if (!resp.IsSuccessStatusCode)
            {
                // PostgREST puts the reason inside the error body, so even a 400/404 answer can
                // tell us "not_invited" rather than just "the call failed".
                var reason = ReasonFromError((int)resp.StatusCode, text);
                Logger.Info($"[CompanyJoin] {rpc} answered {status} ({reason}).");
                return Reply.Failed(reason);
            }

            // An empty or whitespace body is parsed as JSON null. Most readers then find no object
            // and report `unexpected`, but EnsureMyOwnerMembershipAsync counts a null payload as
            // success.
            try { return Reply.Parsed(JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "null" : text)); }
            catch (JsonException)
            {
                // A 200 with a body this code cannot read is `unexpected`, which is a failure, not
                // an empty success list.
                Logger.Warn($"[CompanyJoin] {rpc} answered {status} with a body that is not JSON.");
                return Reply.Failed("unexpected");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.IO.IOException)
        {
            Logger.Info($"[CompanyJoin] {rpc} did not get an answer ({ex.GetType().Name}).");
            return Reply.Failed("network");
        }
        catch (Exception ex)
        {
            // Anything else (a serialisation error, say) is still closed, and is
            // logged by type only — never the URL, which is project-identifying.
            Logger.Warn($"[CompanyJoin] {rpc} failed ({ex.GetType().Name}, status {status}).");
            return Reply.Failed("unexpected");
        }
    }

    /// <summary>
    /// Reads a non-2xx PostgREST answer as one of the vocabulary words. PostgREST's own error
    /// shape is <c>{"code":"PGRST…","message":"…"}</c>; beneath that, the <b>function itself</b>
    /// may put one of our words in the message.
    /// </summary>
    internal static string ReasonFromError(int httpStatus, string body)
    {
        // A 401 is decided on the status alone. Its body is not parsed.
        if (httpStatus == 401) return "not_signed_in";
        // A 5xx is mapped to `network` before the body is read, so a reason the function put in a
        // 5xx body is never seen.
        if (httpStatus >= 500) return "network";       // the database itself failed: worth retrying

        string? message = null;
        string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    message = m.GetString();
                if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                    code = c.GetString();
            }
        }
        catch (JsonException) { /* a non-JSON error body is read below as a phrase that matches nothing */ }

        // PostgREST cannot find the function at all. That is an old installer, and saying so is more
        // useful than "you are not invited".
        if (httpStatus == 404 || string.Equals(code, "PGRST202", StringComparison.OrdinalIgnoreCase))
            return "not_available";
        // This is checked after the 404/PGRST202 test. A 404 whose message is a vocabulary word
        // therefore still reads as `not_available`.
        if (string.Equals(code, "PGRST303", StringComparison.OrdinalIgnoreCase)
            || (message is not null && message.Contains("JWT", StringComparison.OrdinalIgnoreCase)))
            return "not_signed_in";

        // Only an exact, case-sensitive match after trimming counts. "Not_invited", or a sentence
        // that merely contains a vocabulary word, falls through to `unexpected`.
        var said = (message ?? "").Trim();
        foreach (var word in JoinReason.All)
            if (string.Equals(said, word, StringComparison.Ordinal)) return word;
        return "unexpected";
    }

    // ------------------------------------------------------------------
    // Reading the replies
    //
    // A table-valued function comes back as a JSON array and a one-row composite as an object —
    // and PostgREST collapses a single-row embed into an object too. Every answer is therefore
    // asked for by column NAME, never by position, and a missing or wrong-typed member reads as
    // "no answer", which is the closed outcome.
    // ------------------------------------------------------------------

    /// <summary>The only object of a one-element array reply, or the object itself.</summary>
    private static JsonElement? AsObject(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
            root = root.GetArrayLength() == 1 ? root[0] : root;
        return root.ValueKind == JsonValueKind.Object ? root : null;
    }

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Flag(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// True only for a literal JSON false. An absent, null or string "false" member is not a
    /// refusal, so callers go on to test for a positive flag instead.
    /// </summary>
    private static bool HasFalse(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.False;

    /// <summary>
    /// A UUID column as a <see cref="Guid"/>, or <c>null</c> when absent or malformed. The
    /// all-zero UUID is refused too.
    /// </summary>
    private static Guid? GuidOf(JsonElement o, string name)
    {
        var s = Str(o, name);
        // Rows whose id fails this check are skipped by the list readers. Results that need a
        // tenant_id or request_id fail as `unexpected`.
        return s is not null && Guid.TryParse(s, out var g) && g != Guid.Empty ? g : (Guid?)null;
    }

    /// <summary>A timestamp column as a <see cref="DateTimeOffset"/>, or <c>null</c>.</summary>
    private static DateTimeOffset? DateOf(JsonElement o, string name)
    {
        var s = Str(o, name);
        // A timestamp without an offset is taken as UTC. For example, "12:00:00" with no zone
        // reads as 12:00 +00:00, not local time.
        return s is not null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTimeOffset?)null;
    }

    /// <summary>
    /// The reason given with <c>"ok": false</c>, or <c>unexpected</c> when none is given;
    /// <c>null</c> for an ordinary answer.
    /// </summary>
    private static string? RefusalReason(JsonElement o) =>
        HasFalse(o, "ok") ? Str(o, "reason") ?? "unexpected" : null;

    /// <summary>
    /// Returns the word if this install knows it, otherwise <c>unexpected</c>; an absent word
    /// stays <c>null</c>.
    /// </summary>
    private static string? KnownOrUnexpected(string? reason) =>
        reason is null ? null : JoinReason.All.Contains(reason) ? reason : "unexpected";

    // ------------------------------------------------------------------
    // Joining
    // ------------------------------------------------------------------

    public async Task<ClaimInvitesResult> ClaimMyInvitesAsync(Guid? inviteId = null)
    {
        // When inviteId is null, p_invite_id is sent as JSON null rather than left out. What the
        // function does with null is its own rule.
        using var reply = await CallAsync("claim_my_invites", new { p_invite_id = inviteId?.ToString() })
            .ConfigureAwait(false);
        if (!reply.Succeeded) return new ClaimInvitesResult(false, reply.Reason);
        if (AsObject(reply.Root) is not { } o) return new ClaimInvitesResult(false, "unexpected");

        // Only a literal true "joined" is success. tenant_id may still be null on success if the
        // server sends a missing or malformed one.
        return Flag(o, "joined")
            ? new ClaimInvitesResult(true, null, GuidOf(o, "tenant_id"), Str(o, "company_name"), Str(o, "invited_by_name"))
            : new ClaimInvitesResult(false, KnownOrUnexpected(Str(o, "reason")) ?? "unexpected");
    }

    public async Task<IReadOnlyList<MyInvite>> ListMyInvitesAsync()
    {
        using var reply = await CallAsync("list_my_invites", null).ConfigureAwait(false);
        var list = new List<MyInvite>();
        // A failed call and a user with no invites both give an empty list here. The caller cannot
        // tell them apart.
        if (!reply.Succeeded || reply.Root.ValueKind != JsonValueKind.Array) return list;
        foreach (var row in reply.Root.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            // An invite without a usable id cannot be claimed by id, so it is dropped rather than
            // shown.
            if (GuidOf(row, "invite_id") is not { } id) continue;
            list.Add(new MyInvite(id, Str(row, "company_name") ?? "", Str(row, "invited_by_name"),
                DateOf(row, "expires_at")));
        }
        return list;
    }

    public async Task<DomainCompanyResult> FindCompanyForMyDomainAsync()
    {
        using var reply = await CallAsync("find_company_for_my_domain", null).ConfigureAwait(false);
        if (!reply.Succeeded) return new DomainCompanyResult(false, null, reply.Reason);
        if (AsObject(reply.Root) is not { } o) return new DomainCompanyResult(false, null, "unexpected");

        // "found" with a blank company_name is treated as not found. Without a server reason this
        // falls back to `no_company`, not `unexpected`.
        return Flag(o, "found") && !string.IsNullOrWhiteSpace(Str(o, "company_name"))
            ? new DomainCompanyResult(true, Str(o, "company_name"))
            : new DomainCompanyResult(false, null, KnownOrUnexpected(Str(o, "reason")) ?? "no_company");
    }

    public async Task<JoinRequestSent> RequestJoinByDomainAsync()
    {
        using var reply = await CallAsync("request_join_by_domain", null).ConfigureAwait(false);
        return ReadRequestSent(reply);
    }

    public async Task<JoinRequestSent> RequestJoinByAdminEmailAsync(string adminEmail)
    {
        // A null address is sent as an empty string, so the server, not this code, refuses it.
        using var reply = await CallAsync("request_join_by_admin_email", new { p_admin_email = adminEmail ?? "" })
            .ConfigureAwait(false);
        return ReadRequestSent(reply);
    }

    private static JoinRequestSent ReadRequestSent(Reply r)
    {
        if (!r.Succeeded) return new JoinRequestSent(false, r.Reason);
        if (AsObject(r.Root) is not { } o) return new JoinRequestSent(false, "unexpected");

        // The refusal is checked before the ok flag. A body with "ok": false and no reason still
        // fails, as `unexpected`.
        if (RefusalReason(o) is { } refusal) return new JoinRequestSent(false, KnownOrUnexpected(refusal));
        // Success needs both ok true and a valid request_id. ok true without an id fails closed.
        return Flag(o, "ok") && GuidOf(o, "request_id") is { } id
            ? new JoinRequestSent(true, null, id, Str(o, "company_name"), Flag(o, "already"))
            : new JoinRequestSent(false, "unexpected");
    }

    public async Task<MyJoinRequestsResult> ListMyJoinRequestsAsync()
    {
        using var reply = await CallAsync("list_my_join_requests", null).ConfigureAwait(false);
        if (!reply.Succeeded) return new MyJoinRequestsResult(false, reply.Reason, Array.Empty<MyJoinRequest>());
        // Unlike ListMyInvitesAsync, a non-array answer is reported as a failure, not as an empty
        // list.
        if (reply.Root.ValueKind != JsonValueKind.Array) return new MyJoinRequestsResult(false, "unexpected", Array.Empty<MyJoinRequest>());

        var list = new List<MyJoinRequest>();
        foreach (var row in reply.Root.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            if (GuidOf(row, "id") is not { } id) continue;
            list.Add(new MyJoinRequest(id,
                Str(row, "route") ?? "",
                Str(row, "status") ?? "",
                DateOf(row, "created_at"), DateOf(row, "expires_at"), DateOf(row, "decided_at"),
                Str(row, "admin_email"), Str(row, "company_name")));
        }
        return new MyJoinRequestsResult(true, null, list);
    }

    public async Task<SimpleResult> CancelMyJoinRequestAsync(Guid? requestId = null)
    {
        using var reply = await CallAsync("cancel_my_join_request", new { p_request_id = requestId?.ToString() })
            .ConfigureAwait(false);
        return ReadSimple(reply);
    }

    // ------------------------------------------------------------------
    // Founding a firm, and running one
    // ------------------------------------------------------------------

    public async Task<CreateCompanyResult> CreateCompanyAsync(string companyName, string fullName)
    {
        using var reply = await CallAsync("create_company", new
        {
            p_company_name = companyName ?? "",
            p_full_name = string.IsNullOrWhiteSpace(fullName) ? null : fullName.Trim(),
            p_product = ProductForNewCompany()
        }).ConfigureAwait(false);
        if (!reply.Succeeded) return new CreateCompanyResult(false, reply.Reason);
        if (AsObject(reply.Root) is not { } o) return new CreateCompanyResult(false, "unexpected");

        // Success hinges on tenant_id alone. "created" false with a tenant_id still succeeds,
        // which means the caller already had a firm rather than having made one.
        return GuidOf(o, "tenant_id") is { } tenant
            ? new CreateCompanyResult(true, null, tenant, GuidOf(o, "company_id"), Flag(o, "created"))
            : new CreateCompanyResult(false, KnownOrUnexpected(Str(o, "reason")) ?? "unexpected");
    }

    public async Task<SimpleResult> EnsureMyOwnerMembershipAsync()
    {
        using var reply = await CallAsync("ensure_my_owner_membership", null).ConfigureAwait(false);
        if (!reply.Succeeded) return new SimpleResult(false, reply.Reason);

        // A structured refusal is read as one; a true payload, NULL or no payload at all reads as
        // success — safe only because the gate behind it is read again on the server, never taken
        // from here.
        if (AsObject(reply.Root) is { } o && RefusalReason(o) is { } refusal)
            return new SimpleResult(false, KnownOrUnexpected(refusal));

        return new SimpleResult(true, null);
    }

    public async Task<ManagerResult> AmICompanyManagerAsync()
    {
        using var reply = await CallAsync("am_i_company_manager", null).ConfigureAwait(false);
        if (!reply.Succeeded) return new ManagerResult(false, false);   // fails closed: never a manager

        // A single scalar answer, possibly wrapped in a one-element array. Anything else is no
        // answer, which is closed.
        var root = reply.Root;
        // PostgREST may wrap the scalar in a one-element array, and this unwraps it. Larger arrays
        // are left as they are and fall to the closed default.
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 1) root = root[0];
        return root.ValueKind switch
        {
            JsonValueKind.True => new ManagerResult(true, true),
            JsonValueKind.False => new ManagerResult(true, false),
            JsonValueKind.String => new ManagerResult(true,
                string.Equals(root.GetString(), "true", StringComparison.OrdinalIgnoreCase)),
            _ => new ManagerResult(false, false)
        };
    }

    public async Task<CreateInvitesResult> CreateInvitesAsync(IReadOnlyList<string> emails)
    {
        using var reply = await CallAsync("create_invites", new { p_emails = emails.ToArray() }).ConfigureAwait(false);
        if (!reply.Succeeded) return new CreateInvitesResult(false, reply.Reason, Array.Empty<InviteOutcome>());
        if (AsObject(reply.Root) is not { } o) return new CreateInvitesResult(false, "unexpected", Array.Empty<InviteOutcome>());

        // A structured refusal discards any partial results sent with it.
        if (RefusalReason(o) is { } refusal) return new CreateInvitesResult(false, KnownOrUnexpected(refusal), Array.Empty<InviteOutcome>());

        var results = new List<InviteOutcome>();
        if (o.TryGetProperty("results", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var row in arr.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var email = Str(row, "email") ?? "";
                var result = Str(row, "result") ?? "";
                // Rows missing either the email or the result word are dropped. invite_id may be
                // null on a kept row.
                if (email.Length > 0 && result.Length > 0) results.Add(new InviteOutcome(email, result, GuidOf(row, "invite_id")));
            }
        return new CreateInvitesResult(true, null, results);
    }

    public async Task<SimpleResult> RevokeInviteAsync(Guid inviteId)
    {
        using var reply = await CallAsync("revoke_invite", new { p_invite_id = inviteId.ToString() }).ConfigureAwait(false);
        return ReadSimple(reply);
    }

    public async Task<TenantInvitesResult> ListTenantInvitesAsync()
    {
        using var reply = await CallAsync("list_tenant_invites", null).ConfigureAwait(false);
        if (!reply.Succeeded) return new TenantInvitesResult(false, reply.Reason, null, null, Array.Empty<TenantInvite>());
        if (AsObject(reply.Root) is not { } o) return new TenantInvitesResult(false, "unexpected", null, null, Array.Empty<TenantInvite>());

        var invites = new List<TenantInvite>();
        if (o.TryGetProperty("invites", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var row in arr.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                // Invites without a valid id are skipped, because revoking needs the id.
                if (GuidOf(row, "id") is not { } id) continue;
                invites.Add(new TenantInvite(id, Str(row, "email") ?? "", Str(row, "state") ?? "",
                    DateOf(row, "created_at"), DateOf(row, "expires_at"), Str(row, "invited_by_name")));
            }
        return new TenantInvitesResult(true, null, Str(o, "company_name"), Str(o, "inviter_name"), invites);
    }

    public async Task<ClaimDomainResult> ClaimMyDomainAsync()
    {
        using var reply = await CallAsync("claim_my_domain", null).ConfigureAwait(false);
        if (!reply.Succeeded) return new ClaimDomainResult(false, reply.Reason);
        if (AsObject(reply.Root) is not { } o) return new ClaimDomainResult(false, "unexpected");

        if (RefusalReason(o) is { } refusal) return new ClaimDomainResult(false, KnownOrUnexpected(refusal));
        return Flag(o, "ok")
            ? new ClaimDomainResult(true, null, Str(o, "domain"), Flag(o, "already"))
            : new ClaimDomainResult(false, "unexpected");
    }

    public async Task<SimpleResult> ReleaseMyDomainAsync()
    {
        using var reply = await CallAsync("release_my_domain", null).ConfigureAwait(false);
        return ReadSimple(reply);
    }

    public async Task<CompanyDomainInfo> GetCompanyDomainAsync()
    {
        using var reply = await CallAsync("get_company_domain", null).ConfigureAwait(false);
        // On failure isPublic is reported as true, matching the rule below that only an explicit
        // false means closed.
        if (!reply.Succeeded) return new CompanyDomainInfo(false, reply.Reason, null, true, Array.Empty<string>());
        if (AsObject(reply.Root) is not { } o) return new CompanyDomainInfo(false, "unexpected", null, true, Array.Empty<string>());

        var claimed = new List<string>();
        if (o.TryGetProperty("claimed_domains", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var d in arr.EnumerateArray())
                if (d.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(d.GetString()))
                    claimed.Add(d.GetString()!);

        // A function that does not say is_public has not said the company is closed — only false
        // says that.
        var isPublic = !(o.TryGetProperty("is_public", out var p) && p.ValueKind == JsonValueKind.False);
        return new CompanyDomainInfo(true, null, Str(o, "owner_domain"), isPublic, claimed);
    }

    public async Task<TenantJoinRequestsResult> ListTenantJoinRequestsAsync()
    {
        using var reply = await CallAsync("list_tenant_join_requests", null).ConfigureAwait(false);
        if (!reply.Succeeded) return new TenantJoinRequestsResult(false, reply.Reason, Array.Empty<TenantJoinRequest>());
        if (reply.Root.ValueKind != JsonValueKind.Array) return new TenantJoinRequestsResult(false, "unexpected", Array.Empty<TenantJoinRequest>());

        var list = new List<TenantJoinRequest>();
        foreach (var row in reply.Root.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            if (GuidOf(row, "id") is not { } id) continue;
            list.Add(new TenantJoinRequest(id,
                Str(row, "requester_name") ?? "", Str(row, "requester_email") ?? "",
                Str(row, "route") ?? "", Str(row, "status") ?? "",
                DateOf(row, "created_at"), DateOf(row, "expires_at"), DateOf(row, "decided_at")));
        }
        return new TenantJoinRequestsResult(true, null, list);
    }

    public async Task<DecideResult> DecideJoinRequestAsync(Guid requestId, bool accept)
    {
        using var reply = await CallAsync("decide_join_request",
            new { p_request_id = requestId.ToString(), p_accept = accept }).ConfigureAwait(false);
        if (!reply.Succeeded) return new DecideResult(false, reply.Reason);
        if (AsObject(reply.Root) is not { } o) return new DecideResult(false, "unexpected");

        // The server's status travels with a refusal as well, so the screen can show, for example,
        // that the request was already decided.
        return RefusalReason(o) is { } refusal
            ? new DecideResult(false, KnownOrUnexpected(refusal), Str(o, "status"))
            : Flag(o, "ok") ? new DecideResult(true, null, Str(o, "status")) : new DecideResult(false, "unexpected");
    }

    private static SimpleResult ReadSimple(Reply r)
    {
        if (!r.Succeeded) return new SimpleResult(false, r.Reason);
        if (AsObject(r.Root) is not { } o) return new SimpleResult(false, "unexpected");
        if (RefusalReason(o) is { } refusal) return new SimpleResult(false, KnownOrUnexpected(refusal));
        // Shared by cancel, revoke and release. Each of them succeeds only on an explicit ok true.
        return Flag(o, "ok") ? new SimpleResult(true, null) : new SimpleResult(false, "unexpected");
    }

    /// <summary>One call's outcome: a reason, or a parsed body.</summary>
    private sealed class Reply : IDisposable
    {
        public string? Reason { get; private init; }
        public JsonElement Root { get; private init; }
        private JsonDocument? _doc;
        /// <summary>
        /// Failed always carries a non-null word, so a failed reply can never read as succeeded.
        /// </summary>
        public bool Succeeded => Reason is null;
        public static Reply Failed(string reason) => new() { Reason = reason };
        public static Reply Parsed(JsonDocument doc)
        {
            var root = doc.RootElement;
            return new Reply { _doc = doc, Root = root };
        }
        /// <summary>
        /// Disposing frees the parsed document and invalidates Root. Every reader copies strings
        /// and values out before its `using` ends.
        /// </summary>
        public void Dispose() => _doc?.Dispose();
    }
}
