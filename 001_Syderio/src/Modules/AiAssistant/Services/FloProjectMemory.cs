/*
 * Tracks which projects have the "pm" role in the cloud project_meta table and maintains Flo's
 * per-project memory files. LoadPmProjectsAsync fills a locked, case-insensitive name cache that
 * IsPmProject reads, so every file-writing entry point refuses until a load has succeeded. Static
 * helpers read, upsert and verify one role row over PostgREST, and ExecuteFloPmRoleWorkflowAsync
 * chains them into read, confirm, write, cache refresh and read-back. File operations first locate
 * the memory folder through DiscoverFloFolderName, which may rename or copy a legacy folder, then
 * append reminders, user notes or summary-guidance rules only at paths FloToolRegistry accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// An instance holds the PM-name cache and the email used as a fallback note author; the role,
    /// folder and copy helpers take all their input as parameters and are static.
    /// </summary>
    public sealed class FloProjectMemory
    {
        /// <summary>
        /// The memory-folder name DiscoverFloFolderName returns unless only a legacy folder exists
        /// and it could not be adopted.
        /// </summary>
        public const string DefaultFloFolderName = "99 Ai";

        /// <summary>
        /// After the default, the legacy names are tried in this order, and the first one whose
        /// folder exists is the one adopted, so the order decides which folder wins when several
        /// exist.
        /// </summary>
        public static readonly string[] FloFolderCandidates = new[] { DefaultFloFolderName, "zz Flo", "zz Flo AI", "Flo Ai" };

        private const string InstructionsFileName = "instructions.md";

        /// <summary>
        /// Fixed at false; it has no setter and depends on no other state.
        /// </summary>
        public static bool DesktopSummaryExecutionEnabled => false;

        /// <summary>
        /// Empty string when the constructor gets null; AppendUserNote uses it as the author when
        /// no name is given.
        /// </summary>
        private readonly string _userEmail;

        public FloProjectMemory(string? userEmail = null)
        {
            _userEmail = userEmail ?? "";
        }

        // ── PM project cache (loaded from project_meta) ───────────────────────
        // The desktop reads project_meta through direct PostgREST so it can
        // resolve the right tenant.
        private readonly HashSet<string> _pmProjectNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both the name set and the loaded flag together, so a reader never sees a cleared
        /// set paired with a flag still saying loaded.
        /// </summary>
        private readonly object _pmLock = new();
        /// <summary>
        /// False until a successful load and again after InvalidatePmProjectCache; while false,
        /// IsPmProject answers false for every name.
        /// </summary>
        private volatile bool _pmCacheLoaded;

        /// <summary>
        /// Builds the full PM project list in at most two requests and replaces the cache only when
        /// every step succeeds. Any malformed, duplicate or missing row fails the whole load and
        /// leaves the previous cache as it was. Names come from the local lookup first, and only
        /// ids it cannot name are fetched from the projects table.
        /// </summary>
        private async Task<PmProjectLoadResult> LoadPmProjectsAsync(CancellationToken ct)
        {
            var result = new List<(string Name, Guid Id)>();
            // Null when no such application object is running, which lands in the unavailable
            // branch below.
            var app = System.Windows.Application.Current as Syderio.App;
            var sb = app?.Supabase;
            var lookup = app?.ProjectNameLookup;
            if (sb == null || !sb.IsSignedIn || lookup == null)
            {
                Logger.Info("[FloProjectMemory] LoadPmProjects — The cloud project-role list is unavailable because Syderio is not signed in or the project list is not ready.");
                return PmProjectLoadResult.Failure(
                    "The cloud project-role list is unavailable because Syderio is not signed in or the project list is not ready.");
            }
            // Guid.Empty means no tenant filter is appended, so the query then covers every PM row
            // the signed-in session can read.
            var tid = Syderio.Services.TenantContext.ReadFilter;
            try
            {
                using var http = sb.CreateAuthenticatedHttp();
                // With tenant T the query reads
                // "/rest/v1/project_meta?flo_role=eq.pm&select=project_id&tenant_id=eq.T"; only
                // project ids are selected because names are resolved afterwards.
                var qs = $"/rest/v1/project_meta" +
                         $"?flo_role=eq.pm&select=project_id" +
                         (tid != Guid.Empty ? $"&tenant_id=eq.{tid}" : "");
                using var resp = await http.GetAsync(qs, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    string body = "";
                    // The error body is only used for the log; a failure to read it must not hide
                    // the status code.
                    try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { }
                    Logger.Warn($"[FloProjectMemory] LoadPmProjects GET → {(int)resp.StatusCode}: {body}");
                    return PmProjectLoadResult.Failure($"The cloud project-role read failed (HTTP {(int)resp.StatusCode}).");
                }
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // Any reply that is not a JSON array, such as an error object, is refused instead
                // of being treated as an empty list.
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return PmProjectLoadResult.Failure("The cloud project-role response was not a list.");

                var resolvedIds = new List<Guid>();
                var seen = new HashSet<Guid>();
                // Each row must be an object with a string project_id that parses as a GUID; one
                // bad row rejects the whole list rather than silently dropping a project from the
                // cache.
                foreach (var row in doc.RootElement.EnumerateArray())
                {
                    if (row.ValueKind != System.Text.Json.JsonValueKind.Object
                        || !row.TryGetProperty("project_id", out var projectIdProp)
                        || projectIdProp.ValueKind != System.Text.Json.JsonValueKind.String
                        || !Guid.TryParse(projectIdProp.GetString(), out var projectId))
                    {
                        return PmProjectLoadResult.Failure("The cloud project-role response contained a malformed project id.");
                    }
                    // HashSet.Add returns false for a repeated id, which is treated as a corrupt
                    // reply.
                    if (!seen.Add(projectId))
                        return PmProjectLoadResult.Failure("The cloud project-role response contained a duplicate project.");
                    resolvedIds.Add(projectId);
                }
                // Ids the local lookup can name go straight into the result; the rest are
                // collected for one batched name query.
                var unresolved = new List<Guid>();
                foreach (var id in resolvedIds)
                {
                    var name = lookup.GetName(id);
                    if (!string.IsNullOrWhiteSpace(name)) result.Add((name, id));
                    else unresolved.Add(id);
                }
                if (unresolved.Count > 0)
                {
                    var unresolvedSet = unresolved.ToHashSet();
                    var returnedIds = new HashSet<Guid>();
                    // PostgREST "in" filter: two unresolved ids A and B give
                    // "?id=in.(A,B)&select=id,name".
                    var idList = string.Join(",", unresolved.Select(g => g.ToString()));
                    var nameUrl = "/rest/v1/projects"
                                  + $"?id=in.({idList})&select=id,name";
                    using var nameResp = await http.GetAsync(nameUrl, ct).ConfigureAwait(false);
                    if (!nameResp.IsSuccessStatusCode)
                        return PmProjectLoadResult.Failure($"The names for {unresolved.Count} PM project(s) could not be read (HTTP {(int)nameResp.StatusCode}).");
                    var nameJson = await nameResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    using var nameDoc = System.Text.Json.JsonDocument.Parse(nameJson);
                    if (nameDoc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                        return PmProjectLoadResult.Failure("The cloud PM-project name response was not a list.");
                    foreach (var row in nameDoc.RootElement.EnumerateArray())
                    {
                        // Every row must carry a parseable id and a non-blank string name, which
                        // keeps blank names out of the cache.
                        if (row.ValueKind != System.Text.Json.JsonValueKind.Object
                            || !row.TryGetProperty("id", out var idProp)
                            || !Guid.TryParse(idProp.GetString(), out var id)
                            || !row.TryGetProperty("name", out var nameProp)
                            || nameProp.ValueKind != System.Text.Json.JsonValueKind.String
                            || string.IsNullOrWhiteSpace(nameProp.GetString()))
                        {
                            return PmProjectLoadResult.Failure("The cloud PM-project name response contained a malformed row.");
                        }
                        // Each returned id must be one that was asked for and appear only once;
                        // with the missing-name count below, the reply must equal the requested
                        // set exactly.
                        if (!unresolvedSet.Contains(id) || !returnedIds.Add(id))
                            return PmProjectLoadResult.Failure("The cloud PM-project name response did not exactly match the requested projects.");
                        result.Add((nameProp.GetString()!, id));
                    }
                    // Counts requested ids the server did not return; e.g. three asked and two
                    // returned gives 1 and fails the load.
                    var missingNames = unresolved.Count(id => !returnedIds.Contains(id));
                    if (missingNames > 0)
                        return PmProjectLoadResult.Failure($"{missingNames} PM project name(s) were missing from the cloud response.");
                }
                // The cache keys on names case-insensitively, so "Alpha" and "ALPHA" for two
                // different projects would collapse into one entry; such a list is refused
                // instead.
                if (result.Select(project => project.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Count)
                    return PmProjectLoadResult.Failure("The cloud project-role response contained duplicate project names.");
                var load = PmProjectLoadResult.Success(result);
                // The cache is only changed here, after every check has passed.
                ApplyPmProjectLoadResult(load);
                return load;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a failed load, so the cache keeps its previous
                // contents.
                return PmProjectLoadResult.Failure("The cloud project-role read was cancelled before it completed.");
            }
            catch (Exception ex)
            {
                Logger.Warn("[FloProjectMemory] LoadPmProjects failed: " + ex.Message);
                return PmProjectLoadResult.Failure("The cloud project-role list could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the whole name set under the lock. A failed load returns before taking the
        /// lock, so the existing names and loaded flag stay as they were.
        /// </summary>
        internal void ApplyPmProjectLoadResult(PmProjectLoadResult load)
        {
            if (!load.Succeeded) return;
            lock (_pmLock)
            {
                _pmProjectNames.Clear();
                foreach (var project in load)
                    _pmProjectNames.Add(project.Name);
                _pmCacheLoaded = true;
            }
        }

        /// <summary>
        /// Clears the names and marks the cache unloaded, so IsPmProject answers false until the
        /// next successful refresh.
        /// </summary>
        internal void InvalidatePmProjectCache()
        {
            lock (_pmLock)
            {
                _pmProjectNames.Clear();
                _pmCacheLoaded = false;
            }
        }

        /// <summary>
        /// Same as a load: the cache is only replaced if the load succeeds.
        /// </summary>
        internal Task<PmProjectLoadResult> RefreshPmProjectCacheAsync(CancellationToken ct = default)
            => LoadPmProjectsAsync(ct);

        /// <summary>
        /// Reloads from the cloud instead of trusting the cache, then checks the name against that
        /// fresh list; the cache is updated as a side effect of a successful load.
        /// </summary>
        internal async Task<PmProjectConfirmationResult> ConfirmPmProjectAsync(string projectName, CancellationToken ct = default)
            => ConfirmPmProjectFromLoad(await LoadPmProjectsAsync(ct).ConfigureAwait(false), projectName);

        /// <summary>
        /// A failed load passes its error through; a successful load with no case-insensitive name
        /// match gives Confirmed with false, Guid.Empty and ""; a match returns the server's id and
        /// its spelling, so asking for "alpha" against ("Alpha", id) yields ("Alpha", id).
        /// </summary>
        internal static PmProjectConfirmationResult ConfirmPmProjectFromLoad(PmProjectLoadResult load, string projectName)
        {
            if (!load.Succeeded) return PmProjectConfirmationResult.Failure(load.Error);
            var match = load.FirstOrDefault(project => string.Equals(project.Name, projectName, StringComparison.OrdinalIgnoreCase));
            // A default tuple has a null name, which no loaded entry has because loaded names are
            // never blank.
            return match == default
                ? PmProjectConfirmationResult.Confirmed(false, Guid.Empty, "")
                : PmProjectConfirmationResult.Confirmed(true, match.ProjectId, match.Name);
        }

        /// <summary>
        /// Answers only from the cache and never starts a load; blank names and an unloaded cache
        /// both give false.
        /// </summary>
        public bool IsPmProject(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName)) return false;
            lock (_pmLock)
            {
                if (_pmCacheLoaded) return _pmProjectNames.Contains(projectName);
            }
            return false;
        }

        public IReadOnlyList<string> PmProjectNames()
        {
            // Returns a copy taken under the lock, so later cache changes don't alter the caller's
            // list.
            lock (_pmLock) return _pmProjectNames.ToList();
        }

        /// <summary>
        /// Reads the single project_meta row for exactly this tenant and project. Succeeded is
        /// false for transport, format or mismatch problems; an empty list is a successful read
        /// with HasRole false; IsPm is true only for the exact lower-case role "pm".
        /// </summary>
        internal static async Task<(bool Succeeded, bool HasRole, bool IsPm, string Error)> ReadProjectFloRoleAsync(
            System.Net.Http.HttpClient http,
            Guid tenantId,
            Guid projectId,
            CancellationToken ct = default)
        {
            if (http == null) return (false, false, false, "The authenticated HTTP client is required.");
            // Empty ids are refused so a missing tenant can never turn into a broader query.
            if (tenantId == Guid.Empty || projectId == Guid.Empty) return (false, false, false, "The tenant or project is missing.");
            try
            {
                // Exact authoritative row for the confirmed tenant AND project.
                // The caller must never substitute a name-only lookup here.
                var url = "/rest/v1/project_meta" +
                          $"?tenant_id=eq.{tenantId}&project_id=eq.{projectId}&select=tenant_id,project_id,flo_role";
                using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
                string body = "";
                // The body is read before the status check so an HTTP error message can include
                // the server's text.
                try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { }
                if (!resp.IsSuccessStatusCode)
                    return (false, false, false, $"The cloud PM-role read failed (HTTP {(int)resp.StatusCode}).{(string.IsNullOrWhiteSpace(body) ? "" : " " + body.Trim())}");
                // An empty body on success is a failure, not "no row"; only an explicit empty
                // array means no row.
                if (string.IsNullOrWhiteSpace(body))
                    return (false, false, false, "The cloud PM-role read returned an empty payload.");
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return (false, false, false, "The cloud PM-role response was not a list.");
                // No row is not an error: Succeeded true and HasRole false, which the workflow
                // below refuses to toggle.
                if (doc.RootElement.GetArrayLength() == 0)
                    return (true, false, false, "No cloud PM-role row exists for this project.");
                if (doc.RootElement.GetArrayLength() != 1)
                    return (false, false, false, "The cloud PM-role response returned more than one row.");
                var row = doc.RootElement[0];
                // The echoed tenant, project and role are checked against the request, so a row
                // for any other project cannot be accepted as this one's.
                if (row.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !row.TryGetProperty("tenant_id", out var tenantProp)
                    || !Guid.TryParse(tenantProp.GetString(), out var rowTenantId)
                    || rowTenantId != tenantId
                    || !row.TryGetProperty("project_id", out var projectProp)
                    || !Guid.TryParse(projectProp.GetString(), out var rowProjectId)
                    || rowProjectId != projectId
                    || !row.TryGetProperty("flo_role", out var roleProp)
                    || roleProp.ValueKind != System.Text.Json.JsonValueKind.String)
                    return (false, false, false, "The cloud PM-role response did not match the requested project.");
                var role = roleProp.GetString();
                if (string.IsNullOrWhiteSpace(role))
                    return (false, false, false, "The cloud PM-role response did not include a role.");
                // Only "pm" and "assistant", compared case-sensitively, are accepted; "PM" or any
                // other value fails the read.
                if (!IsSupportedFloRole(role))
                    return (false, false, false, "The cloud PM-role response contained unsupported role '" + role + "'.");
                return (true, true, string.Equals(role, "pm", StringComparison.Ordinal), "");
            }
            catch (OperationCanceledException) { return (false, false, false, "The cloud PM-role read was cancelled."); }
            catch (System.Text.Json.JsonException ex) { return (false, false, false, "The cloud PM-role response could not be read: " + ex.Message); }
            catch (InvalidOperationException ex) { return (false, false, false, "The cloud PM-role response could not be read: " + ex.Message); }
            catch (Exception ex) { return (false, false, false, ex.Message); }
        }

        /// <summary>
        /// Checks an upsert reply: status 200 or 201 and a JSON array of exactly one object whose
        /// tenant_id, project_id and flo_role equal the request. Returns false with a user-facing
        /// message otherwise; e.g. a 201 with "[]" fails with "did not return exactly one changed
        /// project row".
        /// </summary>
        internal static bool TryValidateFloRoleUpsertResponse(
            int statusCode,
            string? responseJson,
            Guid expectedTenantId,
            Guid expectedProjectId,
            string expectedRole,
            out string error)
        {
            // The requested role is checked first, so an unsupported value is reported as such
            // whatever the server answered.
            if (!IsSupportedFloRole(expectedRole))
            {
                error = "The requested Flo role must be exactly 'pm' or 'assistant'.";
                return false;
            }
            // A 204, which carries no row, is refused here as well, because the echoed row is what
            // confirms the change.
            if (statusCode is not (200 or 201))
            {
                error = $"The database did not confirm the role change (HTTP {statusCode}).{(string.IsNullOrWhiteSpace(responseJson) ? "" : " " + responseJson!.Trim())}";
                return false;
            }
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(responseJson!);
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array
                    || doc.RootElement.GetArrayLength() != 1)
                {
                    error = "The database did not return exactly one changed project row.";
                    return false;
                }
                var row = doc.RootElement[0];
                if (row.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !row.TryGetProperty("tenant_id", out var tenantProp)
                    || !Guid.TryParse(tenantProp.GetString(), out var returnedTenantId)
                    || returnedTenantId != expectedTenantId
                    || !row.TryGetProperty("project_id", out var projectProp)
                    || !Guid.TryParse(projectProp.GetString(), out var returnedProjectId)
                    || returnedProjectId != expectedProjectId
                    || !row.TryGetProperty("flo_role", out var roleProp)
                    || roleProp.ValueKind != System.Text.Json.JsonValueKind.String
                    || !IsSupportedFloRole(roleProp.GetString())
                    || !string.Equals(roleProp.GetString(), expectedRole, StringComparison.Ordinal))
                {
                    error = "The database returned a different project or role, so Flo's PM state was not accepted locally.";
                    return false;
                }
                error = "";
                return true;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
            {
                error = "The database role confirmation could not be read: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Upserts the role row keyed on (tenant_id, project_id), optionally stamping flo_pm_since
        /// with the current UTC time in round-trip format. RequestSent tells the caller whether the
        /// server could have applied the change, which decides whether a failure must be followed
        /// by a read-back.
        /// </summary>
        internal static async Task<(bool Succeeded, bool RequestSent, string Error)> UpsertProjectFloRoleAsync(
            System.Net.Http.HttpClient http,
            Guid tenantId,
            Guid projectId,
            string floRole,
            bool stampFloPmSince,
            CancellationToken ct = default)
        {
            if (http == null) return (false, false, "The authenticated HTTP client is required.");
            if (tenantId == Guid.Empty || projectId == Guid.Empty) return (false, false, "The tenant or project is missing.");
            // Only the two role literals pass, which also keeps the hand-built JSON body below
            // well formed.
            if (!IsSupportedFloRole(floRole)) return (false, false, "The requested Flo role must be exactly 'pm' or 'assistant'.");
            var requestSent = false;
            try
            {
                // These headers live on the caller's client and stay set for its later requests;
                // removing first keeps a single Prefer value when the same client is reused.
                http.DefaultRequestHeaders.Remove("Prefer");
                // merge-duplicates together with on_conflict turns the POST into an upsert, and
                // return=representation makes the server echo the row that
                // TryValidateFloRoleUpsertResponse checks.
                http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates,return=representation");
                var stamp = stampFloPmSince ? $",\"flo_pm_since\":\"{DateTime.UtcNow:o}\"" : "";
                // Example for "pm" with stamping:
                // {"tenant_id":"T","project_id":"P","flo_role":"pm","flo_pm_since":"<UTC time in o
                // format>"}; without stamping the last field is omitted.
                var body = $"{{\"tenant_id\":\"{tenantId}\",\"project_id\":\"{projectId}\",\"flo_role\":\"{floRole}\"{stamp}}}";
                using var content = new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json");
                // Set just before sending, so any exception after this point may follow a request
                // the server already applied.
                requestSent = true;
                using var resp = await http.PostAsync("/rest/v1/project_meta?on_conflict=tenant_id,project_id&select=tenant_id,project_id,flo_role", content, ct).ConfigureAwait(false);
                string detail = "";
                try { detail = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { }
                // A response that fails validation still reports the request as sent, so the
                // caller reads back instead of assuming nothing changed.
                return TryValidateFloRoleUpsertResponse((int)resp.StatusCode, detail, tenantId, projectId, floRole, out var confirmError)
                    ? (true, true, "")
                    : (false, requestSent, confirmError);
            }
            catch (OperationCanceledException)
            {
                return (false, requestSent, requestSent
                    ? "The cloud PM-role write was cancelled; it may have completed on the server."
                    : "The cloud PM-role write was cancelled before a request was sent.");
            }
            catch (Exception ex) { return (false, requestSent, requestSent ? ex.Message + " The request may have completed on the server." : ex.Message); }
        }

        /// <summary>
        /// Exact, case-sensitive match against the only two role values accepted for the table.
        /// </summary>
        private static bool IsSupportedFloRole(string? role)
            => string.Equals(role, "pm", StringComparison.Ordinal)
               || string.Equals(role, "assistant", StringComparison.Ordinal);

        /// <summary>
        /// Outcome of one toggle. WriteAttempted and RequestMayHaveCompleted separate "nothing was
        /// sent" from "the server may have changed"; ReadbackAvailable and FinalIsPm carry the
        /// state read after the write; DisplayedStateWasStale is true when the first read disagreed
        /// with the state the caller displayed.
        /// </summary>
        internal sealed record FloPmRoleWorkflowResult(
            bool Succeeded,
            bool Cancelled,
            bool WriteAttempted,
            bool RequestMayHaveCompleted,
            bool InitialIsPm,
            bool RequestedIsPm,
            bool ReadbackAvailable,
            bool FinalIsPm,
            bool MatchesRequested,
            bool DisplayedStateWasStale,
            string Error);

        /// <summary>
        /// Toggles the role through injected delegates: read the current role, ask confirmAsync
        /// with (requested, initial), write the opposite role, invalidate and refresh the cache,
        /// then read again. Example: displayed true but the read says assistant, so initial is
        /// false, requested is true and the stale flag is true; the user is asked to turn PM on.
        /// </summary>
        internal static async Task<FloPmRoleWorkflowResult> ExecuteFloPmRoleWorkflowAsync(
            Guid tenantId,
            Guid projectId,
            bool displayedIsPm,
            Func<CancellationToken, Task<(bool Succeeded, bool HasRole, bool IsPm, string Error)>> readRoleAsync,
            Func<string, CancellationToken, Task<(bool Succeeded, bool RequestSent, string Error)>> writeRoleAsync,
            Func<bool, bool, Task<bool>> confirmAsync,
            Action invalidateCache,
            Func<CancellationToken, Task> refreshCacheAsync,
            CancellationToken ct = default)
        {
            // Checked first so none of the delegates run for an incomplete target.
            if (tenantId == Guid.Empty || projectId == Guid.Empty)
                return new FloPmRoleWorkflowResult(false, false, false, false, false, false, false, false, false, false, "The tenant or project is missing.");

            (bool Succeeded, bool HasRole, bool IsPm, string Error) before;
            // Cancellation here is reported as Cancelled and other exceptions as plain failures;
            // nothing has been written yet.
            try { before = await readRoleAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return new FloPmRoleWorkflowResult(false, true, false, false, false, false, false, false, false, false, "The current PM role read was cancelled."); }
            catch (Exception ex) { return new FloPmRoleWorkflowResult(false, false, false, false, false, false, false, false, false, false, "The current PM role could not be read: " + ex.Message); }
            // A failed first read stops the workflow; the stale flag compares the IsPm the read
            // returned with what was displayed.
            if (!before.Succeeded)
                return new FloPmRoleWorkflowResult(false, false, false, false, before.IsPm, false, false, false, false, before.IsPm != displayedIsPm, before.Error);

            bool initialIsPm;
            if (before.HasRole)
            {
                initialIsPm = before.IsPm;
            }
            else
            {
                // A project without a role row is refused rather than given a default, because the
                // toggle needs a known starting state.
                return new FloPmRoleWorkflowResult(false, false, false, false, false, false, false, false, false, before.IsPm != displayedIsPm, before.Error);
            }

            // Always the opposite of the server state, not of the displayed state, so a stale
            // display cannot cause the stored value to be written again.
            var requestedIsPm = !initialIsPm;
            bool confirmed;
            try { confirmed = await confirmAsync(requestedIsPm, initialIsPm).ConfigureAwait(false); }
            catch (OperationCanceledException) { return new FloPmRoleWorkflowResult(false, true, false, false, initialIsPm, requestedIsPm, false, false, false, initialIsPm != displayedIsPm, "The PM-role change was cancelled before confirmation."); }
            // A declined confirmation is reported as cancelled, and a token cancelled during the
            // prompt also stops before any write.
            if (!confirmed || ct.IsCancellationRequested)
                return new FloPmRoleWorkflowResult(false, true, false, false, initialIsPm, requestedIsPm, false, false, false, initialIsPm != displayedIsPm, "The PM-role change was cancelled before the write.");

            var writeAttempted = false;
            (bool Succeeded, bool RequestSent, string Error) write;
            try
            {
                // Set before the call so the finally block refreshes the cache even if the
                // delegate throws at once.
                writeAttempted = true;
                // Exceptions from the write are recorded as "request sent", so the code below
                // reads back instead of assuming nothing changed.
                write = await writeRoleAsync(requestedIsPm ? "pm" : "assistant", ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { write = (false, true, "The PM-role write was cancelled; it may have completed on the server."); }
            catch (Exception ex) { write = (false, true, ex.Message + " The request may have completed on the server."); }
            finally
            {
                // The cache is invalidated and refreshed after any write attempt, even a failed or
                // cancelled one, because the server may now hold the new role. The refresh uses
                // CancellationToken.None so a cancelled caller still leaves a current cache;
                // failures are only logged.
                if (writeAttempted)
                {
                    try { invalidateCache(); }
                    catch (Exception ex) { Logger.Warn("[FloProjectMemory] PM cache invalidation failed: " + ex.Message); }
                    // With no refresh delegate only the invalidation runs, so IsPmProject answers
                    // false until a later load.
                    if (refreshCacheAsync != null)
                    {
                        try { await refreshCacheAsync(CancellationToken.None).ConfigureAwait(false); }
                        catch (Exception ex) { Logger.Warn("[FloProjectMemory] PM cache refresh failed: " + ex.Message); }
                    }
                }
            }
            // Only a write delegate that reported RequestSent false reaches here; the server
            // cannot have changed, so no read-back is needed.
            if (!write.RequestSent)
                return new FloProjectMemory.FloPmRoleWorkflowResult(
                    false, false, true, false, initialIsPm, requestedIsPm, false,
                    false, false, initialIsPm != displayedIsPm,
                    string.IsNullOrWhiteSpace(write.Error) ? "No PM-role write request was sent." : write.Error);

            (bool Succeeded, bool HasRole, bool IsPm, string Error) after;
            // Uses CancellationToken.None because once a request may have landed, the reported
            // state must come from the server even if the caller cancelled.
            try { after = await readRoleAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { after = (false, false, false, "The final PM-role read failed: " + ex.Message); }
            // Without a confirmed row the outcome is unknown, so RequestMayHaveCompleted is set
            // and no final state is reported.
            if (!after.Succeeded || !after.HasRole)
                return new FloPmRoleWorkflowResult(false, false, true, true,
                    initialIsPm, requestedIsPm, false, false, false, initialIsPm != displayedIsPm,
                    string.IsNullOrWhiteSpace(after.Error)
                        ? "The write may have completed, but the latest PM role could not be confirmed." 
                        : after.Error);
            var finalIsPm = after.IsPm;
            // Another writer can change the row between the write and the read-back, so the final
            // state is compared with the requested one rather than trusting the write result.
            var matches = finalIsPm == requestedIsPm;
            // When the read-back matches, any message from the write passes through; otherwise the
            // message states the confirmed final state.
            var error = matches
                ? write.Error
                : "Another change may have occurred. The latest confirmed state is " +
                  (finalIsPm ? "Flo is PM" : "Flo is assistant") + ".";
            // Succeeded needs both a validated write and a read-back showing the requested role.
            return new FloProjectMemory.FloPmRoleWorkflowResult(write.Succeeded && matches, false, true, !write.Succeeded || write.RequestSent,
                initialIsPm, requestedIsPm, true, finalIsPm, matches, initialIsPm != displayedIsPm, error ?? "");
        }

        // ── Derive a project code from a project name ─────────────────────────
        // First letter or digit of each word, upper-cased, at most 6 characters;
        // "PROJ" when nothing usable remains.
        public static string DeriveProjectPrefix(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName)) return "PROJ";
            // Splitting "North-West Solar_2" on space, '-', '_' and '/' gives North, West, Solar
            // and 2, so the result is "NWS2"; "(alpha) beta" gives "AB" because leading
            // punctuation is skipped.
            var first = projectName.Split(new[] { ' ', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            foreach (var word in first)
            {
                foreach (var ch in word)
                {
                    // Only the first letter or digit of each word counts; a word with neither adds
                    // nothing.
                    if (char.IsLetterOrDigit(ch)) { sb.Append(char.ToUpperInvariant(ch)); break; }
                }
            }
            var raw = sb.ToString();
            // E.g. "--- ..." leaves only "...", which has no letter or digit, so the result is
            // "PROJ".
            if (raw.Length == 0) raw = "PROJ";
            // "a b c d e f g" builds "ABCDEFG", cut to "ABCDEF".
            if (raw.Length > 6)  raw = raw[..6];
            return raw;
        }

        // ── Discover which memory folder a project already uses ───────────────
        // Older installs used other folder names; the current name is "99 Ai".
        // A pre-existing differently-named folder is adopted and renamed.
        public static string DiscoverFloFolderName(string projectRoot)
        {
            try
            {
                // When the default path can't be resolved the default name is still returned;
                // callers resolve it again and report the error then.
                if (!FloToolRegistry.TryResolveProjectPath(projectRoot, DefaultFloFolderName, false, out var current, out _))
                    return DefaultFloFolderName;
                // An existing default folder always wins, even when legacy folders also exist.
                if (Directory.Exists(current))
                    return DefaultFloFolderName;

                foreach (var name in FloFolderCandidates)
                {
                    if (name == DefaultFloFolderName) continue;
                    // Candidates that FloToolRegistry refuses to resolve are skipped rather than
                    // failing the search.
                    if (!FloToolRegistry.TryResolveProjectPath(projectRoot, name, false, out var candidate, out _)) continue;
                    if (Directory.Exists(candidate))
                    {
                        // Adoption only counts when the default folder now exists; otherwise the
                        // legacy name is returned so callers keep using the folder that holds the
                        // data.
                        if (AdoptFolder(candidate, current) && Directory.Exists(current))
                        {
                            // Only a folder produced by adoption is marked hidden here.
                            EnsureHidden(current);
                            Logger.Info($"[FloProjectMemory] Renamed legacy Flo folder '{name}' → '{DefaultFloFolderName}' under {projectRoot}.");
                            return DefaultFloFolderName;
                        }
                        return name;
                    }
                }
            }
            catch { /* fall back to default */ }
            // Reached when no candidate folder exists or an exception occurred; callers then find
            // the default folder missing and report it.
            return DefaultFloFolderName;
        }

        /// <summary>Mark a directory H (hidden) so it can't confuse the user. Safe to call
        /// repeatedly; never throws (best-effort, e.g. if the folder is owned/elevated).</summary>
        private static void EnsureHidden(string folder)
        {
            try
            {
                // A missing folder is silently skipped.
                if (!Directory.Exists(folder)) return;
                var di = new DirectoryInfo(folder);
                // The flag is only added when missing, and every other attribute is kept.
                if ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    di.Attributes |= FileAttributes.Hidden;
            }
            catch (Exception ex) { Logger.Warn("[FloProjectMemory] EnsureHidden(" + folder + "): " + ex.Message); }
        }

        // ── Folder-rename helper ──────────────────────────────────────────────
        // If a legacy folder exists but the current one doesn't, rename so existing
        // installs upgrade gracefully; otherwise copy and keep the source. Best-effort; never throws.
        private static bool AdoptFolder(string src, string dest)
        {
            try
            {
                // When the source has vanished, for example because another process already moved
                // it, success depends only on whether the destination is there.
                if (!Directory.Exists(src)) return Directory.Exists(dest);
                if (!Directory.Exists(dest))
                {
                    // A move is only tried into an absent destination; if it throws, the copy
                    // below runs instead.
                    try { Directory.Move(src, dest); return true; }
                    catch (Exception ex) { Logger.Warn("[FloProjectMemory] AdoptFolder move failed (" + ex.Message + ") — copying instead."); }
                }
                // A copy never deletes the source, and true means every file was copied and
                // verified.
                if (!CopyDirectoryPreservingSource(src, dest, out var error))
                {
                    Logger.Warn("[FloProjectMemory] AdoptFolder copy was not complete: " + error + ". Source retained.");
                    return false;
                }
                Logger.Info("[FloProjectMemory] AdoptFolder copied and verified every source file; source retained for safety.");
                return true;
            }
            catch (Exception ex) { Logger.Warn("[FloProjectMemory] AdoptFolder: " + ex.Message); return false; }
        }

        /// <summary>
        /// Copies a tree without touching the source, in four passes: check everything first, then
        /// create folders and copy files, then recompare every source file, then check that every
        /// source folder exists at the destination. Any redirected link reported by FloToolRegistry
        /// or ReparseLinks, or a differing existing file, stops it before anything is written;
        /// error names the relative path.
        /// </summary>
        internal static bool CopyDirectoryPreservingSource(string src, string dest, out string error)
        {
            error = "";
            try
            {
                if (!Directory.Exists(src)) { error = "The source folder no longer exists."; return false; }
                if (FloToolRegistry.IsRedirectingPath(src) || ReparseLinks.IsRealLink(src))
                { error = "The source folder is a redirected link."; return false; }
                if (Directory.Exists(dest) && (FloToolRegistry.IsRedirectingPath(dest) || ReparseLinks.IsRealLink(dest)))
                { error = "The destination folder is a redirected link."; return false; }

                // Check pass: nothing is created until every folder and file has passed, so a
                // refused copy leaves the destination as it was.
                foreach (var directory in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
                {
                    if (FloToolRegistry.IsRedirectingPath(directory) || ReparseLinks.IsRealLink(directory))
                    { error = "The source contains a redirected folder: " + Path.GetRelativePath(src, directory); return false; }
                    var target = Path.Combine(dest, Path.GetRelativePath(src, directory));
                    if (Directory.Exists(target)
                        && (FloToolRegistry.IsRedirectingPath(target) || ReparseLinks.IsRealLink(target)))
                    { error = "The destination contains a redirected folder: " + Path.GetRelativePath(src, directory); return false; }
                }
                foreach (var sourceFile in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                {
                    if (FloToolRegistry.IsRedirectingPath(sourceFile)
                        || ReparseLinks.IsRealLink(sourceFile))
                    { error = "The source contains a redirected file: " + Path.GetRelativePath(src, sourceFile); return false; }
                    var target = Path.Combine(dest, Path.GetRelativePath(src, sourceFile));
                    if (File.Exists(target)
                        && (FloToolRegistry.IsRedirectingPath(target) || ReparseLinks.IsRealLink(target)))
                    {
                        error = "The destination contains a redirected file: " + Path.GetRelativePath(src, sourceFile);
                        return false;
                    }
                    // An identical file already at the destination is accepted and kept; a
                    // differing one blocks the whole copy instead of being overwritten.
                    if (File.Exists(target) && !FilesAreIdentical(sourceFile, target))
                    { error = "A different file already exists at the destination: " + Path.GetRelativePath(src, sourceFile); return false; }
                }

                Directory.CreateDirectory(dest);
                // Folders are created separately so empty source folders exist at the destination
                // too.
                foreach (var directory in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(src, directory)));
                foreach (var sourceFile in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(dest, Path.GetRelativePath(src, sourceFile));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Existing identical files are left in place, and overwrite false keeps a file
                    // that appeared after the checks from being replaced; the comparison that
                    // follows rejects any mismatch.
                    if (!File.Exists(target)) File.Copy(sourceFile, target, overwrite: false);
                    if (!FilesAreIdentical(sourceFile, target))
                    { error = "A copied file could not be verified: " + Path.GetRelativePath(src, sourceFile); return false; }
                }
                // Files added to the source after the copy pass have no copy and fail here, as do
                // files changed after they were copied.
                foreach (var sourceFile in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(dest, Path.GetRelativePath(src, sourceFile));
                    if (!File.Exists(target) || !FilesAreIdentical(sourceFile, target))
                    { error = "The source changed while it was being copied: " + Path.GetRelativePath(src, sourceFile); return false; }
                }
                // Empty source folders have no files to compare, so folders are checked on their
                // own.
                foreach (var sourceDirectory in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
                    if (!Directory.Exists(Path.Combine(dest, Path.GetRelativePath(src, sourceDirectory))))
                    { error = "A source folder was not copied: " + Path.GetRelativePath(src, sourceDirectory); return false; }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Compares two files byte for byte: different lengths fail at once; otherwise both are
        /// read in 80 KiB chunks (81,920 bytes) and compared chunk by chunk. FileShare.ReadWrite
        /// lets it open files another process has open for writing.
        /// </summary>
        private static bool FilesAreIdentical(string left, string right)
        {
            var leftInfo = new FileInfo(left);
            var rightInfo = new FileInfo(right);
            if (leftInfo.Length != rightInfo.Length) return false;
            var leftBuffer = new byte[1024 * 80];
            var rightBuffer = new byte[leftBuffer.Length];
            using var leftStream = new FileStream(left, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var rightStream = new FileStream(right, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            while (true)
            {
                var leftRead = leftStream.Read(leftBuffer, 0, leftBuffer.Length);
                var rightRead = rightStream.Read(rightBuffer, 0, rightBuffer.Length);
                // Chunks of different size from the two streams count as a difference.
                if (leftRead != rightRead) return false;
                // Both streams ended together after every chunk matched.
                if (leftRead == 0) return true;
                if (!leftBuffer.AsSpan(0, leftRead).SequenceEqual(rightBuffer.AsSpan(0, rightRead))) return false;
            }
        }

        // ── ADD_REMINDER ──────────────────────────────────────────────────────
        // Appends a structured reminder block to <Folder>\<CODE>_reminders.txt.
        // The format mirrors what the central descriptive generator reads.
        //   triggerDate: first date Flo may fire
        //   recurrence:  once | daily | weekly | monthly
        //   text:        the reminder, free text
        public string AddReminder(string projectName, DateTime triggerDate, string recurrence, string text, Guid confirmedProjectId = default)
        {
            // Only the cache is consulted; a caller holding a confirmed project id still needs a
            // loaded cache that lists this name.
            if (!IsPmProject(projectName))
                return $"Flo isn't PM on \"{projectName}\", so she doesn't maintain a memory folder there.";

            var name   = projectName;
            var code   = DeriveProjectPrefix(name);
            var app    = System.Windows.Application.Current as Syderio.App;
            // The confirmed project id when given, else the id the lookup finds for the name, else
            // Guid.Empty.
            var tenant = confirmedProjectId != Guid.Empty
                ? confirmedProjectId
                : app?.ProjectNameLookup?.TryGetIdByName(name) ?? Guid.Empty;
            // A null root, including when no app object is running, is reported as the project not
            // being on this PC.
            var root   = app?.FolderTemplates?.ResolveProjectRoot(name, tenant);
            if (root == null)
                return $"\"{name}\" isn't on this PC — can't add a reminder until the project folder syncs.";

            var folder = DiscoverFloFolderName(root);
            if (!FloToolRegistry.TryResolveProjectPath(root, folder, false, out var folderFull, out var folderError))
                return "Flo's memory folder is unsafe, so I did not add the reminder: " + folderError;
            // The folder is never created here; only an existing memory folder receives reminders.
            if (!Directory.Exists(folderFull))
            {
                return $"The central server has not built Flo's {folder} memory folder for \"{name}\" yet. Wait for the next scheduled PM pass (normally within about 10 hours), then try again.";
            }

            // Null means "once", and case and surrounding spaces are dropped, so " Weekly "
            // becomes "weekly"; any other value is refused.
            var recurKey = (recurrence ?? "once").Trim().ToLowerInvariant();
            if (recurKey != "once" && recurKey != "daily" && recurKey != "weekly" && recurKey != "monthly")
                return $"Recurrence \"{recurrence}\" not understood. Use one of: once, daily, weekly, monthly.";

            if (string.IsNullOrWhiteSpace(text))
                return "Reminder text can't be empty.";

            // E.g. project "North West Solar" gives code "NWS" and the file "NWS_reminders.txt"
            // inside the discovered folder.
            var fileName = $"{code}_reminders.txt";
            var path = Path.Combine(folder, fileName);
            // The combined path is resolved again, so the file itself, not only its folder, must
            // pass the registry's checks.
            if (!FloToolRegistry.TryResolveProjectPath(root, path, false, out var resolvedPath, out var pathError))
                return "Flo's reminder file is unsafe, so I did not change it: " + pathError;
            try
            {
                // The "N" format gives 32 hex digits without hyphens, so each block gets its own
                // Entry line.
                var entryId = Guid.NewGuid().ToString("N");
                // Lines are joined with "\n" only, and the trigger date is written as
                // year-month-day.
                var block = $"Trigger: {triggerDate:yyyy-MM-dd}\nRecurrence: {recurKey}\nText: {text.Trim()}\nEntry: {entryId}";
                // The header is only written when the file is empty, so it names the project once
                // at the top.
                if (!AppendReminderBlockSafely(resolvedPath, $"{name} - REMINDERS", block, out var appendError))
                    return "Couldn't safely append the reminder, so I have not claimed it was saved: " + appendError;
                // The reply shows the date as "dd MMM yyyy", whose month name follows the current
                // culture.
                return $"Added: {triggerDate:dd MMM yyyy} ({recurKey}) — {text.Trim()}";
            }
            catch (Exception ex)
            {
                Logger.Warn("[FloProjectMemory] AddReminder failed: " + ex.Message);
                return $"Couldn't write the reminder: {ex.Message}";
            }
        }

        /// <summary>
        /// Appends one block under a named mutex for this path, writes the header only into an
        /// empty file, flushes to disk and reads the bytes back before returning true. Returns
        /// false with error on a wait timeout, a read-back mismatch or any exception not retried.
        /// </summary>
        internal static bool AppendReminderBlockSafely(
            string path,
            string header,
            string block,
            out string error)
        {
            error = "";
            // Serialise writers for this one canonical file and fsync the
            // completed block before reporting success.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Path.GetFullPath(path).ToUpperInvariant())));
            // Named from the SHA-256 of the upper-cased full path, so different spellings of one
            // path (case, relative form) share one mutex and the name stays a fixed length;
            // "Local\" scopes it to the current session.
            using var mutex = new Mutex(false, "Local\\SyderioReminder_" + hash);
            var acquired = false;
            try
            {
                // AbandonedMutexException means the previous holder exited without releasing;
                // ownership passes to this thread, so it counts as acquired.
                try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                {
                    error = "Another process kept the reminder file busy for more than 15 seconds.";
                    return false;
                }
                // IOExceptions are retried up to 40 attempts 50 ms apart, about two seconds; on
                // the last attempt the filter fails and the general handler returns false.
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        // FileShare.Read admits readers but no other writer while this block is
                        // appended and read back.
                        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                        stream.Seek(0, SeekOrigin.End);
                        // Example: for an empty file with header "Alpha - REMINDERS" the payload
                        // is "Alpha - REMINDERS\n\n" + block + "\n"; otherwise it is "\n\n" +
                        // block + "\n", leaving a blank line between blocks.
                        var payload = stream.Length == 0
                            ? header.TrimEnd() + "\n\n" + block.Trim() + "\n"
                            : "\n\n" + block.Trim() + "\n";
                        var bytes = Encoding.UTF8.GetBytes(payload);
                        var offset = stream.Position;
                        stream.Write(bytes, 0, bytes.Length);
                        // flushToDisk true asks the OS to write through its cache before the bytes
                        // are read back.
                        stream.Flush(flushToDisk: true);
                        // Seeks back to where this block started and reads exactly its length for
                        // comparison.
                        stream.Position = offset;
                        var verified = new byte[bytes.Length];
                        var totalRead = 0;
                        while (totalRead < verified.Length)
                        {
                            var read = stream.Read(verified, totalRead, verified.Length - totalRead);
                            if (read == 0) break;
                            totalRead += read;
                        }
                        if (totalRead != bytes.Length || !bytes.AsSpan().SequenceEqual(verified))
                        {
                            error = "The appended bytes could not be verified.";
                            return false;
                        }
                        // Only the block just written is compared; earlier content is not read.
                        return true;
                    }
                    catch (IOException ex) when (attempt < 39)
                    {
                        error = ex.Message;
                        Thread.Sleep(50);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return false;
                    }
                }
                return false;
            }
            finally
            {
                // Released only when owned, since releasing a mutex this thread doesn't hold
                // throws.
                if (acquired) mutex.ReleaseMutex();
            }
        }

        // ── APPEND_USER_NOTE ──────────────────────────────────────────────────
        // Appends a stamped note to <Folder>\<CODE>_user-notes.md.
        // This is the *authoritative* human-input file — the central descriptive
        // generator reads it as structured input. The author is the given name,
        // or the signed-in user's email when none is given.
        public string AppendUserNote(string projectName, string note, string authorName, Guid confirmedProjectId = default)
        {
            if (!IsPmProject(projectName))
                return $"Flo isn't PM on \"{projectName}\", so she doesn't maintain a memory folder there.";

            var name = projectName;
            var code = DeriveProjectPrefix(name);
            // Checked after the PM check, so a non-PM project is reported first even for an empty
            // note.
            if (string.IsNullOrWhiteSpace(note))
                return "Note can't be empty.";

            var app    = System.Windows.Application.Current as Syderio.App;
            // The confirmed project id when given, else the id the lookup finds for the name, else
            // Guid.Empty.
            var tenant = confirmedProjectId != Guid.Empty
                ? confirmedProjectId
                : app?.ProjectNameLookup?.TryGetIdByName(name) ?? Guid.Empty;
            var root   = app?.FolderTemplates?.ResolveProjectRoot(name, tenant);
            if (root == null)
                return $"\"{name}\" isn't on this PC — can't write the note until the project folder syncs.";

            var folder = DiscoverFloFolderName(root);
            if (!FloToolRegistry.TryResolveProjectPath(root, folder, false, out var folderFull, out var folderError))
                return "Flo's memory folder is unsafe, so I did not save the note: " + folderError;
            // As with reminders, the memory folder is not created here.
            if (!Directory.Exists(folderFull))
                return $"The central server has not built Flo's {folder} memory folder for \"{name}\" yet — wait for the next scheduled PM pass, then try again.";

            var fileName = $"{code}_user-notes.md";
            var path = Path.Combine(folder, fileName);
            if (!FloToolRegistry.TryResolveProjectPath(root, path, false, out var resolvedPath, out var pathError))
                return "Flo's user-notes file is unsafe, so I did not change it: " + pathError;
            // With no author and no email given to the constructor, the heading shows an empty
            // author.
            var who  = string.IsNullOrWhiteSpace(authorName) ? _userEmail : authorName;
            var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm");
            // The heading is "## " + UTC time as yyyy-MM-dd HH:mm + "Z — " + author, followed by a
            // blank line and the trimmed note.
            var entry = $"## {stamp}Z — {who}\n\n{note.Trim()}\n";

            try
            {
                // Idempotency for approved email→Flo changes: when the prompt
                // carries a "<!-- syderio-change:ID -->" proposal marker already
                // present in the file, the same change was already applied once.
                var markerStart = note.IndexOf("<!-- syderio-change:", StringComparison.Ordinal);
                string? marker = null;
                if (markerStart >= 0)
                {
                    var end = note.IndexOf(" -->", markerStart, StringComparison.Ordinal);
                    // end + 4 covers the four characters of " -->", so the marker runs from "<!--"
                    // through "-->"; without a closing " -->" the marker stays null and the note
                    // is always appended.
                    if (end >= 0) marker = note.Substring(markerStart, end + 4 - markerStart);
                }
                // Reads the whole file for the exact marker; a match returns success without
                // writing, so repeating the same approved change adds nothing.
                if (marker != null && File.Exists(resolvedPath)
                    && File.ReadAllText(resolvedPath).Contains(marker, StringComparison.Ordinal))
                {
                    return $"Saved to {code}_user-notes.md. This approved change was already present.";
                }
                // A new file gets a "# name" title and the scope text before the first entry;
                // later entries are appended after a blank line.
                if (!File.Exists(resolvedPath))
                {
                    const string InitialScope =
                        " — User-curated notes\n\nThese notes are written by the project team via Flo chat. They are the " +
                        "**source of truth** — the central server reads them on every run and incorporates them into the " +
                        "regenerated project files. Append-only. To remove or edit an entry, open this file directly in " +
                        "Word / Notepad.\n\n---\n\n";
                    File.WriteAllText(resolvedPath, $"# {name}{InitialScope}{entry}");
                }
                else
                {
                    // Unlike reminders, this append takes no mutex and is not read back.
                    File.AppendAllText(resolvedPath, "\n" + entry);
                }
                return $"Saved to {code}_user-notes.md. The central Prilebex server will treat it as authoritative context on its next summary run.";
            }
            catch (Exception ex)
            {
                Logger.Warn("[FloProjectMemory] AppendUserNote: " + ex.Message);
                return $"Couldn't write the note: {ex.Message}";
            }
        }

        // ──────────────── instructions.md ──────────────────────────────────
        //
        // A plain-English, human-editable file in Flo's project folder (default
        // 99 Ai) that GUIDES the server's project-summary writer — e.g.
        // "always flag the point of connection as an open risk". It replaces "train
        // Flo line by line in chat" with a file a PM can open, edit, or have Flo
        // append to via "add this instruction:". It does NOT execute anything —
        // it is text the project-summary writer reads and acts on while drafting.

        private static string InstructionsPath(string floFolder)
            => Path.Combine(floFolder, InstructionsFileName);

        /// <summary>Reads the file, creating a clearly-marked default the first time
        /// so the user always has something to edit. Returns the file contents, or
        /// "" if it can't be read.</summary>
        private static string EnsureInstructionsFile(string floFolder, string projectName)
        {
            var path = InstructionsPath(floFolder);
            try
            {
                // Existing content is returned as is, even when the user has removed the sections
                // AppendProjectInstruction looks for.
                if (File.Exists(path)) return File.ReadAllText(path);

                // Unlike the reminder and note paths, this creates the memory folder when it is
                // missing.
                if (!Directory.Exists(floFolder)) Directory.CreateDirectory(floFolder);
                var template = BuildDefaultInstructions(projectName);
                File.WriteAllText(path, template);
                Logger.Info($"[FloProjectMemory] {projectName} — created default instructions.md.");
                return template;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[FloProjectMemory] {projectName} — EnsureInstructionsFile: {ex.Message}");
                // An empty string signals any read or write failure; callers treat blank content
                // as unreadable.
                return "";
            }
        }

        /// <summary>
        /// The default text contains the "## Standing rules" header, the "(none yet)" placeholder
        /// and a "## Hard limits" section, which AppendProjectInstruction relies on to place new
        /// rules.
        /// </summary>
        internal static string BuildDefaultInstructions(string projectName)
        {
            var code = DeriveProjectPrefix(projectName);
            return $@"# Flo — project-summary guidance for ""{projectName}""

This file gives the central PRILEBEX-PC PM service durable guidance for this
project. The service reads it during the scheduled project-summary pass.

## What this guidance can control

- Terminology and names that should be used consistently.
- Topics, risks, claims or decisions that deserve emphasis.
- Cautions, exclusions and preferred summary wording.
- Project-specific facts that help interpret the evidence.

The current summary files use the prefix ""{code}"" where applicable. Source
documents remain untouched; Flo writes only inside the project's memory folder.

## Standing rules

(none yet)

## Hard limits

- This file guides project summaries only. It does not send emails, issue
  invitations, create tasks or reminders, or create a separate schedule.
- It does not change the central server's approximately 10-hour PM cadence.
- It cannot override source evidence, invent facts, or permit access to the
  Personnel, Sensitive or HR areas.
- If a requested instruction needs an unsupported action, Flo must say so and
  leave this file unchanged.
- British English. Plain, professional language.
";
        }

        /// <summary>Returns the project's instructions file content so the assistant
        /// can read it back (and its standing rules apply to its answers).</summary>
        public string GetProjectInstructions(string projectName, Guid confirmedProjectId = default)
        {
            if (!IsPmProject(projectName))
                return $"I'm not PM on \"{projectName}\", so I don't keep a summary-guidance file there.";

            var app    = System.Windows.Application.Current as Syderio.App;
            // Here tenant is a nullable Guid: the confirmed id, the looked-up id or null, which
            // becomes Guid.Empty below.
            var tenant = confirmedProjectId != Guid.Empty ? confirmedProjectId : app?.ProjectNameLookup?.TryGetIdByName(projectName);
            var root   = app?.FolderTemplates?.ResolveProjectRoot(projectName, tenant ?? Guid.Empty);
            if (root == null)
                return $"\"{projectName}\" isn't on this PC right now, so I can't read its instructions.";

            var folder = DiscoverFloFolderName(root);
            if (!FloToolRegistry.TryResolveProjectPath(root, folder, false, out var folderPath, out var folderError))
                return "I can't read the instructions because Flo's memory folder is unsafe: " + folderError;
            // Only the outcome of this check is used; the file is then read through
            // EnsureInstructionsFile, which builds the same path from the resolved folder.
            if (!FloToolRegistry.TryResolveProjectPath(root, Path.Combine(folder, InstructionsFileName), false, out _, out var pathError))
                return "I can't read the instructions because the file is unsafe: " + pathError;

            // May create the default file on first read, so reading instructions can write to
            // disk.
            var content = EnsureInstructionsFile(folderPath, projectName);
            // The appended capability note tells whoever reads the reply that the file drives
            // summaries only.
            if (!string.IsNullOrWhiteSpace(content))
                return content.TrimEnd()
                       + "\n\n---\nCapability note: this file guides the next central project summary. Text in it does not create email, calendar, reminder or scheduled automation.\n";
            return $"I couldn't read my summary guidance for \"{projectName}\".";
        }

        /// <summary>Appends a standing rule to the project's instructions file.
        /// Returns a short status message for Flo to speak back.</summary>
        public string AppendProjectInstruction(string projectName, string rule, Guid confirmedProjectId = default)
        {
            // Empty rules and automation requests are refused before the PM check, so those
            // replies appear even for non-PM projects.
            if (string.IsNullOrWhiteSpace(rule)) return "What rule should I add?";
            if (IsUnsupportedProjectInstructionAutomation(rule))
                return "That asks Flo to create email, calendar, reminder or scheduled automation, which this summary-guidance file cannot do. Nothing was changed.";

            if (!IsPmProject(projectName))
                return $"I'm not PM on \"{projectName}\", so I can't record summary guidance for it.";

            var app    = System.Windows.Application.Current as Syderio.App;
            var tenant = confirmedProjectId != Guid.Empty ? confirmedProjectId : app?.ProjectNameLookup?.TryGetIdByName(projectName);
            var root   = app?.FolderTemplates?.ResolveProjectRoot(projectName, tenant ?? Guid.Empty);
            if (root == null)
                return $"\"{projectName}\" isn't on this PC right now, so I can't update its instructions.";

            var folder = DiscoverFloFolderName(root);
            if (!FloToolRegistry.TryResolveProjectPath(root, folder, false, out var folderPath, out var folderError))
                return "I can't update the instructions because Flo's memory folder is unsafe: " + folderError;
            if (!FloToolRegistry.TryResolveProjectPath(root, Path.Combine(folder, InstructionsFileName), false, out var path, out var pathError))
                return "I can't update the instructions because the file is unsafe: " + pathError;

            // Ensures the file exists for the read below; its return value is not needed.
            EnsureInstructionsFile(folderPath, projectName);

            try
            {
                var text  = File.ReadAllText(path);
                var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd");
                // E.g. rule "Flag the grid connection as a risk" becomes "- Flag the grid
                // connection as a risk  _(added <yyyy-MM-dd>)_" with today's UTC date.
                var bullet = $"- {rule.Trim()}  _(added {stamp})_";

                // Insert into the "## Standing rules" section, after the placeholder.
                const string Header = "## Standing rules";
                var idx = text.IndexOf(Header, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // Strip the "(none yet)" placeholder on first real rule.
                    text = text.Replace("(none yet)", bullet);
                    // This also holds when an identical bullet, the same rule on the same day, is
                    // already present, so nothing is inserted and the file is rewritten unchanged.
                    if (!text.Contains(bullet))
                    {
                        // Insert before "## Hard limits" so the rule stays in the standing rules.
                        var nextSection = text.IndexOf("\n## Hard limits", idx, StringComparison.OrdinalIgnoreCase);
                        if (nextSection < 0) nextSection = text.Length;
                        text = text.Insert(nextSection, $"\n{bullet}\n");
                    }
                }
                else
                {
                    // A file without the header gets a new Standing rules section at its end.
                    text = text + $"\n\n{Header}\n{bullet}\n";
                }

                // The whole file is rewritten with the updated text.
                File.WriteAllText(path, text);
                Logger.Info($"[FloProjectMemory] {projectName} — instruction added: {rule.Trim()}");
                return $"Done — I've added that to the summary guidance for \"{projectName}\". The central server will use it on the next project-summary run.";
            }
            catch (Exception ex)
            {
                Logger.Warn("[FloProjectMemory] AppendProjectInstruction: " + ex.Message);
                return $"Couldn't update my instructions: {ex.Message}";
            }
        }

        /// <summary>
        /// Flags rules that ask for email, calendar, reminder or scheduled delivery. The text is
        /// lower-cased, then either a request phrase matches or a delivery word and a schedule word
        /// both appear. "Remind me on Fridays" matches "remind me"; "send the weekly report" has
        /// "send" and "weekly"; "emphasise daily site diaries" lacks a delivery word and "flag late
        /// email replies" lacks a schedule cue, so both pass.
        /// </summary>
        internal static bool IsUnsupportedProjectInstructionAutomation(string? rule)
        {
            var normalised = (rule ?? "").Trim().ToLowerInvariant();
            // Blank or null rules are never flagged; AppendProjectInstruction rejects empty rules
            // before calling this.
            if (normalised.Length == 0) return false;

            string[] requestSignals =
            {
                "email me", "e-mail me", "send me", "send an email", "send email",
                "always cc", "cc me", "email to:", "email schedule", "calendar invite",
                "create a meeting", "create a reminder", "remind me"
            };
            // These are substring matches, so a phrase inside a longer word also counts, e.g.
            // "resend me" contains "send me".
            if (requestSignals.Any(normalised.Contains)) return true;

            var deliveryVerb = normalised.Contains("email") || normalised.Contains("send")
                || normalised.Contains("deliver") || normalised.Contains("notify");
            var scheduleCue = normalised.Contains("weekly") || normalised.Contains("daily")
                || normalised.Contains("monthly") || normalised.Contains("every monday")
                || normalised.Contains("every tuesday") || normalised.Contains("every wednesday")
                || normalised.Contains("every thursday") || normalised.Contains("every friday");
            // Both cues are needed; either one alone is allowed as ordinary summary guidance.
            return deliveryVerb && scheduleCue;
        }
    }
}
