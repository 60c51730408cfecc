/*
 * Reads and writes a project's stage in the project_meta table through the Supabase REST API,
 * using an authenticated HttpClient that each method obtains and disposes itself. ApplyStageAsync
 * reads the stored state through GetStateAsync and asks StageActionDecider what to do. It then
 * writes through PatchProposeAsync or PatchConfirmAsync, and a failed write is put in a local
 * pending queue that DrainPendingAsync replays later. ForceConfirmAsync and SetStageAsync skip the
 * decider. After a confirmation, a service may call CreatePlannerTasksForStageAdvanceAsync; errors
 * there are logged and never undo the stage change. The class keeps no mutable state of its own,
 * and tenant scoping comes from TenantContext at each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Planner.Services;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services;

// Project stage workflow coordinator.
//
// Two-step confirmation pattern:
//   1. A stage change is first recorded as PROPOSED_STAGE
//      in project_meta.
//   2. A later request for the same target confirms it
//      (the decision is made by StageActionDecider).
//
// On confirmation (we trust the local clock as "now"):
//   - CURRENT_STAGE = proposed; LAST_STAGE_ADVANCE_AT = now
//   - PROPOSED_* fields cleared
//   - Planner tasks created for finance users and the project's
//     PM, with deadline = today

public sealed class ProjectStageService
{
    /// <summary>
    /// Each method gets its own client from this factory and disposes it with using, so headers
    /// added to one request stay on that client.
    /// </summary>
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Used only for the offline queue of pending stage actions: enqueue, list and delete.
    /// </summary>
    private readonly SyderioDatabase _db;
    /// <summary>
    /// Optional; when it is null, task creation returns at once and stage changes produce no
    /// Planner tasks.
    /// </summary>
    private readonly PlannerSync? _plannerSync;

    /// <summary>
    /// Evaluated on every access, so reads use the tenant current at call time. SetStageAsync and
    /// the insert fallbacks call TenantContext.Require() instead.
    /// </summary>
    private static Guid TenantFilter => TenantContext.ReadFilter;

    /// <summary>
    /// plannerSync may be omitted where Planner task creation is not wanted.
    /// </summary>
    public ProjectStageService(SupabaseClient supabase, SyderioDatabase db, PlannerSync? plannerSync = null)
    {
        _supabase = supabase;
        _db = db;
        _plannerSync = plannerSync;
    }

    // -------- Read --------

    public async Task<StageState> GetStateAsync(Guid projectId)
    {
        // Starts with every field null. Callers get it back partly filled or empty when the row is
        // missing, the request fails or parsing throws, because failures are logged here and not
        // rethrown.
        var state = new StageState();
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Uses a PostgREST equality filter on project_id, and the response is a JSON array of
            // the matching rows.
            var url = $"/rest/v1/project_meta?project_id=eq.{projectId}"
                + "&select=current_stage,proposed_stage,proposed_stage_by,proposed_stage_at";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                Syderio.Helpers.Logger.Warn($"GetStateAsync HTTP {(int)resp.StatusCode}");
                return state;
            }
            var json = await resp.Content.ReadAsStringAsync();
            var arr = JsonDocument.Parse(json).RootElement;
            // An empty array means no project_meta row exists yet, so the project is treated as
            // having no stage and no proposal.
            if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0) return state;

            // Only the first row is read. Each column is copied only when its JSON type matches,
            // so a JSON null leaves that property null.
            var row = arr[0];
            if (row.TryGetProperty("current_stage", out var cs) && cs.ValueKind == JsonValueKind.Number)
                state.CurrentStage = cs.GetInt32();
            if (row.TryGetProperty("proposed_stage", out var ps) && ps.ValueKind == JsonValueKind.Number)
                state.ProposedStage = ps.GetInt32();
            if (row.TryGetProperty("proposed_stage_by", out var pb)
                && pb.ValueKind == JsonValueKind.String
                && Guid.TryParse(pb.GetString(), out var pbid))
                state.ProposedBy = pbid;
            if (row.TryGetProperty("proposed_stage_at", out var pa)
                && pa.ValueKind == JsonValueKind.String
                && DateTime.TryParse(pa.GetString(), out var pat))
                state.ProposedAt = pat;

            // The proposer's name comes from a second request; a failed lookup leaves
            // ProposedByName null and does not fail the read.
            if (state.ProposedBy is Guid pby)
                state.ProposedByName = await ResolveProfileNameAsync(pby);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("ProjectStageService.GetStateAsync failed: " + ex.Message);
        }
        return state;
    }

    // -------- Commit --------

    /// <summary>
    /// Proposes/confirms a stage transition, as decided by
    /// <see cref="StageActionDecider"/>. A confirmation advances the
    /// stage; otherwise a proposal is recorded.
    /// Offline-queues on read OR write failure.
    /// </summary>
    public async Task<StageActionResult> ApplyStageAsync(Guid projectId, int newStage, Guid currentUserId)
    {
        // The range is checked before any I/O, so an out-of-range stage throws to the caller and
        // is never queued offline.
        if (newStage is < 1 or > 6)
            throw new ArgumentOutOfRangeException(nameof(newStage),
                "CYVENIX stages are 1–6.");

        StageState state;
        // GetStateAsync logs and swallows its own HTTP and parse errors, so a failed read usually
        // arrives here as an empty state rather than through this catch.
        try { state = await GetStateAsync(projectId); }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("ApplyStageAsync read failed; queueing offline: " + ex.Message);
            _db.EnqueuePendingStageAction(projectId, newStage);
            return StageActionResult.Proposed;
        }

        // NoChange returns at once and Confirmed advances the stage; any other result records a
        // proposal.
        var decision = StageActionDecider.Decide(
            state.CurrentStage, state.ProposedStage, state.ProposedBy,
            newStage, currentUserId);

        // Nothing is written or queued when the decider finds nothing to change.
        if (decision == StageActionResult.NoChange) return decision;

        try
        {
            if (decision == StageActionResult.Confirmed)
            {
                // Throws on a non-success status, which lands in the outer catch and queues the
                // action.
                await PatchConfirmAsync(projectId, state.CurrentStage, newStage);
                // Task creation has its own catch. Without it, a Planner failure after a
                // successful confirm would reach the outer catch, be reported as Proposed and be
                // queued again.
                try
                {
                    await CreatePlannerTasksForStageAdvanceAsync(
                        projectId, state.CurrentStage, newStage, currentUserId);
                }
                catch (Exception planEx)
                {
                    Syderio.Helpers.Logger.Warn(
                        "Planner-task creation failed (non-fatal): " + planEx.Message);
                }
            }
            else
            {
                // If the PATCH matched no row, PatchProposeAsync inserts a new row that carries
                // the proposal.
                await PatchProposeAsync(projectId, newStage, currentUserId);
                return decision;   // Proposed
            }
        }
        catch (Exception ex)
        {
            // Write failed — queue locally, surface as Proposed.
            Syderio.Helpers.Logger.Warn("ApplyStageAsync write failed; queueing offline: " + ex.Message);
            // Only the project and target stage go into the queue; on replay, the user is whoever
            // was passed to DrainPendingAsync. A confirm that failed is reported as Proposed here.
            _db.EnqueuePendingStageAction(projectId, newStage);
            return StageActionResult.Proposed;
        }

        // Reached only for Confirmed after the confirm PATCH succeeded, whether or not any Planner
        // tasks were created.
        return decision;
    }

    /// <summary>
    /// Confirm the pending proposal in one click.
    /// </summary>
    public async Task<StageActionResult> ForceConfirmAsync(Guid projectId)
    {
        // Unlike ApplyStageAsync there is no decider check and no offline queue, so a failed
        // confirm PATCH throws to the caller.
        var state = await GetStateAsync(projectId);
        // With nothing proposed there is nothing to confirm, and the current stage is left as it
        // is.
        if (state.ProposedStage is null) return StageActionResult.NoChange;
        var newStage = state.ProposedStage.Value;
        var oldStage = state.CurrentStage;

        await PatchConfirmAsync(projectId, oldStage, newStage);
        try
        {
            // The tasks name the original proposer as confirmer, falling back to Guid.Empty when
            // no proposer was recorded. A null oldStage makes the helper skip tasks entirely.
            await CreatePlannerTasksForStageAdvanceAsync(
                projectId, oldStage, newStage,
                state.ProposedBy ?? Guid.Empty);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("Planner tasks (force-confirm) failed: " + ex.Message);
        }
        return StageActionResult.Confirmed;
    }

    /// <summary>
    /// Bulk-load stage for every project in one round-trip.
    /// Returns null on transport / read failure so the caller
    /// can leave its existing cache untouched (don't paint
    /// everything as "no stage" when the network is flapping).
    /// </summary>
    public async Task<Dictionary<Guid, int>?> GetAllCurrentStagesAsync()
    {
        try
        {
            // Filled only from rows with a parseable project_id and a numeric current_stage.
            // Projects without a stage are absent, and a repeated project_id keeps the last row.
            var map = new Dictionary<Guid, int>();

            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/project_meta?tenant_id=eq.{TenantFilter}&select=project_id,current_stage";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                Syderio.Helpers.Logger.Warn(
                    $"GetAllCurrentStagesAsync HTTP {(int)resp.StatusCode}");
                return null;
            }
            var json = await resp.Content.ReadAsStringAsync();
            var arr = JsonDocument.Parse(json).RootElement;
            // A successful response that is not an array gives an empty map, not null.
            if (arr.ValueKind != JsonValueKind.Array) return map;

            foreach (var row in arr.EnumerateArray())
            {
                if (row.TryGetProperty("project_id", out var pidEl)
                    && pidEl.ValueKind == JsonValueKind.String
                    && Guid.TryParse(pidEl.GetString(), out var pid)
                    && row.TryGetProperty("current_stage", out var stEl)
                    && stEl.ValueKind == JsonValueKind.Number)
                {
                    map[pid] = stEl.GetInt32();
                }
            }
            return map;
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("GetAllCurrentStagesAsync failed: " + ex.Message);
            return null;  // Transport failure — leave cache untouched
        }
    }

    /// <summary>
    /// Admin path. Forces the project straight to
    /// <paramref name="newStage"/> with no proposed state and no
    /// two-person confirmation.
    ///
    /// Semantics (mirrors <see cref="PatchConfirmAsync"/>):
    ///   - current_stage = newStage
    ///   - last_stage_advance_at = now
    ///   - last_stage_advance_from = oldStage
    ///   - last_review_at = now, last_reviewed_at_stage = newStage
    ///   - proposed_* cleared
    ///
    /// The PATCH is unconditional — no two-person rule.
    ///
    /// Returns the stage it overwrote (null if there was no prior
    /// row).
    /// </summary>
    public async Task<int?> SetStageAsync(Guid projectId, int newStage, Guid actorId)
    {
        if (newStage is < 1 or > 6)
            throw new ArgumentOutOfRangeException(nameof(newStage),
                "CYVENIX stages are 1–6.");

        // oldStage is both recorded as last_stage_advance_from and returned to the caller.
        var state = await GetStateAsync(projectId);
        var oldStage = state.CurrentStage;

        // If there's already a confirmed stage that matches, and no
        // proposal pending, we can short-circuit. Otherwise we still
        // PATCH so the audit columns get refreshed.
        if (oldStage == newStage && state.ProposedStage is null)
            return oldStage;

        // One timestamp is used for every audit column so they match exactly. The "o" format on a
        // UTC time gives ISO 8601 ending in Z.
        var nowIso = DateTime.UtcNow.ToString("o");

        // A Dictionary rather than an anonymous object, so the INSERT fallback can add tenant_id,
        // project_id and created_at to the same payload. Null values serialize as JSON null and
        // clear those columns.
        var payload = new Dictionary<string, object?>
        {
            ["current_stage"] = newStage,
            ["last_stage_advance_at"] = nowIso,
            ["last_stage_advance_from"] = oldStage,   // null on first ever set
            ["last_review_at"] = nowIso,
            ["last_reviewed_at_stage"] = newStage,
            ["proposed_stage"] = null,
            ["proposed_stage_by"] = null,
            ["proposed_stage_at"] = null,
            ["updated_at"] = nowIso,
        };

        using var http = _supabase.CreateAuthenticatedHttp();
        // Makes PostgREST return the updated rows, which is how the check below finds that no row
        // matched the filter.
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");
        // This PATCH is filtered by tenant as well as project, while the propose, confirm and
        // clear PATCHes filter by project only.
        var url = $"/rest/v1/project_meta?tenant_id=eq.{TenantContext.Require()}&project_id=eq.{projectId}";
        var resp = await http.PatchAsync(url, content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"SetStage PATCH failed: {(int)resp.StatusCode} {body}");
        }

        // Empty array on PATCH-with-Prefer=return means the row didn't exist yet.
        // Fall back to INSERT so brand-new projects also pin to the right stage.
        var json = await resp.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json).RootElement;
        if (doc.ValueKind == JsonValueKind.Array && doc.GetArrayLength() == 0)
        {
            // Reuses the payload, so the inserted row gets the same stage and audit values plus
            // its identity columns and creation time.
            payload["tenant_id"] = TenantContext.Require();
            payload["project_id"] = projectId;
            payload["created_at"] = nowIso;
            using var http2 = _supabase.CreateAuthenticatedHttp();
            http2.DefaultRequestHeaders.Add("Prefer", "return=representation");
            var content2 = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");
            var insertResp = await http2.PostAsync("/rest/v1/project_meta", content2);
            if (!insertResp.IsSuccessStatusCode)
            {
                var insertBody = await insertResp.Content.ReadAsStringAsync();
                throw new InvalidOperationException(
                    $"SetStage INSERT failed: {(int)insertResp.StatusCode} {insertBody}");
            }
        }

        // Admin Set Stage looks like a confirmed advance from the
        // Planner's perspective. Generate per-stage tasks the same way
        // ForceConfirmAsync does, with the actor standing in for
        // the proposer.
        try
        {
            // Tasks are created only for a forward move from a known stage. For example, 2 → 4
            // creates Stage 2 completion tasks, while 4 → 2 or a first-ever set creates none.
            if (oldStage is int prev && newStage > prev)
            {
                await CreatePlannerTasksForStageAdvanceAsync(projectId, oldStage, newStage, actorId);
            }
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("Planner tasks (admin set) failed (non-fatal): " + ex.Message);
        }

        // Returns the stage read before the write, which is null when no row was read.
        return oldStage;
    }

    /// <summary>
    /// Clears any pending proposal on the project.
    /// </summary>
    public async Task ClearProposalAsync(Guid projectId)
    {
        // Typed nulls in the anonymous type make the serializer emit the three proposed_* keys as
        // JSON null. current_stage is not included, so it is left unchanged.
        var payload = new
        {
            proposed_stage = (int?)null,
            proposed_stage_by = (Guid?)null,
            proposed_stage_at = (string?)null,
            updated_at = DateTime.UtcNow.ToString("o"),
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");
        var url = $"/rest/v1/project_meta?project_id=eq.{projectId}";
        // Only the status is checked, so a project with no project_meta row completes without
        // error and nothing is inserted.
        var resp = await http.PatchAsync(url, content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"ClearProposal failed: {(int)resp.StatusCode} {body}");
        }
    }

    // -------- Queue drain --------

    /// <summary>
    /// Replay all queued proposals after a reconnect. Stops at the
    /// first failure and leaves the remaining entries queued.
    /// </summary>
    public async Task DrainPendingAsync(Guid currentUserId)
    {
        // Each entry goes through the full ApplyStageAsync path again, so the decider and the
        // offline fallback both apply on replay.
        var pending = _db.GetPendingStageActions();
        foreach (var (id, projectId, newStage, _) in pending)
        {
            try
            {
                // ApplyStageAsync catches its own write failures, queues a fresh entry and returns
                // normally, after which the old entry is deleted here. Only exceptions that escape
                // it, such as an out-of-range stage, reach the catch below and stop the drain.
                await ApplyStageAsync(projectId, newStage, currentUserId);
                _db.DeletePendingStageAction(id);
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn(
                    $"DrainPending: action {id} still failing — leaving queued: {ex.Message}");
                return;   // Still offline — stop trying the rest
            }
        }
    }

    // -------- Internals --------

    private async Task PatchProposeAsync(Guid projectId, int newStage, Guid proposerId)
    {
        // proposed_stage_by serializes as a GUID string, which GetStateAsync parses back with
        // Guid.TryParse. The two timestamps come from separate UtcNow calls and can differ
        // slightly.
        var payload = new
        {
            proposed_stage = newStage,
            proposed_stage_by = proposerId,
            proposed_stage_at = DateTime.UtcNow.ToString("o"),
            updated_at = DateTime.UtcNow.ToString("o"),
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        // Without this header the response body would not list updated rows, and the empty-array
        // check below could not detect a missing row.
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");
        var url = $"/rest/v1/project_meta?project_id=eq.{projectId}";
        var resp = await http.PatchAsync(url, content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Propose failed: {(int)resp.StatusCode} {body}");
        }

        // An empty array means no project_meta row exists yet; insert one carrying the proposal.
        var json = await resp.Content.ReadAsStringAsync();
        var doc = JsonDocument.Parse(json).RootElement;
        if (doc.ValueKind == JsonValueKind.Array && doc.GetArrayLength() == 0)
        {
            // Copies the proposal fields from the PATCH payload, so the new row carries no
            // current_stage value and its created_at equals updated_at.
            var insertPayload = new
            {
                tenant_id = TenantContext.Require(),
                project_id = projectId,
                payload.proposed_stage,
                payload.proposed_stage_by,
                payload.proposed_stage_at,
                payload.updated_at,
                created_at = payload.updated_at,
            };
            using var http2 = _supabase.CreateAuthenticatedHttp();
            var content2 = new StringContent(
                JsonSerializer.Serialize(insertPayload),
                Encoding.UTF8,
                "application/json");
            var insertResp = await http2.PostAsync("/rest/v1/project_meta", content2);
            if (!insertResp.IsSuccessStatusCode)
            {
                var insertBody = await insertResp.Content.ReadAsStringAsync();
                throw new InvalidOperationException(
                    $"Propose INSERT failed: {(int)insertResp.StatusCode} {insertBody}");
            }
        }
    }

    /// <summary>
    /// Advances the stage and clears the proposal in one PATCH, with a possibly null oldStage
    /// stored in last_stage_advance_from. Only a non-success status throws; with no Prefer header
    /// the body is not checked, so there is no insert fallback as in the propose path.
    /// </summary>
    private async Task PatchConfirmAsync(Guid projectId, int? oldStage, int newStage)
    {
        var nowIso = DateTime.UtcNow.ToString("o");
        var payload = new
        {
            current_stage = newStage,
            last_stage_advance_at = nowIso,
            last_stage_advance_from = oldStage,
            last_review_at = nowIso,
            last_reviewed_at_stage = newStage,
            proposed_stage = (int?)null,
            proposed_stage_by = (Guid?)null,
            proposed_stage_at = (string?)null,
            updated_at = nowIso,
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        var content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");
        var url = $"/rest/v1/project_meta?project_id=eq.{projectId}";
        var resp = await http.PatchAsync(url, content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Confirm failed: {(int)resp.StatusCode} {body}");
        }
    }

    /// <summary>
    /// Best-effort: a missing Planner, no old stage, unreadable project data or a blank project
    /// name each end it with no tasks and no exception.
    /// </summary>
    private async Task CreatePlannerTasksForStageAdvanceAsync(
        Guid projectId, int? oldStage, int newStage, Guid confirmerId)
    {
        if (_plannerSync is null) return;
        // The tasks are about invoicing the completed old stage, so a project with no prior stage
        // gets none.
        if (oldStage is not int oldStageVal) return;

        // Look up project name + the old stage's fee.
        string projectName;
        decimal? completedStageFee;
        try
        {
            (projectName, completedStageFee) = await ReadProjectNameAndStageFeeAsync(
                projectId, oldStageVal);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("CreatePlannerTasks: could not read project meta: " + ex.Message);
            return;
        }
        // ReadProjectNameAndStageFeeAsync returns an empty name when the projects lookup fails, so
        // this check also covers that case.
        if (string.IsNullOrWhiteSpace(projectName)) return;

        // Tasks go to Finance users + the project's PM.
        List<Guid> targets;
        try
        {
            targets = await ReadPlannerTaskTargetsAsync(projectId);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("CreatePlannerTasks: could not read role assignments: " + ex.Message);
            return;
        }

        // The confirmer's name only appears in the notes text, with "Unknown user" when no profile
        // resolves.
        var confirmerName = await ResolveProfileNameAsync(confirmerId) ?? "Unknown user";

        // Example: moving 3 → 4 on project "Alpha" with fees_stage_3 = 12500 gives the title
        // "Stage 3 completed — invoice Alpha" and a final note line "Stage 3 fee per appointment:
        // R 12,500.00", with grouping from the current culture. A null or zero fee omits that
        // line.
        var title = $"Stage {oldStage} completed — invoice {projectName}";
        var notes = $"Project moved from Stage {oldStage} to Stage {newStage}.\n"
                  + $"Invoice the Stage {oldStage} fees per the appointment breakdown.\n"
                  + $"Confirmed by {confirmerName} on {DateTime.Today:dd MMM yyyy}.";
        if (completedStageFee is decimal f && f != 0)
            notes += $"\nStage {oldStage} fee per appointment: R {f:N2}";

        // Distinct stops a user who holds both the finance and PM roles from getting two tasks.
        // Each task has its own try, so one failure does not block the others.
        foreach (var userId in targets.Distinct())
        {
            try
            {
                // The Planner is given a display name, not the user id, and an unresolvable
                // profile becomes "Unassigned".
                var assignee = await ResolveProfileNameAsync(userId) ?? "Unassigned";
                _plannerSync.CreateTask(
                    title: title,
                    projectName: projectName,
                    assignedTo: assignee,
                    dueDate: DateOnly.FromDateTime(DateTime.Today),
                    notes: notes);
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"CreateTask for user {userId} failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Uses one client for two GETs. A failed request or missing field gives an empty name or a
    /// null fee instead of throwing.
    /// </summary>
    private async Task<(string name, decimal? fee)> ReadProjectNameAndStageFeeAsync(
        Guid projectId, int completedStage)
    {
        using var http = _supabase.CreateAuthenticatedHttp();

        var nameUrl = $"/rest/v1/projects?id=eq.{projectId}&select=name";
        string name = "";
        var resp = await http.GetAsync(nameUrl);
        if (resp.IsSuccessStatusCode)
        {
            var json = await resp.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json).RootElement;
            if (doc.ValueKind == JsonValueKind.Array && doc.GetArrayLength() > 0
                && doc[0].TryGetProperty("name", out var nEl))
                name = nEl.GetString() ?? "";
        }

        decimal? fee = null;
        // The column name is built from the stage number; for example, stage 3 selects
        // fees_stage_3.
        var feeCol = $"fees_stage_{completedStage}";
        var feeUrl = $"/rest/v1/project_meta?project_id=eq.{projectId}&select={feeCol}";
        var resp2 = await http.GetAsync(feeUrl);
        if (resp2.IsSuccessStatusCode)
        {
            var json = await resp2.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json).RootElement;
            if (doc.ValueKind == JsonValueKind.Array && doc.GetArrayLength() > 0
                && doc[0].TryGetProperty(feeCol, out var fEl)
                && fEl.ValueKind == JsonValueKind.Number)
                fee = fEl.GetDecimal();
        }

        return (name, fee);
    }

    /// <summary>
    /// Resolve who should receive a stage-transition Planner task:
    /// Finance users AND the project's PM.
    /// </summary>
    private async Task<List<Guid>> ReadPlannerTaskTargetsAsync(Guid projectId)
    {
        // Fetches every unrevoked role assignment in the tenant and filters on the client. A
        // non-success status gives an empty list, which means no tasks and no error.
        var ids = new List<Guid>();
        using var http = _supabase.CreateAuthenticatedHttp();
        var url = "/rest/v1/syderio_role_assignments"
                + $"?tenant_id=eq.{TenantFilter}"
                + "&revoked_at=is.null"
                + "&select=user_id,role,project_id";
        var resp = await http.GetAsync(url);
        if (!resp.IsSuccessStatusCode) return ids;
        var json = await resp.Content.ReadAsStringAsync();
        var arr = JsonDocument.Parse(json).RootElement;

        foreach (var row in arr.EnumerateArray())
        {
            var role = row.TryGetProperty("role", out var rEl) ? rEl.GetString() ?? "" : "";
            if (!(row.TryGetProperty("user_id", out var uidEl)
                && Guid.TryParse(uidEl.GetString(), out var uid)))
                continue;

            // Finance users get a task for every project. PM users get one only when the
            // assignment's project_id equals this project, so a PM row with a null or unparseable
            // project_id is skipped.
            if (role == "finance")
            {
                ids.Add(uid);
            }
            else if (role == "pm")
            {
                Guid? assignedProject = null;
                if (row.TryGetProperty("project_id", out var pidEl)
                    && pidEl.ValueKind == JsonValueKind.String
                    && Guid.TryParse(pidEl.GetString(), out var pid))
                    assignedProject = pid;
                if (assignedProject == projectId)
                    ids.Add(uid);
            }
        }
        return ids;
    }

    /// <summary>
    /// Tries display_name, name, full_name and then email, skipping blank strings. Any failure or
    /// missing profile returns null, and each caller substitutes its own placeholder.
    /// </summary>
    private async Task<string?> ResolveProfileNameAsync(Guid userId)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/profiles?id=eq.{userId}&select=email,display_name,name,full_name";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json).RootElement;
            if (doc.ValueKind != JsonValueKind.Array || doc.GetArrayLength() == 0) return null;
            var row = doc[0];
            return TextOrNull("display_name") ?? TextOrNull("name") ?? TextOrNull("full_name") ?? TextOrNull("email");
            string? TextOrNull(string prop) =>
                row.TryGetProperty(prop, out var e) && e.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(e.GetString()) ? e.GetString()! : null;
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"ResolveProfileName failed for {userId}: {ex.Message}");
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
