/*
 * Builds the signed-in user's list of open project-setup requests and sends their outcomes back as
 * RPC calls. GetPendingForUserAsync loads cloud requests first, then the user's project
 * memberships as unique name-to-id pairs, then the project names this user already answered in the
 * legacy responses CSV. A legacy CSV row survives only if its name maps to exactly one membership
 * project, it carries a non-empty request id, and no cloud request already names that project.
 * Complete, decline, snooze and failure calls each need a non-empty RequestId and a signed-in
 * client. Non-success HTTP replies throw, while legacy file errors are logged and keep the rows
 * already read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.TimeTracker.ProjectSetup.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Services
{
    /// <summary>
    /// The user's queue of incomplete project-setup work.  The Supabase work
    /// ledger is authoritative; PendingProjects.csv is read only as a temporary
    /// bridge for older rows.
    /// </summary>
    public sealed class ProjectNotifier
    {
        private readonly string _timesheetsFolder;
        private readonly string _userName;
        /// <summary>
        /// When null or signed out, the cloud queue and membership lookups return empty lists, the
        /// boolean actions return false and RecordFailureAsync does nothing, all without any
        /// network call.
        /// </summary>
        private readonly SupabaseClient? _supabase;

        /// <summary>
        /// Old completion files cannot carry Supabase timestamps or machine
        /// provenance.  This marker lets the new client classify a historical
        /// completion correctly without being deceived by an unrelated note field.
        /// </summary>
        internal const string DeclinedMarker = "Declined, no email for this project on ";

        /// <summary>
        /// Evaluated on each access: the data-location lookup wins, and the plain folder path is
        /// used when ForDataFolder or ReadPath yields null.
        /// </summary>
        private string PendingPath =>
            SyderioDataLocations.ForDataFolder(_timesheetsFolder)?.ReadPath("PendingProjects.csv")
            ?? Path.Combine(_timesheetsFolder, "PendingProjects.csv");

        private string ResponsesPath =>
            SyderioDataLocations.ForDataFolder(_timesheetsFolder)?.ReadPath("ProjectResponses.csv")
            ?? Path.Combine(_timesheetsFolder, "ProjectResponses.csv");

        public ProjectNotifier(string timesheetsFolder, string userName, SupabaseClient? supabase = null)
        {
            _timesheetsFolder = timesheetsFolder;
            _userName = userName;
            _supabase = supabase;
        }

        /// <summary>Ledger work and legacy rows whose current exact Access
        /// membership and cloud project UUID still prove the same project.
        /// A cloud/request duplicate always wins; newly verified disjoint
        /// legacy rows are appended without creating cloud work.</summary>
        public async Task<List<PendingProject>> GetPendingForUserAsync(CancellationToken ct = default)
        {
            // Cloud rows are loaded first so their ProjectIds can exclude legacy rows for the same
            // project, and so they come first in the grouping below.
            var current = await GetCloudRequestsAsync(ct).ConfigureAwait(false);
            HashSet<Guid> known = current.Select(row => row.ProjectId).ToHashSet();
            // An empty map, which is what a signed-out client gets, makes ReadLegacyRows return
            // nothing, so legacy rows appear only alongside a working cloud session.
            var memberships = await GetExactCloudMembershipsAsync(ct).ConfigureAwait(false);
            var responded = ReadLegacyResponses(ResponsesPath, _userName);
            var legacy = ReadLegacyRows(PendingPath, memberships, responded)
                .Where(row => !known.Contains(row.ProjectId));
            current.AddRange(legacy);

            // The key is the request id in "D" form, falling back to the project name only when
            // the id is empty, both case-insensitive. A cloud row and a legacy row sharing request
            // id X form one group, and First() keeps the cloud row because it was added earlier.
            return current
                .GroupBy(row => row.RequestId != Guid.Empty ? row.RequestId.ToString("D")
                             : row.FullProjectName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>Calls the server terminal-completion RPC.</summary>
        public async Task<bool> CompleteAsync(PendingProject request, string machineName,
                                              CancellationToken ct = default)
        {
            if (request.RequestId == Guid.Empty || _supabase?.IsSignedIn != true)
                return false;
            // The result is true only when the server reply parses as true. HTTP failures throw
            // rather than return false.
            return await CallBooleanRpcAsync("complete_project_setup_request",
                new { p_request_id = request.RequestId, p_machine_name = machineName }, ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A bounded, single-line marker keeps a legacy decline row and
        /// allows cloud/legacy deduplication without silently converting it into a
        /// completion.
        /// </summary>
        internal static string DeclinedMachineValue(string machineName)
        {
            // Control characters such as line breaks are removed so the stored value stays on one
            // line, and a null name is treated as empty.
            string cleaned = new string(
                (machineName ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            // An empty or whitespace-only name after cleaning still yields a readable marker
            // instead of a bare prefix.
            if (cleaned.Length == 0) cleaned = "unknown computer";
            string value = DeclinedMarker + cleaned;
            // The marker prefix is 39 characters, so machine names up to 121 characters pass
            // whole. A 150-character name gives 189 characters, is cut to the first 160, and then
            // loses any trailing spaces.
            return value.Length <= 160
                ? value
                : value[..160].TrimEnd();
        }

        /// <summary>Terminal decline through the existing completion RPC.
        /// The bounded machine marker hides this client from the queue without
        /// implying remote work completed.</summary>
        public async Task<bool> DeclineAsync(PendingProject request, string machineName,
                                             CancellationToken ct = default)
        {
            if (request.RequestId == Guid.Empty || _supabase?.IsSignedIn != true)
                return false;
            // The RPC and request id are the same as in CompleteAsync. Only the machine value
            // differs, carrying the decline marker.
            return await CallBooleanRpcAsync("complete_project_setup_request",
                new
                {
                    p_request_id = request.RequestId,
                    p_machine_name = DeclinedMachineValue(machineName)
                }, ct).ConfigureAwait(false);
        }

        /// <summary>Temporarily defers only this exact request for this user.</summary>
        public async Task<bool> SnoozeAsync(PendingProject request, DateTimeOffset until,
                                            CancellationToken ct = default)
        {
            if (request.RequestId == Guid.Empty || _supabase?.IsSignedIn != true)
                return false;
            // The offset is converted to a UTC DateTime, so the serialized time is the same
            // instant whatever offset the caller used.
            return await CallBooleanRpcAsync("snooze_project_setup_request",
                new { p_request_id = request.RequestId, p_until = until.UtcDateTime }, ct)
                .ConfigureAwait(false);
        }

        /// <summary>Records a failure message, truncated to 500 characters.</summary>
        public async Task RecordFailureAsync(PendingProject request, string error,
                                             CancellationToken ct = default)
        {
            if (request.RequestId == Guid.Empty || _supabase?.IsSignedIn != true)
                return;
            // The boolean reply is ignored, but an HTTP failure still throws. An 800-character
            // message sends only its first 500 characters.
            await CallBooleanRpcAsync("record_project_setup_failure",
                new { p_request_id = request.RequestId, p_error = error.Length <= 500 ? error : error[..500] }, ct)
                .ConfigureAwait(false);
        }

        private async Task<List<PendingProject>> GetCloudRequestsAsync(CancellationToken ct)
        {
            if (_supabase?.IsSignedIn != true)
                return new List<PendingProject>();
            // The token is refreshed before the authenticated client is built, so that client
            // carries the current credentials.
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using HttpClient http = _supabase.CreateAuthenticatedHttp();
            // The queue RPC takes no arguments, so an empty JSON object is posted.
            using var payloadContent = new StringContent("{}", Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PostAsync(
                "/rest/v1/rpc/get_my_project_setup_requests", payloadContent, ct).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Project setup queue HTTP {(int)response.StatusCode}: {body}");

            using JsonDocument document = JsonDocument.Parse(body);
            // A JSON value that is not an array is rejected rather than read as an empty queue.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The project setup queue returned an invalid result.");
            var requests = new List<PendingProject>();
            foreach (JsonElement row in document.RootElement.EnumerateArray())
            {
                // One row lacking a valid id, a project_id or a non-blank name fails the whole
                // queue. This is stricter than the membership lookup, which skips bad rows.
                if (!TryGuid(row, "id", out Guid requestId) || !TryGuid(row, "project_id", out Guid projectId)
                    || !row.TryGetProperty("project_name", out JsonElement nameElement)
                    || string.IsNullOrWhiteSpace(nameElement.GetString()))
                    throw new InvalidDataException("A project setup request is missing its identity.");
                string name = nameElement.GetString()!.Trim();
                // A missing manifest leaves a default element of Undefined kind, so every manifest
                // field below reads as an empty string.
                JsonElement manifest = row.TryGetProperty("manifest", out JsonElement m) ? m : default;
                // RequiresLocalRoot is true unless the manifest is an object whose
                // requires_local_root is the JSON literal false. A missing key, null or the string
                // "false" all give true. Recipient is always the current user name, because the
                // RPC returns only this user's requests.
                requests.Add(new PendingProject
                {
                    RequestId = requestId,
                    ProjectId = projectId,
                    FullProjectName = name,
                    ProjectType = ManifestString(manifest, "project_type"),
                    OutlookParentFolder = ManifestString(manifest, "outlook_parent"),
                    OutlookChildFolder = ManifestString(manifest, "outlook_child"),
                    EmailRelativePath = ManifestString(manifest, "email_relative_path"),
                    ProjectRelativePath = ManifestString(manifest, "project_relative_path"),
                    TemplateIdentity = ManifestString(manifest, "template_identity"),
                    FilingSnapshotJson = ManifestRawJson(manifest, "filing_snapshot"),
                    RequiresLocalRoot = manifest.ValueKind != JsonValueKind.Object
                        || !manifest.TryGetProperty("requires_local_root", out JsonElement requires)
                        || requires.ValueKind != JsonValueKind.False,
                    CreatedDate = row.TryGetProperty("created_at", out JsonElement created)
                        ? (created.GetString() ?? "") : "",
                    Recipient = _userName
                });
            }
            return requests;
        }

        private async Task<IReadOnlyDictionary<string, Guid>> GetExactCloudMembershipsAsync(CancellationToken ct)
        {
            // Keys are project names compared case-insensitively, matching how legacy CSV names
            // are looked up.
            var result = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            // A sign-in without a GUID user id also returns the empty map, which disables legacy
            // rows.
            if (_supabase?.IsSignedIn != true
                || !Guid.TryParse(_supabase.CurrentUser?.Id, out Guid userId))
                return result;
            // At most 1000 membership rows are requested, and only project_id is selected.
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using HttpClient http = _supabase.CreateAuthenticatedHttp();
            using HttpResponseMessage membershipResponse = await http.GetAsync(
                $"/rest/v1/project_memberships?user_id=eq.{userId:D}&select=project_id&limit=1000", ct)
                    .ConfigureAwait(false);
            string membershipBody = await membershipResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!membershipResponse.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Could not verify project membership ({(int)membershipResponse.StatusCode}): {membershipBody}");

            using var memberships = JsonDocument.Parse(membershipBody);
            if (memberships.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The project membership list was invalid.");
            // Rows with a missing or empty project_id are dropped, and duplicates are collapsed
            // before the name lookup.
            Guid[] projectIds = memberships.RootElement.EnumerateArray()
                .Select(row => TryGuid(row, "project_id", out Guid id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty).Distinct().ToArray();
            if (projectIds.Length == 0) return result;

            // The ids are joined into one in.(…) filter. Two ids a and b give "id=in.(a,b)".
            string idFilter = string.Join(',', projectIds.Select(id => id.ToString("D")));
            using HttpResponseMessage projectResponse = await http.GetAsync(
                "/rest/v1/projects?id=in.(" + idFilter + ")&select=id,name&limit=1000", ct).ConfigureAwait(false);
            string projectBody = await projectResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!projectResponse.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Could not verify project names ({(int)projectResponse.StatusCode}): {projectBody}");
            using var projects = JsonDocument.Parse(projectBody);
            if (projects.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The cloud project list was invalid.");

            // A name shared by two projects is removed and then blocked. With "Alpha" as id1 and
            // "alpha" as id2, the second TryAdd fails, so the name is removed and marked
            // ambiguous, and any later "ALPHA" is skipped. No legacy row can then match that name.
            var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonElement project in projects.RootElement.EnumerateArray())
            {
                // Malformed project rows are skipped rather than failing the lookup.
                if (!TryGuid(project, "id", out Guid id)
                    || !project.TryGetProperty("name", out JsonElement nameElement)
                    || string.IsNullOrWhiteSpace(nameElement.GetString()))
                    continue;
                string name = nameElement.GetString()!.Trim();
                if (ambiguous.Contains(name)) continue;
                if (!result.TryAdd(name, id))
                {
                    result.Remove(name);
                    ambiguous.Add(name);
                }
            }
            return result;
        }

        private async Task<bool> CallBooleanRpcAsync(string rpc, object payload, CancellationToken ct)
        {
            // Callers check IsSignedIn before calling, so the null-forgiving access relies on that
            // order.
            await _supabase!.EnsureFreshTokenAsync().ConfigureAwait(false);
            using HttpClient http = _supabase.CreateAuthenticatedHttp();
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PostAsync($"/rest/v1/rpc/{rpc}", content, ct).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"{rpc} HTTP {(int)response.StatusCode}: {body}");
            // Both true and "true" count as true. Any other body, including unparseable text or
            // JSON null, gives false.
            return bool.TryParse(body.Trim().Trim('"'), out bool value) && value;
        }

        private static List<PendingProject> ReadLegacyRows(string path,
                                                           IReadOnlyDictionary<string, Guid> exactMemberships,
                                                           IReadOnlySet<string> respondedProjectNames)
        {
            var rows = new List<PendingProject>();
            // Without memberships no legacy name can be verified, so the file is not read at all.
            if (!File.Exists(path) || exactMemberships.Count == 0) return rows;
            try
            {
                string[] lines = File.ReadAllLines(path);
                if (lines.Length == 0) return rows;
                string[] header = ParseCsvLine(lines[0]);
                // The byte-order mark is stripped only when finding this column, because a UTF-8
                // file may carry it in front of the first header. Without this column no rows are
                // read.
                int nameIdx = Array.FindIndex(header, value => value.Trim().TrimStart('\uFEFF')
                    .Equals("FullProjectName", StringComparison.OrdinalIgnoreCase));
                if (nameIdx < 0) return rows;

                // The other columns are optional. A missing one gives -1, which ValueAt turns into
                // an empty string.
                int typeIdx = FindHeader(header, "ProjectType");
                int parentIdx = FindHeader(header, "OutlookParentFolder");
                int childIdx = FindHeader(header, "OutlookChildFolder");
                int createdByIdx = FindHeader(header, "CreatedBy");
                int createdIdx = FindHeader(header, "CreatedDate");
                int managerIdx = FindHeader(header, "ProjectManager");
                int projectIdIdx = FindHeader(header, "ProjectId");
                int requestIdIdx = FindHeader(header, "RequestId");
                foreach (string line in lines.Skip(1).Where(value => !string.IsNullOrWhiteSpace(value)))
                {
                    string[] parts = ParseCsvLine(line);
                    // A row too short to hold the name column is skipped, while shorter optional
                    // columns simply read as empty.
                    if (parts.Length <= nameIdx) continue;
                    string projectName = parts[nameIdx].Trim();
                    // Names this user already accepted or declined are skipped, and so are names
                    // that map to no single membership project.
                    if (respondedProjectNames.Contains(projectName)
                        || !exactMemberships.TryGetValue(projectName, out Guid cloudProjectId))
                        continue;
                    // Rows without their own non-empty request id are skipped, so legacy data
                    // never creates a request that lacks an identity.
                    if (!Guid.TryParse(ValueAt(parts, requestIdIdx), out Guid requestId)
                        || requestId == Guid.Empty)
                        continue;
                    // A parseable legacy ProjectId must equal the cloud id. A missing or
                    // unparseable one is accepted, and the cloud id is used either way.
                    if (Guid.TryParse(ValueAt(parts, projectIdIdx), out Guid legacyProjectId)
                        && legacyProjectId != cloudProjectId) continue;
                    // ProjectRelativePath defaults to the project name because legacy rows carry
                    // no manifest path.
                    rows.Add(new PendingProject
                    {
                        RequestId = requestId,
                        ProjectId = cloudProjectId,
                        FullProjectName = projectName,
                        ProjectType = ValueAt(parts, typeIdx),
                        OutlookParentFolder = ValueAt(parts, parentIdx),
                        OutlookChildFolder = ValueAt(parts, childIdx),
                        CreatedBy = ValueAt(parts, createdByIdx),
                        CreatedDate = ValueAt(parts, createdIdx),
                        ProjectManager = ValueAt(parts, managerIdx),
                        ProjectRelativePath = projectName
                    });
                }
            }
            catch (Exception exception)
            {
                // The catch also covers unreadable or locked files, and rows gathered before the
                // error are still returned.
                Logger.Warn("[ProjectNotifier] legacy queue read: " + exception.Message);
            }
            return rows;
        }

        private static IReadOnlySet<string> ReadLegacyResponses(string path, string userName)
        {
            var responded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Without a user name no response can be attributed, so nothing is excluded.
            if (!File.Exists(path) || string.IsNullOrWhiteSpace(userName)) return responded;
            try
            {
                string[] lines = File.ReadAllLines(path);
                if (lines.Length == 0) return responded;
                string[] header = ParseCsvLine(lines[0]);
                int projectIdx = FindHeader(header, "FullProjectName");
                int userIdx = FindHeader(header, "UserName");
                int responseIdx = FindHeader(header, "Response");
                // All three columns are required, because without any one of them a row cannot be
                // tied to both a user and an outcome.
                if (projectIdx < 0 || userIdx < 0 || responseIdx < 0) return responded;
                foreach (string line in lines.Skip(1).Where(value => !string.IsNullOrWhiteSpace(value)))
                {
                    string[] parts = ParseCsvLine(line);
                    string response = ValueAt(parts, responseIdx);
                    // Only Accepted or Declined rows from this user count. The user name is
                    // trimmed and compared case-insensitively, and any other response value leaves
                    // the project pending.
                    if (ValueAt(parts, userIdx).Equals(userName.Trim(), StringComparison.OrdinalIgnoreCase)
                        && (response.Equals("Accepted", StringComparison.OrdinalIgnoreCase)
                         || response.Equals("Declined", StringComparison.OrdinalIgnoreCase)))
                        responded.Add(ValueAt(parts, projectIdx));
                }
            }
            catch (Exception exception)
            {
                Logger.Warn("[ProjectNotifier] legacy response read: " + exception.Message);
            }
            return responded;
        }

        private static int FindHeader(string[] header, string name)
            => Array.FindIndex(header, value => value.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A negative or out-of-range index gives an empty string, so rows with missing or short
        /// columns read as blank fields.
        /// </summary>
        private static string ValueAt(string[] parts, int index)
            => index >= 0 && index < parts.Length ? parts[index].Trim() : "";

        private static bool TryGuid(JsonElement row, string property, out Guid result)
        {
            result = Guid.Empty;
            // A present, parseable but all-zero GUID also fails, so an empty id never passes as an
            // identity.
            return row.TryGetProperty(property, out JsonElement value)
                && Guid.TryParse(value.GetString(), out result) && result != Guid.Empty;
        }

        /// <summary>
        /// A JSON null value gives an empty string, just like a missing property or a non-object
        /// manifest.
        /// </summary>
        private static string ManifestString(JsonElement manifest, string property)
            => manifest.ValueKind == JsonValueKind.Object && manifest.TryGetProperty(property, out JsonElement value)
                ? (value.GetString() ?? "") : "";

        /// <summary>
        /// Only object or array values keep their raw JSON text. Scalars and missing values give an
        /// empty string.
        /// </summary>
        private static string ManifestRawJson(JsonElement manifest, string property)
            => manifest.ValueKind == JsonValueKind.Object
               && manifest.TryGetProperty(property, out JsonElement value)
               && (value.ValueKind == JsonValueKind.Object || value.ValueKind == JsonValueKind.Array)
                ? value.GetRawText() : "";

        /// <summary>Minimal RFC 4180 single-line parser, including embedded commas and doubled quotes.</summary>
        internal static string[] ParseCsvLine(string line)
        {
            var fields = new List<string>();
            bool inQuotes = false;
            var current = new StringBuilder();
            // Quote characters are never copied as-is. They either toggle quoting or, when doubled
            // inside quotes, add one literal quote.
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside quotes, "" stands for one quote. For example, "a""b",c parses to a"b
                    // and c.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        // A quote anywhere else toggles the state, including one in the middle of
                        // an unquoted field.
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    // Only commas outside quotes end a field, so "x,y" stays a single field.
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last field is always added, so "a," gives "a" and "", and an empty line gives
            // one empty field.
            fields.Add(current.ToString());
            return fields.ToArray();
        }
    }
}
