/*
 * Builds the project-memory text handed to the assistant from two sources: a live Planner section
 * listing a project's open tasks, and a central section read from a Supabase REST table of up to
 * four published records. ResolveUniqueKnownProjectName maps a model-supplied name to one known
 * project. ResolveProjectIdForServerMemoryAsync turns that name into a cloud Guid.
 * ReadServerProjectMemoryAsync then fetches the rows, which ParseServerProjectMemoryResponse
 * checks as a whole. BuildServerProjectMemorySection orders, labels and size-bounds the rows
 * through AppendMemoryBlock. Most failures are logged and turned into explanatory lines for the
 * model rather than thrown, and character limits cap each block, each section and the final
 * result.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using Syderio.Helpers;
using Syderio.Modules.Planner.Models;

namespace Syderio.Modules.AiAssistant.Services;

public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Writes the heading, then runs its checks in order: sync present, refresh, source health,
    /// database, read. Each unavailable case writes one line telling the model not to claim there
    /// are no tasks, and returns early so no partial list follows it.
    /// </summary>
    private async Task AppendLivePlannerPositionAsync(StringBuilder sb, string project)
    {
        sb.AppendLine();
        sb.AppendLine("## Live Syderio Planner position");
        sb.AppendLine();
        sb.AppendLine("This section is read from the current Tasks/Planner source on this PC. It supersedes any older Planner availability warning quoted in the central project record above.");
        sb.AppendLine();

        if (_plannerSync is null)
        {
            sb.AppendLine("LIVE PLANNER UNAVAILABLE: Planner sync is not running in this Syderio session. Do not claim that the project has no outstanding Planner tasks.");
            return;
        }

        // A failed refresh is only logged; the health check below decides whether the data already
        // held is complete enough to list.
        try { await RefreshPlannerForFloAsync(_plannerSync); }
        catch (Exception ex) { Logger.Warn($"[read_project_memory] Live Planner refresh failed: {ex.Message}"); }

        // A non-null warning means a Planner source is incomplete, so a filtered list here could
        // look empty or short when it is not.
        var plannerSource = PlannerSourceHealthWarning(_plannerSync);
        if (plannerSource is not null)
        {
            sb.AppendLine($"LIVE PLANNER INCOMPLETE: {plannerSource}. Tasks cannot yet be safely listed or counted, and this must not be presented as an empty task list.");
            return;
        }

        // The database comes from the running WPF App; it is null when Application.Current is not
        // an App or the projection is not ready yet.
        var db = (System.Windows.Application.Current as App)?.Database;
        if (db is null)
        {
            sb.AppendLine("LIVE PLANNER UNAVAILABLE: the local task projection is not ready. Do not claim that the project has no outstanding Planner tasks.");
            return;
        }

        List<PlannerTask> openTasks;
        try
        {
            // Keeps tasks whose project name matches case-insensitively and whose status is
            // neither Completed nor Deleted. Tasks with a StartBy date come first, earliest date
            // first; undated tasks follow in title order.
            openTasks = db.GetAllPlannerTasks()
                .Where(task => string.Equals(task.ProjectName, project, StringComparison.OrdinalIgnoreCase)
                               && task.Status is not (PlannerStatus.Completed or PlannerStatus.Deleted))
                .OrderBy(task => task.StartBy.HasValue ? 0 : 1)
                .ThenBy(task => task.StartBy ?? DateOnly.MaxValue)
                .ThenBy(task => task.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[read_project_memory] Live Planner read failed: {ex.Message}");
            sb.AppendLine("LIVE PLANNER UNAVAILABLE: the current task projection could not be read. Do not claim that the project has no outstanding Planner tasks.");
            return;
        }

        // Today's local date is passed in, so the formatter itself stays free of clock reads.
        sb.Append(FormatLivePlannerPosition(project, openTasks, DateOnly.FromDateTime(DateTime.Today)));
    }

    /// <summary>
    /// The empty-list sentence states the result as verified, so callers reach it only after the
    /// health checks pass. At most 100 tasks are listed: with 130 open tasks the text gives the
    /// count 130, 100 task lines, then a note that 30 were omitted.
    /// </summary>
    internal static string FormatLivePlannerPosition(
        string project, IReadOnlyList<PlannerTask> openTasks, DateOnly today)
    {
        if (openTasks.Count == 0)
        {
            return $"Verified from all complete shared Planner sources: there are currently no open Planner tasks recorded against \"{project}\".\n";
        }

        var result = new StringBuilder();
        result.AppendLine($"Verified open Planner tasks for \"{project}\": {openTasks.Count}.");
        foreach (var task in openTasks.Take(100))
        {
            var assignee = string.IsNullOrWhiteSpace(task.AssignedTo) ? "unassigned" : task.AssignedTo;
            // StartBy is compared with the supplied today. For example, with today 10 Mar and
            // StartBy 9 Mar the line reads "overdue since 09 Mar" plus the year; a StartBy equal
            // to today reads "due today".
            var dueDetail = task.StartBy is null
                ? "no date set"
                : task.StartBy < today
                    ? $"overdue since {task.StartBy:dd MMM yyyy}"
                    : task.StartBy == today
                        ? "due today"
                        : $"due {task.StartBy:dd MMM yyyy}";
            // Only Waiting is shown distinctly; every other status that survived the filter is
            // reported as "open".
            var statusDetail = task.Status == PlannerStatus.Waiting ? "waiting" : "open";
            result.AppendLine($"- {task.Title} — {assignee}; {statusDetail}; {dueDetail}.");
        }
        if (openTasks.Count > 100)
            result.AppendLine($"- *{openTasks.Count - 100} additional open tasks omitted from this bounded context.*");
        return result.ToString();
    }

    /// <summary>
    /// PostgREST query that filters on the project id and the four record names, selects the
    /// columns the row type needs, and sets limit=4 to match those four names.
    /// </summary>
    internal static string BuildServerProjectMemoryPath(Guid projectId) =>
        $"/rest/v1/flo_project_memory?project_id=eq.{projectId}" +
        "&file_name=in.(server-memory.md,server-source-health.md,server-meeting-index.md,server-email-index.md)" +
        "&select=file_name,content,bytes,last_modified,updated_by_machine&limit=4";

    /// <summary>
    /// The name is URL-escaped. limit=2 lets the caller tell a unique match (one row) from an
    /// ambiguous one (two rows).
    /// </summary>
    internal static string BuildProjectIdLookupPath(string projectName) =>
        "/rest/v1/projects?name=eq." + Uri.EscapeDataString(projectName) + "&select=id&limit=2";

    /// <summary>
    /// Resolve a model-supplied project name to the exact canonical project in
    /// memory. An exact name wins; otherwise a single project containing every
    /// query word is returned. Ambiguous or unknown queries return null rather
    /// than guessing when several projects contain the same words.
    /// </summary>
    internal static string? ResolveUniqueKnownProjectName(
        IEnumerable<string> knownProjects, string query)
    {
        // A blank query resolves to nothing. Names are de-duplicated case-insensitively, so a
        // project listed twice is not counted as two matches.
        if (string.IsNullOrWhiteSpace(query)) return null;
        var projects = knownProjects.Where(n => !string.IsNullOrWhiteSpace(n))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToList();
        var trimmed = query.Trim();
        var exact = projects.FirstOrDefault(
            n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // Words split on spaces and tabs only, and each word is a substring test. With "North
        // Depot" and "South Depot" known, "depot" matches both and yields null, while "north"
        // yields "North Depot".
        var words = trimmed.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var matches = projects.Where(n => words.All(
            w => n.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Tries the cached name lookup first, then checks sign-in and refreshes the token, then
    /// preloads the cache and retries it, and only then queries REST directly. Every path that
    /// cannot resolve the name returns Guid.Empty.
    /// </summary>
    private static async Task<Guid> ResolveProjectIdForServerMemoryAsync(App? app, string project)
    {
        var lookup = app?.ProjectNameLookup;
        var cached = lookup?.TryGetIdByName(project);
        if (cached is { } cachedId && cachedId != Guid.Empty) return cachedId;

        var supabase = app?.Supabase;
        if (supabase?.IsSignedIn != true) return Guid.Empty;

        try
        {
            await supabase.EnsureFreshTokenAsync();
            // The token refresh can leave the session signed out or tokenless, so sign-in is
            // checked again before any request.
            if (!supabase.IsSignedIn || string.IsNullOrWhiteSpace(supabase.CurrentAccessToken))
                return Guid.Empty;
            if (lookup is not null)
            {
                // A failed preload is ignored on purpose, so the direct HTTP lookup below still
                // runs.
                try { await lookup.PreloadAsync(); } catch { /* Still try the direct lookup below. */ }
                cached = lookup.TryGetIdByName(project);
                if (cached is { } loadedId && loadedId != Guid.Empty) return loadedId;
            }

            using var http = supabase.CreateAuthenticatedHttp();
            http.Timeout = TimeSpan.FromSeconds(10);
            using var response = await http.GetAsync(BuildProjectIdLookupPath(project));
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warn($"[Flo memory] Project-id lookup failed for '{project}': HTTP {(int)response.StatusCode}.");
                return Guid.Empty;
            }
            var body = await response.Content.ReadAsStringAsync();
            // Web defaults make property matching case-insensitive with camelCase names; a null
            // result becomes an empty list.
            var rows = JsonSerializer.Deserialize<List<ProjectIdRow>>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
            // Only exactly one row gives an id; zero rows (unknown) or two rows (ambiguous, capped
            // by limit=2) give Guid.Empty.
            return rows.Count == 1 ? rows[0].Id : Guid.Empty;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Flo memory] Project-id lookup failed for '{project}': {ex.Message}");
            return Guid.Empty;
        }
    }

    /// <summary>
    /// The result carries the rows, a message for the model, and RecordsUnavailable. That flag is
    /// true when central memory could not be checked at all, and false when the check succeeded.
    /// </summary>
    private static async Task<ServerProjectMemoryRead> ReadServerProjectMemoryAsync(
        App? app, Guid projectId)
    {
        var supabase = app?.Supabase;
        if (supabase?.IsSignedIn != true)
        {
            return new ServerProjectMemoryRead([],
                "Syderio is not signed in, so its protected central project memory could not be checked.",
                RecordsUnavailable: true);
        }

        // Guid.Empty is the resolver's "not found" value, so no request is made for it.
        if (projectId == Guid.Empty)
        {
            return new ServerProjectMemoryRead([],
                "The project could not be matched to a cloud project ID using this signed-in account, so central memory could not be checked.",
                RecordsUnavailable: true);
        }

        try
        {
            await supabase.EnsureFreshTokenAsync();
            if (!supabase.IsSignedIn || string.IsNullOrWhiteSpace(supabase.CurrentAccessToken))
            {
                return new ServerProjectMemoryRead([],
                    "Syderio's sign-in session is unavailable, so central project memory could not be checked.",
                    RecordsUnavailable: true);
            }

            using var http = supabase.CreateAuthenticatedHttp();
            // When the 20-second timeout expires, HttpClient throws TaskCanceledException, which
            // the first catch handles with its own message.
            http.Timeout = TimeSpan.FromSeconds(20);
            using var response = await http.GetAsync(BuildServerProjectMemoryPath(projectId));
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warn($"[Flo memory] Central read failed for project {projectId}: HTTP {(int)response.StatusCode}.");
                return new ServerProjectMemoryRead([],
                    $"The central project-memory service returned HTTP {(int)response.StatusCode}; local notes are shown only as an older labelled fallback where available.",
                    RecordsUnavailable: true);
            }
            var body = await response.Content.ReadAsStringAsync();
            // The whole reply is rejected on any validation error, so malformed data is never
            // partly shown.
            var parsed = ParseServerProjectMemoryResponse(body);
            if (!parsed.Success)
            {
                Logger.Warn($"[Flo memory] Malformed central response rejected for project {projectId}: {parsed.Error}");
                return new ServerProjectMemoryRead([],
                    "The central project-memory response was malformed and was rejected: " + parsed.Error +
                    " Local notes are shown only as an older labelled fallback where available.",
                    RecordsUnavailable: true);
            }
            // An empty array is a valid answer: the server was reached but has published nothing,
            // so RecordsUnavailable is false even though a message is returned.
            return parsed.Rows.Count == 0
                ? new ServerProjectMemoryRead([],
                    "The central server has not published any of its four project-memory records for this project yet.",
                    RecordsUnavailable: false)
                : new ServerProjectMemoryRead(parsed.Rows, null, false);
        }
        catch (TaskCanceledException)
        {
            // This handler sits before the general catch so a timeout is reported as a timeout and
            // not as an unreachable service.
            Logger.Warn($"[Flo memory] Central read timed out for project {projectId}.");
            return new ServerProjectMemoryRead([],
                "The central project-memory check timed out; local notes are shown only as an older labelled fallback where available.",
                RecordsUnavailable: true);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Flo memory] Central read failed for project {projectId}: {ex.Message}");
            return new ServerProjectMemoryRead([],
                "The central project-memory service could not be reached; local notes are shown only as an older labelled fallback where available.",
                RecordsUnavailable: true);
        }
    }

    /// <summary>
    /// Reads the server's reply: a JSON array of at most four rows, each with a known file name
    /// and no name twice. Anything else is rejected rather than half used.
    /// </summary>
    internal static ServerProjectMemoryParseResult ParseServerProjectMemoryResponse(string body)
    {
        try
        {
            // A null body parses as an empty string, which fails as invalid JSON and reaches the
            // JsonException handler.
            using var doc = JsonDocument.Parse(body ?? "");
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return new(false, Array.Empty<ServerProjectMemoryRow>(), "the reply is not a list of records");
            var rows = doc.RootElement.Deserialize<List<ServerProjectMemoryRow>>() ?? [];
            // For example, a reply of five rows exceeds the four known names and is rejected
            // without inspecting the rows.
            if (rows.Count > ServerProjectMemoryFileNames.Length)
                return new(false, Array.Empty<ServerProjectMemoryRow>(), "the reply has more records than were asked for");
            // Null elements and names outside the known list both reject the reply.
            if (rows.Any(r => r is null || !ServerProjectMemoryFileNames.Contains(r.FileName, StringComparer.OrdinalIgnoreCase)))
                return new(false, Array.Empty<ServerProjectMemoryRow>(), "the reply has a record that was not asked for");
            // Names are compared case-insensitively, so "server-memory.md" and "Server-Memory.md"
            // in one reply count as a duplicate.
            if (rows.Select(r => r.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Count)
                return new(false, Array.Empty<ServerProjectMemoryRow>(), "the reply has the same record twice");
            return new(true, rows, null);
        }
        catch (JsonException ex)
        {
            return new(false, Array.Empty<ServerProjectMemoryRow>(), "the reply is not valid JSON (" + ex.Message + ")");
        }
    }

    internal static string BuildServerProjectMemorySection(
        IEnumerable<ServerProjectMemoryRow> sourceRows, DateTimeOffset now,
        int totalLimit = 70_000)
    {
        // The limit is forced to at least 1,000 and at most ServerMemoryContextLimit. The section
        // keeps only known names, takes the newest row for each name, and orders the rows by their
        // position in ServerProjectMemoryFileNames.
        totalLimit = Math.Clamp(totalLimit, 1_000, ServerMemoryContextLimit);
        var rows = sourceRows
            .Where(r => ServerProjectMemoryFileNames.Contains(r.FileName, StringComparer.OrdinalIgnoreCase))
            .GroupBy(r => r.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => r.LastModified).First())
            .OrderBy(r => ServerMemoryRank(r.FileName))
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine("## Central server PM record - authoritative where present");
        sb.AppendLine();
        sb.AppendLine("Use `server-memory.md` as the current project summary. Use `server-source-health.md` to judge source coverage and freshness. Local notes shown later are supplements and must not override these server records.");
        sb.AppendLine();

        // A row with blank content is not counted as present, so it is listed as missing and also
        // rendered under the EMPTY label.
        var present = rows.Where(r => !string.IsNullOrWhiteSpace(r.Content))
                          .Select(r => r.FileName)
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = ServerProjectMemoryFileNames.Where(n => !present.Contains(n)).ToList();
        if (missing.Count > 0)
        {
            sb.AppendLine("Missing central records: " +
                string.Join(", ", missing.Select(n => "`" + n + "`")) +
                ". Do not claim those sources were checked.");
            sb.AppendLine();
        }

        foreach (var row in rows)
        {
            var label = string.IsNullOrWhiteSpace(row.Content)
                ? "EMPTY SERVER RECORD - NOT USABLE"
                : row.FileName.ToLowerInvariant() switch
                {
                    "server-memory.md" => "AUTHORITATIVE CURRENT SUMMARY",
                    "server-source-health.md" => "AUTHORITATIVE SOURCE AND FRESHNESS CHECK",
                    "server-meeting-index.md" => "SUPPORTING SERVER MEETING INDEX",
                    "server-email-index.md" => "SUPPORTING SERVER EMAIL INDEX",
                    _ => "SERVER RECORD"
                };
            // The per-record caps sum to 68,000 (40,000 + 12,000 + 9,000 + 7,000), which is within
            // the default 70,000 total before headers. Later rows can still be shortened or
            // dropped once the total fills.
            var perFileLimit = row.FileName.ToLowerInvariant() switch
            {
                "server-memory.md" => 40_000,
                "server-source-health.md" => 12_000,
                "server-meeting-index.md" => 9_000,
                "server-email-index.md" => 7_000,
                _ => 7_000
            };
            var publisher = string.IsNullOrWhiteSpace(row.UpdatedByMachine)
                ? "publisher not recorded"
                : "published by " + row.UpdatedByMachine;
            var header = $"### {row.FileName} - {label}\n\n" +
                   $"Server timestamp: {FormatServerMemoryFreshness(row.LastModified, now)}; {publisher}.\n\n";
            var rowContent = row.Content ?? "";
            const string marker = "*[server record truncated to keep Flo's context within the safe limit]*";
            // The false return (no room for the header) is ignored here; the check below stops the
            // loop once the total limit is reached.
            AppendMemoryBlock(sb, header, rowContent, totalLimit, perFileLimit, marker);
            if (sb.Length >= totalLimit) break;
        }
        return sb.ToString();
    }

    internal static string FormatServerMemoryFreshness(DateTimeOffset modified, DateTimeOffset now)
    {
        // A default timestamp means the server sent none.
        if (modified == default) return "unavailable";
        var age = now.ToUniversalTime() - modified.ToUniversalTime();
        // Ages down to five minutes in the future fall into "less than 1 min ago", so small clock
        // skew is tolerated. Larger negative ages are flagged. For example, 90 minutes reads "1.5
        // h ago" and 3 days reads "3.0 days ago".
        var relative = age < TimeSpan.FromMinutes(-5)
            ? $"{Math.Abs(age.TotalMinutes):0} min in the future (check server clock)"
            : age < TimeSpan.FromMinutes(1)
                ? "less than 1 min ago"
                : age < TimeSpan.FromHours(1)
                    ? $"{age.TotalMinutes:0} min ago"
                    : age < TimeSpan.FromDays(2)
                        ? age.TotalHours.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " h ago"
                        : age.TotalDays.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " days ago";
        return $"{modified.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC ({relative})";
    }

    internal static bool IsLocalMemorySupplement(string folderLabel, string fileName)
    {
        var ext = Path.GetExtension(fileName);
        var isText = ext.Equals(".md", StringComparison.OrdinalIgnoreCase) ||
                     ext.Equals(".txt", StringComparison.OrdinalIgnoreCase);
        // A file counts only if it has a .md or .txt extension, its folder label is not "zz
        // Claude", and it is either named instructions.md or contains "_user-notes". For example,
        // "site_user-notes.txt" is accepted, but "instructions.txt" is not.
        return isText && !folderLabel.Equals("zz Claude", StringComparison.OrdinalIgnoreCase) &&
            (fileName.Contains("_user-notes", StringComparison.OrdinalIgnoreCase) ||
             fileName.Equals("instructions.md", StringComparison.OrdinalIgnoreCase));
    }

    private static int ServerMemoryRank(string fileName)
    {
        // The rank is the index in ServerProjectMemoryFileNames; unknown names get int.MaxValue
        // and sort last.
        for (var i = 0; i < ServerProjectMemoryFileNames.Length; i++)
            if (fileName.Equals(ServerProjectMemoryFileNames[i], StringComparison.OrdinalIgnoreCase))
                return i;
        return int.MaxValue;
    }

    /// <summary>
    /// Append one labelled record (or a clearly marked excerpt) only while a
    /// bounded allocation remains for it, keeping the block intact.
    /// </summary>
    private static bool AppendMemoryBlock(StringBuilder sb, string header, string content,
        int totalLimit, int contentLimit, string truncationMarker)
    {
        // The header is written only when the room exceeds the header length plus 8. Otherwise
        // nothing is appended and false is returned, so a header never appears with no room left
        // for content.
        var room = totalLimit - sb.Length;
        if (room <= header.Length + 8) return false;
        sb.Append(header);
        content = (content ?? "").Trim();
        // The placeholder keeps a written header from standing with no body under it.
        if (content.Length == 0) content = "*(published record is empty)*";

        // Re-read the room now that the header has been appended.
        room = totalLimit - sb.Length;
        var allowed = Math.Min(contentLimit, room);
        if (content.Length > allowed)
        {
            var marker = "\n\n" + truncationMarker + "\n\n";
            // Room for the marker is reserved before content is cut, and the cut is also capped by
            // contentLimit. With room 5,000, a contentLimit of 7,000 and a wrapped marker of
            // length m, it writes 5,000 − m content characters and then the whole marker, ending
            // exactly at totalLimit.
            var take = Math.Max(0, Math.Min(contentLimit, room - marker.Length));
            if (take > 0) sb.Append(content.AsSpan(0, take));
            // When less room is left than the marker needs, only the part of the marker that fits
            // is written.
            var markerTake = Math.Min(marker.Length, totalLimit - sb.Length);
            if (markerTake > 0) sb.Append(marker.AsSpan(0, markerTake));
        }
        else
        {
            sb.Append(content);
            // The trailing blank lines are added only if both fit, so they never push the builder
            // past the total.
            if (sb.Length + 2 <= totalLimit) sb.AppendLine().AppendLine();
        }
        return true;
    }

    /// <summary>
    /// Works like the content part of AppendMemoryBlock but with no header, no per-block cap and no
    /// newline padding around the marker; it returns quietly when no room is left.
    /// </summary>
    private static void AppendBoundedText(StringBuilder sb, string text, int totalLimit, string truncationMarker)
    {
        var room = totalLimit - sb.Length;
        if (room <= 0) return;
        if (text.Length <= room) { sb.Append(text); return; }
        var take = Math.Max(0, room - truncationMarker.Length);
        if (take > 0) sb.Append(text.AsSpan(0, take));
        var markerTake = Math.Min(truncationMarker.Length, totalLimit - sb.Length);
        if (markerTake > 0) sb.Append(truncationMarker.AsSpan(0, markerTake));
    }

    private static string FinalizeProjectMemoryResult(StringBuilder sb)
    {
        // This is the final cap on the assembled text. When it cuts, the kept prefix plus the
        // marker together have exactly ProjectMemoryContextLimit characters, as long as that limit
        // is at least the marker's length.
        if (sb.Length <= ProjectMemoryContextLimit) return sb.ToString();
        var marker = "\n*[project memory truncated at the safe total context limit]*";
        var take = Math.Max(0, ProjectMemoryContextLimit - marker.Length);
        return sb.ToString(0, take) + marker;
    }
}
