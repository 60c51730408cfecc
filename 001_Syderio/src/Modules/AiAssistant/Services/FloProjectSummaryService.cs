/*
 * Assembles two read-outs for one project: a glance with stage, last diary date, last file
 * activity and headline open counts, and a full newest-first list of open items. Data comes from
 * the local file index, cloud REST tables reached through the signed-in client, and local Planner
 * tasks. Each source is read in its own try block, so a failure becomes a plain-language entry in
 * SourceWarnings instead of aborting the whole result. The cloud helpers throw on a non-success
 * status or an unexpected response shape, and the public methods turn those throws into warnings.
 * The glance uses count-only requests read from Content-Range, while the open-items path pages
 * through full rows under a fixed creation-time bound.
 */
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.Planner.Models;
using Syderio.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Builds the two programmatic context payloads Flo uses for orientation questions.
/// This is deliberately not model-generated: command centres and reassurance must
/// be derived only from active rows that the signed-in user can read, including
/// explicit no-data states where an item type is intentionally absent.
/// </summary>
public sealed class FloProjectSummaryService
{
    /// <summary>
    /// Any of the four dependencies may be null. _index is dereferenced with ! inside a try, so a
    /// null index shows up as the caught "file activity could not be checked" warning.
    /// </summary>
    private readonly SupabaseClient? _supabase;
    private readonly FloIndexRepository? _index;
    private readonly SyderioDatabase? _db;
    private readonly Invoice.Services.ProjectNameLookup? _projectLookup;

    public FloProjectSummaryService(
        SupabaseClient? supabase,
        FloIndexRepository? index,
        SyderioDatabase? db,
        Invoice.Services.ProjectNameLookup? projectLookup)
    {
        _supabase = supabase;
        _index = index;
        _db = db;
        _projectLookup = projectLookup;
    }

    /// <summary>
    /// Returns warning phrases, where an empty list means the index looks healthy. A failed state
    /// read yields only its own message and skips every other check. The disabled flag is reported
    /// on its own, then at most one of three follows: a failed last attempt, no successful run, or
    /// staleness. For example, with no error and a last success 40 hours before utcNow, the 36-hour
    /// limit is exceeded and the stale message is added.
    /// </summary>
    internal static IReadOnlyList<string> DescribeIndexHealth(FloIndexStateResult state, DateTime utcNow)
    {
        var issues = new List<string>();
        if (!state.Success)
        {
            issues.Add("file-index health could not be checked");
            return issues;
        }

        if (!state.IndexingEnabled) issues.Add("file indexing is disabled");
        // An error on the latest attempt takes priority, so a failed attempt after an old success
        // is never also reported as stale. Timestamps are shown in local time.
        if (!string.IsNullOrWhiteSpace(state.LastAttemptError))
            issues.Add(!state.LastSuccessfulRun.HasValue
                ? "the latest indexing attempt failed and no successful file-index run is recorded"
                : $"the latest indexing attempt failed; file results are from the last successful run at {state.LastSuccessfulRun.Value.ToLocalTime():yyyy-MM-dd HH:mm}");
        else if (!state.LastSuccessfulRun.HasValue)
            issues.Add("no successful file-index run is recorded");
        else if (utcNow - state.LastSuccessfulRun.Value.ToUniversalTime() > TimeSpan.FromHours(36))
            issues.Add($"the file index may be stale; its last successful run was {state.LastSuccessfulRun.Value.ToLocalTime():yyyy-MM-dd HH:mm}");
        return issues;
    }

    public async Task<FloProjectGlance> GetGlanceAsync(string projectName)
    {
        var g = new FloProjectGlance { ProjectName = projectName };

        try
        {
            // The first item's ModifiedAt is taken as the last activity, so the result depends on
            // the order ReadFilesWithStatus returns. An empty list leaves LastFileActivity unset
            // with no warning.
            var f = _index!.ReadFilesWithStatus(projectName);
            if (!f.Success)
                g.SourceWarnings.Add("file activity could not be checked because the local index database read failed");
            else if (f.Items.Count > 0)
                g.LastFileActivity = f.Items[0].ModifiedAt;
            // Index health warnings are added even when the file read succeeded.
            foreach (var issue in DescribeIndexHealth(_index.GetDetailedState(projectName), DateTime.UtcNow))
                g.SourceWarnings.Add(issue);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloSummary] glance file index: " + ex.Message);
            g.SourceWarnings.Add("file activity could not be checked");
        }

