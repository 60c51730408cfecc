/*
 * Reads and writes cloud project-membership rows over a REST API reached through the signed-in
 * SupabaseClient. Read methods refresh the token, open an authenticated HttpClient, fetch JSON
 * lists with ReadListAsync and filter them on the client. The add-only Ensure* paths load one
 * CloudSnapshot (projects by name, assignable profiles by name, existing pairs), turn names or
 * local ids into MembershipPair values, keep the pairs that ComputeMissing finds absent, and write
 * them through InsertMissingAsync. SynchronizeProjectAssignmentsAsync instead sends profile-id
 * arrays to a server RPC and only maps the counts it returns. The internal static helpers hold the
 * matching rules and touch no network or instance state.
 */
using Syderio.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Models;

namespace Syderio.Services
{
    /// <summary>
    /// Keeps Cloud public.project_memberships rows in step with the project
    /// assignments the caller supplies. The Ensure* methods are additive only;
    /// SynchronizeProjectAssignmentsAsync reconciles ordinary project Users.
    /// </summary>
    public sealed class ProjectMembershipSync
    {
        /// <summary>
        /// Supplies sign-in state, the current user id, token refresh and authenticated HttpClient
        /// instances; every network call in the class goes through it.
        /// </summary>
        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Stamped on each inserted row as tenant_id. Guid.Empty is not rejected here; it makes
        /// InsertMissingAsync and DeleteOrdinaryMembershipsAsync throw NoCompanyException, but only
        /// when they have rows to write.
        /// </summary>
        private readonly Guid _tenantId;
        /// <summary>
        /// One shared options instance for all reads and writes: property names match regardless of
        /// case on read, and null properties are left out of serialized payloads.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Stores both values without validation, so a bad tenant id only surfaces when the first
        /// write is attempted.
        /// </summary>
        public ProjectMembershipSync(SupabaseClient supabase, Guid tenantId)
        {
            _supabase = supabase;
            _tenantId = tenantId;
        }

        public async Task<IReadOnlyList<ProjectAssignablePerson>> LoadAssignableStaffAsync(
            CancellationToken ct = default)
        {
            // Signed-out callers get an empty list and no request is made.
            if (!_supabase.IsSignedIn)
                return Array.Empty<ProjectAssignablePerson>();

            // The token is refreshed once before the client is created, so both parallel reads
            // below carry the same fresh token.
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            // Both requests start before either is awaited and share one HttpClient; each list is
            // capped at 500 rows by the server filter.
            var staffTask = ReadListAsync<CloudStaffRow>(
                http,
                "/rest/v1/staff?select=profile_id,name,email,active" +
                "&profile_id=not.is.null&active=is.true&limit=500",
                ct);
            var profilesTask = ReadListAsync<CloudProfileRow>(
                http,
                "/rest/v1/profiles?select=id,status,deactivated_at" +
                "&status=eq.active&deactivated_at=is.null&limit=500",
                ct);
            // If either read throws, the exception surfaces here; after WhenAll both tasks have
            // completed, so reading Result below does not block.
            await Task.WhenAll(staffTask, profilesTask).ConfigureAwait(false);

            // The server already filters to active rows, but FilterAssignableStaff applies the
            // full rule again, including the cross-check that the staff row's profile is itself
            // active.
            return FilterAssignableStaff(
                staffTask.Result.Select(ToAssignableStaffSource),
                profilesTask.Result.Select(ToAssignableProfileSource));
        }

        /// <summary>Same eligibility source as LoadAssignableStaffAsync.</summary>
        public Task<IReadOnlyList<ProjectAssignablePerson>> ListAssignableEmployeesAsync(
            CancellationToken ct = default) => LoadAssignableStaffAsync(ct);

        /// <summary>
        /// Current project rows visible to the signed-in user, reduced to
        /// their id and trimmed name.
        /// </summary>
        public async Task<IReadOnlyList<ProjectCloudReference>> ListCloudProjectsAsync(
            CancellationToken ct = default)
        {
            if (!_supabase.IsSignedIn)
                return Array.Empty<ProjectCloudReference>();

            // Same refresh-then-create order as the other read methods; the list is capped at 1000
            // projects.
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            var rows = await ReadListAsync<CloudProjectRow>(
                http,
                "/rest/v1/projects?select=id,name&limit=1000", ct);

            // Rows with an empty id or blank name are dropped. Two projects with the same name
            // both stay here, unlike the snapshot map, which keeps only the first per name.
            return rows
                .Where(row => row.Id != Guid.Empty
                              && !string.IsNullOrWhiteSpace(row.Name))
                .Select(row => new ProjectCloudReference(row.Id, row.Name!.Trim()))
                .ToList();
        }

