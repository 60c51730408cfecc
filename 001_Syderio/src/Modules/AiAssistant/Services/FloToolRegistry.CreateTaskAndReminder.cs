/*
 * Implements two assistant tool handlers that turn JSON tool input into a reply string, plus small
 * record types shared by the rest of the partial class. The Planner handler refreshes Planner data
 * and stops if the source is incomplete. It then resolves the requested project against the known
 * catalogue and opens the New Task dialog on the UI dispatcher, prefilled with the parsed values.
 * Tasks are written only after the user confirms, one per assignee, and the batch result becomes a
 * summary. The reminder handler validates its input and date, resolves the project, confirms
 * through the per-project worker that Flo is PM, and only then adds the reminder.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public sealed partial class FloToolRegistry
{
    private async Task<string> CreatePlannerTask(JsonElement input)
    {
        // Yielding makes the rest of the method run as a continuation, so the caller gets a
        // pending task back before any work is done.
        await Task.Yield();
        if (_plannerSync is null)
            return "I can't add Planner tasks right now — the Planner service isn't available in this session.";
        // Refreshing first means the completeness check reflects current data; an incomplete
        // source stops the tool before any parsing or dialog.
        await RefreshPlannerForFloAsync(_plannerSync);
        if (!_plannerSync.SourceHealth.IsComplete)
            return PlannerSourceIncompleteMessage(_plannerSync);

        string title = input.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
        // Only a JSON string counts as a project name; a missing, null or non-string value becomes
        // null and falls into the Admin branch below.
        string? requestedProj = input.TryGetProperty("project_name", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        string? note = input.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;

        if (string.IsNullOrWhiteSpace(title)) return "Error: a task title is required.";

        var catalogue = AllKnownProjectNamesWithStatus();
        string? proj;
        if (string.IsNullOrWhiteSpace(requestedProj)
            || string.Equals(requestedProj, "Admin", StringComparison.OrdinalIgnoreCase))
        {
            // "Admin" is a legitimate project for general / unfiled tasks (the New
            // Task window has an Admin entry), so let it through as-is.
            proj = "Admin";
        }
        else
        {
            // Only SourceUnavailable and NotFound stop the tool without creating anything; any
            // other kind uses the resolved name, which may differ from the requested text.
            var resolution = ResolvePlannerProjectFromCatalogue(requestedProj, catalogue.Names, catalogue.SourceIssues);
            if (resolution.Kind == PlannerProjectResolutionKind.SourceUnavailable)
            {
                // The list of names from the available sources is appended only when the resolver
                // offered any.
                string suggestions = resolution.Suggestions.Count == 0
                    ? ""
                    : " The available sources contain: " + string.Join(", ", resolution.Suggestions) + ".";
                return $"I could not verify whether \"{requestedProj}\" is an existing project because {string.Join("; ", resolution.SourceWarnings)}. I did not create a task.{suggestions}";
            }
            if (resolution.Kind == PlannerProjectResolutionKind.NotFound)
            {
                return resolution.Suggestions.Count > 0
                    ? "I couldn't find an existing project called \"" + requestedProj + "\", and I won't create a new one. Did you mean one of these?\n\n" + string.Join("\n", resolution.Suggestions.Select(p => "• " + p)) + "\n\nTell me which one (or say it's a general / Admin task) and I'll add it."
                    : "I couldn't find a project called \"" + requestedProj + "\" in Syderio, and I won't invent one. Tell me the exact project name (or say it's a general / Admin task) and I'll add it.";
            }
            proj = resolution.Name;
        }

        // Default to tomorrow so Flo always gives the user a usable Start By
        // date instead of leaving the field blank when the prompt didn't
        // include one.
        DateOnly startBy;
        string? startStr = input.TryGetProperty("start_by", out var sb) && sb.ValueKind == JsonValueKind.String
            ? sb.GetString()
            : null;
        // DateOnly.TryParse uses the current culture, and a blank or unparseable value quietly
        // falls back to tomorrow instead of returning an error.
        if (!string.IsNullOrWhiteSpace(startStr) && DateOnly.TryParse(startStr, out var sd))
            startBy = sd;
        else
            startBy = DateOnly.FromDateTime(DateTime.Today.AddDays(1));

        // Without TimesheetSync the people list holds only the signed-in user, if there is one.
        var tsSync = (Application.Current as App)?.TimesheetSync;
        var projects = new List<string>();
        if (!string.IsNullOrWhiteSpace(proj)) projects.Add(proj);
        projects.Add("Admin");
        projects.AddRange(catalogue.Names);
        // Distinct keeps the first occurrence, so the chosen project stays first and Admin second.
        // Catalogue names that differ only in case are dropped; for example, with proj "Admin" a
        // catalogue entry "admin" disappears.
        projects = projects.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var people = new List<string>();
        if (!string.IsNullOrWhiteSpace(_userName)) people.Add(_userName);
        if (tsSync is not null) people.AddRange(tsSync.EmployeeNames());
        // Names are deduplicated case-insensitively and sorted alphabetically, so the signed-in
        // user is not necessarily listed first.
        people = people.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        // Let the user say "assign it to a colleague" — match the named people against
        // the real employees, falling back to the signed-in user.
        string? requestedAssignees = input.TryGetProperty("assignee", out var asn) && asn.ValueKind == JsonValueKind.String
            ? asn.GetString() : null;
        // The signed-in user is passed as the fallback when the requested names match no one.
        var assigneeGuess = ResolveAssignees(requestedAssignees, people, _userName);

        // Defer the actual write until the user confirms in the New Task window —
        // a single create/copy failure cancels the remaining writes and leaves no
        // open create dialog behind.
        bool dialogConfirmed = false;
        PlannerCreationBatchResult? creationResult = null;
        // These defaults feed the success message and are replaced by the dialog's final values
        // when the user confirms.
        string createdProj = proj ?? "Admin";
        string createdTitle = title.Trim();
        try
        {
            // The dialog must be built and shown on the UI thread; ShowDialog blocks inside this
            // callback until the window closes, and the await completes only after that.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dlg = new Modules.Planner.Views.AddTaskDialog(projects, people)
                {
                    Owner = Application.Current?.MainWindow
                };
                dlg.Prefill(title.Trim(), proj, startBy,
                    string.IsNullOrWhiteSpace(note) ? null : note.Trim(), assigneeGuess);
                if (dlg.ShowDialog() == true)
                {
                    // With no assignees selected, one copy goes to the signed-in user; if there is
                    // no user name, the single entry is null and CreateTask receives a null
                    // assignee.
                    var assignees = dlg.SelectedAssignees.Count > 0
                        ? dlg.SelectedAssignees.Cast<string>().ToList()
                        : new List<string> { string.IsNullOrWhiteSpace(_userName) ? null! : _userName };
                    // The callback reads the title, project, date and note from the dialog, so
                    // user edits override the prefilled values; the assignee is not notified.
                    creationResult = ExecutePlannerCreationBatch(assignees, assignee =>
                        _plannerSync.CreateTask(dlg.TitleText, dlg.SelectedProject, assignee,
                            dlg.SelectedDueDate, dlg.InitialNote, notifyAssignee: false));
                    // Set only after the batch returns, so an exception from a write skips this
                    // and lands in the catch below.
                    dialogConfirmed = true;
                    createdProj = dlg.SelectedProject ?? "Admin";
                    createdTitle = dlg.TitleText;
                }
            });
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn("[create_planner_task] " + ex.Message);
            return "Couldn't open the New Task window — " + ex.Message;
        }

        if (!dialogConfirmed)
            return "No problem — I didn't create anything. You closed the New Task window without saving. Tell me if you'd like me to open it again.";
        if (creationResult is null)
            return "The New Task window was confirmed, but Syderio could not verify any task write. Please try again.";

        // For assignees A, B and C where B fails, this reports A as created, B as the failure and
        // C as not attempted.
        if (!creationResult.Succeeded)
        {
            string confirmed = creationResult.ConfirmedAssignees.Count == 0
                ? "No task copy was confirmed created."
                : $"Confirmed created {creationResult.ConfirmedAssignees.Count} task copy/copies for {string.Join(", ", creationResult.ConfirmedAssignees)}.";
            string notAttempted = creationResult.NotAttemptedAssignees.Count == 0
                ? ""
                : " Not attempted: " + string.Join(", ", creationResult.NotAttemptedAssignees) + ".";
            return $"{confirmed} The copy for {creationResult.FailedAssignee} could not be confirmed: {creationResult.Failure}.{notAttempted}";
        }
        int createdCount = creationResult.ConfirmedAssignees.Count;
        // Zero or one confirmed copy both use the single-task wording.
        return createdCount <= 1
            ? $"✓ Created the task **\"{createdTitle}\"** under **{createdProj}** — it's in the **Tasks** tab now."
            : $"✓ Created **{createdCount}** copies of **\"{createdTitle}\"** under **{createdProj}** (one for each person you assigned) — they're all in the **Tasks** tab now.";
    }

    /// <summary>
    /// Builds a project reminder in four steps: check the required fields, resolve the project,
    /// parse and check the date, then ask the worker to confirm PM status before adding it.
    /// </summary>
    private async Task<string> CreateProjectReminder(JsonElement input)
    {
        await Task.Yield();
        string projectIn = input.TryGetProperty("project_name", out var pp) ? pp.GetString() ?? "" : "";
        string dateStr = input.TryGetProperty("trigger_date", out var rd) ? rd.GetString() ?? "" : "";
        // A missing or null repeat value defaults to "once".
        string recurStr = input.TryGetProperty("repeat", out var rc) ? rc.GetString() ?? "once" : "once";
        string text = input.TryGetProperty("text", out var rt) ? rt.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(projectIn) || string.IsNullOrWhiteSpace(dateStr) || string.IsNullOrWhiteSpace(text))
            return "Error: project_name, trigger_date and text are all required.";
        // ResolveOrError signals failure by leaving project null, and its message is returned as
        // the reply.
        string project; string err = ResolveOrError(projectIn, out project);
        if (project is null) return err;
        // The text is parsed with the invariant culture, and AssumeLocal treats a value without a
        // zone as local time.
        if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
            return $"Couldn't read trigger_date '{dateStr}'. Use ISO format like '2026-06-15'.";
        // Only date parts are compared, so a trigger earlier today is still accepted.
        if (d.Date < DateTime.Today)
            return $"Trigger date {d:yyyy-MM-dd} is in the past — pick today or a future date.";
        var app = Application.Current as App;
        var worker = app?.FloProjectMemory;
        if (worker is null) return "Flo's per-project worker isn't running on this PC — can't add reminders.";
        // The continuation need not resume on the UI thread.
        var confirmation = await worker.ConfirmPmProjectAsync(project).ConfigureAwait(false);
        if (!confirmation.Succeeded)
            return $"I can't confirm whether Flo is PM on \"{project}\" because the live project-role list is unavailable. Nothing was changed. {confirmation.Error}";
        if (!confirmation.IsPm)
            return $"Flo isn't PM on \"{project}\", so no project reminder was added.";
        // The worker's canonical name and project id are used instead of the user's text, and
        // AddReminder's result is returned directly as the reply.
        return worker.AddReminder(confirmation.CanonicalName!, d, recurStr, text, confirmation.ProjectId);
    }

    // ===== SMALLER SERVICE BLOCKS =====
    private record ProjectRootPathResolution(string? Path,
        Guid ProjectId,
        bool BestEffort,
        string? Notice,
        string? Error);

    private record StaffHit(string Name,
        string Email,
        string Role,
        string Department,
        string Phone);

    /// <summary>
    /// The factories fix the shape: success carries hits and no error, and failure carries an empty
    /// list, so Hits is non-null whenever these are used.
    /// </summary>
    private sealed record StaffSearchOutcome(bool Success, List<StaffHit> Hits, string? Error)
    {
        internal static StaffSearchOutcome Completed(List<StaffHit> hits) => new(true, hits, null);
        internal static StaffSearchOutcome Failed(string error) => new(false, new List<StaffHit>(), error);
    }

    internal sealed record StaffDirectoryRow(string Name, string Email, string Role, string Department, string Phone);

    internal sealed partial record FirefliesPollState(
        string? LastPollAt,
        string? LastPollResult,
        string? LastPollError,
        string? LastSeenDate,
        string? LastImportedTitle);

    /// <summary>Fireflies meetings waiting to be filed: on disk and in the chat's attachment queue.</summary>
    internal sealed record FirefliesPendingState(
        IReadOnlyCollection<string> MeetingIds,
        bool IsComplete,
        string? Error);
}
