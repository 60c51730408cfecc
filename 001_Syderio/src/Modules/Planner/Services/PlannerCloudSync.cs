using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syderio.Helpers;
using Syderio.Modules.Planner.Models;
using Syderio.Services;

namespace Syderio.Modules.Planner.Services;

/// <summary>
/// Pushes Planner to Supabase <c>planner_tasks</c> when a user is signed in.
///
/// Local SQLite stays the device cache (unchanged behaviour when signed out)
/// and successful saves are upserted so the cloud mirrors disk:
///
///   • Every reader queries the same company table, so all PCs see one set
///     of tasks.
///   • All failures degrade to a warning log — a lost connection leaves the
///     next local save to catch the cloud up on the following mutation; no
///     offline queue is built.
///
/// Network calls use ConfigureAwait(false) and never resume on the WPF
/// dispatcher.
/// </summary>
public sealed class PlannerCloudSync
{
    private readonly SupabaseClient _supabase;

    /// <summary>
    /// Both fields are null until the first successful lookup load. They are written only inside
    /// the gate.
    /// </summary>
    private Dictionary<string, Guid>? _projectIds;
    private Dictionary<string, Guid>? _profileIds;

    // Set ONLY true by the narrowed sync read's defensive 400 handler; a fresh
    // PlannerCloudSync per launch resets it.
    private volatile bool _narrowReadRefused;

    private const string SyncColumns = "id,tenant_id,project_id,title,status,assigned_to_id,created_by,created_at,updated_at,start_by,notes,completion_date,marked_done_by_id,deleted_at,deleted_by_id,reminder_date,reminder_email_requested";

    public PlannerCloudSync(SupabaseClient supabase) => _supabase = supabase;

    /// <summary>
    /// Loads the project-name and staff-name → id lookups once per instance so
    /// payload building can resolve ProjectName and AssignedTo.
    /// </summary>
    private async Task EnsureLookupsAsync()
    {
        // This is the fast path with no semaphore wait once both lookups are loaded. They are
        // never refreshed for the life of this instance.
        if (_projectIds is not null && _profileIds is not null) return;
        await _lookupGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // This is the second check of double-checked locking. A caller that waited on the gate
            // returns here if another caller already filled both lookups. If a load throws, both
            // fields stay unset and the next call retries.
            if (_projectIds is not null && _profileIds is not null) return;

            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();

            using var projectsResp = await http.GetAsync("/rest/v1/projects?select=id,name&limit=1000").ConfigureAwait(false);
            var projectsJson = await projectsResp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!projectsResp.IsSuccessStatusCode)
                throw new InvalidOperationException($"project lookup HTTP {(int)projectsResp.StatusCode}: {projectsJson}");
            var projects = JsonSerializer.Deserialize<List<ProjectLookupRow>>(projectsJson, Json) ?? new();