        /// <summary>
        /// Project ids of the active, unrevoked PM assignment rows of the
        /// signed-in user.
        /// </summary>
        public async Task<IReadOnlySet<Guid>> ListMyPmProjectIdsAsync(
            CancellationToken ct = default)
        {
            // A missing current user or an id that is not a Guid yields an empty set instead of an
            // error.
            if (!_supabase.IsSignedIn ||
                !Guid.TryParse(_supabase.CurrentUser?.Id, out var userId))
                return new HashSet<Guid>();

            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            // Only project_id is selected, so UserId stays Guid.Empty in these rows; the user
            // filter lives in the query.
            var rows = await ReadListAsync<CloudPmAssignmentRow>(
                http,
                "/rest/v1/syderio_role_assignments" +
                $"?user_id=eq.{userId}&role=eq.pm&revoked_at=is.null" +
                "&project_id=not.is.null&select=project_id&limit=1000",
                ct);

            // The set collapses several assignment rows for the same project into one id.
            return rows
                .Where(row => row.ProjectId != Guid.Empty)
                .Select(row => row.ProjectId)
                .ToHashSet();
        }

        /// <summary>
        /// Profile ids of active, unrevoked PM assignees for one cloud project.
        /// </summary>
        public async Task<IReadOnlySet<Guid>> ListProjectPmProfileIdsAsync(
            Guid projectId, CancellationToken ct = default)
        {
            // An empty project id returns an empty set without a request.
            if (!_supabase.IsSignedIn || projectId == Guid.Empty)
                return new HashSet<Guid>();

            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            // The list is capped at 100 PM rows for the project.
            var rows = await ReadListAsync<CloudPmAssignmentRow>(
                http,
                "/rest/v1/syderio_role_assignments" +
                $"?project_id=eq.{projectId}&role=eq.pm&revoked_at=is.null" +
                "&user_id=not.is.null&select=user_id,project_id&limit=100",
                ct);

            // Rows are checked again against the requested project; a row with an empty user id is
            // skipped.
            return rows
                .Where(row => row.ProjectId == projectId
                              && row.UserId != Guid.Empty)
                .Select(row => row.UserId)
                .ToHashSet();
        }

        /// <summary>
        /// Lists every membership row of one project with its role, whatever that role is; a null
        /// role becomes an empty string.
        /// </summary>
        public async Task<IReadOnlyList<ProjectMembershipReference>>
            ListProjectMembershipsAsync(Guid projectId,
                CancellationToken ct = default)
        {
            if (!_supabase.IsSignedIn || projectId == Guid.Empty)
                return Array.Empty<ProjectMembershipReference>();

            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            var rows = await ReadListAsync<CloudMembershipRow>(
                http,
                "/rest/v1/project_memberships" +
                $"?project_id=eq.{projectId}" +
                "&select=user_id,project_id,role&limit=1000",
                ct);

            // Rows with an empty user id or another project id are left out.
            return rows
                .Where(row => row.UserId != Guid.Empty
                              && row.ProjectId == projectId)
                .Select(row => new ProjectMembershipReference(
                    row.UserId, row.Role ?? ""))
                .ToList();
        }

        /// <summary>
        /// Adds missing User rows linking one employee to the cloud projects that match their local
        /// project ids by name. The result holds, in order, rows added, rows already present,
        /// entries unmapped and an optional message.
        /// </summary>
        public async Task<ProjectMembershipSyncResult> EnsureEmployeeAssignmentsAsync(
            string employeeName,
            IEnumerable<int> assignedProjectIds,
            IEnumerable<SharedProject> localProjects,
            CancellationToken ct = default)
        {
            // A blank employee name takes the same early return as a signed-out session, with all
            // counts zero.
            if (!_supabase.IsSignedIn || string.IsNullOrWhiteSpace(employeeName))
                return new ProjectMembershipSyncResult(0, 0, 0, "Not signed in.");

            var snapshot = await LoadSnapshotAsync(ct).ConfigureAwait(false);
            // The snapshot map compares names ignoring case, against the trimmed input. An
            // employee with no assignable profile is reported as one unmapped entry, whatever
            // number of projects was passed.
            if (!snapshot.ProfileByName.TryGetValue(employeeName.Trim(), out var profileId))
                return new ProjectMembershipSyncResult(
                    0, 0, 1, $"{employeeName} has no active Syderio login.");

            // Grouping by id first keeps ToDictionary from throwing on duplicate local ids; the
            // first project's name wins.
            var localNamesById = localProjects
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);

