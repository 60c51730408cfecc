using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>
    /// The live body of <see cref="IOwnerSetupCloud"/> - the calls the set-up
    /// wizard makes against the SAME Supabase the ordinary timesheet sync uses.
    /// </summary>
    public sealed class SupabaseOwnerSetupCloud : IOwnerSetupCloud
    {
        // ---- CONTRACT "Concurrency and time" ------------------------------------
        // Every request made here gives up after this long, so a stuck PostgREST
        // call cannot hold the wizard indefinitely.
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);

        // ---- CONTRACT "Cloud interface" - dependency injection ------------------

        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Read on every call rather than once, so each create uses whoever is signed in at that
        /// moment; null means no signed-in user.
        /// </summary>
        private readonly Func<Guid?> _ownerId;

        public SupabaseOwnerSetupCloud(SupabaseClient supabase, Func<Guid?>? ownerId = null)
        {
            _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
            // Without an override the owner is the session user's id; an id that is not a uuid
            // yields null, which CreateProjectAsync reports as refused.
            _ownerId = ownerId
                ?? (() => Guid.TryParse(_supabase.CurrentUser?.Id, out Guid id) ? id : (Guid?)null);
        }

        /// <summary>
        /// An HTTP client carrying the current session's credentials, with the token
        /// refreshed first when it has lapsed, and the per-call timeout applied.
        /// </summary>
        private async Task<HttpClient> HttpAsync()
        {
            // The token is refreshed before the client is built, so the new credentials end up in
            // its headers.
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            HttpClient http = _supabase.CreateAuthenticatedHttp();
            // Each call gets a new client, so setting Timeout here cannot affect a client already
            // in use.
            http.Timeout = CallTimeout;
            return http;
        }

        // ---- 3 -- RESOLVE the Setup's company, when it has one -------------------

        /// <inheritdoc />
        public async Task<CloudCompany?> ResolveCompanyAsync(
            Guid tenant, string companyName, CancellationToken ct)
        {
            // An empty tenant never reaches the cloud; the filter would match nothing useful.
            if (tenant == Guid.Empty)
            {
                return null;
            }
            try
            {
                using HttpClient http = await HttpAsync().ConfigureAwait(false);

                // ---- CONTRACT "ResolveCompanyAsync": the tenant's companies, matched by name ----
                using (HttpResponseMessage resp = await http.GetAsync(
                    $"/rest/v1/companies?select=id,name&tenant_id=eq.{tenant:D}&limit=20", ct)
                    .ConfigureAwait(false))
                {
                    // A LOST READ IS AN EMPTY ANSWER. Timeout, lapsed token, server
                    // error - same reply as "no company".
                    if (!resp.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    // Read only after a success status; an error body is never parsed as a company
                    // list.
                    string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    Guid? companyId = PickCompany(body, companyName);
                    if (companyId is null)
                    {
                        return null;
                    }

                    // DEPARTMENT: the company's "General", linked only when the cloud
                    // answers with exactly one. A lost read or any other answer leaves it
                    // absent rather than guessing.
                    try
                    {
                        using (HttpResponseMessage dResp = await http.GetAsync(
                            $"/rest/v1/departments?select=id,name&tenant_id=eq.{tenant:D}&company_id=eq.{companyId.Value:D}&name=eq.{Uri.EscapeDataString("General")}&limit=2", ct)
                            .ConfigureAwait(false))
                        {
                            // Stays null on a failed read, so a department lookup failure never loses the
                            // company that was already found.
                            Guid? departmentId = null;
                            if (dResp.IsSuccessStatusCode)
                            {
                                string dBody = await dResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                                // limit=2 is what lets PickSingleId tell "one General" from "several": two
                                // rows come back as a count of 2 and give null.
                                departmentId = PickSingleId(dBody);
                            }
                            return new CloudCompany(companyId.Value, departmentId);
                        }
                    }
                    catch (Exception ex) when ((ex is HttpRequestException
                        || ex is TaskCanceledException
                        || ex is System.IO.IOException) && !ct.IsCancellationRequested)
                    {
                        // A department read lost in transit leaves the department absent.
                        return new CloudCompany(companyId.Value, null);
                    }
                }
            }
            catch (Exception ex) when ((ex is HttpRequestException
                || ex is TaskCanceledException
                || ex is System.IO.IOException) && !ct.IsCancellationRequested)
            {
                // A read lost in transit or to the timeout is the same reply as "no company".
                return null;
            }
        }

        /// <summary>
        /// THE COMPANY MATCH - among the tenant's companies, the one whose name equals
        /// the Setup's Name (trimmed, case-insensitively) when there is exactly one
        /// such; failing that, the tenant's only company when it has exactly one;
        /// otherwise nothing. A body that is not a JSON array, or is unreadable, is
        /// nothing.
        /// <para>
        /// Pure - the pick can be tested on a fixture with no cloud behind it.
        /// </para>
        /// </summary>
        internal static Guid? PickCompany(string? body, string companyName)
        {
            // A null body makes Parse throw ArgumentNullException, not JsonException, so it is not
            // caught here.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body!);
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }
                // Rows without a uuid id are dropped before counting, so they cannot make a single
                // company look like several or spoil a name match.
                List<(Guid? Id, string? Name)> tenant = doc.RootElement.EnumerateArray()
                    .Where(r => r.ValueKind == JsonValueKind.Object)
                    .Select(r => (Id: GuidOf(r, "id"), Name: StrOf(r, "name")))
                    .Where(r => r.Id is not null)
                    .ToList();
                // Two companies that differ only in case or surrounding spaces both match, and
                // that is not treated as a match.
                List<(Guid? Id, string? Name)> wanted = tenant
                    .Where(r => string.Equals(r.Name?.Trim(), companyName.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (wanted.Count == 1)
                {
                    // THE MATCH: the Setup's own Name, once.
                    return wanted[0].Id;
                }
                // Reached also when two rows share the Setup's name; with several companies that
                // still gives null.
                if (tenant.Count == 1)
                {
                    // THE ONLY COMPANY ON FILE - what the cloud already has is the
                    // answer. Never a reason to mint a second "Acme".
                    return tenant[0].Id;
                }
                // No match and several companies: nothing is linked.
                return null;
            }
            catch (JsonException)
            {
                // An unreadable body is an answer about nothing.
                return null;
            }
        }

        /// <summary>
        /// Exactly one uuid in a JSON array body - the "id" of its only element.
        /// Any other count, an unreadable or wrong-shaped body, or an id that is not
        /// a uuid, is nothing.
        /// </summary>
        private static Guid? PickSingleId(string? body)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body!);
                if (doc.RootElement.ValueKind != JsonValueKind.Array
                    || doc.RootElement.GetArrayLength() != 1)
                {
                    return null;
                }
                // A uuid written as a number or any other non-string is null, the same as a
                // missing id.
                return GuidOf(doc.RootElement[0], "id");
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // ---- The RPC's one JSON argument -----------------------------------------

        /// <summary>
        /// The payload for <c>public.create_project_with_team</c>: the request id, the
        /// project name, the company and (possibly null) department, the owner, an
        /// empty member list, and the options object.
        /// </summary>
        internal static string BuildCreatePayload(
            Guid requestId, string name, CloudCompany company, Guid ownerId)
        {
            // The p_ names must match the RPC's parameter names; PostgREST binds a JSON body to
            // arguments by key.
            var payload = new
            {
                p_caller_setup_request_id = requestId,
                p_name = name,
                p_company_id = company.CompanyId,
                // ALWAYS THE KEY - null when no department was resolved.
                p_department_id = company.DepartmentId,
                p_owner_member_id = ownerId,
                p_member_ids = Array.Empty<Guid>(),
                p_options = new { schema_version = 1, caller_has_stake = false },
            };
            // Default options keep the property names exactly as written and write the null
            // department as null.
            return JsonSerializer.Serialize(payload);
        }

        /// <inheritdoc />
        public async Task<CloudCreateResult> CreateProjectAsync(
            Guid requestId, string name, CloudCompany company, CancellationToken ct)
        {
            // EVERY RETRY CARRIES THE SAME OWNER (CONTRACT "1 - THE SIGN-OUTS").
            Guid? owner = _ownerId();
            if (owner is not Guid ownerId)
            {
                // No signed-in user: reported as refused.
                return new CloudCreateResult(
                    CloudCreateKind.Refused,
                    ProjectId: null, SetupRequestId: null, Detail: "not signed in");
            }

            // Built once outside the loop, so a retry sends byte-for-byte the same request id and
            // owner.
            string payload = BuildCreatePayload(requestId, name, company, ownerId);

            // ONE RETRY, and only when the reply is one that might have been written -
            // CONTRACT "The attempt lifecycle": a transport fault, or a 5xx / 408.
            // Never any other 4xx: a name that lost a race is reported as taken, and
            // a plain refusal would not change on a second try.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    using HttpClient http = await HttpAsync().ConfigureAwait(false);
                    using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                    using HttpResponseMessage resp = await http.PostAsync(
                        "/rest/v1/rpc/create_project_with_team", content, ct)
                        .ConfigureAwait(false);
                    // The body is read before the status is checked because the name-taken test
                    // needs it on a 4xx.
                    string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // STATUS TIME. Any success is a made answer whatever MIGHT follow
                    // while parsing it.
                    int status = (int)resp.StatusCode;
                    if (resp.IsSuccessStatusCode)
                    {
                        return ReadCreated(body);
                    }
                    if (status >= 500 || status == 408)
                    {
                        // 5xx and a 408 are reply-lost failures: retried once, then
                        // reported as no answer.
                        if (attempt == 1)
                        {
                            // Retries at once, with no delay, and with a new client and a freshly
                            // refreshed token.
                            continue;
                        }
                        return new CloudCreateResult(
                            CloudCreateKind.Unknown,
                            ProjectId: null, SetupRequestId: null, Detail: $"HTTP {status}");
                    }
                    // Checked only for non-5xx, non-408 replies; a 409 or 400 whose body names the
                    // unique index becomes AlreadyExists rather than Refused.
                    if (IsNameTaken(body))
                    {
                        return new CloudCreateResult(
                            CloudCreateKind.AlreadyExists,
                            ProjectId: null, SetupRequestId: null, Detail: null);
                    }
                    Logger.Info($"[OwnerSetup] create_project_with_team was refused (HTTP {status}).");
                    return new CloudCreateResult(
                        CloudCreateKind.Refused,
                        ProjectId: null, SetupRequestId: null, Detail: $"HTTP {status}");
                }
                catch (Exception ex) when (ex is HttpRequestException
                    || ex is TaskCanceledException
                    || ex is System.IO.IOException)
                {
                    // Timeouts also arrive as TaskCanceledException; checking ct tells a caller's
                    // cancellation apart from the 30 s timeout, which is retried.
                    if (attempt == 2 || ct.IsCancellationRequested)
                    {
                        // CANCELLED is no answer at all - it is rethrown, not reported.
                        ct.ThrowIfCancellationRequested();
                        return new CloudCreateResult(
                            CloudCreateKind.Unknown,
                            ProjectId: null, SetupRequestId: null, Detail: ex.GetType().Name);
                    }
                }
            }

            // Unreachable - the loop above returns on its second pass - but a
            // method that can fall off the end is not allowed to be ill-defined.
            return new CloudCreateResult(
                CloudCreateKind.Unknown,
                ProjectId: null, SetupRequestId: null, Detail: "no answer");
        }

        /// <summary>
        /// A name that lost a race: the body names the
        /// projects_tenant_normalized_name_unique index or carries the unique
        /// violation code "23505".
        /// </summary>
        internal static bool IsNameTaken(string body)
        {
            // Plain substring tests, so the body need not be valid JSON; the quotes around 23505
            // keep it from matching inside other numbers.
            return body.Contains("projects_tenant_normalized_name_unique", StringComparison.Ordinal)
                || body.Contains("\"23505\"", StringComparison.Ordinal);
        }

        /// <summary>
        /// The RPC's answer, worked out: {<c>project_id</c>,
        /// <c>replayed</c>, <c>caller_setup_request_id</c>} is ONE OBJECT, possibly
        /// wrapped as <c>[ {...} ]</c> by PostgREST's array convention, or encoded
        /// once more as a JSON string. A missing or empty <c>project_id</c>, or no
        /// readable answer at all, is refused.
        /// </summary>
        internal static CloudCreateResult ReadCreated(string? body)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "null" : body);
                JsonElement root = doc.RootElement;
                // Only a one-element array is unwrapped; an empty or longer array is refused.
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 1)
                {
                    root = root[0];
                }
                if (root.ValueKind == JsonValueKind.String)
                {
                    // A DOUBLE-ENCODED answer: parse the inner text as the object.
                    using JsonDocument inner = JsonDocument.Parse(root.GetString() ?? "{}");
                    JsonElement innerRoot = inner.RootElement;
                    // Recursion also allows an array or a further string inside; each level is one
                    // layer of encoding less, so it ends.
                    return ReadCreated(innerRoot.GetRawText());
                }
                // An all-zero project id is refused as if it were missing.
                if (root.ValueKind == JsonValueKind.Object
                    && GuidOf(root, "project_id") is Guid projectId
                    && projectId != Guid.Empty)
                {
                    return new CloudCreateResult(
                        root.TryGetProperty("replayed", out JsonElement r)
                        && r.ValueKind == JsonValueKind.True ? CloudCreateKind.Replayed : CloudCreateKind.Created,
                        projectId,
                        GuidOf(root, "caller_setup_request_id"),
                        Detail: null);
                }
                return new CloudCreateResult(
                    CloudCreateKind.Refused,
                    ProjectId: null, SetupRequestId: null,
                    Detail: "no project id in the answer");
            }
            catch (JsonException)
            {
                return new CloudCreateResult(
                    CloudCreateKind.Refused,
                    ProjectId: null, SetupRequestId: null, Detail: "unreadable answer");
            }
        }

        // ---- CONTRACT "Cloud interface" - abandoning an uncommitted Request -------

        /// <inheritdoc />
        public async Task<bool> CompleteSetupRequestAsync(
            Guid requestId, string machine, CancellationToken ct)
        {
            using HttpClient http = await HttpAsync().ConfigureAwait(false);
            // Runs once with no retry; a failure comes back as false, while transport faults and
            // cancellation escape to the caller.
            using var content = new StringContent(JsonSerializer.Serialize(new
            {
                p_caller_setup_request_id = requestId,
                p_machine = SafeMachine(machine),
            }), Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await http.PostAsync(
                "/rest/v1/rpc/complete_project_setup_request", content, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }
            // Accepts true, "true" or True; anything else, including an error object, is false.
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The RPC answers a bare boolean.
            return bool.TryParse(body.Trim().Trim('"'), out bool done) && done;
        }

        /// <summary>
        /// The machine string with control characters removed and trimmed, "this
        /// computer" when nothing is left, and at most 160 characters.
        /// </summary>
        internal static string SafeMachine(string? machine)
        {
            // Control characters are dropped before trimming, so a string of only newlines and
            // spaces becomes "this computer".
            string clean = new string((machine ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (clean.Length == 0)
            {
                clean = "this computer";
            }
            // For example, 200 characters become the first 160, and trailing spaces at the cut are
            // removed, so the result may be shorter than 160.
            return clean.Length <= 160 ? clean : clean[..160].TrimEnd();
        }

        /// <summary>
        /// The folder override written to project_meta: a "generic" starter whose
        /// notes carry <c>{"project_root": absolute}</c>. Serialised with snake-case
        /// names and null members omitted.
        /// </summary>
        internal static string BuildFolderOverride(string absoluteFolder)
        {
            // Snake case turns Starter into starter; the dictionary key project_root is written
            // unchanged because dictionary keys are not renamed.
            JsonSerializerOptions opts = new JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            };
            return JsonSerializer.Serialize(
                new ProjectTemplate { Starter = "generic", Notes = new Dictionary<string, object?> { ["project_root"] = absoluteFolder } },
                opts);
        }

        /// <inheritdoc />
        public async Task<bool> LinkFolderAsync(
            Guid tenant, Guid projectId, string absoluteFolder, CancellationToken ct)
        {
            // Invalid input returns false before a request is made or a token refresh is forced.
            if (tenant == Guid.Empty || projectId == Guid.Empty || string.IsNullOrWhiteSpace(absoluteFolder))
            {
                return false;
            }
            // One attempt; a refusal is reported as false and the caller decides
            // what to tell the user (CONTRACT "Folder linkage").
            using HttpClient http = await HttpAsync().ConfigureAwait(false);
            // Upsert on (tenant_id, project_id); only the status is read.
            http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            // The override is embedded as raw JSON, not as a string, so folder_template_override
            // is stored as an object.
            string body = $$"""
                {"tenant_id":"{{tenant:D}}","project_id":"{{projectId:D}}","folder_template_override":{{BuildFolderOverride(absoluteFolder)}}}
                """;
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await http.PostAsync(
                "/rest/v1/project_meta?on_conflict=tenant_id,project_id", content, ct)
                .ConfigureAwait(false);
            // return=minimal means the success reply has no body, so only the status is used.
            return resp.IsSuccessStatusCode;
        }

        // ---- System.Text.Json helpers --------------------------------------------

        private static Guid? GuidOf(JsonElement o, string name)
        {
            return o.ValueKind == JsonValueKind.Object
                && o.TryGetProperty(name, out JsonElement v)
                && v.ValueKind == JsonValueKind.String
                && Guid.TryParse(v.GetString(), out Guid id)
                    ? id : (Guid?)null;
        }

        private static string? StrOf(JsonElement o, string name)
        {
            return o.ValueKind == JsonValueKind.Object
                && o.TryGetProperty(name, out JsonElement v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString() : null;
        }
    }
}