            // Active, claimed staff only → name lookup for AssignedTo.
            using var staffResp = await http.GetAsync("/rest/v1/staff?select=profile_id,name&profile_id=not.is.null&active=is.true&limit=500").ConfigureAwait(false);
            var staffJson = await staffResp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!staffResp.IsSuccessStatusCode)
                throw new InvalidOperationException($"staff lookup HTTP {(int)staffResp.StatusCode}: {staffJson}");
            var staff = JsonSerializer.Deserialize<List<StaffLookupRow>>(staffJson, Json) ?? new();

            // Names are trimmed and grouped case-insensitively, so "Alpha " and "alpha" collapse
            // to one key and the first row's id is kept. Rows with an empty id or a blank name
            // never enter the lookup.
            _projectIds = projects.Where(x => x.Id != Guid.Empty && !string.IsNullOrWhiteSpace(x.Name))
                                  .GroupBy(x => x.Name!.Trim(), StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            _profileIds = staff.Where(x => x.ProfileId != Guid.Empty && !string.IsNullOrWhiteSpace(x.Name))
                               .GroupBy(x => x.Name!.Trim(), StringComparer.OrdinalIgnoreCase)
                               .ToDictionary(g => g.Key, g => g.First().ProfileId, StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            _lookupGate.Release();
        }
    }

    /// <summary>Upsert one task. Safe to call when signed out (no-op).</summary>
    public async Task PushAsync(PlannerTask task)
    {
        // When signed out or given null, this returns without contacting the network and without
        // logging.
        if (task is null || !_supabase.IsSignedIn) return;
        // The signed-in company is not known yet: defer instead of pushing.
        if (!TenantContext.IsKnown)
        {
            TenantContext.LogDeferredOnce("planner_push", "Planner cloud push");
            return;
        }
        try
        {
            await EnsureLookupsAsync().ConfigureAwait(false);
            if (!TryBuildUpsertPayload(task, out var payload, out var reason))
            {
                Logger.Warn($"[PlannerCloudSync] skipped task {task.Id} '{task.Title}': {reason}");
                return;
            }
            await UpsertBatchAsync(new[] { payload }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[PlannerCloudSync] PushAsync({task.Id}) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// One-shot startup reconcile: folds every locally-known task into one
    /// upsert pass so a write that failed once re-syncs on the next launch.
    /// Capped to 50-row batches; rows referencing a project or assignee the
    /// cloud does not know are skipped with a log line so the FK never kills
    /// the rest of the batch.
    /// </summary>
    public async Task ReconcileAllAsync(IEnumerable<PlannerTask> localTasks, CancellationToken ct = default)
    {
        if (!_supabase.IsSignedIn) return;
        // Defer while the signed-in company is not known yet.
        if (!TenantContext.IsKnown)
        {
            TenantContext.LogDeferredOnce("planner_reconcile", "Planner cloud reconcile");
            return;
        }

        try
        {
            await EnsureLookupsAsync().ConfigureAwait(false);
            var batches = new List<Dictionary<string, object?>>();
            var skipped = 0;
            foreach (var t in localTasks)
            {
                // Cancellation stops payload building early, and the partial list gathered so far
                // is still pushed. The check in the batch loop below is what prevents any further
                // uploads.
                if (ct.IsCancellationRequested) break;
                if (TryBuildUpsertPayload(t, out var p, out var why)) batches.Add(p);
                else
                {
                    skipped++;
                    Logger.Warn($"[PlannerCloudSync] reconcile skipped {t.Id} '{t.Title}': {why}");
                }
            }

            var pushed = 0;
            var failed = 0;
            // Shared helper: groups by the row's EXACT key set before chunking,
            // so mixed-schema payloads can never kill a whole batch.
            foreach (var batch in BuildCompatibleBatches(batches, 50))
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    await UpsertBatchAsync(batch).ConfigureAwait(false);
                    pushed += batch.Length;
                }
                catch (Exception ex)
                {
                    // A failed batch is counted and logged, and the loop continues with the
                    // remaining batches.
                    failed += batch.Length;
                    Logger.Warn($"[PlannerCloudSync] reconcile batch failed ({batch.Length} tasks): {ex.Message}");
                }
            }
            Logger.Info($"[PlannerCloudSync] startup reconcile complete - {pushed} upserted, {skipped} unmapped, {failed} failed.");
        }
        catch (Exception ex)
        {
            Logger.Warn("[PlannerCloudSync] startup reconcile failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Cloud-authoritative recovery read. Bypasses the local mirror and queries
    /// Supabase live for the signed-in owner's recoverable tasks: strictly active
    /// (status New/Waiting), not-deleted rows where the owner is the assignee or,
    /// for unassigned cards, the creator. Any failure returns EMPTY.
    /// </summary>
    internal async Task<IReadOnlyList<PlannerTask>> GetActiveTasksForRecoveryAsync(string? currentUserName, CancellationToken ct = default)
    {
        if (!_supabase.IsSignedIn) return Array.Empty<PlannerTask>();
        try
        {
            await EnsureLookupsAsync().ConfigureAwait(false);
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            using var resp = await http.GetAsync("/rest/v1/planner_tasks?select=id,tenant_id,project_id,project:projects(name),title,status,assigned_to_id,created_by,created_at,updated_at,start_by,notes,completion_date,marked_done_by_id,deleted_at,deleted_by_id,reminder_date,reminder_email_requested&status=in.(New,Waiting)&deleted_at=is.null&limit=2000", ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"active Planner recovery HTTP {(int)resp.StatusCode}: {body}");

            var rows = JsonSerializer.Deserialize<List<CloudPlannerTaskRow>>(body, Json) ?? new();
            // The name→id lookups are inverted to id→name. When two names share one id, the first
            // name encountered wins.
            var projects = (_projectIds ?? new Dictionary<string, Guid>()).GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First().Key);
            var profiles = (_profileIds ?? new Dictionary<string, Guid>()).GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First().Key);
            var result = new List<PlannerTask>();
            foreach (var row in rows)
            {
                if (ct.IsCancellationRequested) break;
                // A row is skipped when it fails to map or when it belongs to someone else. The
                // same log line is written in both cases.
                if (TryMapRecoveryRow(row, projects, profiles, out var task) && IsRecoveryOwner(task, currentUserName))
                    result.Add(task);
                else
                    Logger.Warn($"[PlannerCloudSync] skipped unmappable recovery row {row.Id}.");
            }
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Array.Empty<PlannerTask>(); }
        catch (Exception ex)
        {
            // Recovery never throws. Any failure yields an empty list, so callers cannot tell
            // "nothing to recover" apart from "read failed" by the result alone.
            Logger.Warn("[PlannerCloudSync] active Planner recovery failed: " + ex.Message);
            return Array.Empty<PlannerTask>();
        }
    }

    /// <summary>
    /// Recovery scope rule: active assigned work belongs to its assignee; active
    /// unassigned work belongs to its creator.
    /// </summary>
    internal static bool IsRecoveryOwner(PlannerTask task, string? currentUserName)
    {
        // A blank current user owns nothing, so recovery returns no rows for a blank name.
        if (string.IsNullOrWhiteSpace(currentUserName)) return false;
        var owner = !string.IsNullOrWhiteSpace(task.AssignedTo)
                    && !task.AssignedTo.Equals("Unassigned", StringComparison.OrdinalIgnoreCase)
            ? task.AssignedTo
            : task.CreatedBy;
        // Ownership compares names case-insensitively against the trimmed user name. A task with
        // no assignee and no creator has no owner and never matches. "Unassigned" is treated as no
        // assignee.
        return owner is not null && owner.Equals(currentUserName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pure cloud-row → PlannerTask mapper for the recovery read. Only active
    /// (New/Waiting) rows map; project and profile ids resolve through the
    /// lookups, and an unknown project or assignee id rejects the row. The
    /// cloud tenant_id is preserved.
    /// </summary>
    internal static bool TryMapRecoveryRow(CloudPlannerTaskRow row, IReadOnlyDictionary<Guid, string> projectNames,
        IReadOnlyDictionary<Guid, string> profileNames, out PlannerTask task)
    {
        task = new PlannerTask();
        if (row.Id == Guid.Empty || row.TenantId == Guid.Empty || string.IsNullOrWhiteSpace(row.Title)
            || !Enum.TryParse<PlannerStatus>(row.Status, ignoreCase: true, out var status)
            || status is not (PlannerStatus.New or PlannerStatus.Waiting)) return false;

        // Known cloud project names pass through PlannerProjectMap first, and the raw cloud name
        // is kept when the map has no entry for it.
        var projectName = row.ProjectId is { } projectId
            ? (projectNames.TryGetValue(projectId, out var cloudName)
                ? PlannerProjectMap.MapToSyderioName(cloudName) ?? cloudName
                : null)
            : null;
        // Reject project ids the lookup does not know.
        if (row.ProjectId is not null && projectName is null) return false;
        var assigned = row.AssignedToId is { } assignedId
            ? (profileNames.TryGetValue(assignedId, out var assignedName) ? assignedName : null)
            : null;
        // An unknown assignee id rejects the row instead of mapping it to unassigned. Otherwise a
        // recovered card would silently change owner.
        if (row.AssignedToId is not null && assigned is null) return false;

        // created_at/updated_at are nullable in the cloud schema.
        var created = row.CreatedAt.HasValue
            ? row.CreatedAt.Value.ToUniversalTime()
            : DateTime.UtcNow;
        // A missing updated_at falls back to the created value, which itself may be the read time
        // when created_at is also missing.
        var updated = row.UpdatedAt.HasValue
            ? row.UpdatedAt.Value.ToUniversalTime()
            : created;

        task = new PlannerTask
        {
            Id = row.Id,
            TenantId = row.TenantId,
            ProjectName = projectName,
            Title = row.Title.Trim(),
            AssignedTo = assigned,
            StartBy = ParseDateOnly(row.StartBy),
            Status = status,
        };
        // A note without its own time borrows the task's created value. Null date, text and author
        // become empty strings rather than nulls.
        task.Notes = row.Notes?.Select(n => new PlannerNote(n.Date ?? "", n.Text ?? "",
            n.At.HasValue ? n.At.Value.ToUniversalTime() : created,
            n.By ?? "")).ToList() ?? new List<PlannerNote>();
        task.CreatedAt = created;
        task.CreatedBy = OptionalProfile(row.CreatedBy, profileNames);
        task.UpdatedAt = updated;
        task.CompletionDate = row.CompletionDate?.ToUniversalTime();
        task.MarkedDoneBy = OptionalProfile(row.MarkedDoneById, profileNames);
        task.DeletedAt = row.DeletedAt?.ToUniversalTime();
        task.DeletedBy = OptionalProfile(row.DeletedById, profileNames);
        task.ReminderDate = ParseDateOnly(row.ReminderDate);
        task.ReminderRequested = row.ReminderEmailRequested;
        return true;
    }

    private static string? OptionalProfile(Guid? id, IReadOnlyDictionary<Guid, string> names)
        => id.HasValue && names.TryGetValue(id.Value, out var name) ? name : null;

    private static DateOnly? ParseDateOnly(string? value)
        => DateOnly.TryParse(value, out var date) ? date : null;

    private readonly SemaphoreSlim _lookupGate = new(1, 1);

    private bool TryBuildUpsertPayload(PlannerTask task, out Dictionary<string, object?> payload, out string reason)
    {
        payload = new Dictionary<string, object?>();
        reason = "";
        // Company ownership is stamped from the authenticated/cached identity.
        // A task is ONLY upserted into the company it already carries (or into
        // the current one if it was never stamped); a task belonging to a
        // different company is skipped like the missing project/assignee case.
        if (TenantContext.Current is not { } tenant)
        {
            reason = "not signed in to a company yet";
            return false;
        }
        // Guid.Empty means the task was never stamped, and it is allowed through so it can adopt
        // the current company.
        if (task.TenantId != Guid.Empty && task.TenantId != tenant)
        {
            reason = $"task belongs to company {task.TenantId}, not the signed-in company";
            return false;
        }

        Guid? projectId = null;
        if (!string.IsNullOrWhiteSpace(task.ProjectName))
        {
            if (_projectIds is null || !_projectIds.TryGetValue(task.ProjectName.Trim(), out var pid))
            {
                reason = "project '" + task.ProjectName + "' is not available in cloud";
                return false;
            }
            projectId = pid;
        }

        Guid? assignedProfileId = null;
        if (!string.IsNullOrWhiteSpace(task.AssignedTo) &&
            !task.AssignedTo.Equals("Unassigned", StringComparison.OrdinalIgnoreCase))
        {
            // A card assigned to someone without a Syderio login cannot be
            // written — it stays local.
            if (_profileIds is null || !_profileIds.TryGetValue(task.AssignedTo.Trim(), out var uid))
            {
                reason = "assignee '" + task.AssignedTo + "' has no active Syderio login";
                return false;
            }
            assignedProfileId = uid;
        }

        var createdBy = ResolveOptionalProfile(task.CreatedBy);
        var markedDoneBy = ResolveOptionalProfile(task.MarkedDoneBy);
        var deletedBy = ResolveOptionalProfile(task.DeletedBy);

        // The table is written wholesale from local state, so the completion
        // date, the marked-complete user and the soft-delete stamps are what
        // make "ticked" and "deleted" visible to other users.
        payload = BuildUpsertPayload(task, projectId, assignedProfileId, createdBy, markedDoneBy, deletedBy);
        // This overwrites the tenant_id taken from the task. An unstamped task, whose TenantId is
        // Guid.Empty, is sent with the signed-in company. The check above has already rejected
        // tasks stamped with another company.
        payload["tenant_id"] = tenant; // non-NULL, required by RLS
        return true;
    }

    private Guid? ResolveOptionalProfile(string? name)
        => !string.IsNullOrWhiteSpace(name) && _profileIds is not null && _profileIds.TryGetValue(name.Trim(), out var profileId)
            ? profileId : null;

    // The cloud row for one task, pure for testability. Deleted →
    // deleted_at = stamp; Completed → completion_date = stamp; New/Waiting
    // clear completion_date. Creator and terminal users are only sent when
    // the cloud knows them.
    internal static Dictionary<string, object?> BuildUpsertPayload(PlannerTask task,
        Guid? projectId, Guid? assignedProfileId, Guid? createdBy, Guid? markedDoneBy, Guid? deletedBy)
    {
        // Defensive: a Deleted task without a DeletedAt gets a fallback stamp.
        DateTime? deletedAt = task.Status == PlannerStatus.Deleted
            ? task.DeletedAt ?? FallbackStamp(task) : null;
        // Completed falls back to UpdatedAt, then to now, when no completion stamp exists. New and
        // Waiting always send null so reopening a task clears the cloud stamp. Deleted and other
        // statuses pass the local value through unchanged.
        DateTime? completionDate = task.Status == PlannerStatus.Completed
            ? task.CompletionDate ?? FallbackStamp(task)
            : (task.Status is PlannerStatus.New or PlannerStatus.Waiting ? null : task.CompletionDate);
        var payload = new Dictionary<string, object?>
        {
            ["id"] = task.Id,
            ["tenant_id"] = task.TenantId,
            ["project_id"] = projectId,
            ["title"] = task.Title,
            ["assigned_to_id"] = assignedProfileId,
            ["status"] = task.Status.ToString(),
            ["start_by"] = task.StartBy?.ToString("yyyy-MM-dd"),
            ["notes"] = task.Notes.Select(n => new { date = n.Date, text = n.Text, at = n.At.ToString("o"), by = n.By }).ToArray(),
            ["created_at"] = task.CreatedAt.ToString("o"),
            ["completion_date"] = completionDate?.ToString("o"),
            ["deleted_at"] = deletedAt?.ToString("o"),
            ["reminder_email_requested"] = task.ReminderRequested,
            ["reminder_date"] = task.ReminderDate?.ToString("yyyy-MM-dd"),
            ["reminder_user_id"] = task.ReminderRequested ? assignedProfileId : null,
        };
        // Omitted, not nulled, when the local stamp is unknown.
        if (task.UpdatedAt != default) payload["updated_at"] = AsUtc(task.UpdatedAt).ToString("o");
        // The creator and terminal users are omitted rather than sent as null when the lookup
        // cannot resolve them. Because the upsert uses merge-duplicates, an absent key leaves the
        // existing cloud value in place.
        if (createdBy is { } cb) payload["created_by"] = cb;
        if (markedDoneBy is { } md) payload["marked_done_by_id"] = md;
        if (deletedBy is { } db) payload["deleted_by_id"] = db;
        return payload;
    }

    private static DateTime FallbackStamp(PlannerTask task)
        => task.UpdatedAt != default ? task.UpdatedAt : DateTime.UtcNow;

    private static DateTime AsUtc(DateTime t)
        => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// One cloud-state read for the sync: the mapped rows plus the ids of rows
    /// that could not be represented locally.
    /// </summary>
    internal sealed record CloudReadResult(
        bool Ok,
        IReadOnlyDictionary<Guid, PlannerCloudState> Rows,
        IReadOnlySet<Guid> Unreadable,
        bool Narrowed = false);

    /// <param name="openOrChangedSince">When set, only open rows (New/Waiting)
    /// plus rows completed, deleted or updated since this mark are returned,
    /// paginated by id.</param>
    internal async Task<CloudReadResult> ReadForSyncAsync(Guid? onlyId, CancellationToken ct = default)
        => await ReadForSyncAsync(onlyId, null, ct).ConfigureAwait(false);
    internal async Task<CloudReadResult> ReadForSyncAsync(Guid? onlyId, DateTime? openOrChangedSince, CancellationToken ct = default)
    {
        // This one failure value is shared by the signed-out, no-company, cancelled and error
        // paths. Callers distinguish it only by Ok=false.
        var none = new CloudReadResult(false, new Dictionary<Guid, PlannerCloudState>(), new HashSet<Guid>());
        if (!_supabase.IsSignedIn || TenantContext.Current is not { } tenant) return none;
        // The flag is set ONLY by the defensive 400 handler below; never flip
        // it on a transient failure.
        if (_narrowReadRefused) openOrChangedSince = null;
        // From here on, any exception, including a lookup failure, returns Ok=false instead of
        // propagating.
        try
        {
            await EnsureLookupsAsync().ConfigureAwait(false);
            var profileNames = (_profileIds ?? new Dictionary<string, Guid>())
                .GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First().Key);

            var rows = new List<CloudPlannerTaskRow>();
            var offset = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
                using var http = _supabase.CreateAuthenticatedHttp();
                // The mark is wrapped in encoded double quotes (%22) so the colons in the
                // timestamp are read as part of one literal inside the or=(...) group. It is
                // normalised to UTC with a trailing Z, so a Local-kind mark and a Utc-kind mark
                // for the same instant produce the same filter text.
                var since = openOrChangedSince is { } mark ? "%22" + AsUtc(mark).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "%22" : "";
                var url = "/rest/v1/planner_tasks?select=" + SyncColumns
                          + (onlyId is null ? "" : $"&id=eq.{onlyId}")
                          + (since.Length == 0 ? ""
                                : $"&or=(status.in.(New,Waiting),completion_date.gte.{since}," +
                                  $"deleted_at.gte.{since},updated_at.gte.{since})")
                          + $"&order=id&limit={1000}&offset={offset}";
                using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Only a 400 on the first page of a narrowed read counts as a refusal of the
                // filter itself. A 400 on a later page, or any other status, falls through to the
                // generic failure path and leaves the session flag untouched. The retry passes
                // null for the mark, so it cannot recurse a second time.
                if (response.StatusCode == HttpStatusCode.BadRequest && since.Length > 0 && offset == 0)
                {
                    // The server refused the narrowed filter: fall back to a
                    // full read, now and for the rest of this session.
                    _narrowReadRefused = true;
                    Logger.Warn("[PlannerCloudSync] narrowed sync read refused, reading all rows: " + body);
                    return await ReadForSyncAsync(onlyId, null, ct).ConfigureAwait(false);
                }
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"planner sync read HTTP {(int)response.StatusCode}: {body}");
                var page = JsonSerializer.Deserialize<List<CloudPlannerTaskRow>>(body, Json) ?? new();
                rows.AddRange(page);
                // Paging stops at the first short page. For example, 2,350 matching rows are
                // fetched at offsets 0, 1000 and 2000, and the 350-row page ends the loop. A
                // single-id read never pages, because at most one row can match.
                if (page.Count < 1000 || onlyId is not null) break;
                offset += 1000;
            }

            var states = new Dictionary<Guid, PlannerCloudState>();
            var unreadable = new HashSet<Guid>();
            foreach (var r in rows)
            {
                // Rows without an id cannot be reported by id, so they are the only rows dropped
                // silently.
                if (r.Id == Guid.Empty) continue;
                // Rows the local store cannot represent, or that belong to
                // another company, are reported as unreadable, never dropped.
                if (r.TenantId != tenant || !TryMapSyncRow(r, profileNames, out var state))
                    unreadable.Add(r.Id);
                else states[r.Id] = state;
            }
            // Narrowed is true only when the filter was actually applied. After a refusal fallback
            // the mark has been nulled, so callers can tell that the result is the full row set.
            return new CloudReadResult(true, states, unreadable, openOrChangedSince.HasValue);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return none; }
        catch (Exception ex)
        {
            // A denial or any other failure returns Ok=false.
            Logger.Warn("[PlannerCloudSync] sync read failed: " + ex.Message);
            return none;
        }
    }

    /// <summary>
    /// Map one cloud row to its sync state. Unknown/missing status is not
    /// mappable; the legacy "Busy" value reads as New. TerminalStampsWrong
    /// flags rows whose completion/deletion stamps disagree with the status.
    /// </summary>
    internal static bool TryMapSyncRow(CloudPlannerTaskRow row,
        IReadOnlyDictionary<Guid, string> profileNames, out PlannerCloudState state)
    {
        state = null!;
        if (row.Id == Guid.Empty || string.IsNullOrWhiteSpace(row.Title)) return false;
        PlannerStatus status;
        // "Busy" is matched before Enum.TryParse so it maps to New even though it is not a
        // PlannerStatus name. Enum.IsDefined rejects numeric strings such as "7", which TryParse
        // would otherwise accept as an undefined value.
        if (string.Equals(row.Status, "Busy", StringComparison.OrdinalIgnoreCase))
            status = PlannerStatus.New;
        else if (!Enum.TryParse<PlannerStatus>(row.Status, ignoreCase: true, out status)
            || !Enum.IsDefined(status)) return false;

        var assigned = row.AssignedToId is { } id
            ? profileNames.GetValueOrDefault(id) : null;
        // An assignee id missing from the active-staff lookup makes the row unmappable, which
        // reports it as unreadable rather than showing it as unassigned.
        if (row.AssignedToId is not null && assigned is null) return false;
        // A missing created_at becomes default(DateTime) rather than UtcNow. This keeps the mapped
        // task stable across reads, so the field comparison does not see a fresh timestamp on
        // every sync.
        var created = row.CreatedAt?.ToUniversalTime() ?? default;
        var t = new PlannerTask
        {
            Id = row.Id,
            TenantId = row.TenantId,
            Title = row.Title.Trim(),
            AssignedTo = assigned,
            StartBy = ParseDateOnly(row.StartBy),
            Status = status,
            Notes = row.Notes is null ? new() : row.Notes
                .Where(n => !string.IsNullOrWhiteSpace(n.Text))
                .Select(n =>
                {
                    // A note's time falls back to the task's created value. When a note has no
                    // date label, one is derived from that time, for example "03-Mar", using the
                    // invariant culture.
                    var at = n.At?.ToUniversalTime() ?? created;
                    return new PlannerNote(string.IsNullOrWhiteSpace(n.Date)
                            ? at.ToString("dd-MMM", CultureInfo.InvariantCulture) : n.Date,
                        n.Text!.Trim(), at, n.By ?? "");
                })
                .ToList(),
            CreatedAt = created,
            UpdatedAt = row.UpdatedAt?.ToUniversalTime() ?? DateTime.MinValue,
            CompletionDate = row.CompletionDate?.ToUniversalTime(),
            DeletedAt = row.DeletedAt?.ToUniversalTime(),
            ReminderDate = ParseDateOnly(row.ReminderDate),
            ReminderRequested = row.ReminderEmailRequested,
        };

        // Open statuses must carry neither stamp. Completed must have a completion_date and no
        // deleted_at. Deleted must have a deleted_at, and a leftover completion_date is tolerated
        // there. Any mismatch is reported so DiffersFromCloud forces a rewrite.
        var terminalStampsWrong = status switch
        {
            PlannerStatus.Completed => !row.CompletionDate.HasValue || row.DeletedAt.HasValue,
            PlannerStatus.Deleted => !row.DeletedAt.HasValue,
            _ => row.DeletedAt.HasValue || row.CompletionDate.HasValue,
        };
        state = new PlannerCloudState(t, row.UpdatedAt?.ToUniversalTime(), row.ProjectId, terminalStampsWrong);
        return true;
    }

    internal bool CanSync(PlannerTask task, out string reason)
        => TryBuildUpsertPayload(task, out _, out reason);

    /// <summary>True when any synced field differs from the cloud's copy —
    /// i.e. informing the cloud is a real update, not a redundant write.</summary>
    internal bool DiffersFromCloud(PlannerTask local, PlannerCloudState cloud)
    {
        var a = PlannerCloudFields.Of(local);
        var b = PlannerCloudFields.Of(cloud.Task);
        // Scalar synced fields are compared first and any difference short-circuits to true. Notes
        // are compared afterwards as an order-insensitive set of keys, so reordered notes alone do
        // not count as a change.
        if (PlannerCloudFields.All.Any(f => a[f] != b[f])) return true;
        var localNotes = local.Notes.Select(PlannerCloudFields.NoteKey).ToHashSet(StringComparer.Ordinal);
        var cloudNotes = cloud.Task.Notes.Select(PlannerCloudFields.NoteKey).ToHashSet(StringComparer.Ordinal);
        if (!localNotes.SetEquals(cloudNotes)) return true;
        // Terminal stamps that disagree with the cloud status need a repair.
        if (cloud.TerminalStampsWrong) return true;
        Guid? localProjectId = null;
        if (!string.IsNullOrWhiteSpace(local.ProjectName) && _projectIds is not null
            && _projectIds.TryGetValue(local.ProjectName.Trim(), out var pid))
            localProjectId = pid;
        // A local project that the cloud lookup does not know resolves to null here. It therefore
        // differs from any non-null cloud project_id and matches a cloud row that has no project.
        return localProjectId != cloud.ProjectId;
    }

    /// <summary>Push our locally-authoritative fields up (UPSERT).</summary>
    /// <returns>Ids whose cloud write the server accepted.</returns>
    internal async Task<IReadOnlySet<Guid>> PushTasksAsync(IEnumerable<PlannerTask> tasks, CancellationToken ct = default)
    {
        var done = new HashSet<Guid>();
        if (!_supabase.IsSignedIn || !TenantContext.IsKnown) return done;
        try { await EnsureLookupsAsync().ConfigureAwait(false); }
        catch (Exception ex) { Logger.Warn("[PlannerCloudSync] push lookups failed: " + ex.Message); return done; }
        var payloads = new List<Dictionary<string, object?>>();
        foreach (var t in tasks)
        {
            if (TryBuildUpsertPayload(t, out var payload, out var reason))
                payloads.Add(payload);
            else Logger.Warn($"[PlannerCloudSync] skipped task {t.Id} '{t.Title}': {reason}");
        }
        // Mixed-schema queues are grouped by the row's EXACT key set before
        // chunking, so one sparse row cannot kill the others' batch.
        foreach (var batch in BuildCompatibleBatches(payloads, 50))
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                await UpsertBatchAsync(batch).ConfigureAwait(false);
                // An id is reported as done only after its whole batch succeeds. A failed batch
                // marks none of its rows, even if some of them would have been accepted on their
                // own.
                foreach (var p in batch) done.Add((Guid)p["id"]!);
            }
            catch (Exception ex) { Logger.Warn($"[PlannerCloudSync] push batch failed ({batch.Length} tasks): {ex.Message}"); }
        }
        return done;
    }

    /// <summary>Group payloads by their key set and chunk each group. Each
    /// chunk contains one schema.</summary>
    internal static List<Dictionary<string, object?>[]> BuildCompatibleBatches(
        IEnumerable<Dictionary<string, object?>> payloads, int batchSize)
    {
        // A batch size below 1 would make Chunk throw later, so it is rejected up front with the
        // parameter name.
        if (batchSize < 1) throw new ArgumentOutOfRangeException(nameof(batchSize));
        // The group key is the payload's sorted key names joined with '|'. A row without
        // updated_at or created_by therefore lands in a different batch from a full row, for
        // example "id|status|title" versus "created_by|id|status|title". Each POST then carries
        // one uniform column set.
        return payloads.GroupBy(p => string.Join("|", p.Keys.OrderBy(k => k, StringComparer.Ordinal)))
            .SelectMany(group => group.Chunk(batchSize)).ToList();
    }

    private async Task UpsertBatchAsync(IReadOnlyCollection<Dictionary<string, object?>> payloads)
    {
        // An empty batch returns before any token refresh or HTTP call.
        if (payloads.Count == 0) return;
        await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
        using var http = _supabase.CreateAuthenticatedHttp();

        using var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/planner_tasks?on_conflict=id")
        {
            Content = new StringContent(JsonSerializer.Serialize(payloads, Json), Encoding.UTF8, "application/json"),
        };
        // merge-duplicates with on_conflict=id turns the POST into an upsert keyed on id.
        // return=minimal means no body is read back on success.
        req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        using var resp = await http.SendAsync(req).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new InvalidOperationException($"UPSERT HTTP {(int)resp.StatusCode}: {body}");
        }
    }

    /// <summary>
    /// Case-insensitive names let the lookup and row types bind column names regardless of casing.
    /// With Never, null values are still written, so explicit nulls in a payload reach the server.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private sealed class ProjectLookupRow
    {
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
    }

    private sealed class StaffLookupRow
    {
        [JsonPropertyName("profile_id")] public Guid ProfileId { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
    }

    internal sealed class CloudPlannerTaskRow
    {
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("tenant_id")] public Guid TenantId { get; set; }
        [JsonPropertyName("project_id")] public Guid? ProjectId { get; set; }
        [JsonPropertyName("project")] public CloudProject? Project { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("assigned_to_id")] public Guid? AssignedToId { get; set; }
        [JsonPropertyName("created_by")] public Guid? CreatedBy { get; set; }
        [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
        [JsonPropertyName("start_by")] public string? StartBy { get; set; }
        [JsonPropertyName("notes")] public List<CloudNote>? Notes { get; set; }
        [JsonPropertyName("completion_date")] public DateTime? CompletionDate { get; set; }
        [JsonPropertyName("marked_done_by_id")] public Guid? MarkedDoneById { get; set; }
        [JsonPropertyName("deleted_at")] public DateTime? DeletedAt { get; set; }
        [JsonPropertyName("deleted_by_id")] public Guid? DeletedById { get; set; }
        [JsonPropertyName("reminder_date")] public string? ReminderDate { get; set; }
        [JsonPropertyName("reminder_email_requested")] public bool ReminderEmailRequested { get; set; }
    }

    internal sealed class CloudProject
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
    }

    internal sealed class CloudNote
    {
        [JsonPropertyName("date")] public string? Date { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
        [JsonPropertyName("at")] public DateTime? At { get; set; }
        [JsonPropertyName("by")] public string? By { get; set; }
    }
}
