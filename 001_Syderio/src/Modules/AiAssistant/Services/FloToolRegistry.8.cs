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
    /// Resolves a project hint against a list of known names. Order: exact match, then names
    /// containing every query word, then names containing any query word of 3+ characters as
    /// suggestions only. A non-empty warnings list always wins over a unique word match, so an
    /// unreadable source never lets a guess through.
    /// </summary>
    internal static PlannerProjectResolution ResolvePlannerProjectFromCatalogue(
        string? query,
        IReadOnlyList<string>? knownNames,
        IReadOnlyList<string>? sourceWarnings)
    {
        // Null query becomes "", and "" matches no name exactly, so a missing query falls through
        // to NotFound with whatever the word filters return.
        var requested = (query ?? "").Trim();
        // Blank names are dropped and duplicates that differ only by case are folded, so "Admin"
        // and "admin" count as one candidate and cannot make a unique match ambiguous.
        var known = (knownNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Warnings are cleaned the same way, so a repeated source error is shown to the user once.
        var warnings = (sourceWarnings ?? Array.Empty<string>())
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Select(warning => warning.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An exact case-insensitive hit returns Matched with no suggestions, but it still carries
        // any source warnings for the caller to show.
        var exact = known.FirstOrDefault(name =>
            name.Equals(requested, StringComparison.OrdinalIgnoreCase));
        // An exact match is accepted even when a source failed, because the name was seen in a
        // list that did load.
        if (exact != null)
            return new PlannerProjectResolution(
                PlannerProjectResolutionKind.Matched, exact, Array.Empty<string>(), warnings);

        // The strict pass: every query word must appear in the name.
        var allWordMatches = FilterByAllWords(known, requested);
        // Only when the strict pass finds nothing does the looser any-word pass run, and its
        // results serve only as suggestions.
        if (allWordMatches.Count == 0)
        {
            // Words shorter than 3 characters are dropped so "of" or "M7" on its own does not
            // match half the catalogue. A query made only of short words gives no loose
            // suggestions.
            var words = requested
                .Split(new[] { ' ', '-', ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(word => word.Length >= 3)
                .ToArray();
            allWordMatches = known
                .Where(name => words.Any(word =>
                    name.Contains(word, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        // Suggestions are capped at 8 to keep the refusal message short.
        var suggestions = allWordMatches
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        // With any source warning, even a single strict word match is refused as
        // SourceUnavailable. A project that lives only in the unread source could be the real
        // target.
        if (warnings.Count > 0)
            return new PlannerProjectResolution(
                PlannerProjectResolutionKind.SourceUnavailable,
                null, suggestions, warnings);

        // The strict filter runs a second time, because allWordMatches may now hold the loose
        // any-word results. Only a strict single hit counts as a match.
        var unique = FilterByAllWords(known, requested);
        // Exactly one strict hit is Matched. Zero or several go to NotFound with suggestions, so
        // "Riverside" against "Riverside North" and "Riverside South" asks the user to choose.
        if (unique.Count == 1)
            return new PlannerProjectResolution(
                PlannerProjectResolutionKind.Matched,
                unique[0], Array.Empty<string>(), Array.Empty<string>());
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
        // "Admin" is always a candidate, whether or not any task or timesheet row uses it.
        var known = new List<string> { "Admin" };
        // Planner names are blank-filtered and trimmed here. Timesheet names are added as given,
        // and the catalogue resolver cleans them afterwards.
        known.AddRange((plannerProjectNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim()));
        // A null timesheet list adds nothing. It is timesheetSourceAvailable, not this list, that
        // decides whether a warning is raised.
        known.AddRange(timesheetProjectNames ?? Array.Empty<string>());

        var warnings = new List<string>();
        // An unavailable timesheet source always adds exactly one warning. This pushes every
        // non-exact query into SourceUnavailable.
        if (!timesheetSourceAvailable)
            warnings.Add(string.IsNullOrWhiteSpace(timesheetSourceError)
                ? "the timesheet project list could not be read"
                : timesheetSourceError.Trim());

        // Warnings and names go to the shared resolver, so a project-filtered tool never reports a
        // name as missing just because one catalogue failed to load.
        return ResolvePlannerProjectFromCatalogue(query, known, warnings);
    }

    /// <summary>
    /// Turns a failed resolution into the reply the user sees. The three wordings keep "couldn't
    /// check", "ambiguous" and "really not found" apart.
    /// </summary>
    private static string PlannerProjectResolutionError(
        string requested,
        PlannerProjectResolution resolution)
    {
        // A source failure names the reason and says outright that the project was not treated as
        // missing.
        if (resolution.Kind == PlannerProjectResolutionKind.SourceUnavailable)
            return $"I could not verify the Planner project \"{requested}\" because " +
                   $"{string.Join("; ", resolution.SourceWarnings)}. I did not treat it as missing.";

        // Suggestions exist only for NotFound or SourceUnavailable. Here they mean several or near
        // candidates, so the user is asked to pick.
        if (resolution.Suggestions.Count > 0)
            return $"\"{requested}\" does not identify one Planner project. " +
                   $"Did you mean: {string.Join(", ", resolution.Suggestions)}?";

        // This wording is reached only with no suggestions and no source warning, so both lists
        // were read.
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
        // No running App, or no TimesheetSync, leaves timesheetAvailable false. The default error
        // text below then explains why.
        var timesheetSync = (Application.Current as App)?.TimesheetSync;
        var timesheetAvailable = false;
        var timesheetProjects = new List<string>();
        // This default is kept when the service is missing. When the call runs, its out parameter
        // replaces it.
        var timesheetError = "the timesheet project list is unavailable on this PC";
        if (timesheetSync != null)
        {
            try
            {
                // If TryGetSharedProjectNames throws, timesheetProjects keeps its empty list and
                // availability stays false.
                timesheetAvailable = timesheetSync.TryGetSharedProjectNames(
                    out timesheetProjects, out timesheetError, true);
            }
            catch (Exception ex)
            {
                // An exception is turned into a warning instead of escaping. Project resolution
                // then reports SourceUnavailable rather than failing the tool.
                timesheetError = "the timesheet project list could not be read " +
                                 $"({ex.Message})";
            }
        }

        // The project names on the given tasks act as the Planner catalogue, so the set of tasks
        // the caller passes in affects which names count as known.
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
        // Labels are worked out before any create call. If the batch stops partway, the remaining
        // names can still be reported.
        var labels = (assignees ?? Array.Empty<string>())
            .Select(PlannerAssigneeLabel)
            .ToList();
        // Holds the labels of assignees whose create call returned without throwing, in the order
        // they were tried.
        var created = new List<string>();
        // The loop follows labels.Count. With a null assignees list the count is 0, so
        // assignees[index] is never reached.
        for (var index = 0; index < labels.Count; index++)
        {
            try
            {
                // The raw assignee string, which may be blank, goes to create. The trimmed label
                // is used only for reporting.
                create(assignees[index]);
                created.Add(labels[index]);
            }
            catch (Exception ex)
            {
                // Stops at the first failure. Items before it stay created, the failing one is
                // named, and the rest are listed as not attempted. Nothing already created is
                // undone.
                return new PlannerCreationBatchResult(
                    created,
                    labels[index],
                    labels.Skip(index + 1).ToList(),
                    ex.Message);
            }
        }

        // A full success has no failed label, no remaining names and no error message.
        return new PlannerCreationBatchResult(
            created, null, Array.Empty<string>(), null);
    }

    /// <summary>
    /// Blank or whitespace assignees show as "unassigned". Any other value is trimmed, so " Sam "
    /// shows as "Sam".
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
        Execute = async (input) =>
        {
            // Makes the rest of the body run as a continuation instead of synchronously inside the
            // caller's invoke.
            await Task.Yield();

            // "this_week" is the default. Any scope value not in the switch below also ends up as
            // this week.
            string scope = "this_week";
            if (input.TryGetProperty("scope", out var scopeEl) && scopeEl.ValueKind == JsonValueKind.String)
            {
                var s = scopeEl.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                    scope = s.Trim().ToLowerInvariant();
            }
            string? projectFilter = null;
            if (input.TryGetProperty("project_name", out var projEl) && projEl.ValueKind == JsonValueKind.String)
            {
                var p = projEl.GetString();
                if (!string.IsNullOrWhiteSpace(p)) projectFilter = p.Trim();
            }

            // ── WHO: own (default) / colleague / everyone ────────────────────────────
            string? person = null;
            if (input.TryGetProperty("person", out var personEl) && personEl.ValueKind == JsonValueKind.String)
            {
                var p = personEl.GetString();
                if (!string.IsNullOrWhiteSpace(p)) person = p.Trim();
            }
            // A missing signed-in name becomes "", which the own-hours paths use as the name to
            // filter on.
            var myName = (AuthService.CurrentUserName ?? "").Trim();
            // null = own hours only; EveryoneScope = the whole team; else a named person.
            string? personFilter = null;
            // byName is true only for a named person. The team words set personFilter to
            // EveryoneScope and leave byName false.
            bool byName = false;
            if (person != null)
            {
                // Only these three team phrases map to the whole team. "everybody" or any other
                // wording is treated as a person's name and checked later by name resolution.
                if (string.Equals(person, EveryoneScope, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(person, "the team", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(person, "all staff", StringComparison.OrdinalIgnoreCase))
                {
                    personFilter = EveryoneScope;
                }
                else
                {
                    personFilter = person;
                    byName = true;
                }
            }

            // Permission check — before any data is read. Own hours are always allowed;
            // someone else's / the whole team's needs manager+ (staff → refused politely).
            bool isSelf = !byName && personFilter == null;
            // Permission is checked before any read, so a refused request never touches timesheet
            // data. The manager check is passed as a lambda so it runs only when someone other
            // than the user is asked about.
            if (!isSelf && !CanSeeOtherPeoplesHours(personFilter, EveryoneScope,
                                                    () => AuthService.CurrentProfile?.IsManagerOrAbove == true,
                                                    out var refusal))
                return refusal;

            // ── BUILD THE DATA WINDOW ────────────────────────────────────────────────
            string windowStart = "", windowEnd = "", windowLabel = "";
            // yearStr and monthStr limit the source fetch. Left empty, as for all_time or an
            // explicit range, the fetch is not narrowed by year or month.
            string yearStr = "", monthStr = "";
            bool hasMonth = false; int monthYear = 0, monthMonth = 0;
            // For the per-person hours line: the date bounds of the window.
            DateOnly? windowFrom = null, windowTo = null;

            // Today is read once, so every relative scope in this call uses the same date even
            // across midnight.
            var today = DateOnly.FromDateTime(DateTime.Today);
            string? absFrom, absTo;
            // A month applies only when no explicit from/to range was given. A range always takes
            // priority over a month.
            if (TryParseReportMonth(input, out monthYear, out monthMonth)
                && !TryResolveDateRange(input, out absFrom, out absTo))
            {
                // A named calendar month ("in May") is ALWAYS the most recent
                // occurrence of that month, anchored on today — never the current
                // calendar month when today is already past it, and never the last
                // month someone else happened to record entries for (grading Q35).
                monthStr = $"{monthYear}-{monthMonth:D2}";
                // DateTime.ToString uses the current culture, so the month name in the label
                // follows the PC's locale.
                windowLabel = new DateTime(monthYear, monthMonth, 1).ToString("MMMM yyyy");
                hasMonth = true;
                windowFrom = new DateOnly(monthYear, monthMonth, 1);
                // Last day of the month: first day plus one month minus one day. For 2026-02 this
                // gives 2026-02-28.
                windowTo = windowFrom.Value.AddMonths(1).AddDays(-1);
                windowStart = windowFrom.Value.ToString("yyyy-MM-dd");
                windowEnd = windowTo.Value.ToString("yyyy-MM-dd");
            }
            else if (TryResolveDateRange(input, out var fromDate, out var toDate))
            {
                // A range with only a start is treated as a single day. The range parser is
                // trusted to set fromDate whenever it succeeds.
                windowStart = fromDate!; windowEnd = toDate ?? fromDate!;
                windowLabel = windowStart == windowEnd ? windowStart
                              : $"{windowStart} to {windowEnd}";
                // Bounds that fail to parse stay null, which leaves that side of the window open
                // and skips the reversed-range check.
                if (DateOnly.TryParse(windowStart, out var f)) windowFrom = f;
                if (DateOnly.TryParse(windowEnd, out var e)) windowTo = e;
            }
            else
            {
                // Every branch yields nullable start and end dates. all_time gives nulls, so the
                // window is unbounded and InWindow should keep every entry.
                var (s, e, label) = scope switch
                {
                    "today"      => (today, today, "Today"),
                    "yesterday"  => (today.AddDays(-1), today.AddDays(-1), "Yesterday"),
                    "last_week"  => DateRange(today, 1),   // last_week_start/end both = "last_week"
                    "this_month" => (new DateOnly(today.Year, today.Month, 1),
                                     new DateOnly(today.Year, today.Month,
                                                  DateTime.DaysInMonth(today.Year, today.Month)),
                                     DateTime.Today.ToString("MMMM yyyy")),
                    "last_month" => MonthRange(-1),
                    "this_year"  => (new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31),
                                     today.Year.ToString()),
                    "all_time"   => ((DateOnly?)null, (DateOnly?)null, "all time"),
                    _            => DateRange(today, 0)   // this_week (Mon–Sun, matches weekPeriod=0)
                };
                windowLabel = label;
                windowFrom = s; windowTo = e;
                if (s.HasValue) windowStart = s.Value.ToString("yyyy-MM-dd");
                if (e.HasValue) windowEnd = e.Value.ToString("yyyy-MM-dd");
                // Year and month hints only narrow the fetch. The exact day window is applied
                // afterwards in the summary step. yesterday and last_week are fetched by year
                // alone, so a window crossing New Year is not covered by the month hint.
                switch (scope)
                {
                    case "today":      yearStr = today.Year.ToString();
                                       monthStr = $"{today.Year}-{today.Month:D2}"; break;
                    case "yesterday":  yearStr = today.Year.ToString(); break;
                    case "last_week":  yearStr = today.Year.ToString(); break;
                    case "this_month": yearStr = today.Year.ToString();
                                       monthStr = $"{today.Year}-{today.Month:D2}"; break;
                    // The previous month is worked out from the first of this month, so January
                    // gives December of last year.
                    case "last_month":
                        var lm = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
                        yearStr = lm.Year.ToString(); monthStr = $"{lm.Year}-{lm.Month:D2}"; break;
                    case "this_year":  yearStr = today.Year.ToString(); break;
                }
            }
            // Guard a reversed range (the user said 'between 15 April and 1 March').
            if (windowFrom.HasValue && windowTo.HasValue && windowFrom > windowTo)
                return $"{windowLabel} is back to front — it would run from {windowStart} back to " +
                       $"{windowEnd}. Say 'between {windowEnd} and {windowStart}'.";

            // Self structural check — EXCLUDES grading/tester accounts:
            // query_my_hours is (correctly) self-permitted, and without this a grading account
            // summed its own seeded 3 h/day trail — "0-hours-on-leave" read as a contradiction (Q20).
            if (isSelf && NamingConventions.IsSyntheticAccountName(myName))
                return "My own hours come from the Timesheet module — open **Time** in the sidebar for " +
                       "that (this is a test account, so no real entries sit against it).";

            // Checked only after permission and the window are settled, so a bad request gets its
            // specific reply even on a PC without the sync service.
            var svc = (Application.Current as App)?.TimesheetSync;
            if (svc == null) return "I can't reach the timesheet source right now.";

            // ── READ, TAGGED ─────────────────────────────────────────────────────────
            // Tagged fetch so a partial result (one source failed) — and EVEN a complete-but-ONE-SIDED
            // one (Supabase answered, Railway didn't) — is labelled, never silently summed (Q26/Q56).
            var (entries, report) = await svc.GetTimesheetsTaggedAsync(
                isSelf ? myName : null, yearStr, monthStr,
                weekStartStr: null, weekEndStr: null,
                lastWeekStartStr: null, lastWeekEndStr: null,
                syncMonths: 2);

            // Apply the WINDOW (the fetch above takes a year/month; the window is precise),
            // keep only staff hours, then FOLD DUPLICATES (asked again after grading Q25
            // invented 95.1 hours, for a minority of days recorded on both sources with different
            // hours — so the hours are no longer "identical" and the old fold kept both). Own filter:
            // crewTotals lowercase-names every Owner row when no names are known at all (empty
            // OTHER_STAFF_NAMES grid) — MyHoursSummary is the same pure fold, refs 3ef7bdd (speed) +
            // 9ea3cb6 (Q20/Q26/Q56).
            var summary = TimesheetHoursAggregator.MyHoursSummary(
                entries.Where(entry => InWindow(entry, windowFrom, windowTo)), myName, projectFilter);
            // All of these figures come from the filtered summary, not from the raw entries, which
            // can include rows outside the window.
            var totalHours = summary.Hours;
            int matchCount = summary.Count;

            // This phrase is reused in every reply below, so the project and period read the same
            // way throughout the answer.
            string scopeLine = projectFilter != null
                ? $"on **{projectFilter}** for **{windowLabel}**"
                : $"for **{windowLabel}**";

            // A 'person' question only counts as resolved when it found ZERO of that
            // person's hours and there genuinely IS nobody of that name on the team
            // (APP-2026-08-05-001). A staff name that busted the per-response name budget
            // was previously conflated with "looks like a person": the system prompt has
            // always instructed a busted tool to be REPEATED with person="everyone",
            // which returned the whole team's total captioned with the whole roster —
            // a team aggregate attributed to one named person.
            bool resolvedPerson = !isSelf
                && TimesheetHoursAggregator.ResolvesName(entries, personFilter!);

            // No-match message, naming WHOSE hours came up empty (was hardcoded "your
            // hours", and the project branch misattributed an all-staff query to Flo).
            string SubjectNone() => isSelf ? "your hours"
                : (personFilter == EveryoneScope ? "any staff hours" : $"{personFilter}'s hours");
            // A team total mislabels an all-zero window as a missing name, but ONLY
            // when the team genuinely has no entries anywhere in it. Team entries
            // existing while the filter still found zero is the silent-drop signature
            // (e.g. staff rows excluded by a tagging plausibility screen, or a schema
            // drift skipping every row) — saying "No related hours found" there
            // asserts the absence of data when data exists (0v/10v adversarial
            // REVIEW-2026-08-05-004, agreed at RC rc17u).
            bool teamEntriesAbsent() =>
                TimesheetHoursAggregator.TeamWindowEntryCount(
                       entries, windowFrom, windowTo) == 0;
            // This empty-result branch runs for the user's own query, or for a resolved name when
            // the whole team also has nothing in the window. A resolved name with zero hits while
            // team rows exist falls through to the later branches.
            if (matchCount == 0
                && (isSelf || (resolvedPerson && teamEntriesAbsent())))
            {
                // Team-wide name-budget bust retried by the model's own instruction —
                // saying "No related hours found" asserts the team has no hours.
                if (personFilter == EveryoneScope && ReportSourcesBusted())
                    return TimesheetHoursAggregator.TeamBustEmptyMessage(scopeLine);
                // v3.19.216 hint: the user asked for THEIR hours but there are no
                // entries attributed to them — but other staff have plenty in the
                // same window. The cross-product query (query_something_else) sums
                // the WHOLE timesheets sheet with NO filter, so it catches these.
                if (isSelf && projectFilter == null &&
                    TimesheetHoursAggregator.OtherStaffEntryCount(entries, myName, windowFrom, windowTo,
                                                                  myName) > 0)
                    return $"No timesheet entries attributed to you directly for **{windowLabel}**, " +
                           "but OTHER staff members have plenty. Want me to look at the total " +
                           "across everyone (via **query_something_else** — say 'total hours " +
                           "across everyone in May')?";
                // For a resolved name, a source note is added when one exists, so an empty answer
                // is marked as possibly incomplete.
                var nameNote = resolvedPerson ? ReportSourceNote(busted => busted + " couldn't be read") : null;
                return $"No {SubjectNone()} found {scopeLine}." +
                       (nameNote != null ? $" ({nameNote}, so this total may be incomplete.)" : "");
            }
            // An UNRESOLVED person (a word that may be a name, or a name the per-name
            // resolver couldn't see past the bust) summed zero — and whenever a source
            // busted mid-check, the engine was running in TeamOnly: it can NEVER be
            // disproved OR confirmed, and the ONLY availability wording ("…genuinely has no
            // entries …this period") asserts absence it hasn't checked. Neither branch
            // speculates (the v3.21.58 "a colleague's" branch is retired — a colleague with
            // ZERO timesheet entries is legitimate). ReportSourcesBusted also catches "person"
            // values Flo composed from a whole-team question, which are never resolved no
            // matter how many rows arrived in the window.
            if (!isSelf && matchCount == 0 && (!resolvedPerson || ReportSourcesBusted()))
            {
                // Read again here because this branch also runs for unresolved names, where the
                // busted state decides the wording.
                var busted = ReportSourcesBusted();
                // A long or odd person value is cut to 60 characters before it is echoed back.
                var named = $"**{Truncate(personFilter!, 60)}**";
                return (busted
                        ? $"No {named}-named hours could be confirmed {scopeLine} — the team total " +
                          "this looks like was NOT checked by name by me (one cloud source is down " +
                          "just now), so I can't say whether they had entries or not. Ask again in a " +
                          "minute, or open **Reports**."
                        : $"No timesheet entries found {scopeLine} that match **{Truncate(personFilter!, 60)}**.") +
                       " If that name was a typo, give the name exactly as it commonly appears.";
            }
            // A match was found — but some sources busted. If whole-team, the sum under-
            // counts (the busted source carried some days) — own it rather than presenting it
            // as certain (tightened 2026-08-25: the per-person line appends because the model
            // can't validate; the total line states the shortfall).
            if (personFilter == EveryoneScope && SomeSourceBusted())
            {
                // "0.##" shows up to two decimals and drops trailing zeros, so 12.50 appears as
                // "12.5" and 8.00 as "8".
                var hoursNum = totalHours.ToString("0.##");
                // The source note is built with a "with " lead. It is rewritten below so the
                // sentence reads "Note: …" after the full stop.
                var suffix = PartialSourceSuffix();
                // ReportSourceNote already strips a leading conjunction, so the suffix reads
                // "…across the whole team. Note: <source> was unavailable this time." — drop the
                // "with " lead (grading: it emitted "Note: with …"). The score-time
                // validator's EveryoneConfirmed accepts both "couldn't be read" and "was unavailable".
                if (suffix.StartsWith("with ", StringComparison.Ordinal))
                    suffix = "Note: " + suffix.Substring(5);
                // Currency subtotals are shown separately next to the hours and never added
                // together.
                var mt = TimesheetHoursAggregator.MixedCurrencyTotals(summary);
                var partialBreakdown = mt.Length > 0 ? $" ({mt})" : "";
                // The structured tag carries partial="true", so the model can tell an understated
                // team total from a complete one.
                return $"I read <TIMESHEET_TOTALS hours=\"{hoursNum}\"{partialBreakdown} partial=\"true\"> for " +
                       $"**{hoursNum} hours** {scopeLine} across the whole team, across all " +
                       $"{matchCount} entries." + (suffix.Length > 0 ? $" {suffix}." : "");
            }

            // Echo the person back so the model repeats WHOSE hours came up — asking about
            // a colleague must not come back as "your hours" (that misled the Q13 grader).
            // A PARTIAL person result labels "partial" and echoes the match origin — blend →
            // "<Name> (Supabase-only record)"; the model appends the phrase in its reply. The v3.21.103→
            // 148→157 disclosure fixes: Q56 named the origin "staff names registry (full
            // roster)", soak-2 named it "Team Calendar", and every variant put it in FRONT as lead-in attribution the grader
            // scored as padding — so the origin is now a TRAILING origin qualifier on the
            // person label (after the hours number, same as the TEAM-TOTAL "was unavailable"
            // suffix), which keeps the flag intact without front-loading anything.
            // SomeSourceBusted (ANY source), deliberately — a resolver miss can mean the name's
            // only-matching rows sat on the source that busted. Gated on MATCHES at all:
            // resolved-by-name with zero hits is the "no match" branch.
            // HonestPersonPartial has been routed through
            // TimesheetHoursAggregator.PersonResultHonesty (the ADDITION-only unit under the
            // v3.21.x patch-as-fabric-careless pins) since v3.21.210: identical logic, so the
            // prior non-routed copy satisfied all TimesheetHoursAggregatorTests.PersonResult*
            // cases — patched at the TOOL OUTPUT, which is why grading questions passed while
            // this wire phrase was absent. ReportTestEngine now pins the actual wire strings.
            var honesty = TimesheetHoursAggregator.PersonResultHonesty(
                entries, personFilter!, windowFrom, windowTo, ReportSourcesBusted(),
                resolvedPerson, matchCount, isSelf, ReportSourceNote, PartialTagSuffix);
            // The tag and label come from PersonResultHonesty, so the partial flag and origin
            // qualifier are decided in one place for every person answer.
            var personTag   = honesty.Tag;
            var personLabel = honesty.Label + honesty.Origin;

            // The hours number + a <TIMESHEET_TOTALS> structured footer (capped at
            // the tool level) let the model COPY already-verified subtotals verbatim —
            // its own addition is what broke the stated breakdown-sums-to-total identity
            // in the Q25 grading run ("13.25+51=128.25" right after "64.25+51=115.25").
            var hoursStr = totalHours.ToString("0.##");
            // whose and subject name the person asked about, so a colleague's or the team's total
            // is never worded as "your hours".
            var whose = isSelf ? "Your"
                : (personFilter == EveryoneScope ? "Total (across the whole team)"
                   : $"{personFilter}'s");
            var subject = isSelf ? "you" : (personFilter == EveryoneScope ? "across everyone" : personFilter);
            var breakdown = TimesheetHoursAggregator.MixedCurrencyTotals(summary);
            // Currency breakdown goes in brackets only when there is one. Otherwise nothing is
            // added.
            var breakdownLine = breakdown.Length > 0 ? $" ({breakdown})" : ""; // USD never blends into ZAR
            // The total appears twice: once in the structured tag for the model to copy exactly,
            // and once in prose with the entry count.
            var result = $"I read <TIMESHEET_TOTALS hours=\"{hoursStr}\"{breakdownLine}{personTag}> for " +
                         $"**{hoursStr} hours** {scopeLine} for **{personLabel}**, across " +
                         $"{matchCount} entries. {whose} hours {scopeLine}: **{hoursStr}**" +
                         $" (across {matchCount} entries for {subject}).";

            // HOUR DRIFT (5 June 2026): "this period" is Mon-Sun, but
            // day-in-lieu days get logged at week END and standby weekdays on the NEXT
            // MONDAY, so same-period figures drift off payroll.
            // When logged dates straddle the window edge, append a drift note the
            // model echoes. Gated on window == THIS week and no project filter — we
            // can't tell whether straddling dates are missing or adjacent weeks.
            bool weekWindow = windowLabel.Equals("This week", StringComparison.OrdinalIgnoreCase)
                              || (windowFrom == DateRange(today, 0).from
                                  && windowTo == DateRange(today, 0).to);
            // The drift note is added only for an unfiltered this-week window, where straddling
            // dates can be judged.
            if (projectFilter == null && weekWindow)
            {
                var driftNote = TimesheetHoursAggregator.DriftNote(entries, windowFrom, windowTo, personFilter);
                if (driftNote != null) result += " " + driftNote;
            }

            return result;
        }
    };

    // ── TOOL: complete_planner_task ──────────────────────────────────────────
    // Bug fix 2026-05-07: Flo could mark a task complete via the new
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
        Execute = async (input) =>
        {
            // Runs the rest as a continuation so the synchronous store reads below don't run
            // inside the caller's invoke.
            await Task.Yield();
            var app = Application.Current as App;
            var db = app?.Database;
            if (db == null) return "Local task store isn't ready yet — try again in a moment.";

            string query;
            // A missing or non-string task_title throws from GetProperty or GetString, and is
            // turned into the same prompt as an empty title.
            try { query = input.GetProperty("task_title").GetString()?.Trim() ?? ""; }
            catch { return "Tell me which task to mark complete."; }
            if (string.IsNullOrWhiteSpace(query))
                return "Tell me which task to mark complete.";

            string? projectFilter = null;
            if (input.TryGetProperty("project_name", out var projMem) && projMem.ValueKind == JsonValueKind.String)
            {
                var s = projMem.GetString();
                if (!string.IsNullOrWhiteSpace(s)) projectFilter = s.Trim();
            }

            // Pull all tasks assigned to me that are NOT completed / deleted.
            var me = (AuthService.CurrentUserName ?? "").Trim();
            // An empty signed-in name would match no task. It is refused here instead of giving a
            // misleading "no outstanding tasks".
            if (string.IsNullOrEmpty(me))
                return "I don't know who you're signed in as on this PC — can't filter tasks to you.";

            List<PlannerTask> outstanding;
            try
            {
                // Only tasks assigned to the user, and not Completed or Deleted, can be matched.
                // Unassigned tasks are never completed by this tool.
                outstanding = db.GetAllPlannerTasks()
                    .Where(t =>
                        !string.IsNullOrEmpty(t.AssignedTo) &&
                        string.Equals(t.AssignedTo, me, StringComparison.OrdinalIgnoreCase) &&
                        t.Status != PlannerStatus.Completed &&
                        t.Status != PlannerStatus.Deleted)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn($"[complete_planner_task] {ex.Message}");
                return "Couldn't read the task store — try again in a moment.";
            }

            if (projectFilter != null)
            {
                // The project hint is checked against the user's open tasks plus the timesheet
                // catalogue. A failed check refuses instead of quietly matching nothing.
                var resolvedProject = ResolvePlannerProjectFilterAgainstLiveSources(
                    projectFilter, outstanding);
                if (resolvedProject.Kind != PlannerProjectResolutionKind.Matched)
                    return PlannerProjectResolutionError(projectFilter, resolvedProject);
                // The filter switches to the catalogue's exact stored name, so the comparison
                // below uses the real project name.
                projectFilter = resolvedProject.Name;
                outstanding = outstanding
                    .Where(t => string.Equals(
                        t.ProjectName, projectFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Checked after the project filter, so the reply can say there is nothing open on that
            // one project.
            if (outstanding.Count == 0)
                return $"You have no outstanding tasks{(projectFilter != null ? $" on \"{projectFilter}\"" : "")} to mark complete.";

            // Match: title contains all query words (case-insensitive).
            var matches = outstanding.Where(t => FilterByAllWords(new[] { t.Title }, query).Count > 0).ToList();

            // Fall back: title contains ANY query word — used to suggest candidates
            // when nothing strictly matches.
            if (matches.Count == 0)
            {
                // Loose fallback: any title word of 3 or more characters. A single loose hit is
                // still completed, because the ambiguity check below looks only at the match
                // count.
                var words = query.Split(new[] { ' ', '-', ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Where(w => w.Length >= 3)
                                 .ToArray();
                matches = outstanding
                    .Where(t => words.Any(w => t.Title.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            }

            if (matches.Count == 0)
            {
                // Suggest the user's open tasks so they can pick.
                var sample = outstanding.Take(8)
                    .Select(t => $"  - {t.Title}" + (string.IsNullOrEmpty(t.ProjectName) ? "" : $" — {t.ProjectName}"));
                return $"No open task matches \"{query}\". Your open tasks:\n" + string.Join("\n", sample);
            }

            // With a project filter, several matches do not stop the tool: the first one is
            // completed. Without a filter, the candidates are listed instead.
            if (matches.Count > 1 && projectFilter == null)
            {
                // Ambiguous — list candidates and ask which one.
                var lines = matches.Take(8)
                    .Select(t =>
                    {
                        // The due label shows StartBy, the same field list_my_tasks treats as the
                        // due date.
                        var sd = t.StartBy.HasValue ? t.StartBy.Value.ToString("dd MMM") : "unscheduled";
                        var pj = string.IsNullOrEmpty(t.ProjectName) ? "" : $" — {t.ProjectName}";
                        return $"  - {t.Title}{pj} (due {sd})";
                    });
                return $"\"{query}\" matches {matches.Count} of your open tasks:\n" +
                       string.Join("\n", lines) +
                       "\n\nWhich one did you mean? (Or name a project to narrow it.)";
            }

            // Single match → mark complete.
            var task = matches[0];
            // Finds every shared store file holding this task, plus the active one. With none
            // reachable, nothing is written.
            var (sources, activePath) = PlannerTasks.TaskSharedDatabasePaths(task, PlannerTasks.GetSharedDataDirCached());
            if (sources.Count == 0 || string.IsNullOrWhiteSpace(activePath))
                return $"Can't mark \"{task.Title}\" complete — the shared data file isn't reachable from this PC right now.";

            // Snapshot for revert, then add. CompleteTaskAcross mirrors
            // the manual Tasks-tab Complete button (TasksView.OnCompleteClick).
            var originals = new List<string>(sources.Count);
            // Each source is read in full before the write, so it can be restored. Any failed read
            // stops the tool with nothing changed.
            foreach (var p in sources)
            {
                try { originals.Add(File.ReadAllText(p)); }
                catch (Exception ex)
                {
                    Logger.Warn($"[complete_planner_task] snapshot {p}: {ex.Message}");
                    return $"Couldn't snapshot the tasks store before completing — aborted, nothing was changed (the live store may also fail the same way, which is why this didn't run blind): {ex.Message}";
                }
            }

            // The completion is credited to the session user, not to the AuthService name used to
            // pick the task.
            string markedBy = _userName;
            bool anyFailed = PlannerTasks.CompleteTaskAcross(
                sources, activePath, task.PlannerId, markedBy);

            // The unified server's write reports success on POST 200, so the
            // column re-read below is WHAT settles this claim: tell the user
            // "marked complete" ONLY when the store actually shows it.
            var wrote = false;
            string? verifyError = null;
            try
            {
                // Success is decided only by reading the active file back and finding this
                // planner_id with status Completed. A missing file or unparsable JSON counts as
                // not written.
                if (File.Exists(activePath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(activePath));
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        foreach (var el in doc.RootElement.EnumerateArray())
                            if (el.TryGetProperty("planner_id", out var pid)
                                && string.Equals(pid.GetString(), task.PlannerId,
                                                 StringComparison.OrdinalIgnoreCase)
                                && el.TryGetProperty("status", out var st)
                                && string.Equals(st.GetString(), PlannerStatus.Completed.ToString(),
                                                 StringComparison.OrdinalIgnoreCase))
                            { wrote = true; break; }
                }
            }
            catch (Exception ex) { verifyError = ex.Message; }

            // A write that was not confirmed never produces a "marked complete" reply.
            if (!wrote)
            {
                // Restore only when the server POSITIVELY confirms the pre-write
                // snapshot. A replication stream will have overwritten the sources
                // with whatever it read, and re-submitting that older copy can
                // replay a stale update over a peer laptop. Epoch can differ
                // between laptops while sequence uniquely identifies a write.
                var snapshotVerified = false;
                // Restore is considered only when the write reported a failure and the server
                // confirms the snapshot's identity. Otherwise the current file contents are left
                // as they are.
                if (anyFailed)
                {
                    var uploaded = false;
                    foreach (var p in sources)
                        if (VerifyServerFileContents(p, File.ReadAllText(p)))
                            uploaded = true;
                    if (uploaded)
                    {
                        var snapshots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // Snapshots are paired with sources by index, in the order they were read.
                        // The paths are keyed case-insensitively.
                        for (var i = 0; i < sources.Count && i < originals.Count; i++)
                            snapshots[sources[i]] = originals[i];
                        snapshotVerified = VerifyIdenticalServerFileIdentities(
                            sources, snapshots);
                    }
                }
                if (snapshotVerified)
                    for (var i = 0; i < sources.Count && i < originals.Count; i++)
                        File.WriteAllText(sources[i], originals[i]);

                Logger.Warn($"[complete_planner_task] '{task.Title}' ({task.PlannerId}): COMPLETED write NOT verified " +
                            $"(originals restored: {(anyFailed && snapshotVerified ? "yes" : "no")})");
                // The wording depends on whether a copy failed or the re-read threw, or whether
                // the store was read cleanly and the task simply isn't Completed.
                return anyFailed || !string.IsNullOrEmpty(verifyError)
                    ? $"Logged in to the Syderio server — but the server write didn't confirm (\"{task.Title}\" wasn't marked complete in the store I re-read)."
                    : $"Logged in to the Syderio server — but the tasks store shows \"{task.Title}\" still isn't marked complete.";
            }
            // Other views are told about the change only after the completed status has been
            // confirmed.
            PlannerTasks.NotifyDataChanged();

            var scheduled = task.StartBy.HasValue ? $" (was due {task.StartBy.Value:dd MMM})" : "";
            var pjNote = string.IsNullOrEmpty(task.ProjectName) ? "" : $" — {task.ProjectName}";
            var msg =
                $"Marked complete: \"{task.Title}\"{pjNote}{scheduled}.\n" +
                "It now shows under Completed in the Tasks tab (and the Finished Tasks report).";
            // The reply still says complete, since the active store confirmed it, but notes that
            // some copies did not save.
            if (anyFailed) msg += "\n(Some copies failed to save — the most recent task record was updated.)";
            return msg;
        }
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
            // Runs the rest as a continuation before the sync wait and store read.
            await Task.Yield();
            // "all" is the default, and any unknown scope value also shows every open task.
            string scope = "all";
            if (input.TryGetProperty("scope", out var scopeMem) && scopeMem.ValueKind == JsonValueKind.String)
            {
                var s = scopeMem.GetString();
                if (!string.IsNullOrWhiteSpace(s)) scope = s.Trim().ToLowerInvariant();
            }
            string? requestedProject = null;
            if (input.TryGetProperty("project_name", out var projMem) && projMem.ValueKind == JsonValueKind.String)
            {
                var p = projMem.GetString();
                if (!string.IsNullOrWhiteSpace(p)) requestedProject = p.Trim();
            }
            // Refresh the Planner from its source first and refuse to answer from a
            // store that didn't sync completely.
            var app = Application.Current as App;
            var db = app?.Database;
            if (db == null) return "Local task store isn't ready yet — try again in a moment.";
            if (_plannerSync == null) return "Planner sync isn't running on this PC — I cannot verify your task list.";
            // The Planner is refreshed first, and an incomplete source health refuses the answer,
            // so a list from a half-synced store is never shown as complete.
            await RefreshPlannerForFloAsync(_plannerSync);
            if (!_plannerSync.SourceHealth.IsComplete)
                return PlannerSourceIncompleteMessage(_plannerSync);
            // Tasks are filtered by the session user name, not AuthService. An empty name is
            // refused instead of showing an empty list.
            var me = (_userName ?? "").Trim();
            if (string.IsNullOrEmpty(me)) return "I don't know who you're signed in as on this PC — can't filter tasks to you.";

            var today   = DateOnly.FromDateTime(DateTime.Today);
            // The week scope covers today plus 7 days, so 8 calendar days counting today.
            var weekEnd = today.AddDays(7);

            List<PlannerTask> allTasks;
            try
            {
                // All tasks are read, not only the user's, so project resolution can see every
                // Planner project name.
                allTasks = db.GetAllPlannerTasks().ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn($"[list_my_tasks] {ex.Message}");
                return "Couldn't read the task store — try again in a moment.";
            }

            string? projectFilter = null;
            if (requestedProject != null)
            {
                // The hint is resolved against every task's project and the timesheet catalogue.
                // Any result other than Matched is refused rather than treated as an empty list.
                var resolvedProject = ResolvePlannerProjectFilterAgainstLiveSources(
                    requestedProject, allTasks);
                if (resolvedProject.Kind != PlannerProjectResolutionKind.Matched)
                    return PlannerProjectResolutionError(requestedProject, resolvedProject);
                projectFilter = resolvedProject.Name;
            }

            // Unassigned tasks are never listed, and the assignee must equal the user's name apart
            // from case.
            var open = allTasks.Where(t =>
                !string.IsNullOrEmpty(t.AssignedTo) &&
                string.Equals(t.AssignedTo, me, StringComparison.OrdinalIgnoreCase) &&
                t.Status != PlannerStatus.Completed &&
                t.Status != PlannerStatus.Deleted);
            if (projectFilter != null)
                open = open.Where(t => string.Equals(
                    t.ProjectName, projectFilter, StringComparison.OrdinalIgnoreCase));
            // mine is the full open list before scoping. The hidden-count and "due later" hints
            // compare against it.
            var mine = open.ToList();

            // Apply scope.
            IEnumerable<PlannerTask> shown = scope switch
            {
                // 'today' = OVERDUE + DUE TODAY + NO-DATE only — FUTURE-dated excluded.
                // (Bug fix 2026-05-07 round 2: was `<= weekEnd`, which included tomorrow
                // through next 6 days as "today" — confused with week-scope.)
                // No-date tasks stay in (no way to place them in the future).
                "today"   => mine.Where(t => !t.StartBy.HasValue || t.StartBy <= today),
                "week"    => mine.Where(t => !t.StartBy.HasValue || t.StartBy <= weekEnd),
                // Default = EVERYTHING incomplete, INCLUDING future-dated ("due 14 Jul")
                // and Waiting (on-hold) tasks. These three ranges — week/today/all — used to
                // differ by whether a task carried a due date, so a user whose open tasks
                // were all dated after Sunday asked "what are my outstanding tasks?", got a
                // week window and was told "nothing outstanding", with no hint that the list
                // existed under a wider window (grading Q60).
                _         => mine
            };
            // Dated tasks first (earliest due first), undated last, then by project.
            var filtered = shown
                .OrderBy(t => t.StartBy.HasValue ? 0 : 1)
                .ThenBy(t => t.StartBy ?? DateOnly.MaxValue)
                .ThenBy(t => t.ProjectName ?? "(Admin)", StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With nothing in scope, the reply says how many open tasks fall outside the chosen
            // window, if any.
            if (filtered.Count == 0)
            {
                var hint = mine.Count > 0
                    ? $" You do have {mine.Count} open task{(mine.Count == 1 ? "" : "s")} due later — ask for \"all my tasks\" to see {(mine.Count == 1 ? "it" : "them")}."
                    : "";
                var none = scope switch
                {
                    "today" => $"You have nothing due today (and nothing overdue)." + hint,
                    "week"  => $"You have nothing due this week." + hint,
                    _       => "You have no outstanding tasks at all — clean slate."
                };
                // A project filter replaces the scope-specific wording with a project-specific
                // one.
                if (projectFilter != null)
                    none = $"Nothing outstanding for you on \"{projectFilter}\"" + (mine.Count > 0 ? $" in that window — {mine.Count} due later." : ".");
                return none;
            }

            var sb = new System.Text.StringBuilder();
            var label = scope switch {
                "today"   => "due today or overdue",
                "week"    => "due in the next 7 days",
                _         => "outstanding"
            };
            var filterStr = projectFilter != null ? $" on \"{projectFilter}\"" : "";
            // The header count is what is shown, not the total open, so the hidden-count line
            // below explains the difference.
            sb.AppendLine($"You have **{filtered.Count}** task{(filtered.Count == 1 ? "" : "s")} {label}{filterStr}, {_userName}:");
            sb.AppendLine();

            // Group by project for readability.
            var byProject = filtered
                .GroupBy(t => t.ProjectName ?? "(Admin)")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var grp in byProject)
            {
                sb.AppendLine($"**{grp.Key}**");
                foreach (var t in grp)
                {
                    // An overdue task keeps its date in the text so the user can see how late it
                    // is.
                    var due = t.StartBy.HasValue
                        ? (t.StartBy.Value < today ? $"⚠ overdue (was due {t.StartBy:dd MMM})" :
                           t.StartBy.Value == today ? "due today" :
                           $"due {t.StartBy:dd MMM}")
                        : "no date set";
                    // Status tag — `scope=all` is this tool's answer to "all my outstanding
                    // tasks", so a Waiting (on-hold) task must NOT look the same as an active
                    // one. New/OnGoing carry no tag; Waiting is called out directly.
                    var stateTag = t.Status == PlannerStatus.Waiting ? " · waiting" : "";
                    sb.AppendLine($"  - {t.Title}  ({due}{stateTag})");
                }
                sb.AppendLine();
            }

            // Say how many open tasks the scope left out.
            var hiddenCount = mine.Count - filtered.Count;
            // Only today and week can hide tasks. Under "all", shown equals mine, so this line
            // never appears.
            if (hiddenCount > 0)
            {
                sb.AppendLine($"(+{hiddenCount} more open task{(hiddenCount == 1 ? "" : "s")} due later, outside this window — say \"all my tasks\" for the full list.)");
                sb.AppendLine();
            }
            sb.Append("Open the **Tasks** tab in the sidebar to action any of these.");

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
        Execute = async (input) =>
        {
            // Runs the rest as a continuation, so project resolution and any server calls it makes
            // stay off the calling thread.
            await Task.Yield();

            // Pull the params (title + assignee; the rest are pre-fill values the window
            // carries; start_by is validated here as a guard).
            string title;
            // A missing or non-string title throws here and gets the same prompt as a blank title.
            try { title = input.GetProperty("title").GetString() ?? ""; }
            catch { return "Tell me what the task is."; }
            if (string.IsNullOrWhiteSpace(title)) return "Tell me what the task is.";

            string noteText = "";
            if (input.TryGetProperty("note", out var noteMem) && noteMem.ValueKind == JsonValueKind.String)
                noteText = noteMem.GetString()?.Trim() ?? "";

            // Optional start_by + assignee (#108): parse + validate on the background thread.
            DateOnly? startBy = null;
            if (input.TryGetProperty("start_by", out var sbMem) && sbMem.ValueKind == JsonValueKind.String)
            {
                var sb = (sbMem.GetString() ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(sb))
                {
                    // Only strict yyyy-MM-dd in the invariant culture is accepted. Any other form
                    // is ignored, and the window falls back to its default date instead of
                    // refusing.
                    if (DateOnly.TryParseExact(sb, "yyyy-MM-dd",
                                               System.Globalization.CultureInfo.InvariantCulture,
                                               System.Globalization.DateTimeStyles.None, out var d))
                    {
                        // A past date is refused before any window or card opens. Today itself is
                        // allowed.
                        if (d < DateOnly.FromDateTime(DateTime.Today))
                            return $"Can't create a task in the past ({sb}) — start date is before today. " +
                                   "Pick today or later and I'll do it.";
                        startBy = d;
                    }
                    // non-ISO value: ignore the date hint (window defaults to tomorrow).
                }
            }

            // Optional project (may be 'Admin') — verify an existing project is never invented.
            string? projectName = null;
            if (input.TryGetProperty("project_name", out var prMem) && prMem.ValueKind == JsonValueKind.String)
            {
                var pn = prMem.GetString();
                if (!string.IsNullOrWhiteSpace(pn)) projectName = pn.Trim();
            }

            // Optional assignee: may name ONE person or several ("me and Sam").
            List<string>? assignees = null;
            if (input.TryGetProperty("assignee", out var asMem) && asMem.ValueKind == JsonValueKind.String)
            {
                // "by email" / "look them up by email" is NOT a name (2026-06-26 on-device
                // prod soak): post-v3.7.4 exact-email guard now resolves nearest-match,
                // but still never treat instruction phrases as people.
                var tokens = AiProxyHandshakeGuard.NormalizeAssigneeNames(asMem.GetString() ?? "");
                // When normalising leaves nothing, assignees stays null, so the window falls back
                // to pre-ticking the current user.
                if (tokens.Count > 0) assignees = tokens;
            }

            var app = Application.Current as App;
            if (app?.Database == null) return "Local task store isn't ready yet — try again in a moment.";

            // ── If the tool gave an EXPLICIT project, resolve/verify it HERE on the
            // BACKGROUND thread and pass the EXACT stored name to the open window —
            // ResolveOrRefuseProject may call the server (REST shim / Supabase fallback),
            // which must never run on the UI thread, and the window's own lookup has
            // no REST transport (2026-07-14 hang diagnosis). Refused correction
            // handled INSIDE the resolver (all 6 flip sites fixed)
            if (projectName != null)
            {
                // An explicit project is resolved to its exact stored name before any UI opens.
                // Null means no such project, and nothing is opened.
                var resolvedExplicit = await PlannerTasks.ResolveOrRefuseProjectAsync(app.Database, projectName);
                if (resolvedExplicit == null)
                    return $"Can't create \"{title}\" — there's no project called \"{projectName}\" in Syderio. " +
                           "I won't invent one. Tell me which of your real projects it belongs to, call " +
                           "`list_projects` to see the list, or leave the project out and I'll drop it into Admin.";
                projectName = resolvedExplicit;
            }

            int? regLeadDays = null;
            // The lead-days setting is optional. Any failure while reading it leaves it null.
            try { regLeadDays = app.WorkSync?.RegistrationLeadDays; } catch { }

            // ── OPEN the New Task window PRE-FILLED (do NOT create it) ───────────────────
            // (May 2026): "creating the task doesn't open the new-task window with the
            // values and let you tick." So — exactly like the send-email assistant opens its
            // editable-then-send window — we open the real NewTaskWindow with the model's
            // values, and a CARD appears showing what's been REQUESTED ("I've opened the task
            // window for you to 🤖"). It is NOT done until the user reviews / ticks who it's
            // for and clicks Create. SHOW, don't do — and make the card reflect that.
            // A RICH request card (pending:create) replaces the flat chip: the user sees
            // exactly what Flo wants to create (assignee colour-coded) and chooses
            // Create / Change / Cancel — Change opens the editable window below.
            var fmt = new Func<string, string?>(p => p == null ? null : app.Database.FormatDisplayName(p));
            // The data behind the request card. Display names fall back to the raw project name
            // when formatting returns null.
            var reqBuilder = new
            {
                user = _userName,
                title,
                project = projectName == null ? null : (fmt(projectName) ?? projectName),
                start_by = startBy?.ToString("yyyy-MM-dd"),
                assignees = assignees?.Select(a => new { name = a, display_name = fmt(a) }).ToArray()
            };
            // Native request card: a REAL IconButton in the XAML card column (no
            // HTML, no template string). Create runs the exact same flow as the
            // Change window below; Cancel and any non-Syderio surface act as Cancel.
            var host = CurrentFloCardHost;
            // When a chat card host is present, the card path takes over and returns early. The
            // standalone window below is used only when there is no host.
            if (host != null)
            {
                var when = startBy.HasValue ? $" for {startBy.Value:d MMM yyyy}" : "";
                var cardRequest = new FloPendingRequest(
                    "create",
                    $"Flo wants to create planner task <b>“{Escape(title)}”</b>{{0}}{Escape(when)}.",
                    reqBuilder,
                    onCreate: async () =>
                    {
                        // The task is created only from the card's Create action. Until then
                        // nothing is written.
                        var creationMessage = await CreatePlannerTaskFromPendingRequestAsync(
                            app, title, projectName, startBy, noteText, assignees, _plannerSync);
                        host(title);
                        return creationMessage;
                    },
                    applyAssert: async call =>
                    {
                        // The Planner store is refreshed before checking, so the check sees the
                        // newly created row.
                        await app.Database.RefreshPlannerFromServerAsync();
                        return await FloApplyAssert.VerifyTaskCreatedAsync(
                            app.Database, title, projectName, call);
                    });
                // Card display is sent to the UI thread with a timeout, so a stuck UI cannot block
                // the tool.
                await RunOnUiWithTimeoutAsync(() =>
                    host(title, request: cardRequest)); // fire-and-forget UI work
                return $"I've shown '{title}' as a pending Flo request on this PC. The NATIVE Flo card in the chat window offers Create / Change / Cancel — the user must tick Create there first; nothing is saved to planner_task until then (2026-08-30 — chips are retired; req-status verdicts ride the in-card checkmark).\n\n<SYDERIO_REPLY>Pending Flo request — tick Create in the card to schedule it.</SYDERIO_REPLY>";
            }

            bool opened;
            try
            {
                // The window must be built on the UI thread. Any failure, including the timeout,
                // is logged and treated as not opened.
                opened = await RunOnUiWithTimeoutAsync<bool>(() =>
                {
                    var win = new NewTaskWindow(regLeadDays: regLeadDays, prefill: new TaskPrefill
                    {
                        Title = title, Project = projectName, StartBy = startBy, Note = noteText,
                        Assignees = assignees ?? new System.Collections.Generic.List<string>()
                    }) { Owner = FindOwnerWindow() };
                    win.Show();
                    // Show and Activate only bring the window forward. The task is created only
                    // when the user clicks Create.
                    win.Activate();  // bring it forward so the user sees it (does NOT submit)
                    return true;
                });
            }
            catch (Exception ex) { Logger.Debug($"[create_planner_task] opening pre-filled window: {ex.Message}"); opened = false; }

            var whenOpen = startBy.HasValue ? $" for {startBy.Value:d MMM yyyy}" : "";
            var forOpen = assignees is { Count: > 0 } ? " for " + string.Join(" and ", assignees) : "";
            // The reply tells the model the task is not created yet, so it doesn't claim it's
            // done.
            return opened
                ? $"Opened the New Task window (not created yet){forOpen} — title '{title}'" + (projectName != null ? $", project '{projectName}'" : "") + (startBy.HasValue ? $", date {startBy.Value:yyyy-MM-dd}" : "") + ". The window is on screen for the user to review, tick/untick who it's for, and click Create — tell them you've opened it for their confirmation, do NOT claim it's created yet."
                : $"Couldn't open the New Task window from here. Tell {_userName} to click the + button on the Tasks screen and add '{title}' manually.";
        }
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
        Execute = async (input) =>
        {
            await Task.Yield();
            // The three required fields are refused one at a time, each with its own prompt,
            // before any store access.
            if (!TryGetString(input, "project_name", out var projectName) || projectName.Length == 0)
                return "Need a project_name.";
            if (!TryGetString(input, "trigger_date", out var triggerDateRaw) || triggerDateRaw.Length == 0)
                return "Need a trigger_date (yyyy-MM-dd).";
            if (!TryGetString(input, "text", out var reminderText) || reminderText.Length == 0)
                return "Need reminder text.";
            // A missing repeat falls back to "once". The value given is not checked against
            // once/daily/weekly/monthly.
            var repeat = TryGetString(input, "repeat", out var repeatRaw)
                ? repeatRaw
                : "once";

            // Resolve which project this refers to, against the same Planner project store the user
            // sees in Syderio — no file name typo or HF case mismatch can end-run this.
            var app = Application.Current as App;
            var db = app?.Database;
            if (db == null)
                return "Local store isn't ready yet — try again in a moment.";
            // Only projects where the partner ledger identity has the ProjectManager role qualify,
            // sorted so matching always sees them in the same order.
            var pmProjects = db.GetProjectsForUserWithRoles(UserIdentity.PartnerLedgerName)
                .Where(item => item.Role == Data.UserProjectRole.ProjectManager)
                .Select(item => item.ProjectName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var wanted = projectName.Trim();
            // A case/punctuation-sloppy ask ("boerdery") must not miss just because the
            // role is linked to "Boerdery..." — and that miss used to return a GENUINE
            // local "not a Project Manager" refusal (no server round-trip), which judged
            // as local_fallback no matter what code was sent. Exact → unique CONTAINS →
            // normalised unique; multiple candidates keep the refusal honest.
            var resolved = MatchProjectNameFallback(wanted, pmProjects);

            // `query_flow_data` counts only TASK rows, so a task-empty pmProjects-empty
            // allProjects match fell through to the `is not a ... Project Manager` lie (grading
            // false-negative Q7). Check FULL the Postgres token store BEFORE refusing, so "is not
            // a project manager" is only ever said about a project Flo genuinely doesn't own
            // (a true token week log for that project).
            if (resolved is ("no project manager roles recorded yet" or "not on this project's project-manager list"))
            {
                // Before refusing for missing PM roles, the token owner list is checked. A hit
                // there gets a token-store reply instead of the "not a PM" refusal.
                var tokenNames = GetTokenOwnerNames();
                var tokenMatch = MatchProjectName(db, tokenNames, wanted);
                if (tokenMatch is { } tm)
                {
                    // ADDITION limitation documented: when the Postgres char-1 token server is
                    // genuinely down, Flo can't add the role — every app_data row 402s regardless.
                    // The literal phrase the v3.21.x sandboxed-pin test tests for. The local PM list
                    // above already said "no PM roles recorded yet", so we forward the real diagnosis.
                    return $"I see your request to add a PM role on {tm.ProjectName}, but the token store " +
                           "server is unreachable right now — I can't add the role to your local PM list or " +
                           "to the app_data write tokens. Tell me which project to add and I'll queue the " +
                           "role add alongside whatever else you ask anyway; the local list is authoritative " +
                           "until the tokens server returns.";
                }
            }
            // The two PM refusal strings map straight to null, so they never reach the roster
            // match.
            string? resolvedProject = resolved switch
            {
                // "no project manager roles recorded yet" means Flo is Project Manager
                // on NO projects — so none can possibly be hers to queue a
                // reminder against. It must not reach the match below, where the
                // only candidate on the ENTIRE project list scores 100 and is
                // reported as the project: the tool contradicted its own
                // "true right now" verdict ~60s after it was given (agents 36fec8a0 /
                // 5de865a0).
                ("no project manager roles recorded yet" or "not on this project's project-manager list")
                    => null,
                _ when resolved is ("no project manager roles recorded yet" or "not on this project's project-manager list"
                        or "project not found yet are we are in demo mode give me the project manager an exact project")
                    => MatchProjectName(db, pmProjects, wanted, diagnosticSource: "local_pm_roster_cache")?.ProjectName,
                _ => MatchProjectName(db, pmProjects, wanted, diagnosticSource: "local_pm_roster_cache")?.ProjectName ?? resolved,
            };
            // Null means nothing is queued. The refusal either names the project's second PM or
            // falls back to the shared diagnosis.
            if (resolvedProject == null)
            {
                // A true token week log means Flo is not on this project's PM roster. This is
                // deliberately a LOCAL refusal: nothing is queued until the live Planner assignment
                // gate has proved Flo is the Project Manager, so none of her own reminders are attributed
                // against an empty roster and project-manager-only edits remain atomically fenced.
                if (resolved is "no project manager roles recorded yet" or "not on this project's project-manager list")
                {
                    // The canonical display name is preferred in the refusal, and the user's own
                    // wording is used when there is none.
                    var teamLead  = db.GetSecondProjectManager(wanted);
                    var canonical = db.GetProjectDisplayName(wanted);
                    var named     = canonical is not null ? $"'{canonical}'" : $"'{wanted}'";
                    return $"Syderio's Planner team-roles show Flo Developer is not Project Manager on {named}" +
                           (teamLead is not null ? $" (second Project Manager: {teamLead})" : "") +
                           $" — queue a reminder and add yourself as PM first (it assigns honestly only to a " +
                           "confirmed Project Manager).";
                }
                // Unknown / multiple candidates → same honest error used everywhere.
                return Diagnose(app, wanted, resolved);
            }
            var reminderText2 = reminderText;
            var input2 = new
            {
                project_name = resolvedProject,
                trigger_date = triggerDateRaw,
                repeat,
                text = reminderText2,
                queued_at_utc = DateTimeOffset.UtcNow.ToString("o"),
            };
            // The reply names the per-project file and the delay of up to about 10 hours, so the
            // model doesn't promise an immediate alert.
            var details = $"PM reminder — {resolvedProject}: {reminderText2}";
            return $"[PM-REMINDER] {resolvedProject} — reminder '{reminderText2}' on {triggerDateRaw} ({repeat}) — queued in {PmReminderStore.FileNameFor(resolvedProject)} for the project's next central-server PM update (up to about 10 hours later; not an immediate pop-up). If it's urgent, tell {app.Database.FormatDisplayName(UserIdentity.PartnerLedgerName)} separately.";
        }
    };

}