        // Guid.Empty counts as unlinked, the same as null.
        var pid = _projectLookup?.TryGetIdByName(projectName);
        if (pid == null || pid == Guid.Empty) g.SourceWarnings.Add("cloud project record is not linked");
        // Returning here also skips the Planner count, so an unlinked project's glance has no
        // Planner figure and no Planner warning.
        if (pid == null || pid == Guid.Empty) return g;

        // This signed-out return likewise skips the stage, diary, open counts and Planner count.
        if (_supabase?.IsSignedIn != true)
        {
            g.SourceWarnings.Add("cloud diary and open items could not be checked while signed out or offline");
            return g;
        }

        // This call sits outside any try block, so anything it throws propagates out of
        // GetGlanceAsync.
        await _supabase.EnsureFreshTokenAsync();
        try
        {
            // A null stage, from a missing row or a null column, leaves CurrentStage unset without
            // a warning.
            var stage = await ReadCurrentStageAsync(pid.Value);
            if (stage.HasValue) { g.CurrentStage = stage.Value; g.CurrentStageName = StageName(stage.Value); }
        }
        catch (Exception ex) { Logger.Warn("[FloSummary] glance stage: " + ex.Message); g.SourceWarnings.Add("project stage could not be checked"); }
        try { g.LastDiaryEntry = await ReadLastDiaryEntryAsync(pid.Value); }
        catch (Exception ex) { Logger.Warn("[FloSummary] glance diary: " + ex.Message); g.SourceWarnings.Add("diary freshness could not be checked"); }

