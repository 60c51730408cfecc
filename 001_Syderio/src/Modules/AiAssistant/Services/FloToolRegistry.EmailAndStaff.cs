/*
 * Supplies the chat tools for email and staff: an incremental Outlook email archive run, a task
 * draft from the open email, sending email and meeting invites from the user's own Outlook, and a
 * staff directory lookup. It also holds shared helpers for the sensitive-memory check, plural
 * labels, filename dates and Fireflies poll state. Each tool is a FloTool pairing a name, a
 * description and an input schema with an Execute delegate that reads the JSON input and returns
 * reply text. The two send tools follow the same order: read and check the input, show an editable
 * review dialog on the UI thread, then connect a fresh OutlookArchiver on a background thread and
 * send. The staff lookup runs SearchStaffAsync, then ParseStaffDirectoryRows, then
 * FormatStaffDirectoryLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Syderio.Data;
using Syderio.Models;

namespace Syderio.Modules.AiAssistant.Services;

using System.Threading.Tasks;

/// <summary>
/// The callable tools behind Flo's chat.
/// </summary>
public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Content and title are checked together. A null title adds nothing, so only the content is
    /// tested. Blocked words and the credential pattern are both tested against the lowercased
    /// text. A blocked word counts wherever it appears as a substring, even inside a longer word.
    /// </summary>
    internal static bool ContainsSensitiveMemoryContent(string content, string? title = null)
    {
        var value = (content + " " + title).ToLowerInvariant();
        return SensitiveMemoryBlockedWords.Any(value.Contains)
            || SensitiveMemoryCredentialPattern.IsMatch(value);
    }

    // ── Filename-date heuristic ─────────────────────────────────────────
    private static DateTime FilenameDateOrModified(System.IO.FileInfo f)
    {
        // A date parsed from the file name wins. When FilenameDate gives null, the file's last
        // write time in local time is used instead.
        var parsed = FilenameDate(f.Name);
        return parsed ?? f.LastWriteTime;
    }

    /// <summary>
    /// Only the four listed kinds get a display label, and "ncr" is always plural whatever the
    /// count. Any other kind comes back unchanged; for example ("approval", 1) gives "Approval",
    /// and ("other", 3) gives "other".
    /// </summary>
    private static string Pluralise(string kind, int count) => kind switch
    {
        "instruction"  => count == 1 ? "Instruction"  : "Instructions",
        "ncr"          => "NCRs",
        "approval"     => count == 1 ? "Approval"     : "Approvals",
        "planner_task" => count == 1 ? "Planner task" : "Planner tasks",
        _              => kind,
    };
    // ── Email archive: run the archiver on demand ───────────────────────
    //
    // Archives NEW emails out of Outlook into the mapped project folders.
    // Incremental only — NOT the full server re-pull, which is a per-project
    // button under Settings → Email backup.
    //
    // Optional `project_name` limits it to one project; without it every project
    // linked on THIS machine gets the incremental run. A named project must
    // resolve to a verified root folder and have at least one email link on
    // this PC, otherwise nothing is archived and the user is told why.
    private FloTool RunEmailArchive()
    {
        // Execute reads the app and its database only when the tool runs, not when the tool is
        // built.
        return new FloTool
        {
            Name = "run_email_archive",
            Description = "Run the email archive now — copy NEW emails out of Outlook into the project folders on disk. Use when the user says 'back up my emails' / 'archive emails now' / 'pull in the latest emails' / 'Flo, run the email backup' (optionally 'for <project>'). Optional `project_name` limits it to ONE project; without it, archives every project linked on this PC. This is the QUICK incremental run (only new emails since the last archive) — NOT the full server re-pull (that's the per-project Force pull button under Settings → Email backup, which can be huge). Needs Outlook open.",
            InputSchema = new { type = "object", properties = new { project_name = new { type = "string", description = "Optional — archive only this project. Omit to archive all linked projects on this PC." } } },
            Execute = async (input) =>
            {
                // This check runs on every call, so a call made before the local store exists gets
                // a retry message instead of an exception.
                if (Application.Current is not App app || app.Database is not { } db)
                    return "The local store isn't ready yet — try again in a moment.";

                string? projectFilter = null;
                // A missing, non-string or blank project_name counts as no filter, so the run
                // covers every linked project.
                if (input.TryGetProperty("project_name", out var pn)
                    && pn.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(pn.GetString()))
                {
                    // ResolveOrError returns the reply text. A null canonical name means the name
                    // did not resolve, and that text goes straight back to the user. On success
                    // the canonical name, not the typed one, becomes the filter.
                    var resolved = ResolveOrError(pn.GetString()!, out var canonical);
                    if (canonical == null) return resolved;
                    projectFilter = canonical;
                }

                List<FolderMapping>? scope = null;
                if (projectFilter != null)
                {
                    // If the root path is empty, the tool stops before anything is archived. It
                    // uses the resolver's own error when there is one, otherwise a fallback
                    // message.
                    var scopedRoot = await ResolveProjectRootPathForWriteAsync(projectFilter);
                    if (string.IsNullOrWhiteSpace(scopedRoot.Path))
                        return scopedRoot.Error ?? "I cannot verify the current folder for '" + projectFilter + "', so no email was archived.";
                    var root = scopedRoot.Path!;
                    // Only usable mappings are considered: mapped, not orphaned, not ignored, and
                    // with a disk path.
                    var mine = db.GetAllFolderMappings()
                        .Where(m => m.IsMapped && !m.IsOrphan && !m.IsIgnored && !string.IsNullOrWhiteSpace(m.DiskPath))
                        .ToList();
                    // Keeps the mappings whose disk path is the project root itself or lies inside
                    // it. With root C:\Jobs\A, a mapping at C:\Jobs\A\Mail is kept and one at
                    // C:\Jobs\B is dropped.
                    scope = mine.Where(m => Syderio.Modules.EmailArchive.Services.EmailProjectLinkAudit
                                .IsPathAtOrUnder(root, m.DiskPath)).ToList();
                    if (scope.Count == 0)
                        return "\"" + projectFilter + "\" doesn't have an email link set up on this PC yet, " +
                               "so there's nothing to archive. Set it up under Settings → Email backup → " +
                               "Set up email link.";
                }

                // Without a project name, scope and projectFilter are both still null here. The
                // run service's message is returned to the user unchanged.
                var result = await Syderio.Modules.EmailArchive.Services.EmailArchiveRunService
                    .RunAsync(db, scope, projectFilter);
                return result.Message;
            }
        };
    }

    // ── Email drafter: turn the open/selected Outlook email into a task ──
    //
    // Reads whichever email the user has open or selected in Outlook and DRAFTS
    // a planner task from it (subject → title, body → note, best-match project,
    // due date if one's mentioned).
    //
    // DRAFT ONLY — this tool NEVER creates anything. Flo shows the draft and asks
    // to confirm/tweak; only then does it call create_planner_task.
    //
    //   "Flo, make a task from this email"        ← with an email open in Outlook
    //   "Flo, add the email I'm reading to my planner"
    private FloTool DraftTaskFromOpenEmail()
    {
        // Takes no arguments. Execute discards the input element and leaves all the work to
        // ExecuteDraftTaskFromEmailToolAsync.
        return new FloTool
        {
            Name = "draft_task_from_open_email",
            Description = "Read the email the user currently has OPEN or SELECTED in Outlook and DRAFT a planner task from it (title, best-match project, due date, note). Use when the user says 'make a task from this email' / 'add this email to my planner' / 'turn this email into a task'. This only DRAFTS — it does NOT create the task. Present the draft, let the user confirm or tweak it, THEN call `create_planner_task` with the final values to actually create it. If Outlook isn't open or nothing is selected, it says so — pass that straight on to the user.",
            InputSchema = new { type = "object", properties = new { }, required = Array.Empty<string>() },
            Execute = _ => ExecuteDraftTaskFromEmailToolAsync()
        };
    }

    // ── Email sender: Flo sends email FROM THE USER'S OWN OUTLOOK ACCOUNT ──
    //
    // "email a colleague and ask how the order went" — Flo drafts the message and
    // this tool sends it via OutlookArchiver. Delivered mail lands in the user's
    // own Sent Items.
    //
    // It enforces a confirm step itself: it opens a review dialog (To / Subject /
    // Message, all editable) and only sends when the user clicks Send — a
    // prompt-injected document can't make Flo mail an arbitrary recipient. The
    // recipient may be an address or a NAME resolved against the staff directory.
    private FloTool SendEmail()
    {
        // Order matters here: resolve the recipient, confirm Outlook is running, show the review
        // dialog, and only then connect and send.
        return new FloTool
        {
            Name = "send_email",
            Description = "Send an email on the user's behalf FROM THEIR OWN OUTLOOK ACCOUNT (it lands in their Sent Items and comes from their real address). Use when the user says 'send an email to X', 'email X and ask…', 'reply to …', 'let X know that …'. **You CAN send email — never tell the user you can't.** Draft a clear subject and a COMPLETE message body (greeting + sign-off) first, then call this. A review dialog pops with To / Subject / Message (all editable) — the user checks it and clicks Send; nothing is sent until they do. For the recipient pass an email address if you know it, otherwise the person's NAME and Outlook resolves it against the company address book. **If the user says 'send me' / 'email me' / 'me' / 'my email', the recipient is the CURRENT USER you're chatting with (shown in the live context) — their OWN address; use find_staff on their name to get it. NEVER send a 'send me' to the company owner or a project contact just because their name is prominent in the project.** If Outlook isn't open, the tool says so — pass that on.",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    to = new { type = "string", description = "Recipient — an email address, or a person's name for Outlook to resolve (e.g. 'Sam Carter')." },
                    subject = new { type = "string", description = "Email subject line." },
                    body = new { type = "string", description = "The full message body, ready to send (plain text). Include a greeting and a sign-off." },
                    cc = new { type = "string", description = "Optional Cc recipient(s) — email(s) or name(s), comma-separated." }
                },
                required = new[] { "to", "subject", "body" }
            },
            Execute = async (input) =>
            {
                // A missing property or a JSON null becomes an empty string. Cc is kept only when
                // it is a JSON string; otherwise it is null.
                var to = input.TryGetProperty("to", out var T) ? (T.GetString() ?? "") : "";
                var subject = input.TryGetProperty("subject", out var S) ? (S.GetString() ?? "") : "";
                var body = input.TryGetProperty("body", out var B) ? (B.GetString() ?? "") : "";
                var cc = input.TryGetProperty("cc", out var C) && C.ValueKind == JsonValueKind.String ? C.GetString() : null;
                // Only the recipient is required at this point. A blank subject or body still
                // reaches the dialog, where the user can fill it in.
                if (string.IsNullOrWhiteSpace(to)) return "Error: a recipient is required.";

                // With a negative count or more than one match, the fourth tuple element is
                // returned as the reply unchanged, and no dialog opens.
                var (email, label, directMatches, staffList) = await ResolveRecipientAsync(to);
                if (directMatches < 0)
                    return staffList;
                if (directMatches > 1)
                    return staffList;
                // One directory match for a plain name (no '@') but with no email recorded ends
                // here. The person is named using the part of the label before its address.
                if (directMatches == 1 && !to.Contains('@') && string.IsNullOrWhiteSpace(email))
                    return "I found " + RecipientNameFromLabel(label)
                        + " in the active staff directory, but that record has no email address. Nothing was sent. Add the person's email to the directory or give me the address directly.";
                // The dialog's To field is prefilled with the resolved label, not the text the
                // model passed.
                var toForDialog = label;
                // Outlook is checked before the dialog, so the user never edits a message that
                // cannot be sent.
                if (!Syderio.Services.OutlookArchiver.IsOutlookRunning())
                    return "Open Outlook first — I send from your Outlook account so the email comes from you.";

                // CONFIRM: show the draft in an editable dialog and only send when the
                // user clicks Send. Nothing leaves until a human has reviewed the
                // recipient, subject and full body.
                bool send = false;
                // The final values start as the drafted ones and are replaced only when the dialog
                // returns true.
                string finalTo = toForDialog;
                string finalCc = cc ?? "";
                string finalSubject = subject, finalBody = body;
                // WPF windows must be created and shown on the dispatcher thread. Awaiting
                // InvokeAsync ensures send and the final values are set before they are read
                // below.
                await Application.Current!.Dispatcher.InvokeAsync(() =>
                {
                    var dlg = new Syderio.Modules.AiAssistant.Views.SendEmailDialog(toForDialog, cc, subject, body)
                    {
                        Owner = Application.Current?.MainWindow
                    };
                    // ShowDialog returns a nullable bool. Only true counts, so closing or
                    // cancelling leaves send false.
                    if (dlg.ShowDialog() == true)
                    {
                        send = true; finalTo = dlg.To; finalCc = dlg.Cc; finalSubject = dlg.Subject; finalBody = dlg.Body;
                    }
                });
                if (!send) return "Okay — I didn't send it.";

                // The database is needed only for the actual send, so it is fetched after the user
                // confirms.
                if (Application.Current is not App capp || capp.Database is not { } cdb)
                    return "I couldn't send — the app isn't fully started.";
                try
                {
                    // Task.Run keeps the connect and send off the UI thread. The archiver is
                    // disposed when the lambda ends, and launchIfNotRunning false means Outlook is
                    // never started here.
                    var outcome = await Task.Run(() =>
                    {
                        using var archiver = new Syderio.Services.OutlookArchiver(cdb);
                        archiver.Connect(launchIfNotRunning: false);
                        // A Cc that the user cleared in the dialog is passed as null, not as an
                        // empty string.
                        return archiver.SendMail(
                            finalTo, string.IsNullOrWhiteSpace(finalCc) ? null : finalCc,
                            finalSubject, finalBody);
                    });
                    // The reply reports outcome.ResolvedTo, the address the send actually used,
                    // which may differ from the name typed in the dialog.
                    return outcome.Ok
                        ? "✓ Sent to " + outcome.ResolvedTo + ". It's in your Outlook Sent Items."
                        : "Couldn't send: " + outcome.Message;
                }
                catch (System.Exception ex) { Syderio.Helpers.Logger.Warn("[send_email] " + ex.Message); return "Couldn't send the email — " + ex.Message; }
            }
        };
    }

    // ── send_meeting_invite: set up a meeting (Teams or normal) from chat ─────
    //
    // "set up a meeting with a colleague at 15:00 on Friday" — Flo drafts the
    // subject, a real date-time, a length, and who to invite. Whether people join
    // from a TEAMS LINK or sit IN-PERSON follows `online_mode`; when Flo leaves it
    // open, a venue implies in-person, otherwise the attendee count decides.
    // Nothing is sent until the user confirms the review dialog.
    private FloTool SendMeetingInvite()
    {
        // Same confirm-then-send shape as send_email, plus the rules that choose between an online
        // and an in-person meeting.
        return new FloTool
        {
            Name = "send_meeting_invite",
            Description = "Set up a meeting, personal appointment, or calendar reminder in the user's OWN Outlook / Microsoft 365 calendar. Use when the user says 'set up a meeting', 'invite X to a meeting', 'schedule a call', 'send a Teams invite', 'set a reminder', or 'remind me to go somewhere'. For a personal appointment/reminder, leave attendees blank and use online_mode='in_person' so it is saved privately without sending an invite. Convert any relative date/time ('Friday 2pm', 'tomorrow at 10') to a real date-time using today's date. Resolve attendee names to addresses first (find_staff). WORK OUT and fill the LOCATION (where it's held) and the REMINDER lead time from the request — do NOT just default to a Teams meeting when the user named a venue. If the user already has a Teams/Zoom link, pass online_mode='link' + meeting_link so the invite uses THAT link instead of creating a new one. A review dialog pops (subject / when / attendees / type / location / reminder / agenda) for the user to check and click Send — nothing sends until they do. With Microsoft 365 connected, a 'teams' meeting gets a REAL join link; otherwise it goes via Outlook. Report exactly what the tool returns (including the join link when present).",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    subject     = new { type = "string", description = "Meeting title." },
                    start       = new { type = "string", description = "When, as 'YYYY-MM-DD HH:mm'. Convert relative phrases ('Friday', 'tomorrow at 10') to an EXACT date using TODAY's date from the live context, and DOUBLE-CHECK the weekday matches what the user said (e.g. if today is Thursday 4 June 2026, 'Friday' = 2026-06-05, not 06-06). Getting the weekday/date right matters." },
                    duration_minutes = new { type = "integer", description = "Length of the meeting in MINUTES (default 30; e.g. 60 = one hour, 90 = an hour and a half). A single meeting — do NOT span multiple days." },
                    attendees   = new { type = "string", description = "Who to invite - names or emails, separated by ; or ,. Leave blank for a private calendar appointment/reminder." },
                    location      = new { type = "string", description = "WHERE it's held — a room or address ('Boardroom', 'Prilebex office', 'Kouga site'). Work this out from the request and fill it in. Leave blank ONLY for a purely online meeting." },
                    online_mode   = new { type = "string", description = "How people join: 'teams' = create a NEW Teams meeting + link (use for an online/Teams call, or when no venue is given); 'in_person' = a physical location only, NO online link (use when the user gives a venue); 'link' = use an EXISTING link the user supplied (put it in meeting_link). Don't default to 'teams' when a venue was named." },
                    meeting_link  = new { type = "string", description = "An existing Teams/Zoom/Meet join link to use as-is — only when online_mode='link'." },
                    reminder_minutes = new { type = "integer", description = "How long BEFORE the start to remind the user, in minutes (15 = quarter hour, 60 = an hour, 1440 = a day). Set it from what they say ('remind me an hour before' = 60); default 15 if unspecified. 0 = no reminder." },
                    agenda        = new { type = "string", description = "Optional agenda / notes." }
                },
                required = new[] { "subject", "start" }
            },
            Execute = async (input) =>
            {
                // Subject and start default to empty strings. Attendees and agenda stay null when
                // they are absent.
                var subject   = input.TryGetProperty("subject", out var S)    ? (S.GetString()  ?? "") : "";
                var startText = input.TryGetProperty("start", out var T)      ? (T.GetString()  ?? "") : "";
                // The duration is clamped to 5 to 720 minutes: 0 becomes 5, 1000 becomes 720, and
                // a missing or non-number value gives 30.
                var durMin    = input.TryGetProperty("duration_minutes", out var D) && D.ValueKind == JsonValueKind.Number
                                ? Math.Max(5, Math.Min(720, D.GetInt32())) : 30;   // clamped: 5 min … 12 h (one meeting, no multi-day)
                var people    = input.TryGetProperty("attendees", out var A)  ? A.GetString()  : null;
                var agenda    = input.TryGetProperty("agenda", out var G)     ? G.GetString()  : null;

                var location  = input.TryGetProperty("location", out var L) && L.ValueKind == JsonValueKind.String ? L.GetString() : null;
                // The mode token is lowercased, so "Teams" counts as "teams". "link", or any other
                // token, decides nothing by itself; only a non-blank meeting_link turns the
                // meeting online.
                var onlineTok = input.TryGetProperty("online_mode", out var O) && O.ValueKind == JsonValueKind.String ? (O.GetString() ?? "").ToLowerInvariant() : "";
                var meetingLink = input.TryGetProperty("meeting_link", out var M) && M.ValueKind == JsonValueKind.String ? M.GetString() : null;
                // online flag: explicit "in_person" → off regardless; "teams" OR a supplied
                // link → ON; else it is decided from the request below.
                bool? online = onlineTok == "in_person" ? false
                             : (onlineTok == "teams" || !string.IsNullOrWhiteSpace(meetingLink)) ? true
                             : (bool?)null;

                // Reminder lead time before the meeting, in minutes (default 15).
                // 0 = no reminder.
                int reminderMin = 15;
                // The reminder is clamped to 0 to 43200 minutes (60 × 24 × 30). For example, 90000
                // becomes 43200 and -5 becomes 0.
                if (input.TryGetProperty("reminder_minutes", out var Rm) && Rm.ValueKind == JsonValueKind.Number)
                    reminderMin = Math.Max(0, Math.Min(60 * 24 * 30, Rm.GetInt32()));   // up to a month out

                // Checks run only after every field has been read, so a missing title is reported
                // before any date error.
                if (string.IsNullOrWhiteSpace(subject)) return "Error: a meeting title is required.";
                // Parsing uses the invariant culture and exact formats. A single-digit hour is
                // accepted, a date with no time parses to midnight, and any extra text fails.
                if (!DateTime.TryParseExact(startText.Trim(), new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "yyyy-MM-dd" },
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var start))
                    return "Error: give me a start as 'YYYY-MM-DD HH:mm' (e.g. 2026-06-05 15:00) — I work out the date from the weekday. If you also named a venue, online=false.";
                // If Flo didn't decide: a venue means IN-PERSON; otherwise
                // no location + one attendee → online, else in-person.
                if (online == null)
                {
                    // This runs only when the mode is still undecided. A named venue makes the
                    // meeting in-person; otherwise the attendee count and ShouldBeOnlineMeeting
                    // decide.
                    var venueGiven = !string.IsNullOrWhiteSpace(location);
                    if (venueGiven)
                        online = false;
                    else
                    {
                        // Attendees are split on ';', ',' and newlines, and blank pieces are
                        // dropped. For example, "a; b,\n c" counts 3, and a null list counts 0.
                        int attCount = (people ?? "").Split(new[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                                     .Select(p => p.Trim()).Where(p => p.Length > 0).Count();
                        online = Syderio.Services.OutlookArchiver.ShouldBeOnlineMeeting(location, attCount);
                    }
                }

                // The guided invite body: action first, then grouped meeting details.
                string bodyText = Syderio.Services.MeetingInviteGuide.BuildInviteBody(
                    meetingLocation: location, meetingLink: meetingLink, includeOnlineLink: online == true);

                // The dialog outcome is captured in the same way as in send_email.
                bool send = false;
                string finalSubject = subject, finalBody = bodyText;
                DateTime finalStart = start;
                int finalDurMin = durMin, finalReminderMin = reminderMin;
                await Application.Current!.Dispatcher.InvokeAsync(() =>
                {
                    // The dialog receives online == true, so it sees a plain bool even though
                    // online is nullable.
                    var dlg = new Syderio.Modules.AiAssistant.Views.SendMeetingInviteDialog(
                            subject, start, durMin, people, bodyText, online == true, reminderMin)
                        { Owner = Application.Current?.MainWindow };
                    if (dlg.ShowDialog() == true)
                    {
                        // Only the title, start, duration, body and reminder are read back. The
                        // attendees, location, online flag and link passed to the send below come
                        // from the request.
                        send = true; finalSubject = dlg.EventTitle; finalStart = dlg.StartAt;
                        finalDurMin = dlg.DurationMinutes; finalBody = dlg.Body; finalReminderMin = dlg.ReminderMinutes;
                    }
                });
                if (!send) return "Okay — I didn't send the invite.";

                // As in send_email, the database is fetched only after the user confirms.
                if (Application.Current is not App capp || capp.Database is not { } cdb)
                    return "I couldn't send — the app isn't fully started.";
                try
                {
                    var outcome = await Task.Run(() =>
                    {
                        // Like send_email, the send creates and disposes its own archiver.
                        using var archiver = new Syderio.Services.OutlookArchiver(cdb);
                        archiver.Connect(launchIfNotRunning: false);
                        // online already has a value by this point. The no-op callback is passed
                        // as a completed task.
                        return archiver.SendMeetingInvite(
                            finalSubject, finalStart, people, finalDurMin, finalBody,
                            online ?? Syderio.Services.OutlookArchiver.ShouldBeOnlineMeeting(location, 0),
                            location, () => Task.CompletedTask, finalReminderMin, meetingLink);
                    });
                    // Success chooses between a tick prefix and a "Couldn't send" prefix around
                    // the archiver's own message.
                    return outcome.Success ? "✓ " + outcome.Message : "Couldn't send: " + outcome.Message;
                }
                catch (System.Exception ex) { Syderio.Helpers.Logger.Warn("[send_meeting_invite] " + ex.Message); return "Couldn't send the invite — " + ex.Message; }
            }
        };
    }

    // Validates the staff directory response strictly: a list of at most `limit`
    // objects, each with exactly the selected directory fields, confirmed active,
    // matching the search and not duplicated. Anything else is rejected.
    internal static IReadOnlyList<StaffDirectoryRow> ParseStaffDirectoryRows(string json, string query, int limit)
    {
        // A parse failure is rethrown as InvalidDataException, so callers see one exception type
        // for every kind of rejection.
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new System.IO.InvalidDataException("The staff directory response is malformed JSON.", ex);
        }

        // The document is disposed once all rows have been copied into plain strings.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                throw new System.IO.InvalidDataException("The staff directory response is not a list.");
            // A limit of zero or less is treated as 1. With limit 8, a response of nine rows is
            // rejected outright rather than trimmed.
            var maxRows = Math.Max(1, limit);
            if (root.GetArrayLength() > maxRows)
                throw new System.IO.InvalidDataException("The staff directory returned more rows than requested.");

            // A null or blank query skips the per-row search check below.
            var needle = (query ?? "").Trim();
            var rows = new List<StaffDirectoryRow>();
            // Identities are compared without regard to case, so two emails that differ only in
            // case count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rowNumber = 0;
            foreach (var item in root.EnumerateArray())
            {
                rowNumber++;
                if (item.ValueKind != JsonValueKind.Object)
                    throw new System.IO.InvalidDataException($"Staff directory row {rowNumber} is not an object.");

                // Every row must carry exactly these six fields and nothing else.
                string[] selected = ["name", "email", "job_title", "department", "phone", "active"];
                var properties = item.EnumerateObject().ToList();
                // The count and name check rejects extra or unknown fields. The loop below catches
                // a repeated field standing in for a missing one; for example, "name" twice with
                // no "phone" passes this check but fails the loop.
                if (properties.Count != selected.Length
                    || properties.Any(property => !selected.Contains(property.Name, StringComparer.Ordinal)))
                    throw new System.IO.InvalidDataException($"Staff directory row {rowNumber} does not have the expected fields.");
                foreach (var key in selected)
                {
                    if (!item.TryGetProperty(key, out _))
                        throw new System.IO.InvalidDataException($"Staff directory row {rowNumber} is missing {key}.");
                }

                // Only the JSON literal true is accepted, so a "true" string, 1, or null rejects
                // the whole response.
                if (item.GetProperty("active").ValueKind != JsonValueKind.True)
                    throw new System.IO.InvalidDataException($"Staff directory row {rowNumber} is not a confirmed active staff row.");

                // The name must be a non-blank string. The other four fields may be null, which
                // becomes "", but any other non-string value is rejected.
                var name = RequiredString(item, "name", rowNumber);
                var email = OptionalString(item, "email", rowNumber);
                var role = OptionalString(item, "job_title", rowNumber);
                var department = OptionalString(item, "department", rowNumber);
                var phone = OptionalString(item, "phone", rowNumber);

                // With query "car", a row passes if its name or its email contains "car" in any
                // case.
                if (needle.Length > 0
                    && name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0
                    && email.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                    throw new System.IO.InvalidDataException($"Staff directory row {rowNumber} does not match the requested search.");

                // A row with an email is keyed by that email, and one without is keyed by its
                // name. Two rows both named X with no email count as a duplicate.
                var identity = string.IsNullOrWhiteSpace(email) ? "name:" + name : "email:" + email;
                if (!seen.Add(identity))
                    throw new System.IO.InvalidDataException($"The staff directory returned duplicate staff row {rowNumber}.");

                rows.Add(new StaffDirectoryRow(name, email, role, department, phone));
            }
            return rows;
        }

        // Returns the trimmed text; a non-string or blank value throws.
        static string RequiredString(JsonElement item, string key, int rowNumber)
        {
            var value = item.GetProperty(key);
            if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
                throw new System.IO.InvalidDataException($"Staff directory row {rowNumber} has an invalid {key}.");
            return value.GetString()!.Trim();
        }

        // Null becomes "", and a string is trimmed. A blank string is allowed here, unlike in
        // RequiredString.
        static string OptionalString(JsonElement item, string key, int rowNumber)
        {
            var value = item.GetProperty(key);
            if (value.ValueKind == JsonValueKind.Null)
                return "";
            if (value.ValueKind != JsonValueKind.String)
                throw new System.IO.InvalidDataException($"Staff directory row {rowNumber} has an invalid {key}.");
            return value.GetString()?.Trim() ?? "";
        }
    }

    /// <summary>
    /// Optional parts are left out when blank. For example, name X, role R, no department, no email
    /// and no phone gives "- X - R: no email address recorded".
    /// </summary>
    internal static string FormatStaffDirectoryLine(string name, string email, string role, string department, string phone)
    {
        var roleText = string.IsNullOrWhiteSpace(role) ? "" : " - " + role;
        var departmentText = string.IsNullOrWhiteSpace(department) ? "" : ", " + department;
        var phoneText = string.IsNullOrWhiteSpace(phone) ? "" : " | " + phone;
        var emailText = string.IsNullOrWhiteSpace(email) ? "no email address recorded" : email;
        return $"- {name}{roleText}{departmentText}: {emailText}{phoneText}";
    }

    /// <summary>
    /// Cuts at the first " &lt;". "X &lt;x@y&gt;" gives "X", while a label with no " &lt;", or one
    /// that starts with it, comes back whole.
    /// </summary>
    private static string RecipientNameFromLabel(string label)
    {
        var cut = label.IndexOf(" <", StringComparison.Ordinal);
        if (cut <= 0) return label;
        return label.Substring(0, cut);
    }

    // Reads ONLY the directory columns of the active staff rows; the search text
    // is stripped of filter syntax and URL-escaped before it goes into the query.
    private async Task<StaffSearchOutcome> SearchStaffAsync(string query, int limit = 8)
    {
        // Every failure is returned as a Failed outcome instead of thrown. That includes parse
        // rejections, which are logged and shown as a generic retry message.
        var hits = new List<StaffHit>();
        try
        {
            var supabase = (Application.Current as App)?.Supabase;
            // Without a signed-in client no request is made, and the reply says why.
            if (supabase == null || !supabase.IsSignedIn)
                return StaffSearchOutcome.Failed("I couldn't check the company directory because Syderio is not signed in.");

            // The authenticated HTTP client and the response are both disposed at the end of the
            // try block.
            using var http = supabase.CreateAuthenticatedHttp();
            var safeLimit = Math.Max(1, limit);
            // Only the six directory columns are selected, only active rows are returned, ordered
            // by name, with the row count capped at safeLimit.
            var url = "/rest/v1/staff"
                + $"?select=name,email,job_title,department,phone,active&active=eq.true&order=name&limit={safeLimit}";
            // Commas, brackets and asterisks are replaced by spaces, because they would otherwise
            // act as filter syntax. For example, "smith, (j)*" becomes "smith   j".
            var qSafe = (query ?? "").Trim().Replace(",", " ").Replace("(", " ").Replace(")", " ").Replace("*", " ").Trim();
            // The or=(...) filter does a case-insensitive substring match on name or email, with *
            // as the wildcard. An empty cleaned query leaves it out, so the first rows by name
            // come back.
            if (qSafe.Length > 0)
                url += $"&or=(name.ilike.*{Uri.EscapeDataString(qSafe)}*,email.ilike.*{Uri.EscapeDataString(qSafe)}*)";

            using var resp = await http.GetAsync(url);
            // A non-success status is reported with its numeric code.
            if (!resp.IsSuccessStatusCode)
                return StaffSearchOutcome.Failed($"I couldn't check the company directory (server returned {(int)resp.StatusCode}). Please try again.");

            // The rows are validated against the cleaned query and safeLimit, the same values sent
            // to the server, so its matches are not rejected because of characters that were
            // stripped.
            foreach (var row in ParseStaffDirectoryRows(await resp.Content.ReadAsStringAsync(), qSafe, safeLimit))
                hits.Add(new StaffHit(row.Name, row.Email, row.Role, row.Department, row.Phone));
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[find_staff] " + ex.Message);
            return StaffSearchOutcome.Failed("I couldn't check the company directory right now. Please try again.");
        }
        return StaffSearchOutcome.Completed(hits);
    }

    // ── find_staff: colleague contact lookup from the staff directory ────────
    //
    // Resolves a NAME (or email) to contact details (name / email / role /
    // department / phone) from the `staff` table — typically so Flo can then
    // email the person via `send_email`.
    //
    // SECURITY — only directory fields are selected (active / name / email /
    // job_title / department / phone), so this tool cannot return anything else;
    // the read boundary is the column list.
    private FloTool FindStaff()
    {
        // The tool returns only the lines from FormatStaffDirectoryLine, so a reply can never show
        // fields the search did not select.
        return new FloTool
        {
            Name = "find_staff",
            Description = "Look up a colleague's contact details (name, email, role, department, phone) from the company staff DIRECTORY. Use to get someone's email before emailing them, or when the user asks 'what's X's email / number?'. Returns the matches; 2+ → tell the user and ask which; none → say so. This reads ONLY directory fields — it can NEVER see salaries, banking, ID numbers or any sensitive HR data (owner-locked).",
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    query = new { type = "string", description = "A name (first name / surname / partial) to search for." }
                },
                required = new[] { "query" }
            },
            Execute = async (input) =>
            {
                // A missing or null query becomes empty and is rejected before any request is
                // made.
                var q = input.TryGetProperty("query", out var Q) ? (Q.GetString() ?? "") : "";
                if (string.IsNullOrWhiteSpace(q)) return "Error: a name to search for is required.";

                // Searches for at most eight matches. A failed search's own error text is passed
                // on as the reply.
                var staff = await SearchStaffAsync(q, 8);
                if (!staff.Success) return staff.Error;
                var list = staff.Hits;
                if (list.Count == 0) return "No active staff member matches \"" + q + "\" in the company directory.";
                var res = new System.Text.StringBuilder();
                // The reply is a count header followed by one formatted line per match.
                res.AppendLine($"{list.Count} match(es) for \"{q}\":");
                foreach (var h in list)
                    res.AppendLine(FormatStaffDirectoryLine(h.Name, h.Email, h.Role, h.Department, h.Phone));
                return res.ToString();
            }
        };
    }

    /// <summary>
    /// Returns false with a message when the database is null or a read throws. On success every
    /// field is filled in, using empty text for settings that are missing.
    /// </summary>
    internal static bool TryReadFirefliesPollState(
        SyderioDatabase? db,
        out FirefliesPollState state,
        out string? error)
    {
        // state is set before any return, so the out value is always usable, even on failure.
        state = new FirefliesPollState("", "", "", "", "");
        if (db == null)
        {
            error = "Flo's local database is unavailable, so the Fireflies poll history could not be checked.";
            return false;
        }

        try
        {
            // Five separate settings are read; each missing one becomes "".
            state = new FirefliesPollState(
                db.GetSetting("Fireflies.LastPollAt") ?? "",
                db.GetSetting("Fireflies.LastPollResult") ?? "",
                db.GetSetting("Fireflies.LastPollError") ?? "",
                db.GetSetting("Fireflies.LastSeenMeetingDateUtc") ?? "",
                db.GetSetting("Fireflies.LastImportedTitle") ?? "");
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = "Flo's local database could not be read, so the Fireflies poll history is unknown: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Merges meeting ids from the pending folder with ids taken from the in-memory attachment ids.
    /// The result is marked complete only when both sources were read in full.
    /// </summary>
    internal static FirefliesPendingState ReadFirefliesPendingState(
        string pendingDirectory,
        IEnumerable<string>? inMemoryAttachmentIds)
    {
        // A partial listing still contributes its ids; the failure is recorded as a warning below.
        var complete = FirefliesImporterWorker.TryListPendingMeetingIds(
            pendingDirectory,
            out var durable,
            out var durableError);

        // Ids are compared without regard to case, so the same meeting found in both sources is
        // counted once.
        var ids = new HashSet<string>(durable, StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        // When the listing was incomplete, its own error text is used if there is one, otherwise a
        // general message.
        if (!complete)
            warnings.Add(string.IsNullOrWhiteSpace(durableError)
                ? "The protected pending folder could not be checked completely."
                : durableError.Trim());

        if (inMemoryAttachmentIds != null)
        {
            try
            {
                foreach (var id in inMemoryAttachmentIds)
                {
                    // Only ids with the "fireflies-" prefix count, matched in any case.
                    // "fireflies- abc " yields "abc", and a bare "fireflies-" yields nothing.
                    if (string.IsNullOrWhiteSpace(id) ||
                        !id.StartsWith("fireflies-", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var meetingId = id["fireflies-".Length..].Trim();
                    if (!string.IsNullOrWhiteSpace(meetingId))
                        ids.Add(meetingId);
                }
            }
            catch (Exception ex)
            {
                warnings.Add("The in-memory Fireflies queue could not be checked completely: " + ex.Message);
            }
        }

        // Any warning makes the state incomplete, and all warnings are joined into one message;
        // with no warnings the message is null.
        return new FirefliesPendingState(
            ids,
            warnings.Count == 0,
            warnings.Count == 0 ? null : string.Join(" ", warnings));
    }
}
