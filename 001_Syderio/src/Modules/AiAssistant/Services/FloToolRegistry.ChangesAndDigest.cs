/*
 * Defines several of Flo's tools and the static helpers behind them. Each FloTool pairs a name,
 * description and input schema with an Execute delegate. The delegate reads string properties from
 * the input, treating missing ones as empty, and returns one plain sentence as the reply. Project
 * names pass through ResolveOrError first. Instruction reads and writes are gated by the worker's
 * ConfirmPmProjectAsync result, and fact corrections go to FloPendingChangesService as proposals.
 * The what's-outstanding digest awaits each notice check in turn, separates findings from
 * failures, and formats them as markdown. The remaining helpers check and replace external files,
 * resolve staff names, word warnings and apply planner change steps in order.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using Syderio.Modules.Planner.Services;
using Syderio.Services;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Flo's capabilities, exposed as tools.
/// </summary>
public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Flo drives the app itself: this opens a real screen the person could
    /// reach from the sidebar. It never grants access — it goes through the
    /// exact same roster/role check, so Flo can't show anyone something they
    /// couldn't open themselves.
    /// </summary>
    private FloTool OpenSyderioScreen() => new()
    {
        Name = "open_syderio_screen",
        Description = "Open the requested Syderio screen on this PC. Use this when the user explicitly asks to open or show a screen. It applies the same company-module and role permissions as the visible sidebar, and reports plainly if that screen is unavailable. Do not use it instead of a real data tool when the user asked for an answer (for example, use query_my_hours for an hours total).",
        InputSchema = new
        {
            type = "object",
            properties = new { screen = new { type = "string", description = "One of: reports, projects, assignments, personnel, planner, diary, invoice, email_archive, settings." } },
            required = new[] { "screen" },
        },
        Execute = async input =>
        {
            // Yields once before the window lookup, so everything after this line runs as the
            // continuation of that await.
            await Task.Yield();
            // A missing or null "screen" becomes an empty string, which is still passed on to
            // OpenScreenFromFlo; that method decides how to answer an unknown or empty name.
            var screenName = input.TryGetProperty("screen", out var sv) ? sv.GetString() ?? "" : "";
            // Lowercased with the invariant culture, so "Reports" and "REPORTS" arrive in the same
            // lowercase form the schema lists.
            var wanted = screenName.ToLowerInvariant();
            // The as-cast gives null when there is no application, no main window, or a main
            // window of another type, and the check below covers all three cases.
            var shell = System.Windows.Application.Current?.MainWindow as Syderio.Shell.ShellWindow;
            if (shell == null)
                return "The main Syderio window is not available, so I did not open a screen.";
            // The string from OpenScreenFromFlo is returned unchanged as the tool's reply,
            // including any refusal it reports.
            return shell.OpenScreenFromFlo(wanted);
        },
    };

    /// <summary>
    /// The safe door for project-fact corrections: it does NOT edit the
    /// shared memory file. It records a proposal for the project PM to
    /// confirm, and reports whether the optional PM email was accepted for
    /// sending, so the reply is never a lie about whether someone else was told.
    /// </summary>
    private FloTool ProposeProjectChange() => new()
    {
        Name = "propose_project_change",
        Description = "Send a project-fact CORRECTION to the project's PM to approve, instead of changing it directly. Use this when someone who is NOT the project's PM (or the owner) tells you a project fact has changed (e.g. 'Cemetery is now Stage 3', 'the contractor changed to X'). It records the proposal for the PM to confirm in their 'Approve proposed changes' list and reports whether the optional PM email was accepted for sending. Report that result exactly; never assume an email was sent. If the speaker IS the project's PM / the owner, use update_project_memory instead — don't propose.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                project_name = new { type = "string", description = "The project the change is about." },
                field = new { type = "string", description = "What's changing, e.g. 'stage', 'contractor', 'status'." },
                old_value = new { type = "string", description = "The current value, if known (optional)." },
                new_value = new { type = "string", description = "The proposed new value." },
                note = new { type = "string", description = "Any extra context (optional)." },
            },
            required = new[] { "project_name", "field", "new_value" },
        },
        Execute = async input =>
        {
            // The project is read first, so a blank project gets a question back before any lookup
            // runs.
            var project = input.TryGetProperty("project_name", out var pv) ? pv.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(project)) return "Which project is the change about?";
            // Correct the name first, so the PM who approves it later is the right one.
            var resolved = ResolveOrError(project, out var canon);
            // ResolveOrError leaves canon null when it cannot resolve the name, and its return
            // value is then the message to show; otherwise canon holds the canonical project name.
            if (canon == null) return resolved;
            // Any null along this chain (no App, no lookup) or an unknown name yields Guid.Empty,
            // which the next line reports as not yet synced.
            var projectId = ((App)System.Windows.Application.Current)?.ProjectNameLookup
                ?.TryGetIdByName(canon) ?? Guid.Empty;
            if (projectId == Guid.Empty)
                return $"\"{canon}\" isn't synced to the cloud yet — try again in a moment.";
            // Each optional field falls back to an empty string, so ProposeAsync never receives
            // null for these values.
            var field = input.TryGetProperty("field", out var fv) ? fv.GetString() ?? "" : "";
            var newVal = input.TryGetProperty("new_value", out var nv) ? nv.GetString() ?? "" : "";
            var oldVal = input.TryGetProperty("old_value", out var ov) ? ov.GetString() ?? "" : "";
            var note = input.TryGetProperty("note", out var ntv) ? ntv.GetString() ?? "" : "";
            // Field and new value are checked only after project resolution, so a bad project name
            // is reported first even when these are blank too.
            if (string.IsNullOrWhiteSpace(field) || string.IsNullOrWhiteSpace(newVal))
                return "I need both what's changing and the new value to send it to the PM.";
            var outcome = await FloPendingChangesService.ProposeAsync(
                projectId, canon, field, oldVal, newVal, note);
            // Only the exact error text "offline" gets its own wording; any other error string is
            // appended to the reply as it stands.
            if (!outcome.Saved)
                return outcome.Error == "offline"
                    ? "I can't reach the database right now — try again when you're online."
                    : "Couldn't send that to the PM: " + outcome.Error;
            // Reached only when the proposal was saved, so the formatter only has to word the
            // notification part.
            return FormatProposedProjectChangeResult(outcome, canon, field, newVal);
        },
    };

    /// <summary>
    /// Builds the reply for a saved proposal: a fixed save sentence, one notification sentence
    /// chosen by the first branch that matches, and a closing caveat.
    /// </summary>
    internal static string FormatProposedProjectChangeResult(
        PendingChangeProposalOutcome outcome,
        string project,
        string field,
        string newValue)
    {
        // The arrow joins the field and its new value, for example "stage → Stage 3".
        var saveText = $"Saved for the PM of \"{project}\" to confirm: {field} → {newValue}. "
            + "They'll see it in their 'Approve proposed changes' list.";

        string notificationText;
        // The incomplete-check case comes first, so the address and acceptance counts are ignored
        // whenever the check did not finish.
        if (!outcome.NotificationCheckCompleted)
        {
            notificationText = "I couldn't confirm whether the optional email notification was sent.";
        }
        else if (outcome.PmEmailAddressesFound == 0)
        {
            // Zero addresses found means nothing was attempted, and this is worded differently
            // from a failed send.
            notificationText = "No PM email address was available, so no notification email was sent.";
        }
        else if (outcome.EmailsAccepted == outcome.PmEmailAddressesFound)
        {
            // All addresses accepted: one address gives the singular sentence, while 3 of 3 gives
            // "All 3 PM notification emails were accepted for sending."
            notificationText = outcome.EmailsAccepted == 1
                ? "The PM notification email was accepted for sending."
                : $"All {outcome.EmailsAccepted} PM notification emails were accepted for sending.";
        }
        else if (outcome.EmailsAccepted == 0)
        {
            // At least one address was found but none were accepted; the sentence stays singular
            // even when there were several addresses.
            notificationText = "The PM notification email could not be sent.";
        }
        else
        {
            // Partial acceptance, for example 1 accepted out of 3 found gives "1 of 3 PM
            // notification emails were accepted for sending."
            notificationText = $"{outcome.EmailsAccepted} of {outcome.PmEmailAddressesFound} PM notification emails were accepted for sending.";
        }

        // The approval caveat is appended in every branch.
        return $"{saveText} {notificationText} It won't change for everyone until the PM approves it.";
    }

    /// <summary>
    /// Edit a markdown/text file OUTSIDE the memory folder — but ONLY when the
    /// person explicitly says so. Flo never does this on its own: its rule is
    /// "point out stale notes, don't change them unless I say". This is the door
    /// for exactly that.
    /// </summary>
    /// <remarks>
    /// The path is checked hard: it has to resolve INSIDE the project folder, be
    /// an existing .md or .txt file, and it can't be the memory folder (those are
    /// handled, per-note, by update_project_memory) or anything in a
    /// Sensitive/Personnel area.
    /// </remarks>
    private FloTool UpdateExternalFile() => new()
    {
        Name = "update_external_file",
        Description = "Update a markdown/text file that lives OUTSIDE my own memory folder — ONLY when the user explicitly tells me to (e.g. after I flagged a note as out of date: 'yes, update that file'). Never on my own. Only inside the project folder, never the Sensitive/Personnel area. For files INSIDE my memory folder use update_project_memory; to MOVE a file into my folder use move_file.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                project_name = new { type = "string" },
                relative_path = new { type = "string", description = "Path to the file relative to the project root, e.g. '02 Scope.md'." },
                new_content = new { type = "string", description = "The full new file content." },
                note = new { type = "string", description = "Short note on what changed (optional)." },
            },
            required = new[] { "project_name", "relative_path", "new_content" },
        },
        Execute = Exec_UpdateFileContentAsync,
    };

    // Split out so other edit paths can share the same target rules.
    internal static bool TryResolveExternalFileTarget(
        string projectRoot,
        string relativePath,
        out string target,
        out string error)
    {
        // Both out values are set first, so every false return carries a message even if a later
        // branch does not set its own.
        target = "";
        error = "That file path is not safe to update.";
        try
        {
            // Rooted inputs such as "C:\x.md" or "\x.md" are refused here, before resolution,
            // because they would not be interpreted relative to projectRoot.
            if (string.IsNullOrWhiteSpace(projectRoot) ||
                string.IsNullOrWhiteSpace(relativePath) ||
                Path.IsPathRooted(relativePath))
            {
                error = "Give me an existing .md or .txt file inside the project folder.";
                return false;
            }

            // Resolution is delegated to TryResolveProjectPath with allowProjectRoot false, and
            // its reason string becomes the error unchanged.
            if (!TryResolveProjectPath(projectRoot, relativePath, allowProjectRoot: false, out var candidate, out var reason))
            {
                error = reason;
                return false;
            }

            // The root is normalised with a full path and no trailing separator, so
            // GetRelativePath below yields only the segments beneath the project folder.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
            // The extension comparison ignores case: "Notes.MD" passes, while ".markdown" or a
            // file with no extension fails.
            var extension = Path.GetExtension(candidate);
            if (!extension.Equals(".md", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".txt", StringComparison.OrdinalIgnoreCase))
            {
                error = "I can only update an existing markdown (.md) or text (.txt) note with this action.";
                return false;
            }

            // Splits on both separator characters and drops empty pieces, so "Docs/Personnel
            // Files/a.md" becomes "Docs", "Personnel Files" and "a.md"; the file name is a segment
            // too.
            var segments = Path.GetRelativePath(root, candidate)
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries);
            // A segment is refused if it merely contains either word, so both a folder "Personnel
            // Files" and a file "Sensitive-log.md" are blocked.
            if (segments.Any(segment =>
                    segment.Contains("Sensitive", StringComparison.OrdinalIgnoreCase) ||
                    segment.Contains("Personnel", StringComparison.OrdinalIgnoreCase)))
            {
                error = "That's in the Sensitive/Personnel area — I won't touch it.";
                return false;
            }

            // The memory-folder test matches whole segments only (case-insensitive), unlike the
            // substring test above, so a folder whose name merely includes one of these names is
            // not caught here.
            if (segments.Any(segment =>
                    segment.Equals("99 Ai", StringComparison.OrdinalIgnoreCase) ||
                    segment.Equals("zz Claude", StringComparison.OrdinalIgnoreCase)))
            {
                error = "That's inside Flo's own memory folder. Use the project-memory action instead.";
                return false;
            }

            // Existence is checked last, so this path only ever selects a file that is already
            // there and never creates one.
            if (!File.Exists(candidate))
            {
                error = "I couldn't find that existing file, so I did not create or overwrite anything.";
                return false;
            }

            // Only this path clears the error and sets a real target.
            target = candidate;
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // Only the listed path and IO exception types are turned into a false result with the
            // exception message; any other exception propagates to the caller.
            error = "I couldn't safely resolve that file: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Replaces a file's whole contents with a copy of the old contents kept first, and returns the
    /// path of that copy. Callers are expected to have selected the target through
    /// TryResolveExternalFileTarget.
    /// </summary>
    internal static string ReplaceExternalTextFileWithRecovery(string target, string content)
    {
        var fullTarget = Path.GetFullPath(target);
        // Existence is checked again because the file can disappear between resolution and this
        // write.
        if (!File.Exists(fullTarget))
            throw new FileNotFoundException("The file no longer exists.", fullTarget);

        // Recovery copies go under the user's local application data, outside the project folder;
        // CreateDirectory does nothing if the folder already exists.
        var recoveryRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio",
            "recovery",
            "external-file-updates");
        Directory.CreateDirectory(recoveryRoot);
        // Any character that is invalid in a file name becomes '_', so the original name can be
        // reused inside the recovery file name.
        var safeName = string.Concat(Path.GetFileName(fullTarget)
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        // The UTC time down to milliseconds, plus a hyphen-free GUID, keeps recovery names unique,
        // so the copy below with overwrite false does not collide.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff");
        var recovery = Path.Combine(recoveryRoot, $"{stamp}-{Guid.NewGuid():N}-{safeName}");
        // The backup is taken before any write; if this copy throws, the target has not been
        // touched yet.
        File.Copy(fullTarget, recovery, overwrite: false);

        var directory = Path.GetDirectoryName(fullTarget);
        if (string.IsNullOrWhiteSpace(directory))
            throw new IOException("The destination folder could not be resolved.");
        // The temp file sits in the target's own folder, so the replace or move below stays on the
        // same volume; its name starts with a dot and includes a GUID.
        var temp = Path.Combine(directory, $".{Path.GetFileName(fullTarget)}.{Guid.NewGuid():N}.syderio.tmp");
        try
        {
            // CreateNew throws if the temp name already exists, FileShare.None keeps others out
            // while it is written, and WriteThrough asks the OS to write through its cache.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // UTF8Encoding(false) writes no byte-order mark, so the new text starts exactly
                // with the given content.
                using var writer = new StreamWriter(output, new UTF8Encoding(false));
                writer.Write(content);
                // The writer is flushed into the stream first, then Flush(true) pushes the
                // stream's data to disk before the swap.
                writer.Flush();
                output.Flush(true);
            }

            try
            {
                // File.Replace swaps the temp file into place; no backup path is passed because
                // the recovery copy already exists.
                File.Replace(temp, fullTarget, null, ignoreMetadataErrors: true);
            }
            catch (PlatformNotSupportedException)
            {
                // Used only where File.Replace is not supported on the platform, overwriting the
                // target with the temp file.
                File.Move(temp, fullTarget, overwrite: true);
            }

            // The returned recovery path lets the caller point the user to the previous version.
            return recovery;
        }
        finally
        {
            // Removes the temp file if it is still there after a failed write or swap; errors here
            // are swallowed so the original exception or return value is what the caller sees.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    // Flo's own per-project worker: the project's editable instructions.md file.

    private FloTool ReadProjectInstructions() => new()
    {
        Name = "read_project_instructions",
        Description = "Read the summary guidance for a project Flo is PM on — the editable instructions.md in that project's memory folder. It can guide wording, emphasis, cautions and exclusions in the next central-server project summary. It cannot create emails, calendar events, reminders or schedules. Use this when the user asks 'what do you do on X', 'how do you handle X', 'what are your instructions for X', 'show me your rules for X'. After showing it, OFFER to change it ('want me to adjust anything?') — if they say yes, use update_project_instructions. Summarise sensibly if the file is long; offer the full text if they want it.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                project_name = new { type = "string", description = "The project whose instructions to read." },
            },
            required = new[] { "project_name" },
        },
        Execute = async input =>
        {
            // Same single yield as the other tools, before any input is read.
            await Task.Yield();

            var project = input.TryGetProperty("project_name", out var pv) ? pv.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(project))
                return "Which project's instructions should I read?";

            var resolved = ResolveOrError(project, out var canon);
            if (canon == null) return resolved;

            // The worker comes from the running App; a null App or a missing worker gives the "not
            // running" reply.
            var worker = ((App)System.Windows.Application.Current)?.FloProjectMemory;
            if (worker == null)
                return "My per-project worker isn't running on this PC right now.";

            // ConfigureAwait(false) lets the rest continue off the calling context; the code after
            // it does not touch the window.
            var confirmation = await worker.ConfirmPmProjectAsync(canon).ConfigureAwait(false);
            // When PM status cannot be confirmed, nothing is read, rather than assuming either
            // answer.
            if (!confirmation.Succeeded)
            {
                return $"I can't confirm whether Flo is PM on \"{canon}\" because the live project-role list is unavailable. Nothing was read. {confirmation.Error}";
            }
            if (!confirmation.IsPm)
            {
                return $"Flo isn't PM on \"{canon}\", so there is no Flo PM guidance to read.";
            }
            // The canonical name and project id come from the confirmation, not from the user's
            // text.
            return worker.GetProjectInstructions(
                confirmation.CanonicalName,
                confirmation.ProjectId);
        },
    };

    /// <summary>
    /// Writing tool with the same resolution and PM gate as read_project_instructions; the rule is
    /// passed on as given.
    /// </summary>
    private FloTool UpdateProjectInstructions() => new()
    {
        Name = "update_project_instructions",
        Description = "Add durable guidance for the next central-server project summary when Flo is PM on the project. Use it for wording, emphasis, cautions or exclusions, such as 'emphasise unresolved EOT claims' or 'exclude diary detail from the executive summary'. This cannot create email, calendar, reminder or scheduled automation. Phrase `rule` as a clear, self-contained instruction in plain English.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                project_name = new { type = "string", description = "The project this rule applies to." },
                rule = new { type = "string", description = "Summary guidance in plain English, for example 'Emphasise unresolved EOT claims' or 'Exclude diary detail from the executive summary'." },
            },
            required = new[] { "project_name", "rule" },
        },
        Execute = async input =>
        {
            await Task.Yield();

            var project = input.TryGetProperty("project_name", out var pv) ? pv.GetString() ?? "" : "";
            var rule = input.TryGetProperty("rule", out var rv) ? rv.GetString() ?? "" : "";
            // Both inputs are checked together before resolution, so the reply names both
            // whichever one is missing.
            if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(rule))
                return "I need both the project and the rule to add.";

            var resolved = ResolveOrError(project, out var canon);
            if (canon == null) return resolved;

            var worker = ((App)System.Windows.Application.Current)?.FloProjectMemory;
            if (worker == null)
                return "My per-project worker isn't running on this PC right now.";

            // Nothing is written unless the confirmation both succeeded and says Flo is PM.
            var confirmation = await worker.ConfirmPmProjectAsync(canon).ConfigureAwait(false);
            if (!confirmation.Succeeded)
            {
                return $"I can't confirm whether Flo is PM on \"{canon}\" because the live project-role list is unavailable. Nothing was changed. {confirmation.Error}";
            }
            if (!confirmation.IsPm)
            {
                return $"Flo isn't PM on \"{canon}\", so no project guidance was added.";
            }
            // The rule is appended to the existing instructions rather than replacing them.
            return worker.AppendProjectInstruction(
                confirmation.CanonicalName,
                rule,
                confirmation.ProjectId);
        },
    };

    // ─── What's outstanding (on-demand notices) ───
    // Flo's otherwise-background checks, runnable NOW. They NEVER create
    // Planner tasks; they only report current findings.
    internal static string PlannerSourceHealthWarning(PlannerSync? plannerSync)
    {
        // No sync object gives a full sentence explaining that health cannot be judged on this PC.
        if (plannerSync == null)
            return "Planner source health is unavailable because Planner sync is not running on this PC";

        var health = plannerSync.SourceHealth;
        // A complete source returns null despite the string return type; callers use ?? to treat
        // that as no warning.
        if (health.IsComplete) return null;

        var count = health.Issues.Count;
        // The wording follows the count: 1 gives "one shared Planner file…", 3 gives "3 shared
        // Planner files…".
        return count == 1
            ? "one shared Planner file could not be read fully"
            : $"{count} shared Planner files could not be read fully";
    }

    internal static string PlannerSourceIncompleteMessage(PlannerSync? plannerSync)
    {
        // The warning is spliced between fixed sentences; a null warning becomes an empty string.
        var reason = PlannerSourceHealthWarning(plannerSync) ?? "";
        return "I cannot safely list, match, count or change Planner tasks right now because "
            + reason
            + ". Flo has kept the first unread line for retry and will not treat the incomplete Planner as empty.";
    }

    private static async Task RefreshPlannerForFloAsync(PlannerSync plannerSync)
    {
        var app = System.Windows.Application.Current;
        // Called from a thread without dispatcher access, RefreshFromDisk is marshalled to the
        // dispatcher and awaited; otherwise, including when there is no application, it runs
        // directly.
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
            await app.Dispatcher.InvokeAsync(plannerSync.RefreshFromDisk).Task;
        else
            plannerSync.RefreshFromDisk();
    }

    /// <summary>
    /// The schema takes no properties, and Execute ignores its input.
    /// </summary>
    private FloTool WhatsOutstanding() => new()
    {
        Name = "whats_outstanding",
        Description = "Run Flo's existing notice checks on demand and return a compact 'what needs attention today' digest. Use when the user asks 'what needs attention today?', 'what should I look at?', 'what's outstanding today?', or wants a daily operational digest. This ignores the background-notice toggles and NEVER creates Planner tasks; it only reports current findings. Checks: missing days, draft invoices older than 7 days, open NCRs, and weekly hours progress.",
        InputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() },
        Execute = async _ => await BuildAttentionDigestAsync(),
    };

    private async Task<string> BuildAttentionDigestAsync()
    {
        var app = System.Windows.Application.Current as App;
        var sync = app?.TimesheetSync;
        // Without the timesheet service every named check is reported as failed for the same
        // reason, so the digest ends with "Completed 0 of N".
        if (sync == null)
        {
            return FormatAttentionDigest(
                Array.Empty<Modules.AiAssistant.Services.Notices.FloCheckResult>(),
                AttentionCheckNames.Select(c =>
                    (c.Id, c.Label, "The timesheet service is not ready.")).ToList(),
                AttentionCheckNames.Length);
        }
        // The login email comes from the stored "Email" setting and is an empty string when there
        // is none.
        var loginEmail = app?.Database?.GetSetting("Email") ?? "";
        // Requires every default check, so any default check absent from the built list still
        // shows up as a failure.
        return await BuildAttentionDigestFromChecksAsync(
            FloNoticesWorker.BuildDefaultChecks(sync, app?.Supabase, _userName, loginEmail),
            requireAllDefaultChecks: true);
    }

    /// <summary>
    /// Awaits the checks one at a time in list order, so a slow check delays the ones after it.
    /// </summary>
    internal static async Task<string> BuildAttentionDigestFromChecksAsync(
        IReadOnlyList<Modules.AiAssistant.Services.Notices.IFloCheck> checks,
        bool requireAllDefaultChecks = false)
    {
        var findings = new List<Modules.AiAssistant.Services.Notices.FloCheckResult>();
        var failures = new List<(string key, string label, string reason)>();
        // Starts as the number of supplied checks and is replaced by the required-name count when
        // all defaults are required.
        var total = checks.Count;
        foreach (var check in checks)
        {
            try
            {
                var outcome = await check.CheckAsync();
                // A null outcome counts as a failure, not as a quiet pass.
                if (outcome == null)
                {
                    failures.Add((check.Key, check.Label, "The check returned no execution result."));
                    continue;
                }
                if (!outcome.Succeeded)
                {
                    failures.Add((check.Key, check.Label, outcome.FailureReason));
                    continue;
                }
                // A succeeded outcome with no finding adds nothing to the list but still counts as
                // completed.
                if (outcome.Finding != null) findings.Add(outcome.Finding);
            }
            catch (Exception ex)
            {
                // Per-check isolation: one failed check must not sink the
                // whole answer.
                Helpers.Logger.Warn($"[whats_outstanding] {check.Key} failed: {ex.Message}");
                failures.Add((check.Key, check.Label, "The check stopped unexpectedly (" + ex.Message + ")."));
            }
        }
        // For the default what's-outstanding surface, a missing check is not
        // a quieter success: it is one of the promised protected categories.
        if (requireAllDefaultChecks)
        {
            // Keys are compared ordinally; each required id missing from the supplied checks is
            // added as a failure. For example, with 3 of 4 required checks supplied and one of
            // them throwing, there are 2 failures and the total is 4, giving "Completed 2 of 4".
            var available = checks.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var required in AttentionCheckNames)
                if (!available.Contains(required.Id))
                    failures.Add((
                        required.Id,
                        required.Label,
                        "This required check was not available."));
            total = AttentionCheckNames.Length;
        }
        return FormatAttentionDigest(findings, failures, total);
    }

    internal static string FormatAttentionDigest(
        IReadOnlyList<Modules.AiAssistant.Services.Notices.FloCheckResult> findings,
        IReadOnlyList<(string checkKey, string label, string reason)> failures,
        int totalChecks)
    {
        // The reply is markdown with a level-two heading.
        var sb = new StringBuilder();
        sb.AppendLine("## What needs attention today");
        sb.AppendLine();

        // The all-clear appears only when there are no findings and no failures at all; the list
        // of checked categories is fixed text, not built from the checks.
        if (findings.Count == 0 && failures.Count == 0)
        {
            // Zero findings is information, not an oversight: every check
            // still ran. Say what that covered, so the answer earns the
            // trust an opaque "all clear" would waste.
            sb.AppendLine("Nothing urgent showed up in Flo's checks.");
            sb.AppendLine();
            sb.AppendLine("Checked: missing days, draft invoices older than 7 days, open NCRs, and weekly hours progress.");
            return sb.ToString().TrimEnd();
        }

        // Each finding becomes a bold bullet, with up to five compacted note lines nested under
        // it.
        foreach (var finding in findings)
        {
            sb.AppendLine($"- **{finding.Title}**");
            foreach (var line in CompactNoticeLines(finding.Note))
                sb.AppendLine($"  - {line}");
        }

        if (failures.Count > 0)
        {
            // The blank line separates the failures from the findings only when both are present.
            if (findings.Count > 0) sb.AppendLine();
            sb.AppendLine("I cannot give an all-clear because these checks did not complete:");
            foreach (var failure in failures)
                sb.AppendLine($"- **{failure.label}** (`{failure.checkKey}`) - not checked: {failure.reason}");
        }

        sb.AppendLine();
        // Math.Max keeps the count from going negative when failures outnumber the total; 4 checks
        // with 1 failure gives "Completed 3 of 4".
        var completed = Math.Max(0, totalChecks - failures.Count);
        sb.AppendLine($"Completed {completed} of {totalChecks} notice checks on demand. I did not create any Planner tasks.");
        return sb.ToString().TrimEnd();
    }

    private static IEnumerable<string> CompactNoticeLines(string note)
    {
        // A blank or whitespace-only note yields no lines.
        if (string.IsNullOrWhiteSpace(note)) yield break;
        var emitted = 0;
        // Carriage returns are removed first, so CRLF and LF notes split the same way.
        foreach (var raw in note.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Lines starting "Open the " are dropped and do not count toward the five-line limit.
            if (line.StartsWith("Open the ", StringComparison.OrdinalIgnoreCase)) continue;
            // A leading "• " is stripped so the line nests cleanly under the markdown bullet added
            // by the caller.
            if (line.StartsWith("• ", StringComparison.Ordinal)) line = line[2..].Trim();
            yield return line;
            // Stops after five emitted lines; skipped blank or "Open the " lines do not count.
            if (++emitted >= 5) yield break;
        }
    }

    /// <summary>
    /// A null list counts as empty. Blanks are dropped, and each label is trimmed with its trailing
    /// periods removed. Duplicates that differ only in case are dropped, keeping the first. For
    /// example, "A.", "a", "B" and "C" become "A, B, and C".
    /// </summary>
    internal static string FormatHoursSourceWarnings(IEnumerable<string> warnings)
    {
        var labels = (warnings ?? Array.Empty<string>())
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Select(w => w.Trim().TrimEnd('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The zero-label fallback still gives a sentence fragment that fits after "because".
        return labels.Count switch
        {
            0 => "one or more required timesheet sources were unavailable",
            1 => labels[0],
            2 => labels[0] + " and " + labels[1],
            _ => string.Join(", ", labels.Take(labels.Count - 1)) + ", and " + labels[^1],
        };
    }

    // Matching is deterministic and trimmed: an exact (case-insensitive)
    // staff name wins; otherwise a unique case-insensitive substring wins.
    internal sealed record NamedStaffResolution(
        NamedStaffResolutionKind Kind,
        string? MatchedName,
        IReadOnlyList<string> Candidates);

    /// <summary>
    /// An exact case-insensitive match is tried before any substring match. An empty query matches
    /// no name exactly, but every name contains it, so one active name gives Matched and several
    /// give Ambiguous.
    /// </summary>
    internal static NamedStaffResolution ResolveNamedActiveStaff(
        IReadOnlyList<string> activeNames,
        string query)
    {
        var requested = (query ?? "").Trim();
        var names = (activeNames ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .ToList();

        var exactMatches = names
            .Where(name => name.Equals(requested, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Several exact matches happen only when the list holds the same name more than once,
        // possibly in different case.
        if (exactMatches.Count == 1)
            return new NamedStaffResolution(NamedStaffResolutionKind.Matched, exactMatches[0], exactMatches);
        if (exactMatches.Count > 1)
            return new NamedStaffResolution(NamedStaffResolutionKind.Ambiguous, null, exactMatches);

        // Substring matching also ignores case, so "ann" finds both "Ann" and "Joanne" and gives
        // Ambiguous.
        var partialMatches = names
            .Where(name => name.Contains(requested, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // NotFound returns an empty candidate list, while Ambiguous returns every matching name so
        // they can be offered back.
        return partialMatches.Count switch
        {
            1 => new NamedStaffResolution(NamedStaffResolutionKind.Matched, partialMatches[0], partialMatches),
            > 1 => new NamedStaffResolution(NamedStaffResolutionKind.Ambiguous, null, partialMatches),
            _ => new NamedStaffResolution(NamedStaffResolutionKind.NotFound, null, Array.Empty<string>()),
        };
    }

    internal static NamedStaffResolution ResolveNamedActiveStaffSource(
        bool sourceAvailable,
        IReadOnlyList<string> activeNames,
        string query)
    {
        // An unavailable source short-circuits to SourceUnavailable without looking at the names.
        return sourceAvailable
            ? ResolveNamedActiveStaff(activeNames, query)
            : new NamedStaffResolution(
                NamedStaffResolutionKind.SourceUnavailable,
                null,
                Array.Empty<string>());
    }

    // Batch writes arrive as typed sections. A failing section stops the run
    // and reports what already changed, rather than implying the whole batch
    // was all-or-nothing.
    /// <summary>
    /// Steps run in order and stop at the first exception; the result lists only steps that fully
    /// applied, and Error carries that exception's message.
    /// </summary>
    internal static PlannerChangeExecutionResult ExecutePlannerChangeSteps(
        IEnumerable<PlannerChangeStep> steps)
    {
        // Collects descriptions only from steps whose Apply returned normally.
        var successes = new List<string>();
        foreach (var step in steps)
        {
            try
            {
                // When a later step throws, the steps before it stay applied; nothing is undone
                // here.
                step.Apply();
                successes.AddRange(step.SuccessDescriptions);
            }
            catch (Exception ex)
            {
                // Returns at once, so later steps never run, and the exception message becomes the
                // error.
                return new PlannerChangeExecutionResult(successes, ex.Message);
            }
        }

        // A null error means every step applied.
        return new PlannerChangeExecutionResult(successes, null);
    }
}
