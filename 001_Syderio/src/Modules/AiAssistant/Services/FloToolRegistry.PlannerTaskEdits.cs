/*
 * Completes or updates one of the signed-in user's open Planner tasks on behalf of the assistant,
 * returning a chat-ready message in every case. Both actions take the same path: read the JSON
 * input, check the local database and `_plannerSync`, refresh the sync and stop if its source is
 * incomplete, load every task, optionally narrow to a project resolved against live sources, keep
 * open tasks assigned to `_userName`, then rank them by how many query words appear in the title.
 * A single best match is acted on; no match returns up to three suggestions, and a tie returns up
 * to five candidates. Updates are queued as change steps and run through
 * `ExecutePlannerChangeSteps`, whose result decides between a full, partial or failed reply.
 */
using System.Text.Json;
using Syderio.Data;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Returns a user-facing message rather than throwing for the expected failures: missing input,
    /// no store, no sync, an incomplete source, an unknown user, a read or write error, or no
    /// match.
    /// </summary>
    private async Task<string> ExecuteCompletePlannerTaskAsync(JsonElement input)
    {
        // Yields first, so the caller gets an incomplete task back before any of the synchronous
        // work below runs.
        await Task.Yield();
        // A missing property or a JSON null both become an empty string, which the next line
        // rejects.
        var query = input.TryGetProperty("task_title", out var tq) ? tq.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(query)) return "Error: task_title is required.";

        // Optional project scope.
        string? requestedProject = null;
        // A `project_name` that is not a string, or is blank, is ignored, leaving the search
        // unscoped.
        if (input.TryGetProperty("project_name", out var pn) && pn.ValueKind == JsonValueKind.String)
        {
            var p = pn.GetString();
            if (!string.IsNullOrWhiteSpace(p)) requestedProject = p.Trim();
        }

        // If the current application is not `App`, or has no database yet, `db` is null and the
        // method stops below.
        var app = System.Windows.Application.Current as App;
        var db = app?.Database;
        var ps = _plannerSync;
        if (db is null) return "Local task store isn't ready yet — try again in a moment.";
        if (ps is null) return "Planner sync isn't running on this PC — can't mark tasks complete.";
        // Refreshes before the completeness check and the read, so both see the latest pull; if
        // the source is still incomplete, nothing is written.
        await RefreshPlannerForFloAsync(ps);
        if (!ps.SourceHealth.IsComplete) return PlannerSourceIncompleteMessage(ps);

        // Tasks are matched to this name case-insensitively, so with no name no task could be
        // recognised as the user's.
        var me = (_userName ?? "").Trim();
        if (string.IsNullOrEmpty(me)) return "I don't know who you're signed in as on this PC — can't mark tasks for you.";

        List<Syderio.Modules.Planner.Models.PlannerTask> all;
        // Reads the store once into a list, so the project resolver and every filter below work on
        // the same snapshot.
        try { all = db.GetAllPlannerTasks().ToList(); }
        catch (Exception dbEx) { Syderio.Helpers.Logger.Warn("[complete_planner_task] " + dbEx.Message); return "Couldn't read the task store — try again in a moment."; }

        string? projectFilter = null;
        if (requestedProject is not null)
        {
            // Only a `Matched` result continues; the resolved `Name` is what filters tasks, not
            // the raw text the user typed.
            var resolution = ResolvePlannerProjectFilterAgainstLiveSources(requestedProject, all);
            if (resolution.Kind != PlannerProjectResolutionKind.Matched)
                return PlannerProjectResolutionError(requestedProject, resolution);
            projectFilter = resolution.Name;
        }

        // Open means any status other than `Completed` or `Deleted`; tasks with an empty
        // `AssignedTo` never count as the user's.
        var mine = all.Where(t => !string.IsNullOrEmpty(t.AssignedTo)
                               && string.Equals(t.AssignedTo, me, StringComparison.OrdinalIgnoreCase)
                               && t.Status != Syderio.Modules.Planner.Models.PlannerStatus.Completed
                               && t.Status != Syderio.Modules.Planner.Models.PlannerStatus.Deleted)
                      .ToList();
        if (projectFilter is not null)
            mine = mine.Where(t => string.Equals(t.ProjectName, projectFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (mine.Count == 0) return projectFilter is not null
            ? $"You have no open tasks on \"{projectFilter}\" — nothing to mark complete."
            : "You have no open tasks at all — nothing to mark complete.";

        // Splits the query into lowercase words of two or more characters, so "Fix a roof, v2"
        // gives fix, roof and v2. If every piece is dropped, as with "Q.", the whole trimmed query
        // "q." becomes the single token.
        var queryTokens = query.Split([' ', '\t', ',', '.'], StringSplitOptions.RemoveEmptyEntries)
                               .Where(t => t.Length >= 2)
                               .Select(t => t.ToLowerInvariant())
                               .ToArray();
        if (queryTokens.Length == 0) queryTokens = [query.Trim().ToLowerInvariant()];

        // The score is the number of tokens found as substrings of the lowercased title, not whole
        // words. The query "roof repair" scores 2 against "Roof repairs north". Titles scoring
        // zero are dropped, and ties are ordered by earliest `StartBy`, with tasks that have none
        // placed last.
        var ranked = mine.Select(t => new { Task = t, Score = queryTokens.Count(tok => (t.Title ?? "").ToLowerInvariant().Contains(tok)) })
                         .Where(x => x.Score > 0)
                         .OrderByDescending(x => x.Score)
                         .ThenBy(x => x.Task.StartBy ?? DateOnly.MaxValue)
                         .ToList();
        if (ranked.Count == 0)
        {
            // The suggestions are simply the first three open tasks in store order, not the
            // closest matches.
            var suggestions = mine.Take(3).Select(t => $"  - {t.Title}" + (t.ProjectName is not null ? $"  ({t.ProjectName})" : "")).ToList();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"I couldn't find an open task that looks like \"{query}\" assigned to you.");
            if (suggestions.Count > 0) { sb.AppendLine("\nDid you mean one of these?"); foreach (var s in suggestions) sb.AppendLine(s); }
            return sb.ToString().TrimEnd();
        }

        var topScore = ranked[0].Score;
        var topPool = ranked.Where(x => x.Score == topScore).ToList();
        // Two or more tasks sharing the top score count as ambiguous even if their `StartBy`
        // differs; that ordering only affects how the candidates are listed.
        if (topPool.Count > 1)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Several open tasks match \"{query}\" — which one?");
            foreach (var x in topPool.Take(5)) sb.AppendLine($"  - **{x.Task.Title}**" + (x.Task.ProjectName is not null ? $"  ({x.Task.ProjectName})" : ""));
            sb.Append("\nGive me more of the title or the project name and I'll tick the right one off.");
            return sb.ToString();
        }

        var match = topPool[0].Task;
        try
        {
            // A failed write is caught below, and the exception text is passed back in the reply.
            ps.UpdateStatus(match.Id, Syderio.Modules.Planner.Models.PlannerStatus.Completed);
            var inProject = match.ProjectName is not null ? $" on **{match.ProjectName}**" : "";
            return $"✓ Marked **{match.Title}**{inProject} as Completed. One off the list.";
        }
        catch (Exception upEx) { Syderio.Helpers.Logger.Warn("[complete_planner_task] update failed: " + upEx.Message); return $"Found the task (\"{match.Title}\") but couldn't update it: {upEx.Message}"; }
    }

    /// <summary>Adjust one of the signed-in user's Planner tasks on their behalf — the mirror of <c>complete_planner_task</c>: resolve the task by a fuzzy title match (optionally scoped to a project), then push a change: a new due date, a waiting hold, a note, or a reassignment to a verified active staff member.</summary>
    private async Task<string> ExecuteUpdatePlannerTaskAsync(JsonElement input)
    {
        await Task.Yield();
        // Parsed the same way as in the completion path: a missing or null `task_title` is
        // rejected.
        var query = input.TryGetProperty("task_title", out var tq) ? tq.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(query)) return "Error: task_title is required.";

        string? requestedProject = null;
        if (input.TryGetProperty("project_name", out var pn) && pn.ValueKind == JsonValueKind.String)
        { var p = pn.GetString(); if (!string.IsNullOrWhiteSpace(p)) requestedProject = p.Trim(); }
        string? newDueRaw = input.TryGetProperty("new_due_date", out var nd) && nd.ValueKind == JsonValueKind.String ? nd.GetString() : null;
        // Numeric fields of any other JSON kind read as 0, the same as leaving them out.
        var extendBy = input.TryGetProperty("extend_by_days", out var eb) && eb.ValueKind == JsonValueKind.Number ? eb.GetInt32() : 0;
        string? note = input.TryGetProperty("note", out var no) && no.ValueKind == JsonValueKind.String ? no.GetString() : null;
        string? assignTo = input.TryGetProperty("reassign_to", out var at) && at.ValueKind == JsonValueKind.String ? at.GetString() : null;
        var waitingDays = input.TryGetProperty("hold_days", out var wd) && wd.ValueKind == JsonValueKind.Number ? wd.GetInt32() : 0;
        // Zero extend_by_days counts as "nothing requested" and so does zero or negative
        // hold_days. A negative extend_by_days still counts as a request.
        if (string.IsNullOrWhiteSpace(newDueRaw) && extendBy == 0 && string.IsNullOrWhiteSpace(note) && string.IsNullOrWhiteSpace(assignTo) && waitingDays <= 0)
            return "Tell me what to change — a new due date (or extend_by_days), a note to add, hold_days to put it on hold, or reassign_to.";

        var app = System.Windows.Application.Current as App;
        // Runs the same guard sequence as the completion path, with the refresh done before the
        // completeness check.
        var db = app?.Database; var ps = _plannerSync;
        if (db is null) return "Local task store isn't ready yet — try again in a moment.";
        if (ps is null) return "Planner sync isn't running on this PC — can't update tasks.";
        await RefreshPlannerForFloAsync(ps);
        if (!ps.SourceHealth.IsComplete) return PlannerSourceIncompleteMessage(ps);
        var me = (_userName ?? "").Trim();
        if (string.IsNullOrEmpty(me)) return "I don't know who you're signed in as on this PC — can't update tasks for you.";

        List<Syderio.Modules.Planner.Models.PlannerTask> all;
        try { all = db.GetAllPlannerTasks().ToList(); }
        catch (Exception dbEx) { Syderio.Helpers.Logger.Warn("[update_planner_task] " + dbEx.Message); return "Couldn't read the task store — try again in a moment."; }

        string? projectFilter = null;
        if (requestedProject is not null)
        {
            var resolution = ResolvePlannerProjectFilterAgainstLiveSources(requestedProject, all);
            if (resolution.Kind != PlannerProjectResolutionKind.Matched)
                return PlannerProjectResolutionError(requestedProject, resolution);
            projectFilter = resolution.Name;
        }
        // Uses the same open-task and ownership rules as the completion path.
        var mine = all.Where(t => !string.IsNullOrEmpty(t.AssignedTo) && string.Equals(t.AssignedTo, me, StringComparison.OrdinalIgnoreCase)
                               && t.Status != Syderio.Modules.Planner.Models.PlannerStatus.Completed && t.Status != Syderio.Modules.Planner.Models.PlannerStatus.Deleted).ToList();
        if (projectFilter is not null) mine = mine.Where(t => string.Equals(t.ProjectName, projectFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (mine.Count == 0) return projectFilter is not null ? $"You have no open tasks on \"{projectFilter}\" — nothing to update." : "You have no open tasks at all — nothing to update.";

        // Uses the same tokenising and substring scoring as the completion path, so the same query
        // picks the same task in both.
        var queryTokens = query.Split([' ', '\t', ',', '.'], StringSplitOptions.RemoveEmptyEntries).Where(t => t.Length >= 2).Select(t => t.ToLowerInvariant()).ToArray();
        if (queryTokens.Length == 0) queryTokens = [query.Trim().ToLowerInvariant()];
        var ranked = mine.Select(t => new { Task = t, Score = queryTokens.Count(tok => (t.Title ?? "").ToLowerInvariant().Contains(tok)) })
                         .Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.Task.StartBy ?? DateOnly.MaxValue).ToList();
        if (ranked.Count == 0)
        {
            var suggestions = mine.Take(3).Select(t => $"  - {t.Title}" + (t.ProjectName is not null ? $"  ({t.ProjectName})" : "")).ToList();
            var sb = new System.Text.StringBuilder(); sb.AppendLine($"I couldn't find an open task that looks like \"{query}\" assigned to you.");
            if (suggestions.Count > 0) { sb.AppendLine("\nDid you mean one of these?"); foreach (var s in suggestions) sb.AppendLine(s); }
            return sb.ToString().TrimEnd();
        }
        var topScore = ranked[0].Score;
        var topPool = ranked.Where(x => x.Score == topScore).ToList();
        if (topPool.Count > 1)
        {
            var sb = new System.Text.StringBuilder(); sb.AppendLine($"Several open tasks match \"{query}\" — which one?");
            foreach (var x in topPool.Take(5)) sb.AppendLine($"  - **{x.Task.Title}**" + (x.Task.ProjectName is not null ? $"  ({x.Task.ProjectName})" : ""));
            sb.Append("\nGive me more of the title or the project name and I'll update the right one.");
            return sb.ToString();
        }

        var match = topPool[0].Task;
        // Starts from the task's current assignee, so a change to only the date, the hold or a
        // note leaves the assignment as it is.
        var finalAssignee = match.AssignedTo ?? me;
        if (!string.IsNullOrWhiteSpace(assignTo))
        {
            // Reassignment needs the timesheet sync's active staff list; without it the request is
            // refused before anything is written.
            var ts = app?.TimesheetSync;
            if (ts is null)
                return "I could not check the active staff list, so I did not reassign the task. The staff source is unavailable on this PC.";

            // The success flag, the name list and the failure text from the staff source are all
            // handed to the resolver, which classifies the outcome.
            var resolution = ResolveNamedActiveStaffSource(
                ts.TryGetActiveEmployeeNames(out var names, out var failure),
                names,
                assignTo);

            if (resolution.Kind == NamedStaffResolutionKind.SourceUnavailable)
            {
                // The failure text is trimmed and its trailing full stops removed so it reads
                // cleanly mid-sentence; a blank failure gets a generic reason.
                var reason = string.IsNullOrWhiteSpace(failure)
                    ? "the active staff list could not be read"
                    : failure!.Trim().TrimEnd('.');
                return $"I could not verify who \"{assignTo}\" is because {reason}. I did not reassign the task.";
            }
            if (resolution.Kind == NamedStaffResolutionKind.Ambiguous)
                return $"\"{assignTo}\" matches several active staff: {string.Join(", ", resolution.Candidates.Take(5))}. Which one?";
            if (resolution.Kind == NamedStaffResolutionKind.NotFound)
                return $"I checked the active staff list and could not find a staff member called \"{assignTo}\". Give me the name as it appears in Syderio.";

            // Any resolution kind not rejected above falls through here and uses `MatchedName`.
            finalAssignee = resolution.MatchedName;
        }

        DateOnly? newDue = null;
        // A positive hold_days takes precedence over any date change. newDue stays null here,
        // so new_due_date and extend_by_days are silently ignored when a task is put on hold, and
        // an invalid date string is never checked in that case.
        if (waitingDays <= 0)
        {
            // An explicit `new_due_date` wins over `extend_by_days` when both are given.
            if (!string.IsNullOrWhiteSpace(newDueRaw))
            {
                // The format must match exactly, so a single-digit month or day without a leading
                // zero is rejected.
                if (!DateOnly.TryParseExact(newDueRaw.Trim(), "yyyy-MM-dd", out var parsed))
                    return $"I couldn't read the date \"{newDueRaw}\" — give it as YYYY-MM-DD.";
                newDue = parsed;
            }
            else if (extendBy != 0)
            {
                // Extends from the task's current `StartBy`, or from today if it has none: 3 on a
                // task with no `StartBy` gives today plus three days, and -2 moves the date two
                // days earlier.
                var basis = match.StartBy ?? DateOnly.FromDateTime(DateTime.Today);
                newDue = basis.AddDays(extendBy);
            }
        }

        // Each step pairs the labels shown in the reply with a deferred write; nothing is saved
        // until the steps are executed, in the order date/assignee, hold, then note.
        var plannedChanges = new List<PlannerChangeStep>();
        // The date and assignee changes share one `UpdateTaskDetails` call. The title is passed
        // unchanged, and when only reassigning, the existing `StartBy` is kept.
        if (newDue.HasValue || !string.IsNullOrWhiteSpace(assignTo))
        {
            var changedFields = new List<string>();
            // The old date is shown only when the task had one.
            if (newDue.HasValue) changedFields.Add($"due date → **{newDue:ddd d MMM yyyy}**" + (match.StartBy is not null ? $" (was {match.StartBy:d MMM})" : ""));
            if (!string.IsNullOrWhiteSpace(assignTo)) changedFields.Add($"assigned to **{finalAssignee}**");

            // The lambda captures `match`, `finalAssignee` and `newDue`, and runs only when the
            // executor invokes it.
            plannedChanges.Add(new PlannerChangeStep(changedFields, () => ps.UpdateTaskDetails(
                match.Id,
                match.Title ?? "",
                finalAssignee,
                newDue ?? match.StartBy)));
        }
        if (waitingDays > 0)
        {
            // This date is computed only for the message; `SetWaiting` receives the day count
            // itself.
            var resumesOn = DateOnly.FromDateTime(DateTime.Today).AddDays(waitingDays);
            plannedChanges.Add(new PlannerChangeStep(
                new[] { $"set to **Waiting** — resurfaces {resumesOn:ddd d MMM} (reminder the day before)" },
                () => ps.SetWaiting(match.Id, waitingDays, true)));
        }
        if (!string.IsNullOrWhiteSpace(note))
        {
            // The stored note is trimmed, while its presence was checked above with
            // `IsNullOrWhiteSpace`.
            plannedChanges.Add(new PlannerChangeStep(new[] { "note added" }, () => ps.AddNote(match.Id, note.Trim())));
        }

        var execution = ExecutePlannerChangeSteps(plannedChanges);

        var inProject = match.ProjectName is not null ? $" on **{match.ProjectName}**" : "";
        // Failures are logged, then reported as either nothing confirmed or a partial update that
        // lists the steps confirmed as saved.
        if (!execution.Succeeded)
        {
            Syderio.Helpers.Logger.Warn("[update_planner_task] " + execution.Failure);
            if (execution.SuccessfulChanges.Count == 0)
            {
                return $"Found **{match.Title}**{inProject}, but no requested change was confirmed saved. " +
                       $"The first write failed: {execution.Failure}";
            }

            return $"Partly updated **{match.Title}**{inProject}. Confirmed saved: {string.Join("; ", execution.SuccessfulChanges)}. " +
                   $"The remaining change could not be confirmed: {execution.Failure}";
        }

        // Reached only when every queued step succeeded; the reply lists each step's labels.
        return $"✓ Updated **{match.Title}**{inProject}: {string.Join("; ", execution.SuccessfulChanges)}.";
    }
}
