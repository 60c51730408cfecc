/*
 * Builds the file-related tools Flo can call: a Fireflies importer status report, filing an
 * uploaded attachment into a project, moving one file, opening or reading one file, and listing
 * one folder. Each FloTool pairs a schema the model fills in with an Execute handler that reads
 * that JSON and returns plain text for the chat. Handlers that touch a project follow the same
 * order: ResolveOrError turns the typed name into a known project,
 * ResolveProjectRootPathForReadAsync or ResolveProjectRootPathForWriteAsync finds its folder, and
 * TryResolveProjectPath plus the sensitive-path checks run before any disk access. Instance state
 * is shared across calls: PendingAttachments holds uploads until they are filed,
 * _moveFileAllowedThisSession skips move prompts once granted, and _index records move decisions.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using Syderio.Helpers;
using Syderio.Services;
namespace Syderio.Modules.AiAssistant.Services;
/// <summary>
/// Builds Flo's tool catalog. Each tool is a name + JSON-schema description + async handler that runs
/// locally on the user's machine and returns a plain-text result string.
/// </summary>
public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Produces the status tool; its handler takes no input and builds a multi-line report from the
    /// stored poll state and the pending folder.
    /// </summary>
    private FloTool FirefliesStatus()
    {
        return new FloTool
        {
            Name = "fireflies_status",
            Description = "Report the status of Syderio's built-in Fireflies meeting importer: when it " +
                          "last polled, how many meetings are waiting to be filed, and the title of the last " +
                          "imported meeting. Call this when the user asks 'when last did you check Fireflies', " +
                          "'have you checked Fireflies recently', 'are there any new meetings from Fireflies', " +
                          "'did you import my meetings', or any similar question about the Fireflies integration " +
                          "status. IMPORTANT: Syderio DOES have a Fireflies integration — the importer polls " +
                          "automatically every 30 minutes in the background (owner-only). Do NOT say you don't " +
                          "have access to Fireflies or that you can't check it — use this tool to report the " +
                          "actual status instead.",
            InputSchema = new { type = "object", properties = new { } },
            Execute = _ =>
            {
                // app can be null; db is then null and is still handed to
                // TryReadFirefliesPollState, which reports its own error.
                var app  = Application.Current as App;
                var db   = app?.Database;

                // The configuration check runs before the owner check, so a machine with no API
                // key gets the key message even when its user is not the owner.
                if (!FirefliesService.IsConfigured)
                    return Task.FromResult("The Fireflies integration isn't configured on this PC — no API key found.");

                // The comparison with true makes a missing App count as not the owner, so the
                // handler stops here.
                var isOwner = app?.IsTenantOwner == true;
                if (!isOwner)
                    return Task.FromResult("The Fireflies importer only runs on the company owner's machine. On other staff machines it's intentionally disabled (the owner's personal Fireflies account stays private).");

                // Both reads happen up front: the poll state decides the first two report
                // sections, and the pending scan decides the queue section, which is written even
                // when the state read failed.
                var readState = TryReadFirefliesPollState(db, out var state, out var readError);
                // The ids already held in PendingAttachments are passed along with the pending
                // folder path.
                var pending = ReadFirefliesPendingState(FirefliesImporterWorker.PendingDir,
                    PendingAttachments.Keys);
                var sb = new StringBuilder();

                // When the state read fails, its error text becomes the first line and the
                // watermark section below is skipped as well, since it is gated on the same flag.
                if (!readState)
                {
                    sb.AppendLine(readError!);
                }
                else if (string.IsNullOrEmpty(state.LastPollAt))
                {
                    sb.AppendLine("No Fireflies poll history is stored yet (the first owner-only poll fires 60 seconds after launch, then every 30 minutes).");
                }
                else
                {
                    // Makes the stored ISO text readable without parsing, e.g. a value ending in
                    // 'T09:15:00Z' shows as ' 09:15:00 UTC'.
                    var lastPollDisplay = state.LastPollAt.Replace("T", " ").Replace("Z", " UTC");

                    // How long ago was that?
                    var ago = "";
                    // RoundtripKind keeps a trailing Z as UTC, so the subtraction from
                    // DateTime.UtcNow compares like with like; an unparseable value just leaves
                    // the age suffix empty.
                    if (DateTime.TryParse(state.LastPollAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastPollDt))
                    {
                        var elapsed = DateTime.UtcNow - lastPollDt;
                        // Buckets pick the coarsest unit that fits, truncated: 90 minutes is not
                        // under 60 minutes but is under 24 hours, so it shows as '(1 h ago)'; 50
                        // hours shows as '(2 day(s) ago)'.
                        if (elapsed.TotalMinutes < 2)
                            ago = " (just now)";
                        else if (elapsed.TotalMinutes < 60)
                            ago = $" ({(int)elapsed.TotalMinutes} min ago)";
                        else if (elapsed.TotalHours < 24)
                            ago = $" ({(int)elapsed.TotalHours} h ago)";
                        else
                            ago = $" ({(int)elapsed.TotalDays} day(s) ago)";
                    }

                    sb.Append($"Last Fireflies poll: {lastPollDisplay}{ago}.");

                    // Only the exact results "error" (with a message) and "ok" add a status; any
                    // other value leaves the poll line without one.
                    if (state.LastPollResult == "error" && !string.IsNullOrEmpty(state.LastPollError))
                        sb.Append($" Status: ERROR — {state.LastPollError}");
                    else if (state.LastPollResult == "ok")
                        sb.Append(" Status: OK.");

                    // Ends the poll line that the Append calls above built up piece by piece.
                    sb.AppendLine();
                }

                if (readState)
                {
                    // Date of the most recent meeting imported.
                    var dateDisplay = "";
                    // The date is shown in local time as, for example, '3 Mar 2025'; an empty or
                    // unparseable LastSeenDate leaves dateDisplay empty.
                    if (!string.IsNullOrEmpty(state.LastSeenDate) &&
                        DateTime.TryParse(state.LastSeenDate, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastPollDateTime))
                    {
                        dateDisplay = lastPollDateTime.ToLocalTime().ToString("d MMM yyyy");
                    }

                    // Three outcomes: title with an optional date, a date-only watermark line when
                    // no title was stored, or a not-yet-imported line when neither is known.
                    if (!string.IsNullOrEmpty(state.LastImportedTitle))
                        sb.AppendLine($"Last meeting imported: '{state.LastImportedTitle}'" + (!string.IsNullOrEmpty(dateDisplay) ? $" ({dateDisplay})" : "") + ".");
                    else if (!string.IsNullOrEmpty(dateDisplay))
                        sb.AppendLine($"Watermark date: {dateDisplay} (title not recorded — update Syderio to capture titles).");
                    else
                        sb.AppendLine("No meetings imported yet (first run looks back 14 days).");
                }

                // The pending result carries both a count and a completeness flag, giving four
                // cases: unverified and empty, partial, verified empty, and verified with items.
                var pendingCount = pending.MeetingIds.Count;
                // An incomplete scan that found nothing is not reported as zero, since the queue
                // may still hold meetings the scan could not reach.
                if (!pending.IsComplete && pendingCount == 0)
                {
                    sb.AppendLine("Flo could not verify how many meetings are waiting because the protected " +
                        "pending queue could not be checked completely. It will not report zero while that " +
                        "check is incomplete. " + pending.Error);
                }
                else if (!pending.IsComplete)
                {
                    // A partial scan reports its count as a lower bound and appends the scan
                    // error.
                    sb.AppendLine($"At least {pendingCount} meeting(s) are downloaded and protected, " +
                        "but Flo could not check the whole pending queue. " +
                        "The true number may be higher. " + pending.Error);
                }
                else if (pendingCount == 0)
                {
                    sb.AppendLine("No meetings waiting to be filed right now.");
                }
                else
                {
                    sb.AppendLine($"{pendingCount} meeting(s) downloaded and protected in the pending folder. " +
                        "The current team/chat screen does not open them automatically yet.");
                }

                // The explanatory paragraph is always appended after a blank line, whichever
                // branches ran above.
                sb.AppendLine();
                sb.AppendLine("How it works: the importer polls Fireflies every 30 minutes in the background " +
                    "and protects new downloads locally. The older personal Flo screen can offer them for filing, " +
                    "but the current team/chat screen does not yet do that automatically. This status is the " +
                    "reliable way to check what is waiting.");

                // TrimEnd drops the trailing newline left by the last AppendLine.
                return Task.FromResult(sb.ToString().TrimEnd());
            }
        };
    }
    /// <summary>
    /// Produces the tool that copies a pending upload into a project folder through
    /// FileFilingService, after a chain of checks that each return a refusal without filing
    /// anything.
    /// </summary>
    private FloTool FileAttachment()
    {
        return new FloTool
        {
            Name = "file_attachment",
            Description = "File a previously-uploaded attachment (audio recording, Word doc, PDF, etc.) into the right project folder, using Prilebex's naming convention: YYYY-MM-DD description.ext. For audio attachments, writes a sidecar .txt with the transcript alongside the original. Only call this AFTER the user has explicitly confirmed the project + folder + filename. Use the `attachment_id` from the synthetic upload message in the conversation (look for 'attachment_id: <guid>'). This action ALWAYS opens a Windows folder picker rooted at the suggested destination; `let_user_pick_folder` must be true so the user can check or adjust it within that project's normal working folder. Sensitive/Personnel and outside locations are blocked. Naming rule: the date prefix is mandatory (the file's mod-time if unknown, else today); the description should be readable plain English (e.g. 'site walk-down minutes', 'Eskom servitude letter', 'Jan + Tom meeting').",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    attachment_id = new { type = "string", description = "The id from the synthetic 'attachment_id: <guid>' line of the upload message in the conversation. The tool will fail with a clear error if it can't find that id." },
                    project_name = new { type = "string", description = "Project the file belongs to. Fuzzy-resolved against the user's projects." },
                    purpose = new { type = "string", description = "Purpose key — one of: meetings, meeting_recordings, emails, reports, drawings, diary, voice_note, instructions, ncrs, approvals, photos, invoices, project_admin, correspondence. Sensitive/personnel destinations are never available through Flo chat. Determines the suggested destination via the tenant's filing template." },
                    description = new { type = "string", description = "Readable filename description (the part after the date). e.g. 'site walk-down minutes', 'Eskom servitude letter'. Keep it concise (under 60 chars). Do NOT include the date or extension — the tool prepends YYYY-MM-DD and preserves the original extension." },
                    date = new { type = "string", description = "Optional YYYY-MM-DD date the file is about (a meeting date from the transcript, the date on a letter). Omit to fall back to the source file's modification date (or today if that's older than a year)." },
                    let_user_pick_folder = new { type = "boolean", description = "Must be true. This action always opens a Windows folder picker rooted at the suggested destination so the user can confirm or adjust it inside the project's normal working folder; Flo never files an attachment silently." }
                },
                required = new[] { "attachment_id", "project_name", "purpose", "description", "let_user_pick_folder" }
            },
            Execute = async input =>
            {
                // Forces the rest of the handler to resume asynchronously, so the caller gets its
                // Task back before any checks or dialogs run.
                await Task.Yield();
                // Each missing or null property reads as an empty string, so the blank checks
                // below cover both absent and null fields.
                var attachId = input.TryGetProperty("attachment_id",     out var a) ? a.GetString() ?? "" : "";
                var projInput= input.TryGetProperty("project_name",      out var p) ? p.GetString() ?? "" : "";
                var purpose  = input.TryGetProperty("purpose",           out var pu)? pu.GetString()?? "" : "";
                var desc     = input.TryGetProperty("description",       out var d) ? d.GetString() ?? "" : "";
                var dateStr  = input.TryGetProperty("date",              out var dt)? dt.GetString()?? "" : "";
                // Only a JSON boolean true counts; a string "true", false or a missing property
                // all leave letPick false.
                var letPick  = input.TryGetProperty("let_user_pick_folder",out var lp) && lp.ValueKind == JsonValueKind.True;

                // The id is checked against PendingAttachments before authorization, so an unknown
                // id gets the re-upload message rather than the confirm message.
                if (string.IsNullOrWhiteSpace(attachId))
                    return "Error: attachment_id is required.";
                if (!PendingAttachments.TryGetValue(attachId, out var att))
                    return $"I can't find attachment_id '{attachId}'. The upload may have been cleared (new chat / app restart). Ask the user to upload the file again.";
                // The authorization is consumed here, before the field and purpose checks, so any
                // later refusal in this handler leaves it spent; only the picker-cancel path below
                // hands the id back.
                if (!ConsumeFileAttachmentAuthorization(attachId))
                    return "I have not filed anything. Show the proposed project, folder and filename first, then wait for the user to explicitly confirm it.";
                if (string.IsNullOrWhiteSpace(projInput) || string.IsNullOrWhiteSpace(purpose) || string.IsNullOrWhiteSpace(desc))
                    return "Error: project_name, purpose, and description are all required. Ask the user to confirm the corrected proposal before retrying.";
                if (!letPick)
                    return "I have not filed anything. Retry with let_user_pick_folder=true so the user can check the destination.";
                // On success purpose is replaced by its normalized form; on failure the sensitive
                // flag chooses between the blocked message and the unapproved-purpose message.
                if (!TryNormalizeSafePurpose(purpose, out purpose, out var sensitive))
                    return sensitive
                        ? "Blocked - Sensitive/Personnel destinations are not available through Flo chat."
                        : "I have not filed anything. That purpose is not one of Flo's approved filing purposes.";

                // ResolveOrError returns the reply text and sets resolved to null when the project
                // cannot be matched; that text is passed straight back.
                var project = ResolveOrError(projInput, out var resolved);
                if (resolved is null) return project;

                // Ids starting with 'fireflies-' point into the importer's pending folder, so
                // their source must be checked against that folder's trusted root before filing.
                if (attachId.StartsWith("fireflies-", StringComparison.OrdinalIgnoreCase))
                {
                    // createIfMissing is false, so a pending folder that does not exist is not
                    // created here.
                    if (!FirefliesImporterWorker.TryGetTrustedPendingRoot(FirefliesImporterWorker.PendingDir,
                            createIfMissing: false, out var pendingRoot, out var pendingRootError))
                    {
                        return "I did not file this meeting because its protected pending folder could not be trusted. " + pendingRootError;
                    }

                    string fullSource;
                    try
                    {
                        // GetFullPath can throw on a malformed path; the exception message is
                        // returned instead of filing.
                        fullSource = Path.GetFullPath(att.SourcePath);
                    }
                    catch (Exception ex)
                    {
                        return "I did not file this meeting because its protected source path was invalid: " + ex.Message;
                    }

                    // The file must sit directly in the pending root (not a subfolder), must
                    // exist, and IsRedirectingPath must return false; the directory comparison
                    // ignores case.
                    if (!string.Equals(Path.GetDirectoryName(fullSource),
                            pendingRoot, StringComparison.OrdinalIgnoreCase) ||
                        !File.Exists(fullSource) || IsRedirectingPath(fullSource))
                    {
                        return "I did not file this meeting because its protected source file was missing, linked or outside the pending folder.";
                    }
                }

                DateTime? date = null;
                // The date is parsed with the invariant culture and taken as local time; an empty
                // or unparseable value leaves date null for FileFilingService to handle.
                if (!string.IsNullOrWhiteSpace(dateStr) && DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                    date = parsed;

                var app = Application.Current as App;
                var templates = app?.FolderTemplates;
                // Without the folder templates the purpose cannot be mapped to a folder, so the
                // tool stops before touching the disk.
                if (templates is null) return "Filing template service isn't ready on this PC — can't resolve folders.";

                // The write-mode root lookup must return a path; its error text, or a fallback
                // sentence, is returned otherwise.
                var resolution = await ResolveProjectRootPathForWriteAsync(resolved);
                if (string.IsNullOrWhiteSpace(resolution.Path))
                    return resolution.Error ?? "I cannot verify the current project folder. Nothing was filed.";

                var projectId = resolution.ProjectId;
                var filing = new FileFilingService(templates);
                var owner = Application.Current?.MainWindow;
                // The picker is always requested regardless of the input flag, owned by the main
                // window; the source is deleted after filing only when the attachment is marked as
                // a temp file.
                var result = filing.File(att.SourcePath, resolved, projectId, purpose, desc, date,
                    att.Transcript, letUserPickFolder: true, ownerWindow: owner, deleteSource: att.IsTempFile);

                if (!result.Success)
                {
                    // A cancelled picker passes the id to AuthorizeFileAttachments, the
                    // counterpart of the consume step above, so the upload stays offered; other
                    // failures are reported with their error.
                    if (result.UserCancelled)
                        AuthorizeFileAttachments(new[] { attachId });
                    return result.UserCancelled ? (result.Error ?? "Nothing was filed; the attachment is still pending.") : "Couldn't file the attachment: " + result.Error;
                }

                // Remove from pending list so we don't try to re-file it.
                PendingAttachments.Remove(attachId);
                // Cleanup runs only after the attachment left PendingAttachments, so a failed
                // cleanup cannot cause the same meeting to be filed twice from this list.
                if (attachId.StartsWith("fireflies-", StringComparison.OrdinalIgnoreCase))
                {
                    CleanupFirefliesPendingTriplet(FirefliesImporterWorker.PendingDir, attachId);
                }

                var sb = new StringBuilder();
                // The reply names the project, the folder chosen in the picker and the final file
                // name, plus a second bullet when a transcript sidecar was written.
                sb.AppendLine($"✓ Filed under **{resolved}** in `{result.DestinationFolder}`.");
                sb.AppendLine($"   • {Path.GetFileName(result.FinalPath)}");
                if (result.TranscriptPath is not null)
                    sb.AppendLine($"   • {Path.GetFileName(result.TranscriptPath)} (transcript)");
                return sb.ToString().TrimEnd();
            }
        };
    }

    /// <summary>
    /// Deletes the downloaded files left in the importer's pending folder for one filed meeting;
    /// every failure is logged and swallowed, so it never changes the filing reply.
    /// </summary>
    internal static void CleanupFirefliesPendingTriplet(string pendingDirectory, string attachmentId)
    {
        // Ids without the 'fireflies-' prefix, or a blank directory, are ignored silently.
        if (string.IsNullOrWhiteSpace(pendingDirectory) ||
            !attachmentId.StartsWith("fireflies-", StringComparison.OrdinalIgnoreCase)) return;
        // Strips the prefix: 'fireflies-abc' gives 'abc'. An id like '../x' is rejected below
        // because GetFileName returns 'x', which differs from the id.
        var id = attachmentId["fireflies-".Length..];
        // Fail closed: deletion is bounded to one canonical pending-folder file; never recursive and never a path endpoint.
        if (string.IsNullOrWhiteSpace(id) ||
            !string.Equals(id, Path.GetFileName(id), StringComparison.Ordinal) ||
            id.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0) return;

        // Root validation and deletions share one try so an IO exception on any file stops the
        // remaining deletions and is logged as a warning.
        try
        {
            if (!FirefliesImporterWorker.TryGetTrustedPendingRoot(pendingDirectory,
                    createIfMissing: false, out var root, out var rootError))
            {
                Logger.Warn("[Fireflies] pending cleanup refused an untrusted root: " + rootError);
                return;
            }

            // Removes 'abc.mp3', 'abc.txt' and 'abc.json' when present; a missing file is simply
            // skipped.
            foreach (var ext in new[] { ".mp3", ".txt", ".json" })
            {
                var fullPath = Path.GetFullPath(Path.Combine(root, id + ext));
                // A second containment check after GetFullPath, so the resolved file must still be
                // a direct child of the trusted root.
                if (!string.Equals(Path.GetDirectoryName(fullPath), root, StringComparison.OrdinalIgnoreCase)) continue;
                if (File.Exists(fullPath) && !IsRedirectingPath(fullPath)) File.Delete(fullPath);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Fireflies] filed meeting cleanup failed for '{attachmentId}': {ex.Message}");
        }
    }

    /// <summary>
    /// Produces the tool that moves one file inside a project after path resolution, hard blocks
    /// and, unless already allowed this session, a confirm dialog.
    /// </summary>
    private FloTool MoveFile()
    {
        return new FloTool
        {
            Name = "move_file",
            Description =
                "Move ONE file on disk from one location to another within the user's project folders. " +
                "Use this when the user says 'move X to Y' / 'this file belongs in Z' / 'file this under <folder>'. " +
                "ALWAYS shows the user a confirm dialog before moving (Yes / No / Always-allow-this-session); never moves silently. " +
                "Hard-blocked: anything under 08 Sensitive Personnel Files, anything under zz Claude/, anything outside the user's documents-root, " +
                "anything that would escape the project tree. Never deletes — the source must end up at the destination. " +
                "If destination already exists, the move is refused (don't overwrite without explicit user instruction). " +
                "'Don't flag again' decisions are remembered in flo_proj_flagged_files so the proactive misplaced-file detector doesn't re-prompt.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    project_name = new { type = "string", description = "Project the file belongs to (as it appears in Syderio)." },
                    source_relative = new { type = "string", description = "Source path relative to the project root, forward slashes (e.g. '02 Correspondence/01 Emails/2026-05-15 Eskom servitude.docx')." },
                    destination_relative = new { type = "string", description = "Destination path relative to the project root, forward slashes. Can be a folder path (filename preserved) or a full file path (renames in the move)." },
                    reason = new { type = "string", description = "Short user-facing reason for the move — shown in the confirm dialog (e.g. 'You said this belongs under Reports & Documents, not Correspondence')." }
                },
                required = new[] { "project_name", "source_relative", "destination_relative", "reason" }
            },
            Execute = async input =>
            {
                // As in file_attachment, this makes the handler resume asynchronously before any
                // dialog is shown.
                await Task.Yield();
                var projInput     = input.TryGetProperty("project_name",         out var pi) ? pi.GetString() ?? "" : "";
                var src            = input.TryGetProperty("source_relative",      out var si) ? si.GetString() ?? "" : "";
                var dst            = input.TryGetProperty("destination_relative", out var di) ? di.GetString() ?? "" : "";
                var reason         = input.TryGetProperty("reason",               out var ri) ? ri.GetString() ?? "" : "";
                // reason is not checked here; an empty reason still moves and simply shows blank
                // in the dialog and log.
                if (string.IsNullOrWhiteSpace(projInput) || string.IsNullOrWhiteSpace(src) || string.IsNullOrWhiteSpace(dst))
                    return "Error: project_name, source_relative, and destination_relative are all required.";

                var project = ResolveOrError(projInput, out var resolved);
                if (resolved is null) return project;

                // The write-mode root lookup is used because the move changes the project folder;
                // an empty path stops the tool with its error.
                var movedProjectPath = await ResolveProjectRootPathForWriteAsync(resolved);
                if (string.IsNullOrWhiteSpace(movedProjectPath.Path))
                    return movedProjectPath.Error ?? "I cannot verify the current folder for '" + resolved + "'. Nothing was moved.";
                var proj = movedProjectPath.Path;
                // The third argument is false here and true in list_folder; a refused path returns
                // the helper's error after the 'Blocked - source' prefix.
                if (!TryResolveProjectPath(proj, src, false, out var full, out var sourceError))
                    return "Blocked - source " + sourceError;

                // A bare folder path, or a full file path (rename).
                var target = dst;
                // A destination without an extension is treated as a folder when the source has
                // one: 'Reports' with source 'memo.docx' becomes 'Reports/memo.docx'.
                if (string.IsNullOrEmpty(Path.GetExtension(dst)) && !string.IsNullOrEmpty(Path.GetExtension(full)))
                    target = Path.Combine(dst, Path.GetFileName(full));
                // The final destination, after the folder case above, is resolved and checked the
                // same way as the source.
                if (!TryResolveProjectPath(proj, target, false, out var dest, out var destinationError))
                    return "Blocked - destination " + destinationError;

                // Hard blocks come first (cheap, no allow-list override).
                if (IsSensitivePath(full) || IsSensitivePath(dest))
                    return "Blocked — Sensitive HR area; I'm not allowed to touch files there.";
                // Matches any path containing a folder segment named 'zz Claude', on either side
                // of the move, ignoring case.
                if (full.Contains(@"\zz Claude\", StringComparison.OrdinalIgnoreCase)
                    || dest.Contains(@"\zz Claude\", StringComparison.OrdinalIgnoreCase))
                    return "Blocked — `zz Claude/` is Jan's existing agent's folder; I don't touch files there.";
                if (!File.Exists(full)) return "Source file not found on disk: " + src;
                // Existence is checked before the dialog so the user is never asked about a move
                // that would overwrite.
                if (File.Exists(dest)) return "Destination already exists — refusing to overwrite: " + dst + ". If you want to replace it, delete the destination first.";

                // User confirmation dialog (once-per-session unless they've ticked "allow all").
                if (!_moveFileAllowedThisSession)
                {
                    // The dialog shows full resolved paths, not the relative ones the model sent,
                    // so the user sees exactly what will move.
                    var question =
                        $"Move this file?\n\n" +
                        $"From:  {full}\n" +
                        $"To:      {dest}\n\n" +
                        $"Reason: {reason}\n\n" +
                        $"Yes        = move (you'll be asked whether to allow further moves this session)\n" +
                        $"No         = don't move, and don't flag this file again\n" +
                        $"Cancel  = don't move";
                    // YesNoCancel gives three outcomes: No records an ignore decision, Cancel or
                    // closing does nothing, and Yes continues to the allow-all prompt.
                    var answer = System.Windows.MessageBox.Show(
                        System.Windows.Application.Current?.MainWindow,
                        question, "Move file — Flo",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.No)
                    {
                        // Remember the decision so the proactive detector doesn't re-prompt for this file.
                        _index.RecordFileDecision(resolved, full, "ignored", null, reason);
                        return $"Cancelled — won't move, won't flag {Path.GetFileName(full)} again for this project.";
                    }
                    // Only Yes moves the file. Cancel, or closing the dialog any other way,
                    // returns the Cancelled reply below. After Yes, a second Yes/No prompt asks
                    // whether to allow further moves this session without re-asking.
                    if (answer != MessageBoxResult.Yes)
                    {
                        return "Cancelled — no move.";
                    }
                    // The second prompt appears only after Yes; answering No still moves this file
                    // but keeps asking next time.
                    var allowAll = System.Windows.MessageBox.Show(
                        System.Windows.Application.Current?.MainWindow,
                        "Allow further moves this session without re-asking?", "Move file — Flo",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (allowAll == MessageBoxResult.Yes)
                    {
                        // The flag lives on this registry instance, so every later move_file call
                        // it handles skips both dialogs.
                        _moveFileAllowedThisSession = true;
                    }
                }

                // Actually move.
                try
                {
                    // Missing destination folders are created first so File.Move has somewhere to
                    // land.
                    var destDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        Directory.CreateDirectory(destDir);
                    // File.Move does not overwrite; if the destination appeared after the check
                    // above it throws and the catch reports it.
                    File.Move(full, dest);
                    // The decision is recorded against the original source path, with the
                    // destination as the target.
                    _index.RecordFileDecision(resolved, full, "moved", dest, reason);
                    Logger.Info($"[move_file] {resolved}: '{src}' -> '{dst}' ({reason})");
                    return "Moved " + Path.GetFileName(full) + " → " + dst;
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[move_file] failed: {ex.Message}");
                    return "Couldn't move the file: " + ex.Message;
                }
            }
        };
    }

    /// <summary>
    /// Produces the open tool; all the work, including the checks its description promises, happens
    /// in DoOpenFileInDefaultApp.
    /// </summary>
    private FloTool OpenFileInDefaultApp()
    {
        return new FloTool
        {
            Name = "open_file_in_default_app",
            Description =
                "Launch one file in the user's default Windows application (Word for .docx, Excel for .xlsx, " +
                "Adobe / Edge for .pdf, Photos for .jpg, etc.). Use this when the user says 'open it' / 'open " +
                "the X' / 'oopmaak' / 'show me that file' AFTER a find_file or read_flo_index hit. Same effect " +
                "as the user double-clicking the file in Explorer — no content leaves the machine. " +
                "Returns confirmation + the path opened so the user can audit. Only recognised document, drawing, image, audio, video and saved-email extensions are allowed; executables, scripts and shortcuts are blocked. " +
                "Sensitive HR paths are hard-blocked.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    project_name = new { type = "string", description = "The project the file belongs to (as it appears in Syderio). The tool resolves the project root from this." },
                    relative_path = new { type = "string", description = "Path relative to the project root, forward slashes (e.g. '02 Correspondence/01 Emails/2026-05-15 Eskom servitude.docx'). Get this from a previous find_file / read_flo_index / list_folder call." }
                },
                required = new[] { "project_name", "relative_path" }
            },
            Execute = input => DoOpenFileInDefaultApp(input)
        };
    }
    /// <summary>
    /// Produces the read tool; the handler only forwards the JSON input to DoReadFileContent, which
    /// returns the reply text.
    /// </summary>
    private FloTool ReadFile()
    {
        return new FloTool
        {
            Name = "read_file",
            Description =
                "Read ONE specific file the user has named, so you can summarise / quote / answer questions about its content. " +
                "Use sparingly and only when the user explicitly asks (not 'tell me about Kouga' — that's `read_project_memory`). " +
                "Pass a `relative_path` from the project root. Supported: .md, .txt, .log, .csv, .docx (Word), .pdf. " +
                ".xlsx returns a 'open it manually' notice — coming next. Files over 5 MB are refused; suggest `open_file_in_default_app` instead. " +
                "The first read in a chat session shows the user a confirm card (data leaving the machine); once they OK it, subsequent reads in the same session don't re-prompt. " +
                "The file path is shown in the result header so the user can audit what you read. Sensitive HR paths are hard-blocked.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    project_name = new { type = "string", description = "The project's name as it appears in Syderio." },
                    relative_path = new { type = "string", description = "Path inside the project — forward slashes, no leading slash." }
                },
                required = new[] { "project_name", "relative_path" }
            },
            Execute = input => DoReadFileContent(input)
        };
    }
    /// <summary>
    /// Produces the tool that lists the direct contents of one project folder: subfolders
    /// alphabetically, then up to 80 files newest first.
    /// </summary>
    private FloTool ListFolder()
    {
        return new FloTool
        {
            Name = "list_folder",
            Description =
                "List what's DIRECTLY in one folder — file names + types + dates, no recursion, no contents. " +
                "Files come back NEWEST-FIRST (by the date in the filename — Prilebex names emails '2026-04-14_…'; the modified-time is just the bulk-import date, ignore it). " +
                "The FIRST file listed is the most recent, so for 'what was the last email about?' list the emails/correspondence folder and read the top file. " +
                "Pass a path RELATIVE to a project root (e.g. '07 Construction Phase/06 Diary'). " +
                "For a recursive search across files, use find_file.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    project_name = new { type = "string", description = "The project's name." },
                    relative_path = new { type = "string", description = "Path inside the project — forward slashes. Empty string = project root." }
                },
                required = new[] { "project_name", "relative_path" }
            },
            Execute = async input =>
            {
                await Task.Yield();
                var projInput = input.TryGetProperty("project_name",   out var pi) ? pi.GetString() ?? "" : "";
                var rel       = input.TryGetProperty("relative_path",  out var ri) ? ri.GetString() ?? "" : "";
                // relative_path may be empty, which lists the project root; only the project name
                // is required.
                if (string.IsNullOrWhiteSpace(projInput)) return "Error: project_name is required.";

                var project = ResolveOrError(projInput, out var resolved);
                if (resolved is null) return project;

                // The read-mode root lookup is used because listing changes nothing.
                var projectPath = await ResolveProjectRootPathForReadAsync(resolved);
                if (string.IsNullOrWhiteSpace(projectPath.Path))
                    return projectPath.Error ?? "Project folder for '" + resolved + "' isn't on this PC.";

                // The blank check above guarantees Path is set here.
                var root = projectPath.Path!;
                if (!TryResolveProjectPath(root, rel, true, out var full, out var docsError))
                    return "Path blocked - " + docsError;
                // The sensitive check runs on the resolved full path, so it applies however the
                // relative path was written.
                if (IsSensitivePath(full))
                    return "Blocked — this folder contains Sensitive HR records.";
                if (!Directory.Exists(full))
                    return "Folder not found: " + rel;

                var dir = new DirectoryInfo(full);
                var sb = new StringBuilder();
                // The header echoes the project name and relative path as given, not the resolved
                // disk path.
                sb.AppendLine($"`{resolved}/{rel}`:");
                sb.AppendLine();
                try
                {
                    // Subfolders sort by name ignoring case; those starting 'zz ', sensitive ones
                    // and those IsRedirectingPath flags are left out.
                    foreach (var sub in dir.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        if (sub.Name.StartsWith("zz ", StringComparison.OrdinalIgnoreCase)) continue;
                        if (IsSensitivePath(sub.FullName) || IsRedirectingPath(sub.FullName)) continue;
                        sb.AppendLine($"- 📁 {sub.Name}/");
                    }
                    // Hidden and system files and redirecting entries are dropped before sorting,
                    // so they do not count towards the 80-file cap or the total.
                    var visibleFiles = dir.GetFiles()
                        .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        .Where(f => !IsRedirectingPath(f.FullName))
                        .Select(f => new { f, date = FilenameDateOrModified(f) })
                        .OrderByDescending(x => x.date) // newest first
                        .ToList();
                    var shown = 0;
                    foreach (var x in visibleFiles)
                    {
                        // Stops after 80 entries; the newest-first order means the cut drops the
                        // oldest files.
                        if (shown >= 80) break;
                        var f = x.f;
                        // The label shows the date from the name when present, and otherwise the
                        // last-write date prefixed with 'modified'.
                        var fileDateFromName = FilenameDate(f.Name);
                        var fileDateLabel = fileDateFromName is null
                            ? $"modified {f.LastWriteTime:yyyy-MM-dd}"
                            : fileDateFromName.Value.ToString("yyyy-MM-dd");
                        sb.AppendLine($"- 📄 {f.Name}  ({FormatSize(f.Length)}, {fileDateLabel})");
                        shown++;
                    }
                    // With 120 visible files, 80 are listed and the note reports 80 of 120; with
                    // none, no trailing note is added.
                    if (visibleFiles.Count > 80) sb.AppendLine($"\n… showing the {80} most-recent of {visibleFiles.Count} files. The top of this list is the newest.");
                    else if (visibleFiles.Count > 0) sb.AppendLine("\n(Newest first — the top file is the most recent.)");
                }
                catch (Exception ex) { return "Couldn't read folder (" + ex.Message + ")."; }

                // WithProjectRootNotice receives both the listing and the root lookup result to
                // build the final reply.
                return WithProjectRootNotice(sb.ToString(), projectPath);
            }
        };
    }

}
