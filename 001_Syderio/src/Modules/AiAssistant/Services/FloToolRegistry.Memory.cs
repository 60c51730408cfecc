/*
 * Builds part of Flo's tool set. Each private method returns a FloTool that pairs a name, a
 * description for the model, a JSON input schema and an Execute delegate. That delegate reads its
 * arguments from the JSON input and returns a text reply for the model to relay. The memory tools
 * all go through the shared FloMemoryService.Instance: remember_fact writes to the personal or
 * company tier, while forget_fact and list_my_memory refresh the service before working on its
 * snapshots, and Score ranks fuzzy matches. The project tools resolve the project name first;
 * update_project_memory confirms the live PM role before appending a note, and read_project_memory
 * assembles a report from the server record, the live Planner and the local folder. The two
 * ApplyPlannerSourceHealth helpers withhold Planner data whenever a Planner health warning is
 * present.
 */
using System.Text;
using System.Text.Json;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.Planner.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Tool definitions Flo can call during a Claude conversation.
/// </summary>
public sealed partial class FloToolRegistry
{
    // ─────────────────────────────────────────────────────────────────────
    // Tool: find_file
    // ─────────────────────────────────────────────────────────────────────

    private FloTool FindFile()
    {
        // The description and schema are plain data; the search itself runs in DoSearchFolder. The
        // 25-result limit and newest-first order promised in the text therefore hold only as long
        // as that method keeps them.
        return new FloTool
        {
            Name = "find_file",
            Description =
                "Search the indexed file inventory by FILE-NAME pattern across one project. " +
                "Case-insensitive substring match. Returns up to 25 matches NEWEST-FIRST (by the " +
                "date in the filename — Prilebex names files like '2026-04-14_…'; the first hit is " +
                "the most recent). Use when the user asks 'find the Lornefen minutes', 'where are the " +
                "box-culvert calculations?', or 'what was the last email about?' (query the " +
                "emails/correspondence folder — the top result is the latest).",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    project_name = new
                    {
                        type = "string",
                        description = "The project's name as it appears in Syderio."
                    },
                    query = new
                    {
                        type = "string",
                        description = "Substring to look for in the file name OR its path."
                    }
                },
                required = new[] { "project_name", "query" }
            },
            Execute = DoSearchFolder
        };
    }

    // ─────────────────────────────────────────────────────────────────────
    // Tool: where_should_this_go (project folder structure → filing advice)
    // ─────────────────────────────────────────────────────────────────────

    private FloTool WhereShouldThisGo()
    {
        // The folder lookup runs in Exec_GetDestinationAsync. The description's promise to report
        // an unlinked purpose instead of guessing depends on that method, not on anything here.
        return new FloTool
        {
            Name = "where_should_this_go",
            Description =
                "Tells the user where in a project's folder tree a file of a given KIND " +
                "belongs, based on the tenant's saved filing template. Use when the user asks " +
                "'where should the contract go?' / 'where do diary photos live?'. Returns the " +
                "project's real configured folder path; if that purpose is not linked, says so " +
                "instead of guessing.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    kind = new
                    {
                        type = "string",
                        description = "Purpose name from the canonical vocabulary (e.g. 'diary', 'emails', 'invoices', 'meetings', 'photos_site')."
                    },
                    project_name = new
                    {
                        type = "string",
                        description = "The project's name."
                    }
                },
                required = new[] { "kind", "project_name" }
            },
            Execute = Exec_GetDestinationAsync
        };
    }

    // ─────────────────────────────────────────────────────────────────────
    // Tools: remember_fact / forget_fact / list_my_memory / review_company_memory
    // Flo's SELF-LEARNED memory, written through FloMemoryService (private
    // per-user memory + approval-gated company memory).
    // ─────────────────────────────────────────────────────────────────────

    private FloTool RememberFact()
    {
        // The Execute lambda validates in a fixed order: empty content, then the tier, then the
        // sensitive-content check, and only then a write. A rejected fact therefore never reaches
        // either store.
        return new FloTool
        {
            Name = "remember_fact",
            Description =
                "Save a DURABLE, REUSABLE fact to my self-learned memory so I never have to ask " +
                "again. Call this when the user TEACHES me something — answers a question I asked " +
                "('who are your engineers?' → 'Alex, Ben and Chris'), states a standing " +
                "preference ('always copy Dana on invoices'), or explicitly says 'remember …'. " +
                "THE TEST: would this still be useful in a month? If not, DO NOT CALL — most " +
                "conversation is transient status ('I've already sent that email', 'I'm on site " +
                "tomorrow') which I use in the moment and drop; storing it would flood memory and " +
                "annoy everyone. tier='personal' (the default) = the user's own shorthand/" +
                "preferences/private facts — saved to THEIR private memory, invisible to everyone " +
                "else. tier='company' = ONLY standing company-wide knowledge (procedures, " +
                "standards, client relationships — 'we number drawings QC-####') — it goes to a " +
                "curator for approval unless the user is one. NEVER store other people's salaries, " +
                "banking, HR or health details in ANY tier — that lives only in the Sensitive " +
                "module; politely decline to remember it. Project facts belong in " +
                "update_project_memory, not here. After the tool succeeds, RELAY ITS " +
                "ACKNOWLEDGEMENT WORDING to the user verbatim-ish — they must always know something " +
                "was remembered and that they can say 'forget that'.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    tier = new
                    {
                        type = "string",
                        description = "'personal' (default — this user's own memory) or 'company' (standing team-wide knowledge; goes for curator approval)."
                    },
                    content = new
                    {
                        type = "string",
                        description = "The fact, one or two plain sentences, self-contained (readable a month from now without this conversation)."
                    },
                    title = new
                    {
                        type = "string",
                        description = "Optional 3-6 word label, e.g. 'My engineers'."
                    },
                    category = new
                    {
                        type = "string",
                        description = "Optional: general | preference | procedure | standard | client | lesson."
                    }
                },
                required = new[] { "content" }
            },
            Execute = async input =>
            {
                // The tier falls back to "personal" when the property is absent or JSON null,
                // which matches the schema's stated default.
                var tier = input.TryGetProperty("tier", out var tp) ? tp.GetString() ?? "personal" : "personal";
                // Trimming and lower-casing let " Company " pass the check below as "company".
                tier = tier.Trim().ToLowerInvariant();
                // Missing or null content becomes "", so the whitespace check below catches it
                // with a friendly message rather than a null dereference.
                var content = input.TryGetProperty("content", out var cp) ? cp.GetString() ?? "" : "";
                // Title and category stay null when absent and are passed through to the memory
                // service as-is.
                var title = input.TryGetProperty("title", out var ttp) ? ttp.GetString() : null;
                var category = input.TryGetProperty("category", out var catp) ? catp.GetString() : null;

                if (string.IsNullOrWhiteSpace(content))
                    return "Nothing to remember — content is required.";

                // Any spelling other than these two is refused outright instead of being quietly
                // downgraded to personal, so a misspelled "company" is never stored privately by
                // accident.
                if (tier is not ("personal" or "company"))
                    return "Invalid memory tier. Use exactly 'personal' or 'company'. Nothing was stored.";

                // The title is scanned as well as the content, so sensitive detail can't slip in
                // through the label. The check runs before the tier branch, so it guards both
                // tiers equally.
                if (ContainsSensitiveMemoryContent(content, title))
                    return "Blocked — pay, banking, HR, health and identity details are never "
                        + "stored in Flo memory, even in the private tier. Those details belong "
                        + "only in the protected Sensitive module.";

                // Company facts take their own branch and return from inside it; the personal
                // write below is reached only for tier "personal".
                if (tier == "company")
                {
                    // The current user's name is passed for the company tier only. The returned
                    // status decides whether the fact went live or waits for a curator.
                    var (companyStatus, companyDetail) = await FloMemoryService.Instance.AddCompanyAsync(
                        content, title, category, "chat", _userName);
                    // Each known status maps to the wording the model should relay. Any other
                    // status, such as a failure, falls to the last arm and exposes the service's
                    // detail text.
                    return companyStatus switch
                    {
                        "approved" => "✓ Saved to company memory (the user is a curator, "
                            + "so it's live for the whole team immediately). Tell the user: "
                            + "\"Saved to company memory — say forget if that's wrong.\"",
                        "pending" => "✓ Recorded as a PENDING company-memory proposal — a curator "
                            + "(owner/admin/finance) must approve it before the team sees it. Tell "
                            + "the user: \"That sounds like something the whole team should know — "
                            + "I've sent it for approval.\"",
                        "already_approved" => "That fact is already present in approved company "
                            + "memory. Nothing new was written.",
                        "already_pending" => "That fact is already waiting in the company-memory "
                            + "approval queue. Nothing new was written.",
                        _ => "Couldn't save the company fact: " + companyDetail,
                    };
                }

                // The personal write reports success, whether this is the user's first saved fact,
                // and an error detail for the failure case.
                var (ok, wasFirst, detail) = await FloMemoryService.Instance.AddPersonalAsync(
                    content, title, category, "chat");
                if (!ok) return "Couldn't save that: " + detail;

                var reply = "✓ Saved to the user's PRIVATE memory (only they will ever see it). "
                          + "Tell the user: \"Noted — I'll remember that unless you tell me to "
                          + "forget it.\"";
                // The extra onboarding sentence is appended only on the first personal save, so
                // later saves get the short acknowledgement alone.
                if (wasFirst)
                    reply += " This was their FIRST saved fact — add ONE extra sentence explaining "
                           + "they can teach you ('remember that …') and correct you ('forget what "
                           + "I said about …') any time.";
                return reply;
            }
        };
    }

    /// <summary>
    /// Deletes in two ways. An exact memory_id skips matching entirely; otherwise a phrase is
    /// fuzzy-matched with Score, private memory before company memory, and anything ambiguous is
    /// sent back as a list of ids for a second call.
    /// </summary>
    private FloTool ForgetFact()
    {
        // Both inputs are optional in the schema; the delegate itself decides which one is usable
        // and prefers the id when both are given.
        return new FloTool
        {
            Name = "forget_fact",
            Description =
                "Delete something from my self-learned memory. Call when the user says 'forget " +
                "that', 'forget what I told you about X', 'that's wrong, don't remember it', or " +
                "corrects a remembered fact (forget the old one, then remember_fact the new one). " +
                "Pass a phrase from the fact as `query` — I fuzzy-match against the user's own " +
                "private memory first, then approved company memory. If several match, I return " +
                "the list with ids — show them and call again with the exact `memory_id`. After a " +
                "successful forget, CONFIRM TO THE USER exactly WHAT was forgotten (quote it) so " +
                "they know it's gone.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    query = new
                    {
                        type = "string",
                        description = "A phrase from the fact to forget, in the user's own words."
                    },
                    memory_id = new
                    {
                        type = "string",
                        description = "Exact id from a previous forget_fact/list_my_memory result — skips the fuzzy match."
                    }
                },
                required = Array.Empty<string>()
            },
            Execute = async input =>
            {
                var query = input.TryGetProperty("query", out var qp) ? qp.GetString() ?? "" : "";
                var idArg = input.TryGetProperty("memory_id", out var ip) ? ip.GetString() ?? "" : "";

                var svc = FloMemoryService.Instance;
                // The refresh happens before any lookup so the snapshots below reflect the current
                // store. If it fails, the tool returns without deleting anything rather than
                // matching against stale data.
                var refresh = await svc.RefreshAsync();
                if (!refresh.Succeeded)
                    return "I couldn't check memory, so I did not forget anything. " + refresh.Error;
                var personal = svc.PersonalSnapshot();
                var company = svc.CompanySnapshot();

                // Exact id path — the model passes back the id it was shown.
                if (!string.IsNullOrWhiteSpace(idArg))
                {
                    // An exact id is looked up in private memory first, so an id present in both
                    // snapshots resolves to the personal copy.
                    var pHit = personal.FirstOrDefault(m => m.Id == idArg);
                    if (pHit != null)
                    {
                        var st = await svc.ForgetPersonalAsync(idArg);
                        // The forget call reports success as the literal "ok"; any other string is
                        // shown to the user as the reason.
                        return st == "ok"
                            ? $"✓ Forgotten from the user's private memory: \"{pHit.Content}\". Confirm to the user exactly what was forgotten."
                            : "Couldn't forget it: " + st;
                    }
                    var cHit = company.FirstOrDefault(m => m.Id == idArg);
                    if (cHit != null)
                    {
                        // Company removal is refused here for non-curators, before any delete is
                        // attempted.
                        if (!svc.IsCurator)
                            return "That's COMPANY memory — only a curator (owner/admin/finance) can remove it. Tell the user to ask the owner.";
                        var st = await svc.ForgetCompanyAsync(idArg);
                        return st == "ok"
                            ? $"✓ Removed from company memory: \"{cHit.Content}\". Confirm to the user exactly what was removed."
                            : "Couldn't remove it: " + st;
                    }
                    // The id path never falls through to the fuzzy search, even when a query was
                    // also supplied.
                    return "No memory with that id — call list_my_memory for the current list.";
                }

                if (string.IsNullOrWhiteSpace(query))
                    return "I need a phrase from the fact to forget.";

                // Fuzzy search — personal memory first (the common case), then company.
                var pMatches = personal
                    .Select(m => (m, s: Score(query, m.Title + " " + m.Content)))
                    .Where(x => x.s > 0)
                    .OrderByDescending(x => x.s)
                    .ToList();

                // A match is deleted only when it has the single highest score. For example,
                // scores [2, 1] forget the first fact, while [2, 2] is a tie and goes to the list
                // below instead.
                if (pMatches.Count == 1 || (pMatches.Count > 1 && pMatches[0].s > pMatches[1].s))
                {
                    var hit = pMatches[0].m;
                    var st = await svc.ForgetPersonalAsync(hit.Id);
                    return st == "ok"
                        ? $"✓ Forgotten from the user's private memory: \"{hit.Content}\". Confirm to the user exactly what was forgotten."
                        : "Couldn't forget it: " + st;
                }
                // Reaching this point with more than one match means the top scores are tied, so
                // nothing is deleted.
                if (pMatches.Count > 1)
                {
                    var lines = new StringBuilder("Several private memories match — ask the user which, then call forget_fact with the memory_id:\n");
                    // At most six candidates are listed, in descending score order, each with its
                    // id so the model can call again with memory_id.
                    foreach (var (m, _) in pMatches.Take(6))
                        lines.AppendLine($"- id `{m.Id}` — {(string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ")}{m.Content}");
                    return lines.ToString();
                }

                // Company memory is searched only when no private fact scored above zero. A weak
                // private hit therefore still takes precedence over a strong company hit.
                var cMatches = company
                    .Select(m => (m, s: Score(query, m.Title + " " + m.Content)))
                    .Where(x => x.s > 0)
                    .OrderByDescending(x => x.s)
                    .ToList();
                if (cMatches.Count > 0)
                {
                    // A non-curator is refused as soon as any company fact matches, before the tie
                    // check, and the top match is quoted so the user knows what to ask about.
                    if (!svc.IsCurator)
                        return "The closest match is COMPANY memory (\""
                            + cMatches[0].m.Content + "\") — only a curator (owner/admin/finance) can remove that. Tell the user to ask the owner.";
                    // The same unique-top-score rule as for private memory decides whether a
                    // company fact is removed directly.
                    if (cMatches.Count == 1 || cMatches[0].s > cMatches[1].s)
                    {
                        var hit = cMatches[0].m;
                        var st = await svc.ForgetCompanyAsync(hit.Id);
                        return st == "ok"
                            ? $"✓ Removed from company memory: \"{hit.Content}\". Confirm to the user exactly what was removed."
                            : "Couldn't remove it: " + st;
                    }
                    var lines = new StringBuilder("Several company memories match — ask which, then call forget_fact with the memory_id:\n");
                    foreach (var (m, _) in cMatches.Take(6))
                        lines.AppendLine($"- id `{m.Id}` — {(string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ")}{m.Content}");
                    return lines.ToString();
                }

                // This is reached only when neither tier has a fact sharing any three-character
                // word with the query.
                return "Nothing in memory matches that — call list_my_memory to show the user what IS stored.";
            }
        };
    }

    /// <summary>
    /// Refreshes the memory service, then prints every fact in both snapshots with its id, so the
    /// ids shown can be fed straight back into forget_fact.
    /// </summary>
    private FloTool ListMyMemory()
    {
        return new FloTool
        {
            Name = "list_my_memory",
            Description =
                "Show the current memory snapshot (up to 200 private and 200 approved company " +
                "facts). Call when the user asks 'what do you know about me?', 'show my memory', " +
                "'what have you remembered?', 'show me what you've stored'. Returns their PRIVATE " +
                "memories (with ids, usable with forget_fact) plus the approved company memory. " +
                "Read it back clearly; remind them anything can be removed with 'forget …'.",
            InputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() },
            Execute = async _ =>
            {
                var svc = FloMemoryService.Instance;
                var refresh = await svc.RefreshAsync();
                // If the refresh fails, nothing is listed, so the user is never shown a possibly
                // stale snapshot.
                if (!refresh.Succeeded)
                    return "I couldn't check memory right now. " + refresh.Error;
                var personal = svc.PersonalSnapshot();
                var company = svc.CompanySnapshot();

                // A single combined message replaces two empty sections only when both tiers are
                // empty. If just one tier is empty, its header still prints with a count of 0.
                if (personal.Count == 0 && company.Count == 0)
                    return "Nothing stored yet — no private memories for this user and no approved "
                         + "company memory. Tell them they can teach you any time ('remember that …').";

                var sb = new StringBuilder();
                sb.AppendLine($"## Private memory ({personal.Count}) — only this user sees these");
                foreach (var m in personal)
                    sb.AppendLine($"- id `{m.Id}` — {(string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ")}{m.Content}");
                sb.AppendLine();
                sb.AppendLine($"## Company memory ({company.Count} approved, shared with the team)");
                foreach (var m in company)
                    sb.AppendLine($"- id `{m.Id}` — {(string.IsNullOrWhiteSpace(m.Title) ? "" : m.Title + ": ")}{m.Content}");
                return sb.ToString();
            }
        };
    }

    /// <summary>
    /// The approval queue logic, including the curator checks, lives in ReviewCompanyMemoryAsync.
    /// This method only supplies the name, description and schema that route calls to it.
    /// </summary>
    private FloTool ReviewCompanyMemory()
    {
        return new FloTool
        {
            Name = "review_company_memory",
            Description =
                "The company-memory approval queue. action='list' shows pending proposals " +
                "(curators see everyone's; others see their own). action='approve' / " +
                "'reject' with `memory_id` decides one — CURATORS ONLY (owner/admin/finance; the " +
                "database refuses anyone else). Call when the user asks 'anything to approve?', " +
                "'show pending company facts', or says 'approve that' after seeing the list. " +
                "Report exactly what happened.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        description = "'list' | 'approve' | 'reject'"
                    },
                    memory_id = new
                    {
                        type = "string",
                        description = "The proposal id (from 'list') — required for approve/reject."
                    }
                },
                required = new[] { "action" }
            },
            Execute = ReviewCompanyMemoryAsync
        };
    }

    /// <summary>How many of the query's words (three letters or digits or more) appear in the text; 0 when none do.</summary>
    private static int Score(string query, string text)
    {
        // A null title concatenated into the text arrives as an empty part; lower-casing both
        // sides makes the match case-insensitive.
        var haystack = (text ?? "").ToLowerInvariant();
        // Words are runs of three or more letters or digits, deduplicated, and each scores 1 if it
        // appears anywhere in the text as a substring. For example, the query "forget my
        // engineers" yields "forget" and "engineers" ("my" is too short); against "My engineers:
        // Alex, Ben" only "engineers" matches, so the score is 1.
        return System.Text.RegularExpressions.Regex.Matches((query ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]{3,}")
            .Select(m => m.Value).Distinct().Count(haystack.Contains);
    }

    /// <summary>
    /// Accepts only the three review actions, after trimming and ignoring case, so " Approve "
    /// becomes "approve". Both out values are always assigned: a valid action comes with an empty
    /// error, and an invalid one comes with an empty action plus a message.
    /// </summary>
    internal static bool TryNormalizeCompanyReviewAction(
        string? value,
        out string action,
        out string error)
    {
        action = (value ?? "").Trim().ToLowerInvariant();
        if (action is "list" or "approve" or "reject")
        {
            error = "";
            return true;
        }

        // The action is cleared on failure so a caller that ignores the return value cannot act on
        // a half-normalised, unsupported value.
        action = "";
        error = "Invalid action. Use exactly 'list', 'approve', or 'reject'. Nothing was changed.";
        return false;
    }
    // ─────────────────────────────────────────────────────────────────────
    // Tool: read_project_memory
    // Loads the per-project memory text Flo has already ingested + indexed.
    // ─────────────────────────────────────────────────────────────────────

internal static void ApplyPlannerSourceHealth(
    Syderio.Modules.AiAssistant.Models.FloOpenItemsResult result,
    Syderio.Modules.Planner.Services.PlannerSync plannerSync)
    {
        // Only the result is null-checked here; whether a sync instance was supplied matters only
        // to PlannerSourceHealthWarning.
        ArgumentNullException.ThrowIfNull(result);
        var warning = PlannerSourceHealthWarning(plannerSync);
        // A null warning means the Planner source is healthy, and the result is left untouched.
        if (warning is null) return;

        // Do not publish cached rows as though they are current or extrapolate
        // an exact completed-task count from missing coverage.
        result.Items.RemoveAll(item => item.Kind.Equals("planner_task", StringComparison.OrdinalIgnoreCase));
        result.SourceWarnings.Add($"{warning}; Planner tasks could not be verified or counted");
    }

/// <summary>
/// This is the glance counterpart of the open-items overload: with a warning present, the Planner
/// count is zeroed instead of rows being removed, and a warning explains why.
/// </summary>
internal static void ApplyPlannerSourceHealth(
    Syderio.Modules.AiAssistant.Models.FloProjectGlance glance,
    Syderio.Modules.Planner.Services.PlannerSync plannerSync)
    {
        ArgumentNullException.ThrowIfNull(glance);
        var warning = PlannerSourceHealthWarning(plannerSync);
        if (warning is null) return;

        // Zero is paired with the added warning so the count is never read as a confirmed "no open
        // tasks".
        glance.OpenPlannerTasks = 0;
        glance.SourceWarnings.Add($"{warning}; the Planner count is not reliable");
    }
    /// <summary>
    /// Appends a note to a project's memory only after three gates pass in order: the name
    /// resolves, the project-memory worker is running in this app, and a fresh lookup confirms Flo
    /// is PM on the project.
    /// </summary>
    private FloTool UpdateProjectMemory()
    {
        return new FloTool
        {
            Name = "update_project_memory",
            Description =
                "Write a correction or addition to a project's user-notes file (`PREFIX_user-notes.md` in Flo's memory folder). " +
                "USE THIS whenever the user corrects something you said about a project, tells you the actual project stage, names a key contact, " +
                "sets next milestones, or anything else the project memory should remember PERMANENTLY. The central Prilebex server reads this file " +
                "on every summary run + treats it as authoritative — so the next server-generated `PREFIX_project.md` / `PREFIX_progress.txt` will reflect your " +
                "correction. ONLY works for projects Flo is PM on; the tool checks the live project-role list itself and says so when she is not. " +
                "Entries are append-only with a timestamp + author header — never overwrites prior notes. Use plain English, no markdown gymnastics.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    project_name = new
                    {
                        type = "string",
                        description = "Project name (matched against the projects Flo is PM on)."
                    },
                    note = new
                    {
                        type = "string",
                        description = "The correction or addition. Free text. e.g. 'Project is in Stage 1 (Inception), not Stage 2.' or 'Next milestone: geotechnical report due 15 June.' or 'Key contact for the soil tender: Sam Taylor, 082-000-0000.'"
                    }
                },
                required = new[] { "project_name", "note" }
            },
            Execute = async input =>
            {
                // Yielding first means the delegate returns to its caller at once, and the checks
                // below run as a continuation.
                await Task.Yield();

                var projectName = input.TryGetProperty("project_name", out var p) ? p.GetString() ?? "" : "";
                var note = input.TryGetProperty("note", out var n) ? n.GetString() ?? "" : "";

                if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(note))
                    return "Error: project_name and note are both required.";

                // ResolveOrError leaves project null on failure, and its error string is returned
                // unchanged in that case.
                var err = ResolveOrError(projectName, out var project);
                if (project is null) return err;

                // The worker hangs off the running WPF App instance. If there is no App, or it has
                // no worker, nothing is written.
                if (System.Windows.Application.Current is not App app || app.FloProjectMemory is not { } worker)
                    return "Flo's per-project worker isn't running on this PC — can't save the note.";

                // Canonical, fresh PM authority. Do not use any cached role list.
                var pm = await worker.ConfirmPmProjectAsync(project).ConfigureAwait(false);
                // A failed lookup is reported separately from "not PM", so an outage is never
                // mistaken for a missing role.
                if (!pm.Succeeded)
                    return $"I can't confirm whether Flo is PM on \"{project}\" because the live project-role list is unavailable. Nothing was changed. {pm.Error}";
                if (!pm.IsPm)
                    return $"Flo isn't PM on \"{project}\", so no project-memory note was added.";

                // The note is filed under the confirmed canonical name and project id rather than
                // the user's spelling, with the current user as author; the worker's own reply is
                // returned as-is.
                return worker.AppendUserNote(pm.CanonicalName, note, _userName, pm.ProjectId);
            }
        };
    }
    /// <summary>
    /// Builds one text report for a project and picks one of four shapes. It uses the authoritative
    /// server summary when there is one, otherwise the legacy local memory if the folder is on this
    /// PC, otherwise any partial server rows, and otherwise a plain notice. Every shape ends with
    /// the live Planner position before FinalizeProjectMemoryResult.
    /// </summary>
    private FloTool ReadProjectMemory()
    {
        return new FloTool
        {
            Name = "read_project_memory",
            Description =
                "Read the complete known state of a project in one call. The central server's " +
                "published `server-memory.md` and `server-source-health.md` are shown first with " +
                "their timestamps and are authoritative. Supporting server meeting and email indexes " +
                "follow within a safe context limit. A fresh read of the live Syderio Planner is always " +
                "included and supersedes an older Planner warning inside the server summary. When the " +
                "working folder is on this PC, local user notes, operating instructions and hand-written " +
                "project notes supplement the server record. If no server record exists, use the older " +
                "local memory honestly as a fallback. Use this first for project status questions.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    project_name = new
                    {
                        type = "string",
                        description = "The project's name as it appears in Syderio."
                    }
                },
                required = new[] { "project_name" }
            },
            Execute = async input =>
            {
                var projectName = input.TryGetProperty("project_name", out var p) ? p.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(projectName))
                    return "Error: project_name is required.";

                // Projects the user can resolve directly are tried first; the broader known-name
                // list is used only when that fails.
                var err = ResolveOrError(projectName, out var project);
                if (project is null)
                {
                    // Flo chats can be about a project the current user does not own.
                    // This is read-only project memory, not an ownership check.
                    project = ResolveUniqueKnownProjectName(AllKnownProjectNames(), projectName);
                    if (project is null) return err;
                }

                // The cast can yield null when no App is running, and the null is passed on to the
                // server-memory helpers unchanged.
                var app = System.Windows.Application.Current as App;
                var projectId = await ResolveProjectIdForServerMemoryAsync(app, project);
                var server = await ReadServerProjectMemoryAsync(app, projectId);
                var rootResolution = await ResolveProjectRootPathForReadAsync(project);
                // A resolved path counts only if the directory actually exists now, so a
                // configured but unreachable folder is treated the same as no folder.
                var projectRoot = !string.IsNullOrWhiteSpace(rootResolution.Path) && Directory.Exists(rootResolution.Path)
                    ? rootResolution.Path : null;

                // The authoritative path always leads with the server section, then adds the live
                // Planner, then any local supplements. This keeps the server record first, as the
                // tool description promises.
                if (server.HasAuthoritativeSummary)
                {
                    var authoritative = new StringBuilder();
                    authoritative.AppendLine($"# Project memory for \"{project}\"");
                    authoritative.AppendLine();
                    // The current UTC time is passed in so the section is built against a single
                    // fixed "now", and its length is bounded by ServerMemoryContextLimit.
                    authoritative.Append(BuildServerProjectMemorySection(
                        server.Rows, DateTimeOffset.UtcNow, ServerMemoryContextLimit));
                    await AppendLivePlannerPositionAsync(authoritative, project);

                    if (projectRoot is null)
                    {
                        authoritative.AppendLine("## Local project folder");
                        authoritative.AppendLine();
                        authoritative.AppendLine(
                            "The working folder is not available on this PC. This answer therefore "
                            + "comes from the protected central server record only.");
                    }
                    else
                    {
                        // The path-resolution notice is shown only when the folder was found by a
                        // best-effort match, and only on the branch where the folder exists.
                        if (rootResolution.BestEffort && !string.IsNullOrWhiteSpace(rootResolution.Notice))
                        {
                            authoritative.AppendLine("## Local project-folder caution");
                            authoritative.AppendLine();
                            authoritative.AppendLine(rootResolution.Notice);
                            authoritative.AppendLine();
                        }
                        AppendLocalProjectSupplements(authoritative, projectRoot);
                    }
                    return FinalizeProjectMemoryResult(authoritative);
                }

                // No central authoritative summary for this project. If this
                // PC can see the project folder, try the older local project
                // memory as an honest fallback rather than returning blank.
                if (projectRoot is not null)
                {
                    // The legacy tool is run with the same input JSON, so it sees the same
                    // project_name the user supplied.
                    var localMemory = await ReadProjectMemoryLocalLegacy().Execute(input);
                    var localFallback = new StringBuilder();
                    localFallback.AppendLine("# Central server check");
                    localFallback.AppendLine();
                    // Server rows are still shown here even without an authoritative summary. When
                    // there are none, a notice explains why, and a failed central read is called
                    // out explicitly.
                    if (server.Rows.Count > 0)
                    {
                        localFallback.Append(BuildServerProjectMemorySection(
                            server.Rows, DateTimeOffset.UtcNow, ServerMemoryContextLimit));
                    }
                    else
                    {
                        if (server.Failed)
                            localFallback.AppendLine("CENTRAL READ FAILED - no central record from this attempt is being used.");
                        localFallback.AppendLine(server.Notice
                            ?? "No central project-memory record was returned.");
                    }
                    localFallback.AppendLine();
                    // The caveat differs between a failed central read and a read that simply
                    // found no summary, so the model can present the local text with the right
                    // level of confidence.
                    localFallback.AppendLine(server.Failed
                        ? "The local memory below is explicitly an older fallback because the central read failed. Do not present it as the current server PM result."
                        : "No authoritative `server-memory.md` was available. The local memory below is a fallback and may be older than the latest server PM run.");
                    localFallback.AppendLine();
                    // The local text is capped at ProjectMemoryContextLimit, and a visible marker
                    // is added when it is cut.
                    AppendBoundedText(
                        localFallback,
                        localMemory,
                        ProjectMemoryContextLimit,
                        "\n*[local fallback truncated to keep Flo's context within the safe limit]*");
                    await AppendLivePlannerPositionAsync(localFallback, project);
                    return FinalizeProjectMemoryResult(localFallback);
                }

                // A PC without the working folder can still answer from the
                // smaller central summaries. Do not guess or invent detail.
                if (server.Rows.Count > 0)
                {
                    var partial = new StringBuilder();
                    partial.AppendLine($"# Partial central project record for \"{project}\"");
                    partial.AppendLine();
                    partial.Append(BuildServerProjectMemorySection(
                        server.Rows, DateTimeOffset.UtcNow, ServerMemoryContextLimit));
                    partial.AppendLine(
                        "The authoritative `server-memory.md` summary is missing, and the working folder "
                        + "is not available on this PC. Do not present this as a complete current project status.");
                    await AppendLivePlannerPositionAsync(partial, project);
                    return FinalizeProjectMemoryResult(partial);
                }

                // When the server gave no notice of its own, a generic reason is used so the reply
                // is never left blank.
                var unavailableNotice = server.Notice
                    ?? "The central server has not published a readable project summary yet.";
                var unavailable = new StringBuilder();
                unavailable.AppendLine(
                    $"I cannot read current memory for \"{project}\". {unavailableNotice} " +
                    "Its working folder is also not available on this PC, so there are no local notes to fall back to.");
                // Even when no memory is available, the live Planner position is still appended,
                // so the reply carries at least current task data.
                await AppendLivePlannerPositionAsync(unavailable, project);
                return FinalizeProjectMemoryResult(unavailable);
            }
        };
    }
}