            var desired = new List<MembershipPair>();
            int unmapped = 0;
            // Local ids are deduplicated. An id is unmapped when it is unknown locally or its
            // local name matches no cloud project name.
            foreach (var localId in assignedProjectIds.Distinct())
            {
                if (!localNamesById.TryGetValue(localId, out var projectName) ||
                    !snapshot.ProjectByName.TryGetValue(projectName, out var projectId))
                {
                    unmapped++;
                    continue;
                }
                desired.Add(new MembershipPair(profileId, projectId));
            }

            // Worked case: ids {1,2,3}, 3 unmapped, 1 and 2 map to cloud projects A and B, and a
            // row for A exists. Then desired is 2, missing is 1, added is 1, already present is
            // 2−1=1 and unmapped is 1.
            var missing = ComputeMissing(desired, snapshot.Existing);
            var added = await InsertMissingAsync(missing, ct).ConfigureAwait(false);
            return new ProjectMembershipSyncResult(
                added, desired.Count - missing.Count, unmapped, null);
        }

        /// <summary>
        /// Add-only project fan-out by employee name. It never deletes.
        /// </summary>
        public async Task<ProjectMembershipSyncResult> EnsureProjectAssignmentsAsync(
            Guid projectId,
            IEnumerable<string> selectedEmployeeNames,
            CancellationToken ct = default)
        {
            if (!_supabase.IsSignedIn)
                return new ProjectMembershipSyncResult(0, 0, 0, "Not signed in.");
            // Checked after the sign-in test, so a signed-out caller always sees "Not signed in."
            // first.
            if (projectId == Guid.Empty)
                return new ProjectMembershipSyncResult(0, 0, 0,
                    "Project id is required.");

            var snapshot = await LoadSnapshotAsync(ct).ConfigureAwait(false);
            // Hands the loaded snapshot to the shared private overload, which plans and inserts.
            return await EnsureProjectAssignmentsAsync(
                projectId, selectedEmployeeNames, snapshot, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolve employee names to active Syderio profile ids. Names with no
        /// match or more than one match are reported as failures; nothing is
        /// written.
        /// </summary>
        public async Task<ProjectProfileResolution> ResolveExactProfilesAsync(
            IEnumerable<string> employeeNames,
            CancellationToken ct = default)
        {
            // Even the signed-out case returns a case-insensitive map, so callers can look up
            // names the same way on every path.
            if (!_supabase.IsSignedIn)
                return new ProjectProfileResolution(
                    new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase),
                    ["Syderio is not signed in."]);

            // Blank names are dropped and the rest trimmed and deduplicated ignoring case; the
            // first spelling seen becomes the key in the result.
            var requested = employeeNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // LoadAssignableStaffAsync already keeps one entry per profile id, so several entries
            // under one name mean different profiles.
            var staff = await LoadAssignableStaffAsync(ct).ConfigureAwait(false);
            // Groups by trimmed name ignoring case, so "Ana Ruiz" and "ana ruiz " land in one
            // group.
            var matchesByName = staff
                .GroupBy(person => person.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToList(),
                    StringComparer.OrdinalIgnoreCase);

            var resolved = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var failures = new List<string>();
            foreach (var name in requested)
            {
                // GroupBy never yields an empty group, so in practice only a missing name reaches
                // this failure.
                if (!matchesByName.TryGetValue(name, out var matches) || matches.Count == 0)
                {
                    failures.Add($"{name} does not have an active Syderio login.");
                    continue;
                }
                // Example: "Ana Ruiz" matching two entries with profile ids P1 and P2 gives a
                // distinct count of 2, so it is reported and left out of the resolved map.
                if (matches.Select(match => match.ProfileId).Distinct().Count() != 1)
                {
                    failures.Add($"{name} matches more than one active Syderio login.");
                    continue;
                }
                // Only names with exactly one distinct profile id are resolved.
                resolved[name] = matches[0].ProfileId;
            }
            return new ProjectProfileResolution(resolved, failures);
        }

        /// <summary>
        /// Resolve the cloud project by name and add the missing rows for the
        /// selected employees. It never deletes.
        /// </summary>
        public async Task<ProjectMembershipSyncResult> EnsureProjectAssignmentsAsync(
            string projectName,
            IEnumerable<string> selectedEmployeeNames,
            CancellationToken ct = default)
        {
            if (!_supabase.IsSignedIn)
                return new ProjectMembershipSyncResult(0, 0, 0, "Not signed in.");
            if (string.IsNullOrWhiteSpace(projectName))
                return new ProjectMembershipSyncResult(0, 0, 0,
                    "Project name is required.");

            var snapshot = await LoadSnapshotAsync(ct).ConfigureAwait(false);
            // The trimmed name is matched ignoring case; when several cloud projects share that
            // name, the snapshot map already holds the first one returned.
            if (!snapshot.ProjectByName.TryGetValue(projectName.Trim(), out var projectId))
                return new ProjectMembershipSyncResult(
                    0, 0, 0, $"Cloud project '{projectName.Trim()}' was not found.");

            return await EnsureProjectAssignmentsAsync(
                projectId, selectedEmployeeNames, snapshot, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared tail of both public project overloads: it plans from names, inserts only the
        /// pairs that are not yet present, and reads the snapshot without changing it.
        /// </summary>
        private async Task<ProjectMembershipSyncResult> EnsureProjectAssignmentsAsync(
            Guid projectId, IEnumerable<string> selectedEmployeeNames,
            CloudSnapshot snapshot, CancellationToken ct)
        {
            var plan = BuildProjectScopedPlan(
                projectId, selectedEmployeeNames, snapshot.ProfileByName);

            // Desired pairs are already unique per profile here, so already present is just the
            // planned count minus the pairs still missing.
            var missing = ComputeMissing(plan.Desired, snapshot.Existing);
            var added = await InsertMissingAsync(missing, ct).ConfigureAwait(false);
            return new ProjectMembershipSyncResult(
                added, plan.Desired.Count - missing.Count, plan.Unmapped, null);
        }

        /// <summary>
        /// Reconcile the visible ordinary project Users through the
        /// sync_project_user_memberships RPC, which takes profile-id arrays
        /// rather than names.
        /// </summary>
        public async Task<ProjectMembershipReconcileResult> SynchronizeProjectAssignmentsAsync(
            Guid projectId,
            IEnumerable<Guid> visibleProfileIds,
            IEnumerable<Guid> selectedProfileIds,
            CancellationToken ct = default)
        {
            // Unlike the Ensure* paths, this method can remove rows; all decisions are made by the
            // server RPC, and nothing here reads the existing memberships.
            if (!_supabase.IsSignedIn)
                return new ProjectMembershipReconcileResult(
                    0, 0, 0, 0, 0, "Not signed in.");
            if (projectId == Guid.Empty)
                return new ProjectMembershipReconcileResult(
                    0, 0, 0, 0, 0, "Project id is required.");
            // Empty ids are stripped and duplicates removed before sending; the arrays may still
            // be empty, and are then sent as they are.
            var visibleIds = visibleProfileIds
                .Where(id => id != Guid.Empty).Distinct().ToArray();
            var selectedIds = selectedProfileIds
                .Where(id => id != Guid.Empty).Distinct().ToArray();

            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            // The property names become the JSON keys the RPC receives as named parameters.
            var payload = new
            {
                p_project_id = projectId,
                p_visible_profile_ids = visibleIds,
                p_selected_profile_ids = selectedIds,
            };
            using var content = new StringContent(
                JsonSerializer.Serialize(payload, Json), Encoding.UTF8,
                "application/json");
            // The relative RPC path resolves against the client's base address.
            using var resp = await http.PostAsync(
                "/rest/v1/rpc/sync_project_user_memberships",
                content, ct).ConfigureAwait(false);
            // The body is read before the status check so that an error message can include the
            // server's reply.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"project membership sync HTTP {(int)resp.StatusCode}: {body}");
            // A JSON null body deserializes to null and is treated as an error rather than as zero
            // counts; fields the reply leaves out stay 0.
            var result = JsonSerializer.Deserialize<CloudMembershipReconcileRpcResult>(
                body, Json) ?? throw new InvalidOperationException(
                    "The project membership sync returned no result.");
            return new ProjectMembershipReconcileResult(
                result.Added, result.AlreadyPresent, result.Removed,
                result.Protected, result.Unmapped, null);
        }

        /// <summary>
        /// Add-only full sync. It resolves projects and staff names → profile,
        /// inserts missing (profile, project) rows, and never deletes.
        /// </summary>
        public async Task<ProjectMembershipSyncResult> EnsureAllAssignmentsAsync(
            IReadOnlyDictionary<string, HashSet<int>> assignments,
            IEnumerable<SharedProject> localProjects,
            CancellationToken ct = default)
        {
            if (!_supabase.IsSignedIn)
                return new ProjectMembershipSyncResult(0, 0, 0, "Not signed in.");

            // Loads projects, staff, profiles and existing memberships in one snapshot for every
            // employee in the map.
            var snapshot = await LoadSnapshotAsync(ct).ConfigureAwait(false);
            // Same duplicate-safe local id-to-name map as the single-employee path.
            var localNamesById = localProjects
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);

            var desired = new List<MembershipPair>();
            int unmapped = 0;
            // Example: "Bo" with local ids {4,7} and no assignable profile adds 2 to unmapped, one
            // per project id.
            foreach (var (empName, ids) in assignments)
            {
                if (!snapshot.ProfileByName.TryGetValue(empName.Trim(), out var profileId))
                {
                    unmapped += ids.Count;
                    continue;
                }
                foreach (var localId in ids)
                {
                    // A local id is unmapped when it is unknown locally or its name matches no
                    // cloud project.
                    if (!localNamesById.TryGetValue(localId, out var projName)
                        || !snapshot.ProjectByName.TryGetValue(projName, out var projectId))
                    {
                        unmapped++;
                        continue;
                    }
                    desired.Add(new MembershipPair(profileId, projectId));
                }
            }

            // Pairs repeat when two employee names resolve to the same profile; ComputeMissing
            // drops the repeat but desired.Count keeps it. For a pair listed twice with no
            // existing row, missing is 1 and already present is 2−1=1.
            var missing = ComputeMissing(desired, snapshot.Existing);
            var added = await InsertMissingAsync(missing, ct).ConfigureAwait(false);
            return new ProjectMembershipSyncResult(
                added, desired.Count - missing.Count, unmapped, null);
        }

        /// <summary>
        /// As a record struct it compares by both ids, which HashSet, Distinct and Contains depend
        /// on throughout.
        /// </summary>
        internal readonly record struct MembershipPair(Guid UserId, Guid ProjectId);

        /// <summary>
        /// Desired holds unique pairs for one project; Unmapped counts distinct selected names that
        /// had no profile.
        /// </summary>
        internal sealed record ProjectScopedMembershipPlan(
            List<MembershipPair> Desired,
            int Unmapped);

        /// <summary>
        /// One existing membership row including its role, which decides whether the reconciliation
        /// plan may remove it.
        /// </summary>
        internal readonly record struct MembershipRowState(
            Guid UserId, Guid ProjectId, string Role);

        /// <summary>
        /// Add and Remove hold the pairs to change; the three counts give visible profiles already
        /// linked, visible rows kept because of role or PM status, and selected ids outside the
        /// visible set.
        /// </summary>
        internal sealed record ProjectMembershipReconciliationPlan(
            List<MembershipPair> Add,
            List<MembershipPair> Remove,
            int AlreadyPresent,
            int Protected,
            int Unmapped);

        /// <summary>
        /// A null ProfileId marks a staff row with no linked profile; the filter rejects such rows.
        /// </summary>
        internal readonly record struct AssignableStaffSource(
            Guid? ProfileId, string Name, string? Email, bool Active);

        /// <summary>
        /// Plain input for FilterAssignableStaff, separate from the JSON row classes so the rule
        /// can be called with any data.
        /// </summary>
        internal readonly record struct AssignableProfileSource(
            Guid Id, string? Status, DateTimeOffset? DeactivatedAt);

        /// <summary>
        /// Example: desired [(u1,p1),(u1,p1),(u2,p1)] against existing {(u2,p1)} gives [(u1,p1)].
        /// The existing set is built once for constant-time lookups.
        /// </summary>
        internal static List<MembershipPair> ComputeMissing(
            IEnumerable<MembershipPair> desired, IEnumerable<MembershipPair> existing)
        {
            var have = existing.ToHashSet();
            return desired.Distinct()
                .Where(pair => !have.Contains(pair))
                .ToList();
        }

        /// <summary>
        /// A staff row qualifies when it is active, has a non-empty profile id whose profile is
        /// active with no deactivation time, and has a non-blank name.
        /// </summary>
        internal static List<ProjectAssignablePerson> FilterAssignableStaff(
            IEnumerable<AssignableStaffSource> staff,
            IEnumerable<AssignableProfileSource> profiles)
        {
            // Status is compared ignoring case, so "Active" passes; a profile with DeactivatedAt
            // set fails even when its status is active.
            var activeProfiles = profiles
                .Where(p => p.Id != Guid.Empty
                            && string.Equals(p.Status, "active",
                                StringComparison.OrdinalIgnoreCase)
                            && p.DeactivatedAt is null)
                .Select(p => p.Id)
                .ToHashSet();

            // One entry per profile id; the first staff row of the group supplies the trimmed
            // name, and a null email becomes an empty string.
            return staff
                .Where(s => s.Active
                            && s.ProfileId is { } id
                            && id != Guid.Empty
                            && activeProfiles.Contains(id)
                            && !string.IsNullOrWhiteSpace(s.Name))
                .GroupBy(s => s.ProfileId!.Value)
                .Select(g =>
                {
                    var source = g.First();
                    return new ProjectAssignablePerson(
                        source.ProfileId!.Value,
                        source.Name.Trim(),
                        source.Email?.Trim() ?? "");
                })
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds the add-only plan for one project from employee names; pairs are unique because
        /// they are gathered in a HashSet.
        /// </summary>
        internal static ProjectScopedMembershipPlan BuildProjectScopedPlan(
            Guid projectId, IEnumerable<string> selectedEmployeeNames,
            IReadOnlyDictionary<string, Guid> profileByName)
        {
            // Keys are re-trimmed and compared ignoring case, and blank names or empty ids are
            // dropped; when two keys trim to the same name, the first one kept wins.
            var profiles = profileByName
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key)
                             && kv.Value != Guid.Empty)
                .GroupBy(kv => kv.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value,
                              StringComparer.OrdinalIgnoreCase);
            var desired = new HashSet<MembershipPair>();
            int unmapped = 0;
            // Names are trimmed and deduplicated ignoring case, so "Li" and " li" count once,
            // whether matched or unmapped.
            foreach (var name in selectedEmployeeNames
                         .Where(n => !string.IsNullOrWhiteSpace(n))
                         .Select(n => n.Trim())
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (profiles.TryGetValue(name, out var profileId))
                    desired.Add(new MembershipPair(profileId, projectId));
                else
                    unmapped++;
            }
            // The list follows the HashSet's enumeration order, which is not the input order.
            return new ProjectScopedMembershipPlan(desired.ToList(), unmapped);
        }

        /// <summary>
        /// Pure form of the reconciliation: only visible profiles are touched. Selected and linked
        /// counts as already present; selected and unlinked is added; unselected and linked is
        /// removed only for a User role with no PM assignment, and kept as protected otherwise.
        /// Visible, unselected and unlinked profiles are left alone.
        /// </summary>
        internal static ProjectMembershipReconciliationPlan
            BuildProjectReconciliationPlan(Guid projectId,
                IEnumerable<Guid> visibleProfileIds, IEnumerable<Guid> selectedProfileIds,
                IEnumerable<MembershipRowState> existingRows,
                IEnumerable<Guid> humanPmProfileIds)
        {
            var visible = visibleProfileIds.Where(id => id != Guid.Empty).ToHashSet();
            var selected = selectedProfileIds.Where(id => id != Guid.Empty).ToHashSet();
            // Selected ids outside the visible set are counted before the intersection; doing it
            // afterwards would always give zero.
            int unmapped = selected.Count(id => !visible.Contains(id));
            selected.IntersectWith(visible);
            var pmProfiles = humanPmProfileIds.Where(id => id != Guid.Empty).ToHashSet();
            // Only rows for this project with a user count; the first row per profile decides its
            // role.
            var existingByProfile = existingRows
                .Where(row => row.ProjectId == projectId
                              && row.UserId != Guid.Empty)
                .GroupBy(row => row.UserId)
                .ToDictionary(group => group.Key, group => group.First());

            var add = new List<MembershipPair>();
            var remove = new List<MembershipPair>();
            int already = 0, protectedCount = 0;
            // Example: visible {a,b,c}, selected {a,x}, rows a:User and b:User, b is a PM. Then x
            // is unmapped (1), a is already present (1), b is protected (1) and c gets no change.
            foreach (var profileId in visible)
            {
                bool isSelected = selected.Contains(profileId);
                bool exists = existingByProfile.TryGetValue(profileId, out var row);
                if (isSelected)
                {
                    if (exists) already++;
                    else add.Add(new MembershipPair(profileId, projectId));
                }
                else if (exists)
                {
                    // The role test ignores case, so a row with role "user" can also be removed.
                    if (string.Equals(row.Role, "User",
                            StringComparison.OrdinalIgnoreCase)
                        && !pmProfiles.Contains(profileId))
                        remove.Add(new MembershipPair(profileId, projectId));
                    else protectedCount++;
                }
            }
            return new ProjectMembershipReconciliationPlan(
                add, remove, already, protectedCount, unmapped);
        }

        /// <summary>
        /// Four parallel reads with one fresh token: at most 1000 projects, 500 staff, 500 profiles
        /// and 5000 membership rows. Any read failure throws out of the Ensure* caller before
        /// anything is written.
        /// </summary>
        private async Task<CloudSnapshot> LoadSnapshotAsync(CancellationToken ct)
        {
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            var projectsTask = ReadListAsync<CloudProjectRow>(
                http, "/rest/v1/projects?select=id,name&limit=1000", ct);
            var staffTask = ReadListAsync<CloudStaffRow>(
                http,
                "/rest/v1/staff?select=profile_id,name,email,active&profile_id=not.is.null" +
                "&active=is.true&limit=500",
                ct);
            var profilesTask = ReadListAsync<CloudProfileRow>(
                http,
                "/rest/v1/profiles?select=id,status,deactivated_at" +
                "&status=eq.active&deactivated_at=is.null&limit=500",
                ct);
            var membershipsTask = ReadListAsync<CloudMembershipRow>(
                http, "/rest/v1/project_memberships?select=user_id,project_id&limit=5000", ct);
            await Task.WhenAll(projectsTask, staffTask, profilesTask, membershipsTask)
                      .ConfigureAwait(false);

            // Project names are trimmed and compared ignoring case; the first id seen wins when
            // names repeat.
            var projectByName = projectsTask.Result
                .Where(x => x.Id != Guid.Empty && !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Names come already trimmed and sorted from FilterAssignableStaff. When two profiles
            // share a name, the first in that order wins without notice, unlike
            // ResolveExactProfilesAsync, which reports the clash.
            var profileByName = FilterAssignableStaff(
                    staffTask.Result.Select(ToAssignableStaffSource),
                    profilesTask.Result.Select(ToAssignableProfileSource))
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().ProfileId, StringComparer.OrdinalIgnoreCase);
            // Existing pairs are built from user and project ids alone (role is not selected), so
            // a row of any role counts as present.
            var existing = membershipsTask.Result
                .Where(x => x.UserId != Guid.Empty && x.ProjectId != Guid.Empty)
                .Select(x => new MembershipPair(x.UserId, x.ProjectId))
                .ToHashSet();
            return new CloudSnapshot(projectByName, profileByName, existing);
        }

        /// <summary>
        /// An empty profile id becomes null so the filter rejects the row; a null name becomes an
        /// empty string, which the filter rejects as blank.
        /// </summary>
        private static AssignableStaffSource ToAssignableStaffSource(CloudStaffRow row)
            => new(row.ProfileId == Guid.Empty ? null : row.ProfileId,
                   row.Name ?? "", row.Email, row.Active);

        private static AssignableProfileSource ToAssignableProfileSource(CloudProfileRow row)
            => new(row.Id, row.Status, row.DeactivatedAt);

        /// <summary>
        /// Immutable view of the cloud state that one Ensure* call plans against; the cloud can
        /// change after it is read.
        /// </summary>
        private sealed record CloudSnapshot(
            Dictionary<string, Guid> ProjectByName,
            Dictionary<string, Guid> ProfileByName,
            HashSet<MembershipPair> Existing);

        /// <summary>
        /// The relative path resolves against the client's base address. Any non-success status
        /// throws with the path, the code and the body; a JSON null body becomes an empty list.
        /// </summary>
        private static async Task<List<T>> ReadListAsync<T>(
            HttpClient http, string path, CancellationToken ct)
        {
            using var resp = await http.GetAsync(path, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"GET {path} HTTP {(int)resp.StatusCode}: {body}");
            return JsonSerializer.Deserialize<List<T>>(body, Json)
                   ?? new List<T>();
        }

        /// <summary>
        /// Writes the pairs as new User rows with a fresh id, the tenant and the signed-in user as
        /// creator and updater. The checks run only when there is something to write.
        /// </summary>
        private async Task<int> InsertMissingAsync(
            IReadOnlyCollection<MembershipPair> missing, CancellationToken ct)
        {
            if (missing.Count == 0) return 0;
            if (_tenantId == Guid.Empty) throw new NoCompanyException();
            if (!Guid.TryParse(_supabase.CurrentUser?.Id, out var actorId))
                throw new InvalidOperationException("The signed-in Syderio user id is unavailable.");

            int added = 0;
            // Example: 250 pairs go out as batches of 100, 100 and 50. A failing batch throws, and
            // the batches already sent stay written.
            foreach (var batch in missing.Chunk(100))
            {
                var rows = batch.Select(pair => new
                {
                    id = Guid.NewGuid(),
                    tenant_id = _tenantId,
                    user_id = pair.UserId,
                    project_id = pair.ProjectId,
                    role = "User",
                    created_by = actorId,
                    updated_by = actorId,
                }).ToArray();
                // The token is refreshed and a new client created for each batch, so long runs
                // keep a valid token.
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseClient.SupabaseUrl}/rest/v1/project_memberships" +
                    "?on_conflict=user_id,project_id")
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(rows, Json), Encoding.UTF8,
                        "application/json"),
                };
                // Rows that conflict on user_id,project_id are skipped instead of failing the
                // batch; return=minimal asks for no body in the reply.
                req.Headers.Add("Prefer", "resolution=ignore-duplicates,return=minimal");
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    throw new InvalidOperationException($"project membership UPSERT HTTP {(int)resp.StatusCode}: {body}");
                }
                // The count is the number of rows sent, not the number the server stored; a row
                // skipped as a duplicate is still counted.
                added += batch.Length;
            }
            Logger.Info($"[ProjectMembershipSync] added {added} missing cloud membership(s).");
            return added;
        }

        /// <summary>
        /// Deletes one pair per request, filtered to role User, so rows of other roles are never
        /// matched. The count comes from the rows the server returns, so a pair that no longer
        /// exists adds 0.
        /// </summary>
        private async Task<int> DeleteOrdinaryMembershipsAsync(
            IReadOnlyCollection<MembershipPair> removals, CancellationToken ct)
        {
            if (removals.Count == 0) return 0;
            if (_tenantId == Guid.Empty) throw new NoCompanyException();
            int removed = 0;
            foreach (var pair in removals)
            {
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                var path = $"{SupabaseClient.SupabaseUrl}/rest/v1/project_memberships" +
                           $"?project_id=eq.{pair.ProjectId}&user_id=eq.{pair.UserId}" +
                           "&role=eq.User";
                using var req = new HttpRequestMessage(HttpMethod.Delete, path);
                // Asks the server to return the deleted rows; their number is what gets counted.
                req.Headers.Add("Prefer", "return=representation");
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"project membership DELETE HTTP {(int)resp.StatusCode}: {body}");
                var rows = JsonSerializer.Deserialize<List<CloudMembershipRow>>(
                               body, Json) ?? new List<CloudMembershipRow>();
                removed += rows.Count;
            }
            Logger.Info($"[ProjectMembershipSync] removed {removed} ordinary cloud membership(s).");
            return removed;
        }

        /// <summary>
        /// JSON shapes of the REST rows; JsonPropertyName maps the snake_case column names.
        /// </summary>
        private sealed class CloudProjectRow
        {
            [JsonPropertyName("id")] public Guid Id { get; set; }
            [JsonPropertyName("name")] public string? Name { get; set; }
        }
        private sealed class CloudStaffRow
        {
            /// <summary>
            /// Declared as a non-nullable Guid; an absent value stays Guid.Empty, which
            /// ToAssignableStaffSource turns into null.
            /// </summary>
            [JsonPropertyName("profile_id")] public Guid ProfileId { get; set; }
            [JsonPropertyName("name")] public string? Name { get; set; }
            [JsonPropertyName("email")] public string? Email { get; set; }
            [JsonPropertyName("active")] public bool Active { get; set; }
        }
        private sealed class CloudProfileRow
        {
            [JsonPropertyName("id")] public Guid Id { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
            /// <summary>
            /// Null means not deactivated; any value excludes the profile in FilterAssignableStaff.
            /// </summary>
            [JsonPropertyName("deactivated_at")]
            public DateTimeOffset? DeactivatedAt { get; set; }
        }
        private sealed class CloudMembershipRow
        {
            [JsonPropertyName("user_id")] public Guid UserId { get; set; }
            [JsonPropertyName("project_id")] public Guid ProjectId { get; set; }
            [JsonPropertyName("role")] public string? Role { get; set; }
        }
        /// <summary>
        /// Either id stays Guid.Empty when the query does not select it, as in
        /// ListMyPmProjectIdsAsync.
        /// </summary>
        private sealed class CloudPmAssignmentRow
        {
            [JsonPropertyName("user_id")] public Guid UserId { get; set; }
            [JsonPropertyName("project_id")] public Guid ProjectId { get; set; }
        }
        /// <summary>
        /// Counts returned by the reconciliation RPC; keys the reply leaves out stay 0.
        /// </summary>
        private sealed class CloudMembershipReconcileRpcResult
        {
            [JsonPropertyName("added")] public int Added { get; set; }
            [JsonPropertyName("already_present")] public int AlreadyPresent { get; set; }
            [JsonPropertyName("removed")] public int Removed { get; set; }
            [JsonPropertyName("protected")] public int Protected { get; set; }
            [JsonPropertyName("unmapped")] public int Unmapped { get; set; }
        }
    }
}
