/*
 * Turns a user's project hint into one canonical project name, runs a batch of task creations one
 * assignee at a time, and declares the Planner-facing tools Flo can call, each pairing a name and
 * input schema with an Execute callback. Project lookup goes from
 * ResolvePlannerProjectFilterAgainstLiveSources, which gathers Planner and timesheet names,
 * through ResolvePlannerProjectFilter, which adds Admin and turns a failed timesheet read into a
 * warning, to ResolvePlannerProjectFromCatalogue, which picks the match. A result that is not
 * Matched is turned into the reply text by PlannerProjectResolutionError. The inline list_my_tasks
 * callback relies on the instance state _plannerSync and _userName, plus the App's Database and
 * TimesheetSync. It refreshes the Planner before it reads the store, so a partial sync is refused
 * rather than reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.Planner.Models;
using Syderio.Modules.Planner.Services;
using Syderio.Services;                                          // AuthService

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>Builds the tool list the AI model sees. Each tool gets a name
/// + JSON-schema-style description + an Execute callback.
///
/// The registry is built per chat session, because tools use the per-session
/// userName for correct scoping: list_my_tasks keeps only tasks whose
/// `assigned_to` matches that user.</summary>
public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Resolution order is an exact case-insensitive name first, then the candidates returned by
    /// FilterByAllWords, then a looser any-word fallback used only for suggestions. Source warnings
    /// block every outcome except an exact match. The result is Matched, SourceUnavailable or
    /// NotFound, and only Matched carries a Name.
    /// </summary>
    internal static PlannerProjectResolution ResolvePlannerProjectFromCatalogue(
        string? query,
        IReadOnlyList<string>? knownNames,
        IReadOnlyList<string>? sourceWarnings)
    {
        // A null query becomes an empty string, so every comparison below runs on a non-null,
        // trimmed value.
        var requested = (query ?? "").Trim();
        // Blank names are dropped and the rest trimmed and de-duplicated ignoring case. Distinct
        // keeps the first spelling seen, so the order callers add names in decides which casing is
        // returned, and "Admin" is added first by ResolvePlannerProjectFilter.
        var known = (knownNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Warnings are cleaned the same way, so the same failure reported twice appears once in
        // the joined error text.
        var warnings = (sourceWarnings ?? Array.Empty<string>())
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Select(warning => warning.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An exact hit wins even when warnings exist: the name is proven to exist, so an
        // unreadable source cannot change the answer. The warnings still travel with the Matched
        // result.
        var exact = known.FirstOrDefault(name =>
            name.Equals(requested, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return new PlannerProjectResolution(
                PlannerProjectResolutionKind.Matched, exact, Array.Empty<string>(), warnings);

        // If FilterByAllWords returns nothing, the fallback below widens the net, but its results
        // only ever become suggestions and never a match.
        var allWordMatches = FilterByAllWords(known, requested);
        if (allWordMatches.Count == 0)
        {
            // Splits on space, hyphen, comma and full stop and drops pieces shorter than three
            // characters. For example "Sea-view, M7" gives "Sea" and "view"; "M7" is discarded, so
            // it cannot pull in every name containing those two letters.
            var words = requested
                .Split(new[] { ' ', '-', ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(word => word.Length >= 3)
                .ToArray();
            // A name qualifies if it contains any one of the remaining words, ignoring case, so
            // this list can be broad.
            allWordMatches = known
                .Where(name => words.Any(word =>
                    name.Contains(word, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        // Suggestions are capped at eight so the reply to the model and user stays short; Take
        // keeps the catalogue order, so earlier sources are listed first.
        var suggestions = allWordMatches
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        // With a source unreadable, even a near match is not promoted to Matched. The missing
        // catalogue may hold the real project, so the caller gets the suggestions plus the
        // warnings and can refuse instead of guessing.
        if (warnings.Count > 0)
            return new PlannerProjectResolution(
                PlannerProjectResolutionKind.SourceUnavailable,
                null, suggestions, warnings);

        // FilterByAllWords is run again on the cleaned list rather than reusing allWordMatches,
        // because allWordMatches may by now hold the any-word fallback. A single loose fallback
        // hit therefore never counts as a match.
        var unique = FilterByAllWords(known, requested);
        // Only a sole candidate is accepted. Two or more fall through to NotFound with those
        // candidates as suggestions.
        if (unique.Count == 1)
            return new PlannerProjectResolution(
                PlannerProjectResolutionKind.Matched,
                unique[0], Array.Empty<string>(), Array.Empty<string>());
        // NotFound with a non-empty suggestion list is worded as a "did you mean" prompt by
        // PlannerProjectResolutionError, not as "could not find".
        return new PlannerProjectResolution(
            PlannerProjectResolutionKind.NotFound,
            null, suggestions, Array.Empty<string>());
    }

    /// <summary>Resolve a human Flo project hint against both authoritative
    /// project catalogues: existing Planner projects and shared timesheet
    /// projects. Admin is always valid as a Flo project. A source-read failure
    /// is carried in the result so callers can refuse instead of reporting a
    /// false "missing" project.</summary>
    internal static PlannerProjectResolution ResolvePlannerProjectFilter(
        string? query,
        IEnumerable<string> plannerProjectNames,
        bool timesheetSourceAvailable,
        IReadOnlyList<string>? timesheetProjectNames,
        string? timesheetSourceError)
    {
        // "Admin" is seeded first, so it resolves even when neither catalogue lists it, and its
        // casing wins over any other spelling of the same name.
        var known = new List<string> { "Admin" };
        known.AddRange((plannerProjectNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim()));
        // Timesheet names are appended without cleaning here; the catalogue function trims them,
        // drops blanks and removes duplicates against the Planner names.
        known.AddRange(timesheetProjectNames ?? Array.Empty<string>());

        var warnings = new List<string>();
        // A warning is produced only for the timesheet source; Planner names come from tasks
        // already in memory and have no failure path here. With no error text, a generic sentence
        // stands in.
        if (!timesheetSourceAvailable)
            warnings.Add(string.IsNullOrWhiteSpace(timesheetSourceError)
                ? "the timesheet project list could not be read"
                : timesheetSourceError.Trim());

        return ResolvePlannerProjectFromCatalogue(query, known, warnings);
    }

    /// <summary>
    /// Turns a non-Matched resolution into the reply string. SourceUnavailable is checked first so
    /// its suggestions are never shown as if the project were simply misspelt. Next come
    /// suggestions, and last a plain not-found message.
    /// </summary>
    private static string PlannerProjectResolutionError(
        string requested,
        PlannerProjectResolution resolution)
    {
        // The warnings are joined with semicolons inside the sentence, so each should read as a
        // clause, as the ones built in this file do.
        if (resolution.Kind == PlannerProjectResolutionKind.SourceUnavailable)
            return $"I could not verify the Planner project \"{requested}\" because " +
                   $"{string.Join("; ", resolution.SourceWarnings)}. I did not treat it as missing.";

        if (resolution.Suggestions.Count > 0)
            return $"\"{requested}\" does not identify one Planner project. " +
                   $"Did you mean: {string.Join(", ", resolution.Suggestions)}?";

        return $"I checked the Planner and timesheet project lists and could not find \"{requested}\".";
    }

    /// <summary>Load the same timesheet project catalogue used by Reports. If
    /// it can't be read, say that explicitly. The live Planner local
    /// store remains a fallback because older staff schedules predate the
    /// shared timesheet catalogue.</summary>
    private static PlannerProjectResolution ResolvePlannerProjectFilterAgainstLiveSources(
        string requested,
        IEnumerable<PlannerTask> tasks)
    {
        // A missing App or TimesheetSync leaves timesheetAvailable false with the default error
        // text. The lookup then ends as SourceUnavailable unless the hint exactly matches a
        // Planner name or Admin.
        var timesheetSync = (Application.Current as App)?.TimesheetSync;
        var timesheetAvailable = false;
        var timesheetProjects = new List<string>();
        var timesheetError = "the timesheet project list is unavailable on this PC";
        if (timesheetSync != null)
        {
            try
            {
                // The out parameters replace the defaults above, so the error sentence shown to
                // the user comes from the sync service whenever it reports failure.
                timesheetAvailable = timesheetSync.TryGetSharedProjectNames(
                    out timesheetProjects, out timesheetError, true);
            }
            catch (Exception ex)
            {
                // An exception is turned into a warning instead of escaping the tool call;
                // timesheetAvailable stays false, so resolution reports the source as unavailable.
                timesheetError = "the timesheet project list could not be read " +
                                 $"({ex.Message})";
            }
        }

        // Planner names are taken from every task passed in, whatever its assignee or status. A
        // project that only appears on someone else's or a finished task still resolves.
        return ResolvePlannerProjectFilter(
            requested,
            tasks.Select(task => task.ProjectName),
            timesheetAvailable,
            timesheetProjects,
            timesheetError);
    }

    /// <summary>Run the explicit intent decided by executePendingPlannerCreate.
    /// No conversion from assignee names into Planner user ids occurs here.</summary>
    internal static PlannerCreationBatchResult ExecutePlannerCreationBatch(
        IReadOnlyList<string> assignees,
        Action<string> create)
    {
        // Labels are worked out up front so the failure report can name the failed and remaining
        // assignees even when create throws. A blank assignee is reported as "unassigned", while
        // create still gets the raw value.
        var labels = (assignees ?? Array.Empty<string>())
            .Select(PlannerAssigneeLabel)
            .ToList();
        // Creations run in order and stop at the first exception; earlier creations are not
        // undone, so the result lists what already exists.
        var created = new List<string>();
        for (var index = 0; index < labels.Count; index++)
        {
            try
            {
                // Indexing assignees is only reached when labels is non-empty, so a null assignees
                // list (zero labels) never gets here.
                create(assignees[index]);
                created.Add(labels[index]);
            }
            catch (Exception ex)
            {
                // For example, assignees "me", "" and "Sam" with create throwing on the blank one
                // give created ["me"], failed "unassigned", remaining ["Sam"] and the exception
                // message.
                return new PlannerCreationBatchResult(
                    created,
                    labels[index],
                    labels.Skip(index + 1).ToList(),
                    ex.Message);
            }
        }

        // A null failed label and a null message mark a batch in which every create call returned
        // normally.
        return new PlannerCreationBatchResult(
            created, null, Array.Empty<string>(), null);
    }

    /// <summary>
    /// Maps null, empty or whitespace to "unassigned" and trims anything else, so labels line up
    /// with what a user typed.
    /// </summary>
    private static string PlannerAssigneeLabel(string assignee) =>
        string.IsNullOrWhiteSpace(assignee) ? "unassigned" : assignee.Trim();

    // ── TOOL: query_my_hours ────────────────────────────────────────────────
    //
    // Answers "how many hours did <person> do in <period>" by summing the
    // timesheet sources Reports shows. A user asking about themselves is always
    // fine; anything else (another person, or the whole team) is checked by the
    // tool itself. Flo deliberately never refuses on her own — she always
    // reaches for this tool and lets it enforce.
    private FloTool QueryMyHours() => new FloTool
    {
        Name = "query_my_hours",
        Description =
            "THE way to answer ANY hours / time question — the user's own, a colleague's, or the " +
            "WHOLE TEAM's. ALWAYS call this and report its result. NEVER refuse, NEVER pre-judge " +
            "whether the user is allowed, and NEVER tell the user to open the Reports screen — THIS " +
            "tool is the answer, and it enforces permissions itself (it returns either the number or a " +
            "one-line 'that needs manager/finance/owner' message). Examples: 'how many hours did I do " +
            "on Riverside this week?' → own; 'how many did Sam do in May?' → person='Sam'; 'how many " +
            "hours did EVERYONE / the team spend on M7 in May?' → person='everyone'. PERIODS: when " +
            "the user NAMES a month ('in May', 'for March 2026') pass month='YYYY-MM' — do NOT " +
            "default to the current month; for an explicit range pass from_date/to_date; only use " +
            "scope for relative phrases ('this week', 'last month'). Reads the same timesheet " +
            "sources as Reports. It labels partial or unavailable sources instead of pretending an " +
            "incomplete number is exact. Just call it — do not decide on the user's behalf whether " +
            "they may see it.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                scope = new {
                    type = "string",
                    description =
                        "RELATIVE date window. One of: 'today', 'yesterday', " +
                        "'this_week' (Mon-Sun containing today, default), " +
                        "'last_week', 'this_month', 'last_month', 'this_year', 'all_time'. " +
                        "Ignored when month or from_date/to_date is given."
                },
                month = new {
                    type = "string",
                    description =
                        "ABSOLUTE month — 'YYYY-MM' (e.g. '2026-05') or 'May 2026'. USE THIS " +
                        "whenever the user names a month ('in May', 'hours for March') — never " +
                        "answer a named month from the current one. A bare month name ('May') " +
                        "means its most recent occurrence, not a future month."
                },
                from_date = new {
                    type = "string",
                    description =
                        "Optional ISO start date (YYYY-MM-DD) for an arbitrary range " +
                        "('between 1 March and 15 April') — use together with to_date."
                },
                to_date = new {
                    type = "string",
                    description =
                        "Optional ISO end date (YYYY-MM-DD), inclusive. Use together with from_date."
                },
                project_name = new {
                    type = "string",
                    description =
                        "Optional — filter to one project (e.g. 'Riverside', 'Seaview - Hillside Cemetery'). " +
                        "Leave out for a total across all projects."
                },
                person = new {
                    type = "string",
                    description =
                        "Optional. OMIT for the signed-in user's OWN hours. A colleague's NAME → that " +
                        "person's hours. The word \"everyone\" (or \"the team\" / \"all staff\" / " +
                        "\"everybody\") → a WHOLE-TEAM total summed across every staff member. So " +
                        "'how many hours did everyone spend on X' → person=\"everyone\"; 'how many hours " +
                        "did Sam do' → person=\"Sam\". Do NOT refuse a team or other-person query " +
                        "yourself — set this and CALL the tool; it checks permission and replies " +
                        "appropriately."
                }
            },
            required = new string[0]
        },
        Execute = ExecuteQueryMyHoursAsync
    };

    // ── TOOL: complete_planner_task ──────────────────────────────────────────
    // Flo could mark a task complete via the new
    // update_my_task tool BUT only if the model passed exactly the right
    // index. For 'mark X as done' phrasings, the model sometimes flailed
    // (called list_my_tasks then complained it couldn't find a tool).
    // This dedicated tool does fuzzy title matching inside Syderio — no
    // index needed; just say the title (or part of it).
    private FloTool CompletePlannerTask() => new FloTool
    {
        Name = "complete_planner_task",
        Description =
            "Mark ONE of the user's outstanding Planner tasks as Completed. " +
            "Use this when the user says 'X is done' / 'you can mark Y as done' / " +
            "'I've finished Z' / 'tick that off' — it actually moves the task to " +
            "Completed, the user doesn't have to open the Tasks tab. " +
            "Fuzzy-matches `task_title` against the user's open (assigned to them, " +
            "not yet Completed / Deleted) tasks. Optional `project_name` narrows " +
            "the search when several tasks have similar titles. If multiple tasks " +
            "match and there's no project filter, lists the candidates back so the " +
            "user can disambiguate. If nothing matches, tells the user + suggests " +
            "the closest 3.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                task_title = new {
                    type = "string",
                    description =
                        "A keyword or phrase from the task title — fuzzy-matched against the " +
                        "user's open tasks. e.g. 'council letter', 'soil tender', 'call Mark'. " +
                        "Use the user's own words."
                },
                project_name = new {
                    type = "string",
                    description =
                        "Optional — restrict matching to this project. Use when several tasks " +
                        "have similar titles across projects."
                }
            },
            required = new[] { "task_title" }
        },
        Execute = ExecuteCompletePlannerTaskAsync
    };

    // ── TOOL: update_planner_task ────────────────────────────────────────────
    // Flo could CREATE a task but had no way to change one, so "extend that
    // deadline" got a fabricated status table instead of a real write. This tool
    // edits the user's EXISTING open task (due date, note, On Hold, reassignment).
    private FloTool UpdatePlannerTask() => new FloTool
    {
        Name = "update_planner_task",
        Description =
            "CHANGE one of the user's existing open Planner tasks — extend/move its due date, add a " +
            "note, put it on hold (Waiting, with a reminder), or reassign it. Use when the user says " +
            "'extend X by two weeks' / 'push the council letter out to Friday' / 'add a note to …' / " +
            "'put … on hold until …' / 'give that task to Sam'. THIS tool edits the EXISTING task — " +
            "never create a duplicate with create_planner_task when the user means one they already " +
            "have. Fuzzy-matches task_title against the user's open tasks (same matching as " +
            "complete_planner_task); on ambiguity it lists the candidates so the user can pick. For " +
            "'extend by N days/weeks' pass extend_by_days (the tool does the date maths from the " +
            "task's current due date); for an absolute date pass new_due_date as YYYY-MM-DD computed " +
            "from today.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                task_title = new {
                    type = "string",
                    description =
                        "A keyword or phrase from the task's title — fuzzy-matched against the " +
                        "user's open tasks. Use the user's own words."
                },
                project_name = new {
                    type = "string",
                    description =
                        "Optional — narrow the match to this project when several tasks have similar titles."
                },
                new_due_date = new {
                    type = "string",
                    description =
                        "Optional ISO date (YYYY-MM-DD) to move the task to — for 'move it to the 20th' / " +
                        "'due next Friday' (compute the real date from today). Don't combine with extend_by_days."
                },
                extend_by_days = new {
                    type = "integer",
                    description =
                        "Optional — extend the task's CURRENT due date by this many days ('extend by 2 " +
                        "weeks' = 14, 'push out 3 days' = 3). Counted from today when the task has no due date yet."
                },
                note = new {
                    type = "string",
                    description =
                        "Optional note to append to the task — context, what changed, who asked."
                },
                reassign_to = new {
                    type = "string",
                    description =
                        "Optional — reassign the task to this staff member (their name as it appears in Syderio)."
                },
                hold_days = new {
                    type = "integer",
                    description =
                        "Optional — put the task on hold (status Waiting) for this many days; it resurfaces " +
                        "then and a reminder fires the day before. Takes precedence over the due-date fields — don't combine."
                }
            },
            required = new[] { "task_title" }
        },
        Execute = ExecuteUpdatePlannerTaskAsync
    };

    // ── TOOL: list_my_tasks ──────────────────────────────────────────────────
    private FloTool ListMyTasks() => new FloTool
    {
        Name = "list_my_tasks",
        Description =
            "Read the user's outstanding Planner tasks — what they personally have to do, " +
            "grouped by project. Use this when the user asks 'what's on my plate?' / " +
            "'what are my outstanding tasks?' / 'what tasks do I have on <project>?' / " +
            "'show me my list' / similar. Scopes: 'all' (EVERY incomplete task — the " +
            "DEFAULT; a general 'my tasks / outstanding' question means ALL of them, " +
            "including future-dated and Waiting ones), 'today' (overdue + due today + no " +
            "date — ONLY when the user explicitly says today), 'week' (due within 7 days). " +
            "Returns a formatted plain-text list ready to read back — report it in FULL, " +
            "never a subset. Reads the local Planner store the " +
            "Tasks module uses — same source the user sees in the Tasks tab. Skips " +
            "Completed / Deleted tasks automatically.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                scope = new {
                    type = "string",
                    description =
                        "How wide a window to report on. 'all' = every incomplete task " +
                        "regardless of due date (DEFAULT — use for any general 'my tasks / " +
                        "what's outstanding' ask). 'today' = overdue + due today + no-date " +
                        "(only when the user says today). 'week' = due within 7 days."
                },
                project_name = new {
                    type = "string",
                    description =
                        "Optional — restrict to ONE project. Use when the user asks 'what " +
                        "tasks do I have on Boerdery?' Leave out for 'show me my list' / " +
                        "'what's outstanding for me?'"
                }
            },
            required = new string[0]
        },
        Execute = async (input) =>
        {
            // Yielding first hands control back to the caller before the store read and sync work
            // below, since the rest of the callback runs synchronously until the refresh.
            await Task.Yield();
            // Scope defaults to "all". Any value other than "today" or "week", including a
            // misspelt one, also falls into the default arms below and lists every open task.
            string scope = "all";
            if (input.TryGetProperty("scope", out var scopeMem) && scopeMem.ValueKind == JsonValueKind.String)
            {
                var s = scopeMem.GetString();
                if (!string.IsNullOrWhiteSpace(s)) scope = s.Trim().ToLowerInvariant();
            }
            // A blank project_name counts as absent, so no resolution or refusal is attempted for
            // it.
            string? requestedProject = null;
            if (input.TryGetProperty("project_name", out var projMem) && projMem.ValueKind == JsonValueKind.String)
            {
                var p = projMem.GetString();
                if (!string.IsNullOrWhiteSpace(p)) requestedProject = p.Trim();
            }
            // Refresh the Planner from its source first and refuse to answer from a
            // store that didn't sync completely.
            var app = Application.Current as App;
            // Both the store and the sync service must exist before anything is read; either
            // missing returns a sentence instead of an empty list that would look like "no tasks".
            var db = app?.Database;
            if (db == null) return "Local task store isn't ready yet — try again in a moment.";
            if (_plannerSync == null) return "Planner sync isn't running on this PC — I cannot verify your task list.";
            // The refresh must finish before the health check and the read. Without it the store
            // could be answered from as it stood at the last sync.
            await RefreshPlannerForFloAsync(_plannerSync);
            // An incomplete sync is refused outright, because a partly filled store would make
            // tasks look finished or missing.
            if (!_plannerSync.SourceHealth.IsComplete)
                return PlannerSourceIncompleteMessage(_plannerSync);
            // The assignee match below is whole-string and case-insensitive against this trimmed
            // name, so a task assigned to a different spelling of the same person is not listed.
            var me = (_userName ?? "").Trim();
            if (string.IsNullOrEmpty(me)) return "I don't know who you're signed in as on this PC — can't filter tasks to you.";

            // StartBy serves as the due date here. With today 10 Jun, weekEnd is 17 Jun and
            // comparisons are inclusive, so "week" covers overdue tasks plus 10 to 17 Jun.
            var today   = DateOnly.FromDateTime(DateTime.Today);
            var weekEnd = today.AddDays(7);

            // The whole store is loaded once; it feeds project resolution as well as the user's
            // own list.
            List<PlannerTask> allTasks;
            try
            {
                allTasks = db.GetAllPlannerTasks().ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn($"[list_my_tasks] {ex.Message}");
                return "Couldn't read the task store — try again in a moment.";
            }

            // Project resolution runs before the task filter so a wrong or unverifiable name gets
            // an explanation instead of "nothing outstanding". The resolved canonical name, not
            // the user's text, is used for filtering and in the reply.
            string? projectFilter = null;
            if (requestedProject != null)
            {
                var resolvedProject = ResolvePlannerProjectFilterAgainstLiveSources(
                    requestedProject, allTasks);
                if (resolvedProject.Kind != PlannerProjectResolutionKind.Matched)
                    return PlannerProjectResolutionError(requestedProject, resolvedProject);
                projectFilter = resolvedProject.Name;
            }

            // Unassigned tasks are excluded explicitly. Only Completed and Deleted are dropped, so
            // New, OnGoing and Waiting tasks all count as open.
            var open = allTasks.Where(t =>
                !string.IsNullOrEmpty(t.AssignedTo) &&
                string.Equals(t.AssignedTo, me, StringComparison.OrdinalIgnoreCase) &&
                t.Status != PlannerStatus.Completed &&
                t.Status != PlannerStatus.Deleted);
            if (projectFilter != null)
                open = open.Where(t => string.Equals(
                    t.ProjectName, projectFilter, StringComparison.OrdinalIgnoreCase));
            // Materialised once because it is used both for the scope filter and for the counts in
            // the "due later" hints.
            var mine = open.ToList();

            // Apply scope.
            IEnumerable<PlannerTask> shown = scope switch
            {
                // 'today' = OVERDUE + DUE TODAY + NO-DATE only — FUTURE-dated excluded.
                // (It was `<= weekEnd`, which included tomorrow
                // through next 6 days as "today" — confused with week-scope.)
                // No-date tasks stay in (no way to place them in the future).
                "today"   => mine.Where(t => !t.StartBy.HasValue || t.StartBy <= today),
                "week"    => mine.Where(t => !t.StartBy.HasValue || t.StartBy <= weekEnd),
                // Default = EVERYTHING incomplete, INCLUDING future-dated ("due 14 Jul")
                // and Waiting (on-hold) tasks. These three ranges — week/today/all — used to
                // differ by whether a task carried a due date, so a user whose open tasks
                // were all dated after Sunday asked "what are my outstanding tasks?", got a
                // week window and was told "nothing outstanding", with no hint that the list
                // existed under a wider window.
                _         => mine
            };
            // Dated tasks first (earliest due first), undated last, then by project.
            var filtered = shown
                .OrderBy(t => t.StartBy.HasValue ? 0 : 1)
                .ThenBy(t => t.StartBy ?? DateOnly.MaxValue)
                .ThenBy(t => t.ProjectName ?? "(Admin)", StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty result keeps the scope in the message, so "nothing this week" is never read
            // as "nothing at all".
            if (filtered.Count == 0)
            {
                // Only the today and week messages use this hint. Under the default scope an empty
                // result means mine is empty too, so the hint would be blank anyway.
                var hint = mine.Count > 0
                    ? $" You do have {mine.Count} open task{(mine.Count == 1 ? "" : "s")} due later — ask for \"all my tasks\" to see {(mine.Count == 1 ? "it" : "them")}."
                    : "";
                var none = scope switch
                {
                    "today" => $"You have nothing due today (and nothing overdue)." + hint,
                    "week"  => $"You have nothing due this week." + hint,
                    _       => "You have no outstanding tasks at all — clean slate."
                };
                // A project filter replaces the scope message entirely, and in that case mine
                // already holds only that project's tasks.
                if (projectFilter != null)
                    none = $"Nothing outstanding for you on \"{projectFilter}\"" + (mine.Count > 0 ? $" in that window — {mine.Count} due later." : ".");
                return none;
            }

            var sb = new System.Text.StringBuilder();
            // Any scope outside today and week gets "outstanding", matching the default arm that
            // listed every open task.
            var label = scope switch {
                "today"   => "due today or overdue",
                "week"    => "due in the next 7 days",
                _         => "outstanding"
            };
            var filterStr = projectFilter != null ? $" on \"{projectFilter}\"" : "";
            // The greeting uses _userName as stored, untrimmed, while matching above used the
            // trimmed copy.
            sb.AppendLine($"You have **{filtered.Count}** task{(filtered.Count == 1 ? "" : "s")} {label}{filterStr}, {_userName}:");
            sb.AppendLine();

            // Group by project for readability.
            var byProject = filtered
                .GroupBy(t => t.ProjectName ?? "(Admin)")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
            // Groups are ordered by project name ignoring case; GroupBy keeps the sorted order
            // inside each group, so dated tasks come first, earliest due first, and undated last.
            foreach (var grp in byProject)
            {
                sb.AppendLine($"**{grp.Key}**");
                foreach (var t in grp)
                {
                    // With today 10 Jun, a task dated 8 Jun reads "⚠ overdue (was due 08 Jun)", 10
                    // Jun reads "due today", 14 Jul reads "due 14 Jul" and no date reads "no date
                    // set".
                    var due = t.StartBy.HasValue
                        ? (t.StartBy.Value < today ? $"⚠ overdue (was due {t.StartBy:dd MMM})" :
                           t.StartBy.Value == today ? "due today" :
                           $"due {t.StartBy:dd MMM}")
                        : "no date set";
                    // Status tag — `scope=all` is this tool's answer to "all my outstanding
                    // tasks", so a Waiting (on-hold) task must NOT look the same as an active
                    // one. New/OnGoing carry no tag; Waiting is called out directly.
                    var stateTag = t.Status == PlannerStatus.Waiting ? " · waiting" : "";
                    // The status tag sits inside the brackets after the due text, so an on-hold
                    // line reads like "(due 14 Jul · waiting)".
                    sb.AppendLine($"  - {t.Title}  ({due}{stateTag})");
                }
                // A blank line after each group keeps project blocks apart when the text is shown
                // as markdown.
                sb.AppendLine();
            }

            // Say how many open tasks the scope left out.
            var hiddenCount = mine.Count - filtered.Count;
            // Only "today" and "week" can leave tasks out. Under "all", filtered equals mine and
            // this count is zero, so the note is not printed.
            if (hiddenCount > 0)
            {
                sb.AppendLine($"(+{hiddenCount} more open task{(hiddenCount == 1 ? "" : "s")} due later, outside this window — say \"all my tasks\" for the full list.)");
                sb.AppendLine();
            }
            // The closing pointer is always appended, so every non-empty list ends with the same
            // line.
            sb.Append("Open the **Tasks** tab in the sidebar to action any of these.");

            // The reply is plain text with bold markdown markers, returned as is for the model to
            // read back.
            return sb.ToString();
        }
    };

    // ── TOOL: create_planner_task ────────────────────────────────────────────
    private FloTool CreatePlannerTask() => new FloTool
    {
        Name = "create_planner_task",
        Description =
            "Add a task to the user's Planner. This OPENS the New Task window PRE-FILLED " +
            "with your values (title, project, date, note) for the user to review, tick who " +
            "it's for, and click Create — so they SEE it happen, exactly like the send-email " +
            "review window. It is NOT created until they click Create. So tell the user you've " +
            "OPENED the New Task window for them to confirm — do NOT say 'done' or 'created' " +
            "before they've clicked Create. Use when the user says 'add a task' / 'remind me to' / " +
            "'put it on my planner' / 'make a task'. Never invent tasks they didn't ask for. " +
            "If the user mentions a date ('tomorrow', 'next Tuesday', 'by Friday', '15 June'), " +
            "convert it to YYYY-MM-DD using today's date (in the live context above) and pass " +
            "`start_by` so the window is pre-dated; if they don't, omit it (the window defaults " +
            "to tomorrow and they can change it). The window pre-ticks the current user; if they " +
            "want it for others too (e.g. 'for me and Sam'), tell them to tick the extra names " +
            "in the window — it creates one copy per person ticked.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                title = new {
                    type = "string",
                    description = "Task title — what needs to be done. Short, imperative " +
                                  "('Call Mark about culvert design')."
                },
                project_name = new {
                    type = "string",
                    description =
                        "Project the task belongs to. The project MUST be an EXISTING Syderio " +
                        "project — NEVER invent or guess a project name. Pass 'Admin' for a general / " +
                        "personal task. Use the project's full name as it appears in Syderio; if unsure " +
                        "of the exact name, call `list_projects` first. If the name you pass doesn't " +
                        "exist, the tool refuses and lists the real ones — pick from those."
                },
                note = new {
                    type = "string",
                    description = "Optional first note — extra context, who to contact, " +
                                  "what was discussed."
                },
                start_by = new {
                    type = "string",
                    description =
                        "Optional ISO date (YYYY-MM-DD) for when the task should be actioned. " +
                        "ONLY include if the user specified a date — relative phrases like " +
                        "'tomorrow' / 'next Friday' you must convert to YYYY-MM-DD yourself. " +
                        "If the user said nothing about timing, omit this field and Syderio " +
                        "will default + warn."
                },
                assignee = new {
                    type = "string",
                    description =
                        "Optional: who the task is for, as the user named them, comma/and-separated " +
                        "(e.g. 'me and Sam', 'me, Lena'). 'me' / 'my' / 'I' = the current user. " +
                        "The New Task window pre-ticks these (the user can still change them) and " +
                        "creates one task copy per person ticked. If the user names people, ALWAYS " +
                        "pass them here. If no one is named, omit it — it defaults to the current user."
                }
            },
            required = new[] { "title" }
        },
        Execute = CreatePlannerTask
    };


    // ── TOOL: add_project_reminder ───────────────────────────────────────────
    private FloTool AddProjectReminder() => new FloTool
    {
        Name = "add_project_reminder",
        Description =
            "Queue a reminder for a project Flo is PM on — appends to that project's " +
            "PREFIX_reminders.txt in Flo's memory folder. Use only when the user explicitly " +
            "asks for a project/PM-update reminder, for example 'add a weekly project reminder " +
            "to update the progress note'. A normal 'remind me to…' request belongs in " +
            "create_planner_task instead. Only works for projects Flo is PM on; the tool checks " +
            "the live project-role list itself and says so when she is not. A due reminder is " +
            "included in the project's next central-server PM update (up to about 10 hours later); " +
            "it is not an immediate pop-up, email or chat alert.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                project_name = new
                {
                    type = "string",
                    description =
                        "Project name (matched against the projects Flo is PM on).",
                },
                trigger_date = new
                {
                    type = "string",
                    description =
                        "Date the reminder should fire — ISO yyyy-MM-dd. Today or future. Resolve relative " +
                        "dates ('Friday', 'next week', 'in 3 days') against TODAY in the system prompt before " +
                        "calling this.",
                },
                repeat = new
                {
                    type = "string",
                    description =
                        "One of: once | daily | weekly | monthly. Defaults to 'once' when omitted.",
                },
                text = new
                {
                    type = "string",
                    description =
                        "The free-text reminder body. Plain English, no markdown.",
                },
            },
            required = new[] { "project_name", "trigger_date", "text" }
        },
        Execute = CreateProjectReminder
    };

}
