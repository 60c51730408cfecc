/*
 * Answers a chat assistant's hours question and returns the reply text, built from a JSON tool
 * input with optional scope, project_name, person, from_date, to_date and month. It first turns
 * the project and person text into canonical names from the timesheet sync's lists and checks
 * whether the caller may see someone else's or the whole team's hours. It then works out one
 * inclusive date range. After that it sums either a per-person team rollup or a single person's
 * entries, with historic hours added in. The live cloud timesheet is read first where one is
 * available, and a legacy per-person snapshot is the fallback. A read failure returns an
 * explanatory sentence instead of a total, and totals built from incomplete sources are worded as
 * "at least" and end with the collected source warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Net.Http;
using Syderio.Helpers;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;
using Concentus;
using Concentus.Oggfile;
using NAudio.Wave;
using WpfApp = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TimesheetEntry = Syderio.Services.TimesheetEntry;

namespace Syderio.Modules.AiAssistant.Services;

// ── Tool registry ─────────────────────────────────────────────────────────────
public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Reads the App's TimesheetSync and TimesheetCloud and the registry's _userName. Refusals,
    /// ambiguities and read failures come back as a normal reply string rather than an exception,
    /// so the model can relay them to the user.
    /// </summary>
    private async Task<string> ExecuteQueryMyHoursAsync(JsonElement input)
    {
        // Makes the method return an incomplete Task to its caller before any of the synchronous
        // sync reads below run.
        await Task.Yield();

        // If the current application is not an App, app is null, sync is null, and the method
        // stops at the readiness check.
        var app  = WpfApp.Current as App;
        var sync = app?.TimesheetSync;
        
        if (sync == null)
            return "Timesheet sync isn't ready on this PC — try again in a moment.";

        // ── Parse input ───────────────────────────────────────────────────────
        string scope = "this_week";
        // A missing, non-string or blank scope keeps "this_week". The value is trimmed and
        // lower-cased so the switch below matches regardless of case, and any unrecognised value
        // ends up in the switch's default branch.
        if (input.TryGetProperty("scope", out var scopeEl) && scopeEl.ValueKind == JsonValueKind.String)
        {
            var v = scopeEl.GetString();
            if (!string.IsNullOrWhiteSpace(v))
                scope = v.Trim().ToLowerInvariant();
        }

        string? projectFilter = null;
        // The project list is only loaded when a project name was actually given, so queries
        // without a project never depend on it.
        if (input.TryGetProperty("project_name", out var projEl) && projEl.ValueKind == JsonValueKind.String)
        {
            var v = projEl.GetString();
            if (!string.IsNullOrWhiteSpace(v))
            {
                var raw = v.Trim();
                // If the list can't be read, the method refuses instead of falling back to the raw
                // text, because an unresolved name would silently filter out every row.
                if (!sync.TryGetSharedProjectNames(
                        out var projectNames,
                        out var projectLoadError))
                {
                    return "I couldn't read the timesheet project list, so I did not guess which project you meant. "
                           + projectLoadError;
                }

                // Matching goes in order: an exact case-insensitive match, then the word filter,
                // then ResolveProjectName. In every case the list's own spelling is stored, which
                // later equality checks against entry Project fields depend on.
                var exactProject = projectNames.FirstOrDefault(p =>
                    string.Equals(p, raw, StringComparison.OrdinalIgnoreCase));
                if (exactProject != null)
                {
                    projectFilter = exactProject;
                }
                else
                {
                    var wordMatches = FilterByAllWords(projectNames, raw);
                    // Exactly one word match is accepted as the project. Several matches make the
                    // method ask the user to choose, and none at all moves on to the last
                    // resolver.
                    if (wordMatches.Count == 1)
                        projectFilter = wordMatches[0];
                    else if (wordMatches.Count > 1)
                    {
                        // The clarifying question lists at most six candidates, each quoted.
                        return "\"" + raw + "\" matches several projects — which one? "
                            + string.Join(", ", wordMatches.Take(6).Select(c => "\"" + c + "\"")) + ".";
                    }
                    else
                    {
                        // Only reached when no listed name contained all the words. A null result
                        // ends the call with a spelling hint rather than querying with an unknown
                        // project.
                        var resolved = ResolveProjectName(raw);
                        if (resolved != null)
                            projectFilter = resolved;
                        else
                            return "I don't see a project called \"" + raw
                                + "\" in the timesheets. Ask without a project for your total, or check the spelling.";
                    }
                }
            }
        }

        // ── Optional "person" input — explicit person name, or gated team rollup ─
        // Three possible resolutions:
        //   • null       — the current user's own data (default).
        //   • "everyone" (or its aliases) — whole-team rollup. Gated on
        //                  CanViewAllStaffHours, the tenant owner flag, or team
        //                  visibility on the named project.
        //   • "Jane"     — a specific person's data. Gated on CanViewAllStaffHours,
        //                  OR — when project_name resolves to a project the current
        //                  user is the PM on — on that exact project's filtered rows.
        string? personFilter = null;
        // Non-string or blank values leave personFilter null, which means the caller's own hours.
        if (input.TryGetProperty("person", out var personEl) && personEl.ValueKind == JsonValueKind.String)
        {
            var v = personEl.GetString();
            if (!string.IsNullOrWhiteSpace(v))
                personFilter = v.Trim();
        }

        // The signed-in name decides what counts as "self" and is used in every refusal message,
        // so a blank name stops the call before any permission check or read.
        var userName = (_userName ?? "").Trim();
        if (string.IsNullOrEmpty(userName))
            return "I don't know who you're signed in as on this PC — can't read your hours.";

        // The model routinely passes "everyone" / "the team" — that means the whole team,
        // never some literal user named "everyone".
        var teamRollup = personFilter != null && personFilter.ToLowerInvariant() is
            "everyone" or "every one" or "everybody" or "everyones" or "everyone's"
            or "the team" or "the whole team" or "whole team" or "team" or "all staff"
            or "the staff" or "all of us";

        // This check happens before any data is read. projectFilter is already canonical here, so
        // the per-project visibility check receives the same spelling later used for filtering.
        if (teamRollup)
        {
            // Team rollup gate — full staff visibility, the tenant owner, or team
            // visibility on the named project.
            if (!(sync.CanViewAllStaffHours
                  || app?.IsTenantOwner == true
                  || sync.CanViewTeamHoursOnProject(projectFilter)))
            {
                // The refusal wording depends on whether a project was named, so the user learns
                // which role or project ownership would unlock the answer.
                return projectFilter != null
                    ? $"I can only show your own hours, {userName}. A team total on \"{projectFilter}\" needs you to be that project's PM, or a manager / finance / admin / owner."
                    : $"Only a manager, finance, or the owner can see the whole team's hours, {userName}. I can show your own — just ask without \"everyone\". For a project you run, ask with that project named.";
            }
            // Clearing the alias keeps the named-person resolution below from looking up a staff
            // member called "team" or similar. From here on the branch is selected by teamRollup
            // alone.
            personFilter = null;   // = aggregate across the whole team below
        }

        // Resolve the effective target name. The source data stores one canonical person
        // folder name per employee. Explicit Flo queries must not turn an abbreviation
        // into a wildcard: resolve it to one active staff member or refuse.
        if (personFilter != null && !string.Equals(personFilter, userName, StringComparison.OrdinalIgnoreCase))
        {
            // Staff names are only loaded when a different person is named. Comparing against the
            // caller's own name is case-insensitive, so a different casing of the caller's own
            // name skips the lookup.
            if (!sync.TryGetActiveEmployeeNames(out var staffNames, out var staffLoadError))
            {
                return "I couldn't read the active staff list, so I did not guess which person's hours you meant. "
                       + staffLoadError;
            }
            // Ambiguous, NotFound and a single match are handled in turn. The ambiguity reply
            // lists up to eight distinct candidates, compared case-insensitively.
            var resolution = ResolveNamedActiveStaff(staffNames, personFilter);
            if (resolution.Kind == NamedStaffResolutionKind.Ambiguous)
            {
                var names = string.Join(", ",
                    resolution.Candidates.Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(8)
                        .Select(name => "\"" + name + "\""));
                return $"\"{personFilter}\" matches more than one active staff record. "
                       + $"Which person do you mean? {names}.";
            }
            if (resolution.Kind == NamedStaffResolutionKind.NotFound)
                return $"I don't see one active staff member matching \"{personFilter}\". Check the name and try again.";
            // The canonical staff name replaces what the user typed, so later Employee comparisons
            // and snapshot reads use the stored spelling.
            personFilter = resolution.MatchedName;
        }

        string? queryName;
        bool    isSelf;

        // A resolved name can turn out to equal the caller's own name. That case is still treated
        // as a self query and skips the peer permission gate.
        if (personFilter == null || string.Equals(personFilter, userName, StringComparison.OrdinalIgnoreCase))
        {
            queryName = userName;
            isSelf    = true;
        }
        else
        {
            // A peer query is allowed with full staff visibility, or when a project was named and
            // the caller manages a project of exactly that (canonical) name.
            bool callerIsAdmin = sync.CanViewAllStaffHours;
            bool callerIsPmForProject = false;
            if (!callerIsAdmin && projectFilter != null)
            {
                try
                {
                    // Any exception from the managed-project lookup leaves callerIsPmForProject
                    // false, so the decision falls to the admin flag and then to a refusal.
                    callerIsPmForProject = sync.GetManagedProjects()
                        .Any(p => string.Equals(p.Name, projectFilter, StringComparison.OrdinalIgnoreCase));
                }
                catch { /* treat lookup failures as "not PM" — fall through to admin gate */ }
            }
            if (!callerIsAdmin && !callerIsPmForProject)
            {
                return projectFilter != null
                    ? $"I can only show your own hours, {userName}. Querying {personFilter}'s hours on \"{projectFilter}\" needs you to be that project's PM, or a manager / finance / admin / owner."
                    : $"I can only show your own hours, {userName}. To query {personFilter}'s hours across all projects you'd need a manager / finance / admin / owner role. For a single project you manage, ask with project_name set.";
            }
            queryName = personFilter;
            isSelf    = false;
        }

        // Today is taken once, so every scope calculation below uses the same date even if the
        // call runs across midnight.
        var today = DateTime.Today;

        // ── Resolve date range ────────────────────────────────────────────────
        string fromNorm  = input.TryGetProperty("from_date", out var fd) && fd.ValueKind == JsonValueKind.String
                           ? fd.GetString() ?? "" : "";
        // Non-string date fields are treated as empty, exactly as if they had been left out.
        string toNorm    = input.TryGetProperty("to_date", out var td)   && td.ValueKind == JsonValueKind.String
                           ? td.GetString() ?? "" : "";
        string monthNorm = input.TryGetProperty("month", out var mo)     && mo.ValueKind == JsonValueKind.String
                           ? mo.GetString() ?? "" : "";

        // Precedence is an explicit range, then month, then scope. Supplying only one of from_date
        // or to_date still selects the explicit branch, where the empty side fails to parse and
        // the range is refused.
        bool usingExplicit = !string.IsNullOrWhiteSpace(fromNorm) || !string.IsNullOrWhiteSpace(toNorm);
        bool usingMonth    = !string.IsNullOrWhiteSpace(monthNorm);

        DateTime from, to;
        string   scopeLabel;

        if (usingExplicit)
        {
            // Both ends must be exactly yyyy-MM-dd in the invariant culture, and both are
            // inclusive. A one-day range where to equals from is accepted; only an end before the
            // start is rejected.
            if (!DateTime.TryParseExact(fromNorm.Trim(), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out from) ||
                !DateTime.TryParseExact(toNorm.Trim(), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out to) ||
                to < from)
            {
                return "I couldn't use that date range. Give both from_date and to_date as "
                       + "YYYY-MM-DD, with the end date on or after the start date.";
            }

            scopeLabel = $"{from:d MMM yyyy} – {to:d MMM yyyy}";
        }
        else if (usingMonth)
        {
            // TryParseAbsoluteMonth receives today and supplies the whole range through from and
            // to. A false result stops the call with a format hint.
            if (!TryParseAbsoluteMonth(monthNorm, today, out from, out to))
                return "I couldn't understand that month. Use YYYY-MM or a month name such as 'May 2026'.";

            scopeLabel = $"{from:MMMM yyyy}";
        }
        else
        {
            switch (scope)
            {
                case "today":
                    from = today; to = today; scopeLabel = "today";
                    break;
                case "yesterday":
                    from = today.AddDays(-1); to = from; scopeLabel = "yesterday";
                    break;
                case "last_week":
                    // Maps DayOfWeek so that Monday gives 0 and Sunday gives 6. On a Wednesday (3)
                    // it gives (3+6)%7 = 2, and on a Sunday (0) it gives 6, so the week always
                    // starts on Monday.
                    int diffToMonday = ((int)today.DayOfWeek + 6) % 7;
                    var startOfCurrentWeek = today.AddDays(-diffToMonday);
                    // If today is Wednesday the 10th, the current week starts Monday the 8th, so
                    // last week runs from Monday the 1st to Sunday the 7th.
                    from = startOfCurrentWeek.AddDays(-7);
                    to   = startOfCurrentWeek.AddDays(-1);
                    scopeLabel = $"last week ({from:d MMM}–{to:d MMM})";
                    break;
                case "this_month":
                    // This month ends today, not on the last day of the month.
                    from = new DateTime(today.Year, today.Month, 1); to = today;
                    scopeLabel = $"this month ({from:MMM yyyy})";
                    break;
                case "last_month":
                    // If today is the 15th of a month, from becomes the 1st of the previous month
                    // and to becomes the day before this month's 1st, which is the previous
                    // month's last day whatever its length.
                    var thisMonthStart = new DateTime(today.Year, today.Month, 1);
                    from = thisMonthStart.AddMonths(-1);
                    to   = thisMonthStart.AddDays(-1);
                    scopeLabel = $"last month ({from:MMM yyyy})";
                    break;
                case "this_year":
                    from = new DateTime(today.Year, 1, 1); to = today;
                    scopeLabel = $"this year ({today.Year})";
                    break;
                case "all_time":
                    // A fixed lower bound, so "all time" covers only hours dated on or after it.
                    from = new DateTime(2020, 1, 1); to = today;
                    scopeLabel = "all time on record";
                    break;
                case "this_week":
                default:
                    // This week runs from Monday through Sunday, so its end can be later than
                    // today. An unknown scope also gets this range.
                    int diff = ((int)today.DayOfWeek + 6) % 7;
                    from = today.AddDays(-diff);
                    to   = from.AddDays(6);
                    scopeLabel = $"this week ({from:d MMM}–{to:d MMM})";
                    break;
            }
        }

        // ── Team rollup branch (person omitted) ──────────────────────────────
        if (teamRollup)
        {
            // The warnings set ignores case, so the same source problem reported twice appears
            // once in the reply.
            var sourceWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A roster read failure does not stop the rollup. It only adds a warning, because the
            // cloud read below does not need the roster.
            if (!sync.TryGetAllPersonFolders(out var staff, out var personFoldersError))
            {
                Logger.Warn("[query_my_hours] team roster read: " + personFoldersError);
                sourceWarnings.Add("the staff list could not be read");
            }
            // Sum per person (project-filtered entries + historic).
            var byPerson = new Dictionary<string, (double Hours, int Entries)>(StringComparer.OrdinalIgnoreCase);
            // Both flags must end up true for the team total to be called complete. Either one
            // being false makes the reply say "at least".
            bool teamCloudCompleted = false;
            bool staffNamesCompleted = false;

            // Cloud-first team roster: canonical staff names for spelling. The entries
            // loop below skips its per-person snapshot fallback when the cloud answered.
            var teamCloud = app?.TimesheetCloud;
            if (teamCloud != null)
            {
                try
                {
                    // A failed staff-map init adds its error text as a warning, but the cloud
                    // entries read still goes ahead.
                    var (staffMapOk, staffMapError) = await teamCloud.TryInitStaffMapAsync();
                    staffNamesCompleted = staffMapOk;
                    if (!staffMapOk)
                        sourceWarnings.Add(staffMapError);

                    // A null read is unsafe because an empty result and an incomplete
                    // page look identical downstream.
                    var rows = await teamCloud.GetTimeEntriesAsync(
                        from, to,
                        employeeName: null,
                        projectName: null);
                    // Throwing here sends a null result through the same catch path as any other
                    // cloud failure.
                    if (rows == null)
                        throw new InvalidOperationException("the live team timesheet returned no reliable result");

                    // The cloud is asked for every project, so the project filter is applied
                    // locally with the canonical name.
                    if (projectFilter != null)
                        rows = rows.Where(e => string.Equals(e.Project, projectFilter, StringComparison.OrdinalIgnoreCase)).ToList();

                    foreach (var e in rows)
                    {
                        // Rows with a blank employee are gathered under "(unknown)". For example,
                        // two rows of 3.5 h and 2 h for the same employee give that person (5.5,
                        // 2).
                        var key = string.IsNullOrWhiteSpace(e.Employee) ? "(unknown)" : e.Employee;
                        var cur = byPerson.TryGetValue(key, out var existing) ? existing : (0d, 0);
                        byPerson[key] = (cur.Item1 + e.Hours, cur.Item2 + 1);
                    }
                    teamCloudCompleted = true;
                }
                catch (Exception cloudEx)
                {
                    Logger.Warn($"[query_my_hours] team cloud read: {cloudEx.Message}");
                    // Clearing throws away anything summed before the exception, so a half-read
                    // cloud result is never added to the snapshot totals.
                    byPerson.Clear();
                    sourceWarnings.Add("the live team timesheet could not be read");
                    // Fall through to the legacy per-person snapshot loop below.
                }
            }
            else
            {
                sourceWarnings.Add("the live team timesheet was not available");
            }

            // The snapshot fallback runs whenever the cloud did not finish, including when no
            // cloud client exists. It starts from an empty dictionary.
            if (!teamCloudCompleted)
            {
                byPerson.Clear();
                // The fallback walks the roster names. One unreadable person ends the whole call,
                // so a team total can never quietly leave someone out.
                foreach (var name in staff)
                {
                    // A person's timesheet file can go unreadable (share glitch, brief lock).
                    // A failed read aborts this whole tool call rather than silently
                    // short-counting them out of the team total.
                    if (!sync.TryGetTimeEntries(name, from, to, out var all, out var err))
                    {
                        Logger.Warn($"[query_my_hours] legacy team read for {name}: {err}");
                        return $"I couldn't confirm the team's hours because {name}'s timesheet could not be read safely. "
                             + $"No partial team total was returned. {err}";
                    }
                    if (projectFilter != null)
                        all = all.Where(e => string.Equals(e.Project, projectFilter, StringComparison.OrdinalIgnoreCase)).ToList();
                    // People with no matching entries in the range are not added to the
                    // dictionary.
                    if (all.Count > 0)
                        byPerson[name] = (all.Sum(e => e.Hours), all.Count);
                }
            }

            // Called with no person, so rows for every employee come back and are grouped by their
            // Employee field. Unlike the roster and cloud problems, a failure here always aborts.
            if (!sync.TryGetHistoricHoursFor(null, projectFilter, from,
                    out var teamHistoric, out var teamHistoricErr))
            {
                Logger.Warn("[query_my_hours] historic team read: " + teamHistoricErr);
                return "I couldn't confirm the team's hours because the historic-hours file could not be read safely. "
                     + "No partial team total was returned. " + teamHistoricErr;
            }
            // Only the start date goes to the historic read, so the end bound is applied here on
            // AsOfDate, with the end day included.
            teamHistoric = teamHistoric.Where(h => h.AsOfDate <= to).ToList();
            foreach (var grp in teamHistoric.GroupBy(h => h.Employee, StringComparer.OrdinalIgnoreCase))
            {
                var key   = string.IsNullOrWhiteSpace(grp.Key) ? "(unknown)" : grp.Key;
                // Historic hours increase a person's total but not their entry count. A person
                // with 4 entries totalling 10 h plus 6 h of historic hours becomes (16, 4), and
                // groups summing to zero or less are skipped.
                var extra = grp.Sum(x => x.Hours);     // historic rows have no entry count
                if (extra <= 0) continue;
                var cur = byPerson.TryGetValue(key, out var existing) ? existing : (0d, 0);
                byPerson[key] = (cur.Item1 + extra, cur.Item2);
            }

            // People whose total is not positive are dropped, so they appear neither in the list
            // nor in the person count.
            var teamRows = byPerson.Where(kv => kv.Value.Hours > 0)
                .Select(kv => (Name: kv.Key, Hours: kv.Value.Hours, Entries: kv.Value.Entries))
                .ToList();
            var teamTotal   = teamRows.Sum(r => r.Hours);
            var teamEntries = teamRows.Sum(r => r.Entries);
            var onProj      = projectFilter != null ? $"on **{projectFilter}**" : "across all projects";
            // A failed historic read has already returned above, so completeness comes down to the
            // cloud rows and the staff map. Totals from the snapshot fallback are therefore always
            // presented as partial.
            bool teamReadsCompleted = teamCloudCompleted && staffNamesCompleted && teamHistoric.Count >= 0;

            // An empty result is only reported as "no hours" when every source answered. Otherwise
            // the reply explains which sources were missing instead of claiming zero.
            if (teamRows.Count == 0)
            {
                if (!teamReadsCompleted)
                {
                    var warnings = FormatHoursSourceWarnings(sourceWarnings);
                    return $"I couldn't confirm the team's hours {onProj} for {scopeLabel}. "
                         + $"No hours were found in the sources I could read, but {warnings}. Please try again when those sources are available.";
                }
                return $"No hours were logged {onProj} for {scopeLabel} by anyone on the team.";
            }

            var tsb = new System.Text.StringBuilder();
            if (!teamReadsCompleted)
                tsb.AppendLine($"I found at least **{teamTotal:F1} hours** {onProj} for {scopeLabel} — {teamRows.Count} {(teamRows.Count == 1 ? "person" : "people")}, {teamEntries} entries.");
            else
                tsb.AppendLine($"The team logged **{teamTotal:F1} hours** {onProj} for {scopeLabel} — {teamRows.Count} {(teamRows.Count == 1 ? "person" : "people")}, {teamEntries} entries.");
            tsb.AppendLine();
            tsb.AppendLine("By person:");
            // People are listed from most to fewest hours, each with one decimal place.
            foreach (var r in teamRows.OrderByDescending(r => r.Hours))
                tsb.AppendLine($"  - {r.Name}:  {r.Hours:F1} h");

            if (!teamReadsCompleted)
            {
                tsb.AppendLine();
                tsb.AppendLine("Partial result — " + FormatHoursSourceWarnings(sourceWarnings) + ".");
            }

            // Trimming removes the newline left by the last AppendLine.
            return tsb.ToString().TrimEnd();
        }

        // A self query starts out complete, because the caller's own hours come only from the sync
        // read, and a failure there returns at once.
        bool personCloudCompleted = isSelf;
        var personSourceWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<TimesheetEntry> entries;
        if (isSelf)
        {
            // For self queries the error detail is only logged; the user sees a generic retry
            // message.
            if (!sync.TryGetTimeEntries(queryName, from, to, out entries, out var entriesError))
            {
                Logger.Warn("[query_my_hours] " + entriesError);
                return "Couldn't read the timesheet for that range — try again in a moment.";
            }
        }
        else
        {
            // Named peer — read the live timesheet first.
            entries = new List<TimesheetEntry>();
            // A peer query reads the live timesheet for all employees in the range and filters by
            // name locally. Unlike the team branch, a failed staff-map init here aborts the cloud
            // attempt.
            var cloud = app?.TimesheetCloud;
            if (cloud != null)
            {
                try
                {
                    var (staffMapOk, staffMapError) = await cloud.TryInitStaffMapAsync();
                    if (!staffMapOk)
                        throw new InvalidOperationException(staffMapError);

                    // Null means the live read failed; never combine that with the
                    // legacy snapshot because duplicate live/archive rows would double.
                    var cloudRows = await cloud.GetTimeEntriesAsync(
                        from, to,
                        employeeName: null,
                        projectName: null);
                    if (cloudRows == null)
                        throw new InvalidOperationException("the live timesheet returned no reliable result");
                    // Rows match on the canonical queryName, ignoring case, and rows with a blank
                    // employee are left out.
                    entries = cloudRows
                        .Where(e => !string.IsNullOrWhiteSpace(e.Employee) &&
                                    string.Equals(e.Employee, queryName, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    personCloudCompleted = true;
                }
                catch (Exception cloudEx)
                {
                    Logger.Warn($"[query_my_hours] cloud person read: {cloudEx.Message}");
                    personSourceWarnings.Add("the live timesheet could not be read");
                }
            }
            else
            {
                personSourceWarnings.Add("the live timesheet was not available");
            }

            // The snapshot is only read when the cloud did not complete. If the snapshot has rows,
            // a warning marks the total as partial; if it is empty, the earlier cloud warning
            // explains why "no hours" can't be claimed.
            if (!personCloudCompleted)
            {
                if (sync.TryGetTimeEntries(queryName, from, to, out entries, out var entriesError))
                {
                    // Legacy snapshot is useful history, but it is not sufficient
                    // to claim the requested user has no hours.
                    if (entries.Count > 0)
                        personSourceWarnings.Add("only a legacy local timesheet was available");
                }
                else
                {
                    Logger.Warn("[query_my_hours] legacy person read: " + entriesError);
                    return $"I couldn't confirm {queryName}'s hours because neither the live timesheet nor the legacy "
                         + $"timesheet could be read safely. No partial total was returned. {entriesError}";
                }
            }
        }

        // The project filter applies to self and peer entries alike. The historic read below does
        // its own project filtering.
        if (projectFilter != null)
            entries = entries.Where(e => string.Equals(e.Project, projectFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Historic hours are filtered here by person, project and start date, then by end date;
        // only entries get the project filter above.
        if (!sync.TryGetHistoricHoursFor(queryName, projectFilter, from,
                out var historicHours, out var historicHoursError))
        {
            Logger.Warn("[query_my_hours] historic person read: " + historicHoursError);
            return $"I couldn't confirm {(isSelf ? "your" : queryName + "'s")} hours because the historic-hours file "
                 + $"could not be read safely. No partial total was returned. {historicHoursError}";
        }
        // As in the team branch, the historic read gets only the start date, so the end bound is
        // applied here with the end day included.
        historicHours = historicHours.Where(h => h.AsOfDate <= to).ToList();
        var extraHours = historicHours.Sum(h => h.Hours);    // hours entered before this app existed

        // For example, entries of 7.5 h and 8 h plus 4.5 h of historic hours give 20.0 h.
        var totalHours     = entries.Sum(e => e.Hours) + extraHours;
        // These word choices make the same sentence templates read "You have" for the caller and
        // "<name> has" for a peer.
        var possessor      = isSelf ? "You" : queryName;
        var possessiveVerb = isSelf ? "have" : "has";
        var theirPronoun   = isSelf ? "your" : queryName + "'s";
        // A failed historic read has already returned above, so completeness here depends only on
        // whether the person's cloud read finished.
        bool sourceReadsCompleted = personCloudCompleted
                               && historicHours.Count >= 0; // zero is valid; failed reads returned above

        // When nothing was found, the reply says "no hours" only if every source answered.
        // Otherwise it lists the missing sources.
        if (entries.Count == 0 && extraHours <= 0)
        {
            if (!sourceReadsCompleted)
            {
                var warnings = FormatHoursSourceWarnings(personSourceWarnings);
                return $"I couldn't confirm {theirPronoun} hours for {scopeLabel}. "
                     + $"No hours were found in the sources I could read, but {warnings}. Please try again when those sources are available.";
            }
            return projectFilter != null
                ? $"{possessor} {possessiveVerb} no hours logged on **{projectFilter}** for {scopeLabel}."
                : $"{possessor} {possessiveVerb} no hours logged for {scopeLabel}.";
        }

        var sb = new System.Text.StringBuilder();

        // The wording switches between a definite total and an "at least" figure, and mentions the
        // project only when one was given.
        var totalMessage = sourceReadsCompleted
            ? (projectFilter != null
                ? $"{possessor} {possessiveVerb} logged **{totalHours:F1} hours** on **{projectFilter}** for {scopeLabel}."
                : $"{possessor} {possessiveVerb} logged **{totalHours:F1} hours** in total for {scopeLabel}.")
            : (projectFilter != null
                ? $"I found at least **{totalHours:F1} hours** for {possessor.ToLowerInvariant()} on **{projectFilter}** for {scopeLabel}."
                : $"I found at least **{totalHours:F1} hours** for {possessor.ToLowerInvariant()} for {scopeLabel}.");
        sb.AppendLine(totalMessage);
        sb.AppendLine();

        if (projectFilter == null)
        {
            // Aggregate timesheet entries and historic hours together by project — historic
            // hours count toward the same per-project totals as everything else.
            var byProject = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Entries with a blank project go under "(unassigned)". Historic hours are then added
            // onto the same keys, so each project line includes both.
            foreach (var grp in entries.GroupBy(e => string.IsNullOrWhiteSpace(e.Project) ? "(unassigned)" : e.Project))
                byProject[grp.Key] = grp.Sum(e => e.Hours);
            foreach (var grp in historicHours.GroupBy(h => string.IsNullOrWhiteSpace(h.Project) ? "(unassigned)" : h.Project))
            {
                // A project that has only historic hours starts from 0, because TryGetValue leaves
                // existing at its default when the key is missing.
                byProject.TryGetValue(grp.Key, out var existing);
                byProject[grp.Key] = existing + grp.Sum(h => h.Hours);
            }
            var projectRollup = byProject.OrderByDescending(kv => kv.Value).ToList();

            // The project list is only printed when there are at least two projects; with one, the
            // total line already says everything.
            if (projectRollup.Count > 1)
            {
                sb.AppendLine("By project:");
                foreach (var kv in projectRollup)
                    sb.AppendLine($"  - {kv.Key}:  {kv.Value:F1} h");
                sb.AppendLine();
            }
        }

        // For short ranges, show per-day breakdown so Flo can spot missing days.
        if (scope == "today" || scope == "yesterday" || scope == "this_week" || scope == "last_week")
        {
            // Only timesheet entries are listed per day; historic hours have no day and are left
            // out. The check uses the scope text, so a range from explicit dates or a month also
            // gets this list when scope was omitted and kept its "this_week" default.
            var byDay = entries
                .GroupBy(e => e.Date.Date)
                .Select(g => new { Date = g.Key, Hours = g.Sum(e => e.Hours) })
                .OrderBy(x => x.Date)
                .ToList();

            // A single day is not listed, because it would just repeat the total.
            if (byDay.Count > 1)
            {
                sb.AppendLine("By day:");
                foreach (var d in byDay)
                    sb.AppendLine($"  - {d.Date:ddd d MMM}:  {d.Hours:F1} h");
            }
        }

        // The partial-result footer names every source that could not be read, so the "at least"
        // figure above is explained.
        if (!sourceReadsCompleted)
        {
            sb.AppendLine();
            sb.AppendLine("Partial result — " + FormatHoursSourceWarnings(personSourceWarnings) + ".");
        }

        return sb.ToString().TrimEnd();
    }
}
