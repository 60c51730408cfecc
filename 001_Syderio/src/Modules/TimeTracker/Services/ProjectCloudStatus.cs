using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// The result of one cloud project status change: the outcome and a message that can be shown
    /// to the person who asked for it.
    /// </summary>
    public sealed record ProjectCloudStatusResult(ProjectCloudStatusOutcome Outcome, string Message)
    {
        /// <summary>
        /// Ok counts a no-op as success, so callers treat a project that was already in the target
        /// state as done.
        /// </summary>
        public bool Ok => Outcome == ProjectCloudStatusOutcome.Changed
            || Outcome == ProjectCloudStatusOutcome.AlreadyThere;
    }

    /// <summary>
    /// Sets a cloud project to deactivated or back to active by hand. The rows are read and written
    /// with the signed in user's own access, and the name is found case insensitively.
    ///
    /// The write is a single row written with a condition on the state the cloud row was read as. It
    /// moves only a project that is really deactivated or really active, never one in any other
    /// state, and writes the status together with the deactivated_at column.
    /// </summary>
    public sealed class ProjectCloudStatus
    {
        public const string ActiveStatus = "active";
        public const string DeactivatedStatus = "deactivated";

        private readonly Func<Task<HttpClient>> _http;
        private readonly Guid _tenantId;
        private readonly Func<DateTimeOffset> _now;

        public ProjectCloudStatus(Func<Task<HttpClient>> http, Guid tenantId, Func<DateTimeOffset>? now = null)
        {
            if (tenantId == Guid.Empty) throw new ArgumentException("The company is not known.", nameof(tenantId));
            _http = http;
            _tenantId = tenantId;
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// The signed in user's own access, or null when there is no company or nobody is signed in.
        /// </summary>
        public static ProjectCloudStatus? ForSignedIn(SupabaseClient? supabase)
        {
            // The tenant comes from the ambient context, and an empty one yields null instead of
            // the constructor's exception.
            var tenantId = TenantContext.ReadFilter;
            if (supabase == null || !supabase.IsSignedIn || tenantId == Guid.Empty) return null;
            return new ProjectCloudStatus(async () =>
            {
                // The token is refreshed before each client is built, because every call asks for
                // a new client.
                await supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                return supabase.CreateAuthenticatedHttp();
            }, tenantId);
        }

        /// <summary>One cloud project row with exactly the fields the match needs.</summary>
        public sealed record CloudProjectRow(Guid Id, string Name, string Status);

        /// <summary>Reads the company's projects, name and state, as visible to the signed in user.</summary>
        /// <exception cref="InvalidDataException">The service did not return a list.</exception>
        /// <exception cref="InvalidOperationException">The server refused the read.</exception>
        public async Task<IReadOnlyList<CloudProjectRow>> ListAsync(CancellationToken ct = default)
        {
            using var http = await _http().ConfigureAwait(false);
            using var resp = await http.GetAsync(
                $"/rest/v1/projects?tenant_id=eq.{_tenantId}&select=id,name,status&limit=5000", ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"reading the cloud projects failed (HTTP {(int)resp.StatusCode}).");
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("The cloud project list was not a list.");
            var rows = new List<CloudProjectRow>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Rows without a parseable, non-empty id are dropped, and so are rows with a blank
                // name, so neither can ever be matched.
                if (!e.TryGetProperty("id", out var idEl) || !Guid.TryParse(idEl.GetString(), out var id) || id == Guid.Empty) continue;
                var name = e.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? (nEl.GetString() ?? "").Trim() : "";
                var status = e.TryGetProperty("status", out var sEl) && sEl.ValueKind == JsonValueKind.String
                    ? sEl.GetString() ?? "" : "";
                if (name.Length > 0) rows.Add(new CloudProjectRow(id, name, status));
            }
            return rows;
        }

        /// <summary>
        /// The one cloud project a name means, case insensitively, or null when there are none or
        /// more than one, so a change never lands on the wrong project.
        /// </summary>
        public static CloudProjectRow? UniqueByName(IEnumerable<CloudProjectRow> rows, string? name)
        {
            var key = (name ?? "").Trim();
            if (key.Length == 0) return null;
            // Take(2) is enough to tell one match from several without scanning further.
            var hits = rows.Where(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
            return hits.Count == 1 ? hits[0] : null;
        }

        /// <summary>
        /// Sets the cloud project with this name to deactivated (<paramref name="active"/> false) or
        /// back to active: one GET to find the project, then a PATCH of status and deactivated_at.
        /// </summary>
        public async Task<ProjectCloudStatusResult> SetActiveAsync(string? projectName, bool active,
            CancellationToken ct = default)
        {
            try
            {
                var rows = await ListAsync(ct).ConfigureAwait(false);
                var row = UniqueByName(rows, projectName);
                if (row == null)
                    return new ProjectCloudStatusResult(ProjectCloudStatusOutcome.NotFound,
                        "no single cloud project is called \"" + projectName + "\".");
                return await SetRowAsync(row, active, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                return new ProjectCloudStatusResult(ProjectCloudStatusOutcome.Failed, ex.Message);
            }
        }

        private async Task<ProjectCloudStatusResult> SetRowAsync(CloudProjectRow row, bool active,
            CancellationToken ct)
        {
            var want = active ? ActiveStatus : DeactivatedStatus;
            // The conditional write only moves a row out of the opposite state, so a status
            // changed by someone else between the GET and the PATCH makes the PATCH match no row.
            var from = active ? DeactivatedStatus : ActiveStatus;
            if (string.Equals(row.Status, want, StringComparison.OrdinalIgnoreCase))
                return new ProjectCloudStatusResult(ProjectCloudStatusOutcome.AlreadyThere,
                    $"\"{row.Name}\" is already {want} in the cloud.");
            // A status that is neither active nor deactivated is reported as AlreadyThere, so Ok
            // is true and nothing is written.
            if (!string.Equals(row.Status, from, StringComparison.OrdinalIgnoreCase))
                return new ProjectCloudStatusResult(ProjectCloudStatusOutcome.AlreadyThere,
                    $"\"{row.Name}\" has the cloud status \"{row.Status}\", which is left as it is.");

            // A reactivation clears the deactivation stamp, a deactivation sets it to now.
            var url = $"/rest/v1/projects?id=eq.{row.Id}&tenant_id=eq.{_tenantId}&status=eq.{from}";
            // The stamp is built as a JSON literal: null on reactivation, otherwise a quoted UTC
            // time with milliseconds, such as "2024-03-05T14:07:09.120Z".
            var stampLiteral = active
                ? "null"
                : JsonSerializer.Serialize(
                    _now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            var (code, respBody) = await PatchAsync(url,
                $"{{\"status\":\"{want}\",\"deactivated_at\":{stampLiteral}}}", ct)
                .ConfigureAwait(false);
            // The table has no deactivated_at column, so only the status is written.
            if (code == HttpStatusCode.BadRequest && respBody.Contains("PGRST204", StringComparison.Ordinal)
                && respBody.Contains("deactivated_at", StringComparison.Ordinal))
            {
                (code, respBody) = await PatchAsync(url, "{\"status\":\"" + want + "\"}", ct)
                    .ConfigureAwait(false);
            }
            // A non-2xx reply, including a 400 left from the retry without deactivated_at, is
            // reported as Failed.
            if ((int)code is < 200 or > 299)
                return new ProjectCloudStatusResult(ProjectCloudStatusOutcome.Failed,
                    $"the cloud refused the change of \"{row.Name}\" (HTTP {(int)code}).");
            int changed;
            try
            {
                using var doc = JsonDocument.Parse(respBody);
                // An empty array means the condition matched nothing, because the row was gone,
                // its status had moved or the user may not write it.
                changed = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
            }
            catch (JsonException) { changed = 0; }
            if (changed == 0)
                return new ProjectCloudStatusResult(ProjectCloudStatusOutcome.Failed,
                    "the cloud did not change \"" + row.Name
                    + "\" (no right to change projects, or it changed in the meantime).");
            return new ProjectCloudStatusResult(ProjectCloudStatusOutcome.Changed,
                $"\"{row.Name}\" is now {want} in the cloud.");
        }

        /// <summary>
        /// One authenticated PATCH on the API, returning the status code and the reply body.
        /// </summary>
        private async Task<(HttpStatusCode Code, string Body)> PatchAsync(string url, string json, CancellationToken ct)
        {
            using var http = await _http().ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            // Ask for the updated row back so the reply says how many rows actually changed.
            req.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (resp.StatusCode, respBody);
        }

        // -----------------------------------------------------------------
        // reconciliation with projects.csv
        // -----------------------------------------------------------------

        /// <summary>
        /// Deactivates, in the cloud, every cloud project that projects.csv archives but the cloud
        /// still calls active. Best effort, a cloud problem only skips this round.
        /// </summary>
        public async Task<int> ReconcileArchivedAsync(IEnumerable<SharedProject> csvProjects,
            CancellationToken ct = default)
        {
            try
            {
                var rows = await ListAsync(ct).ConfigureAwait(false);
                int changed = 0;
                foreach (var p in csvProjects.Where(p => !p.Active && !string.IsNullOrWhiteSpace(p.Name)))
                {
                    // a duplicate name across two projects means a person resolves it, never this sweep
                    if (csvProjects.Any(o => o.Active
                            && string.Equals(o.Name.Trim(), p.Name.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                    var row = UniqueByName(rows, p.Name);
                    // Only rows the cloud calls active are touched, so a second run finds nothing
                    // left to change and returns 0.
                    if (row == null || !string.Equals(row.Status, ActiveStatus, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var result = await SetRowAsync(row, false, ct).ConfigureAwait(false);
                    if (result.Outcome == ProjectCloudStatusOutcome.Changed)
                    {
                        changed++;
                        Logger.Info("[ProjectCloudStatus] \"" + row.Name + "\" is archived in projects.csv but was "
                            + "active in the cloud; set to deactivated in the cloud.");
                    }
                    else if (!result.Ok)
                        Logger.Warn("[ProjectCloudStatus] \"" + row.Name + "\" is archived in projects.csv but is still "
                            + "active in the cloud: " + result.Message);
                }
                return changed;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                Logger.Warn("[ProjectCloudStatus] the archived projects could not be checked against the cloud: "
                    + ex.Message);
                return 0;
            }
        }
    }
}