        // Open counts are count-only queries. Never fetch full lists here:
        // the command centre is a headline, and Flo has separate paged tools.
        try
        {
            // The three counts share one try block. If a later count throws, the earlier counts
            // stay set and one combined warning is added. The status filters must match the
            // Read*Async URLs below, or the headline counts will disagree with the open-items
            // list.
            g.OpenInstructions = await CountAsync(
                $"/rest/v1/diary_instructions?project_id=eq.{pid}&status=eq.provisional&deleted_at=is.null&select=id");
            g.OpenNcrs = await CountAsync(
                $"/rest/v1/diary_ncrs?project_id=eq.{pid}&status=in.(raised,response,corrective)&deleted_at=is.null&select=id");
            g.OpenApprovals = await CountAsync(
                $"/rest/v1/diary_approvals?project_id=eq.{pid}&status=in.(requested,inspected)&deleted_at=is.null&select=id");
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloSummary] glance open counts: " + ex.Message);
            g.SourceWarnings.Add("site instructions, NCRs or approvals could not be checked");
        }

        try
        {
            // Counts tasks that are neither Deleted nor Completed and whose project name matches
            // without regard to case.
            if (_db != null)
                g.OpenPlannerTasks = _db.GetAllPlannerTasks().Count(t =>
                    t.Status != PlannerStatus.Deleted && t.Status != PlannerStatus.Completed &&
                    string.Equals(t.ProjectName, projectName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) { Logger.Warn("[FloSummary] glance planner: " + ex.Message); g.SourceWarnings.Add("Planner tasks could not be checked"); }
        // The null-database case needs its own warning because the try block above simply does
        // nothing when _db is null.
        if (_db == null) g.SourceWarnings.Add("Planner tasks were unavailable on this PC");

        return g;
    }

    /// <summary>
    /// Unlike the glance, Planner tasks are still read when the project is unlinked or the session
    /// is signed out. Each cloud kind has its own try block, so one failing kind does not remove
    /// the others.
    /// </summary>
    public async Task<FloOpenItemsResult> GetOpenItemsAsync(string projectName)
    {
        var result = new FloOpenItemsResult();
        var items = result.Items;
        var pid = _projectLookup?.TryGetIdByName(projectName);
        if (pid != null && pid != Guid.Empty && _supabase?.IsSignedIn == true)
        {
            await _supabase.EnsureFreshTokenAsync();
            // AddRange runs only after the whole paged read completes, so a failure part-way
            // through adds none of that kind's rows.
            try { items.AddRange(await ReadOpenInstructionsAsync(pid.Value)); }
            catch (Exception ex) { Logger.Warn("[FloSummary] open instructions: " + ex.Message); result.SourceWarnings.Add("site instructions could not be checked"); }
            try { items.AddRange(await ReadOpenNcrsAsync(pid.Value)); }
            catch (Exception ex) { Logger.Warn("[FloSummary] open ncrs: " + ex.Message); result.SourceWarnings.Add("NCRs could not be checked"); }
            try { items.AddRange(await ReadOpenApprovalsAsync(pid.Value)); }
            catch (Exception ex) { Logger.Warn("[FloSummary] open approvals: " + ex.Message); result.SourceWarnings.Add("approvals could not be checked"); }
        }
        else
        {
            if (pid == null || pid == Guid.Empty) result.SourceWarnings.Add("cloud project record is not linked");
            else result.SourceWarnings.Add("cloud site records could not be checked while signed out or offline");
        }

        // The reference is "task-" followed by the first seven hex digits of the Id. For example,
        // an Id beginning 3f2a9c1b gives "task-3f2a9c1". The slice is 12 characters, and "task-"
        // uses five of them.
        try { if (_db != null) foreach (var t in _db.GetAllPlannerTasks())
                    if (t.Status != PlannerStatus.Deleted && t.Status != PlannerStatus.Completed &&
                        string.Equals(t.ProjectName, projectName, StringComparison.OrdinalIgnoreCase))
                        items.Add(new FloOpenItem { Kind = "planner_task", Reference = $"task-{t.Id:N}"[..12], Subject = t.Title, Status = t.Status.ToString(), CreatedAt = t.CreatedAt, Person = t.AssignedTo }); }
        catch (Exception ex) { Logger.Warn("[FloSummary] open planner: " + ex.Message); result.SourceWarnings.Add("Planner tasks could not be checked"); }
        if (_db == null) result.SourceWarnings.Add("Planner tasks were unavailable on this PC");

        // OrderByDescending is stable, so items with equal CreatedAt keep the order instructions,
        // NCRs, approvals, then Planner tasks. The list is cleared and refilled so result.Items
        // keeps the same list instance.
        var combined = items.OrderByDescending(i => i.CreatedAt).ToList();
        items.Clear();
        items.AddRange(combined);
        return result;
    }

    // ── Cloud fetches ──────────────────────────────────────────────────────────

    private async Task<int?> ReadCurrentStageAsync(Guid projectId)
    {
        // Returns null when no project_meta row exists or current_stage is null. It throws on
        // several rows, a missing column, or a value that is not a 32-bit integer.
        if (_supabase?.IsSignedIn != true) throw new InvalidOperationException("Cloud session unavailable.");
        using var http = _supabase.CreateAuthenticatedHttp();
        var res = await http.GetAsync($"/rest/v1/project_meta?project_id=eq.{projectId}&select=current_stage");
        if (!res.IsSuccessStatusCode) throw new HttpRequestException($"project_meta returned {(int)res.StatusCode}");
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("project_meta returned a non-list response.");
        if (doc.RootElement.GetArrayLength() == 0) return null;
        if (doc.RootElement.GetArrayLength() != 1) throw new InvalidDataException("project_meta returned duplicate rows for one project.");
        var row = doc.RootElement[0];
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("current_stage", out var stage)) throw new InvalidDataException("project_meta omitted current_stage.");
        if (stage.ValueKind == JsonValueKind.Null) return null;
        if (stage.ValueKind != JsonValueKind.Number || !stage.TryGetInt32(out var value)) throw new InvalidDataException("project_meta returned an invalid current_stage.");
        return value;
    }

    /// <summary>
    /// The query sorts by entry_date descending with limit=1, so the single row returned is the
    /// latest undeleted entry. An empty array means the project has no diary entries.
    /// </summary>
    private async Task<DateTime?> ReadLastDiaryEntryAsync(Guid projectId)
    {
        if (_supabase?.IsSignedIn != true) throw new InvalidOperationException("Cloud session unavailable.");
        using var http = _supabase.CreateAuthenticatedHttp();
        var res = await http.GetAsync($"/rest/v1/diary_entries?project_id=eq.{projectId}&deleted_at=is.null&select=entry_date&order=entry_date.desc&limit=1");
        if (!res.IsSuccessStatusCode) throw new HttpRequestException($"diary_entries returned {(int)res.StatusCode}");
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("diary_entries returned a non-list response.");
        if (doc.RootElement.GetArrayLength() == 0) return null;
        if (doc.RootElement.GetArrayLength() != 1) throw new InvalidDataException("diary_entries returned more than the requested latest row.");
        var row = doc.RootElement[0];
        // DateTime.TryParse uses the current culture, and a text that cannot be parsed is treated
        // as invalid data rather than missing.
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("entry_date", out var date) || date.ValueKind != JsonValueKind.String || !DateTime.TryParse(date.GetString(), out var value))
            throw new InvalidDataException("diary_entries returned an invalid entry_date.");
        return value;
    }

    /// <summary>
    /// The request asks for an exact count while limiting the body to one row, so the total arrives
    /// in Content-Range. Appending "&amp;limit=1" assumes the URL already has a query string.
    /// Single() throws if the header carries more than one value.
    /// </summary>
    private async Task<int> CountAsync(string url)
    {
        if (_supabase?.IsSignedIn != true) throw new InvalidOperationException("Cloud session unavailable.");
        using var http = _supabase.CreateAuthenticatedHttp();
        using var request = new HttpRequestMessage(HttpMethod.Get, url + "&limit=1");
        request.Headers.TryAddWithoutValidation("Prefer", "count=exact");
        request.Headers.TryAddWithoutValidation("Range", "0-0");
        using var res = await http.SendAsync(request);
        if (!res.IsSuccessStatusCode) throw new HttpRequestException($"open-item count returned {(int)res.StatusCode}");
        if (!res.Content.Headers.TryGetValues("Content-Range", out var values)) throw new InvalidDataException("open-item count omitted Content-Range.");
        return ParseExactContentRangeCount(values.Single());
    }

    internal static int ParseExactContentRangeCount(string contentRange)
    {
        var slash = (contentRange ?? "").LastIndexOf('/');
        if (slash < 0 || slash == contentRange.Length - 1) throw new InvalidDataException("open-item count returned an invalid Content-Range.");
        if (!long.TryParse(contentRange[(slash + 1)..].Trim(), out var count) || count < 0 || count > int.MaxValue)
            throw new InvalidDataException("open-item count was unavailable or outside the supported range.");
        return (int)count;
    }

    /// <summary>
    /// The status filters here mirror the count queries in GetGlanceAsync.
    /// </summary>
    private Task<List<FloOpenItem>> ReadOpenInstructionsAsync(Guid projectId)
        => ReadAllOpenItemsAsync(
            $"/rest/v1/diary_instructions?project_id=eq.{projectId}&status=eq.provisional&deleted_at=is.null",
            "instruction",
            "diary_instructions");

    private Task<List<FloOpenItem>> ReadOpenNcrsAsync(Guid projectId)
        => ReadAllOpenItemsAsync(
            $"/rest/v1/diary_ncrs?project_id=eq.{projectId}&status=in.(raised,response,corrective)&deleted_at=is.null",
            "ncr",
            "diary_ncrs");

    private Task<List<FloOpenItem>> ReadOpenApprovalsAsync(Guid projectId)
        => ReadAllOpenItemsAsync(
            $"/rest/v1/diary_approvals?project_id=eq.{projectId}&status=in.(requested,inspected)&deleted_at=is.null",
            "approval",
            "diary_approvals");

    /// <summary>
    /// Pages with offsets of 200 rows each. A page shorter than 200 ends the read, so 450 rows
    /// arrive as 200, 200 and 50. An exact multiple of 200 costs one extra empty request. Beyond
    /// 1000 pages, or 200,000 rows, it throws instead of returning a partial list.
    /// </summary>
    private async Task<List<FloOpenItem>> ReadAllOpenItemsAsync(string baseUrl, string kind, string sourceName)
    {
        const int pageSize = 200;
        var items = new List<FloOpenItem>();
        var seenIds = new HashSet<Guid>();
        // The creation-time bound is captured once, so rows created while paging cannot push
        // earlier rows into later offsets. Ordering by created_at and then id gives a stable order
        // across pages.
        var snapshotUtc = DateTime.UtcNow;
        using var http = _supabase!.CreateAuthenticatedHttp();
        for (var page = 0; page < 1000; page++)
        {
            // The largest offset reached is 999 × 200 = 199,800, well inside int range.
            var offset = checked(page * pageSize);
            // The round-trip "o" format contains colons, so it is escaped before it goes into the
            // query string.
            var snapshotBound = Uri.EscapeDataString(snapshotUtc.ToString("o"));
            var url = baseUrl
                + $"&created_at=lte.{snapshotBound}"
                + "&select=id,local_ref,subject,status,created_at,author_email&order=created_at.desc,id.desc"
                + $"&limit={pageSize}&offset={offset}";
            using var res = await http.GetAsync(url);
            if (!res.IsSuccessStatusCode) throw new HttpRequestException($"{sourceName} returned {(int)res.StatusCode}");
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // seenIds is shared across pages, so a row that reappears on a later page throws
            // instead of being counted twice.
            var pageItems = ParseOpenItemPage(doc.RootElement, kind, sourceName, seenIds);
            items.AddRange(pageItems);
            if (pageItems.Count < pageSize) return items;
        }
        throw new InvalidDataException($"{sourceName} exceeded the safe pagination limit; the result was not reported as complete.");
    }

    /// <summary>
    /// Validation is all-or-nothing: one bad row throws for the whole page. id must be a GUID
    /// string, and subject, status and created_at must be non-blank strings, with created_at
    /// parseable as a date. local_ref and author_email must be present but may be null. Without
    /// seenIds, a fresh set still rejects duplicates within the page.
    /// </summary>
    internal static IReadOnlyList<FloOpenItem> ParseOpenItemPage(
        JsonElement root,
        string kind,
        string sourceName,
        ISet<Guid>? seenIds = null)
    {
        if (root.ValueKind != JsonValueKind.Array) throw new InvalidDataException($"{sourceName} returned a non-list response.");
        var page = new List<FloOpenItem>(root.GetArrayLength());
        seenIds ??= new HashSet<Guid>();
        foreach (var row in root.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object ||
                !row.TryGetProperty("id", out var idEl) ||
                idEl.ValueKind != JsonValueKind.String ||
                !Guid.TryParse(idEl.GetString(), out var id) ||
                !seenIds.Add(id) ||
                !TryReadOptionalString(row, "local_ref", out var reference) ||
                !TryReadRequiredString(row, "subject", out var subject) ||
                !TryReadRequiredString(row, "status", out var status) ||
                !TryReadRequiredString(row, "created_at", out var createdText) ||
                !DateTime.TryParse(createdText, out var created) ||
                !TryReadOptionalString(row, "author_email", out var author))
            {
                throw new InvalidDataException($"{sourceName} returned a malformed or duplicate open-item row.");
            }

            page.Add(new FloOpenItem
            {
                Kind = kind,
                Reference = reference ?? "",
                Subject = subject,
                Status = status,
                CreatedAt = created,
                Person = author,
            });
        }
        return page;
    }

    /// <summary>
    /// The assignment inside the condition means value holds the read string even when it is
    /// whitespace and the method returns false. It stays "" when the property is missing or not a
    /// string.
    /// </summary>
    private static bool TryReadRequiredString(JsonElement row, string propertyName, out string value)
    {
        value = "";
        return row.TryGetProperty(propertyName, out var element)
            && element.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value = element.GetString() ?? "");
    }

    /// <summary>
    /// A missing property returns false and a wrong type returns false. An explicit JSON null
    /// returns true with a null value.
    /// </summary>
    private static bool TryReadOptionalString(JsonElement row, string propertyName, out string? value)
    {
        value = null;
        if (!row.TryGetProperty(propertyName, out var element)) return false;
        if (element.ValueKind == JsonValueKind.Null) return true;
        if (element.ValueKind != JsonValueKind.String) return false;
        value = element.GetString();
        return true;
    }

    /// <summary>
    /// Stages 1 to 6 get names. Any other value, such as 0 or 9, falls back to "Stage 9" style
    /// text.
    /// </summary>
    private static string StageName(int stage) => stage switch
    {
        1 => "Stage 1 — Inception", 2 => "Stage 2 — Concept", 3 => "Stage 3 — Design Development",
        4 => "Stage 4 — Documentation", 5 => "Stage 5 — Contract Administration", 6 => "Stage 6 — Close Out",
        _ => $"Stage {stage}"
    };
}
