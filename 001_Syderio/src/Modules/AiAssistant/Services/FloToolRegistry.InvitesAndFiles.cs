/*
 * Implements several of Flo's assistant tools: sending a meeting invite or personal calendar
 * entry, opening a project file in its default application, reading a project file's text, and
 * searching the local file index by path. The invite tool resolves attendees, shows a review
 * dialog on the UI thread, and then creates the item through GraphMeetingService when Microsoft
 * 365 is connected, or through OutlookArchiver otherwise. The open and read tools run the same
 * chain of checks: resolve the project, resolve its root folder, confine the relative path under
 * that root, refuse sensitive paths, and confirm the file exists. Reading also shares the session
 * flag _readFileConfirmedThisSession, so one Yes covers later reads in the same chat. Every tool
 * reports failures as user-facing strings instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public sealed partial class FloToolRegistry
{
    // ── File-opening guardrails (open_file_in_default_app) ──
    // Flo may OPEN documents, Word/Excel/PowerPoint, PDFs, DWG/DXF drawings,
    // images, audio/video, and e-mail .eml / .msg files.  It files ONLY into
    // the fixed purposes below.
    private static readonly HashSet<string> SafeFilingPurposes = new(StringComparer.OrdinalIgnoreCase)
    {
        "meetings", "meeting_recordings",
        "emails", "correspondence", "letters", "reports", "drawings",
        "diary", "voice_notes", "instructions", "ncrs", "approvals",
        "photos_site", "invoices", "project_admin", "programme",
        "logsheets", "livestock",
    };

    /// <summary>
    /// Entries keep the leading dot, which is the form Path.GetExtension returns, and compare
    /// case-insensitively, so ".PDF" matches ".pdf".
    /// </summary>
    private static readonly HashSet<string> SafeOpenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // Documents / text
        ".txt", ".md", ".log", ".csv", ".rtf",
        // Microsoft Office
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        // PDF
        ".pdf",
        // CAD drawings
        ".dwg", ".dxf",
        // Images
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp",
        // Audio
        ".mp3", ".wav", ".m4a", ".aac", ".flac",
        // Video
        ".mp4", ".mov", ".avi", ".mkv",
        // E-mail
        ".eml", ".msg",
    };

    // Reads a leading yyyy-MM-dd off a filename.
    private static readonly Regex _leadingDate = new(
        @"^\s*(\d{4})[-_\.]?(\d{2})[-_\.]?(\d{2})", RegexOptions.Compiled);

    // Words/phrases Flo must NEVER store in memory — no salaries, banking,
    // personal ID/medical, health or HR sensitive data.
    private static readonly string[] SensitiveMemoryBlockedWords =
    {
        "salary", "salaris", "bank account", "banking", "account number", "wage", "loon",
        "payslip", "salary increase", "pay increase", "salarisverhoging", "bonus",
        "disciplinary", "medical", "health condition", "diagnosis", "medication",
        "identity number", "id number", "passport", "tax number", "home address",
        "residential address", "date of birth", "driver's licence", "drivers licence",
        "credit card", "debit card", "card number", "account password", "login password",
        "private key", "secret key", "client secret", "access token", "refresh token",
        "bearer token", "api key", "api-key", "authentication token", "security answer",
        "security question", "hiv", "aids", "cancer", "disability", "mental health",
        "depression", "pregnancy"
    };

    /// <summary>
    /// The first alternative matches whole credential words, with optional separators, so "api_key"
    /// and "access token" both hit. A bare "pin" counts only when "is", ":", "=", "code", "number"
    /// or a digit follows it. For example, "my pin is 4321" matches, while "pin the drawing" and
    /// "spinning" do not.
    /// </summary>
    private static readonly Regex SensitiveMemoryCredentialPattern = new(
        @"\b(password|passwd|passcode|cvv|cvc|one[- ]time[- ]pin|otp|api[-_ ]?key|access[-_ ]?token|refresh[-_ ]?token|client[-_ ]?secret|bearer[-_ ]?token)\b|\bpin\b\s*(?:is|:|=|code|number|\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Four fixed markdown file names, matched by exact string.
    /// </summary>
    private static readonly string[] ServerProjectMemoryFileNames =
    {
        "server-memory.md",
        "server-source-health.md",
        "server-meeting-index.md",
        "server-email-index.md",
    };

    /// <summary>
    /// Each pair holds a stable snake_case id and the label shown to the user.
    /// </summary>
    private static readonly (string Id, string Label)[] AttentionCheckNames =
    {
        ("missing_days",        "Missing days"),
        ("overdue_invoices",    "Overdue invoices to send"),
        ("open_ncrs",           "NCRs awaiting your response"),
        ("hours_below_target",  "Hours below weekly target"),
    };
    /// <summary>
    /// Builds the invite in stages. Attendee names are resolved first, then the user confirms or
    /// edits everything in MeetingInviteDialog. Edited attendees are resolved again for Graph, and
    /// the item is then created. Having no attendees turns the invite into a personal appointment
    /// with no invitations.
    /// </summary>
    private async Task<string> DoSendMeetingInvite(JsonElement input)
    {
        string subject   = Prop(input, "subject");
        string startRaw  = Prop(input, "start");
        string attendees = Prop(input, "attendees");
        string location  = Prop(input, "location");
        string bodyText  = Prop(input, "body");
        string onlineMode = Prop(input, "online_mode");
        string meetingLink = Prop(input, "meeting_link");
        // When the number is missing or the value is not a JSON number, the reminder falls back to
        // 15 minutes and the duration to 30.
        int reminderMin  = input.TryGetProperty("reminder_minutes", out var rp) && rp.ValueKind == JsonValueKind.Number ? rp.GetInt32() : 15;
        int duration     = input.TryGetProperty("duration_minutes", out var dp) && dp.ValueKind == JsonValueKind.Number ? dp.GetInt32() : 30;

        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(startRaw))
            return "Error: subject and start are required.";
        // The time is parsed with the invariant culture and DateTimeStyles.None, so no time-zone
        // conversion happens and the clock time typed is the one used.
        if (!DateTime.TryParse(startRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var start))
            return $"I couldn't read the date/time \"{startRaw}\". Give it as YYYY-MM-DD HH:mm.";

        // Resolve known staff names (or bare usernames) to work e-mail BEFORE
        // anything is sent. Unknown names and ambiguous matches hard-stop.
        var labels = new List<string>();
        // Splits on both ';' and ','. An empty attendees string yields one empty piece, which is
        // skipped, so labels stays empty and the item becomes a personal appointment.
        foreach (var raw in attendees.Split(';', ','))
        {
            var name = raw.Trim();
            if (name.Length == 0) continue;
            // Only the sign of recipientStatus and its comparison with 1 are used here. Below zero
            // or above one stops with the resolver's own message. A status of 1 stops when the
            // name had no '@' and no address came back. Anything else adds the resolver's label.
            var (emailAddress, recipientLabel, recipientStatus, recipientMessage) = await ResolveRecipientAsync(name);
            if (recipientStatus < 0)
                return recipientMessage;
            if (recipientStatus > 1)
                return recipientMessage;
            if (recipientStatus == 1 && !name.Contains('@') && string.IsNullOrWhiteSpace(emailAddress))
                return $"I found {RecipientNameFromLabel(recipientLabel)} in the active staff directory, but that record has no email address. No invite was sent.";
            labels.Add(recipientLabel);
        }
        // The resolved labels are joined with "; ". This is the text the dialog shows and the form
        // AddressesFromLabels later parses.
        attendees = string.Join("; ", labels);

        // With Microsoft 365 connected we create the meeting through Graph
        // instead of driving Outlook.
        var app = System.Windows.Application.Current as App;
        // Database is only reachable when the running application is App. Without it, neither
        // Graph nor Outlook can be used.
        var meetDb = app?.Database;
        if (meetDb == null)
            return "I couldn't send — the app isn't fully started.";
        var graphMeeting = new GraphMeetingService(meetDb);
        // The route is chosen once, here. A later Graph failure does not switch to Outlook.
        bool useGraph = graphMeeting.IsConnected;
        bool personalAppointment = string.IsNullOrWhiteSpace(attendees);
        // Outlook is required to be running only when Graph is not connected.
        if (!useGraph && !OutlookArchiver.IsOutlookRunning())
            return "Open Outlook first — I send the invite from your Outlook calendar. (Tip: connect Microsoft 365 once — Settings ⚙ → Connect Microsoft 365 — and I'll create real Teams meetings with a join link, no Outlook needed.)";

        // These locals start with the tool's values and are overwritten inside the dispatcher
        // lambda only when the user confirms. They are read after the await completes.
        bool send      = false;
        string fSubject = subject, fAttendees = attendees, fLocation = location, fBody = bodyText, fMode = "teams", fLink = meetingLink;
        int fReminder    = reminderMin;
        DateTime fStart  = start;
        int fDur         = duration;
        // The dialog must be created and shown on the UI thread. ShowDialog returns true only on
        // confirmation, so closing or cancelling leaves send false.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var dlg = new Views.MeetingInviteDialog(subject, start, duration, attendees, location, bodyText, reminderMin, onlineMode, meetingLink)
            { Owner = System.Windows.Application.Current?.MainWindow };
            if (dlg.ShowDialog() == true)
            { send = true; fSubject = dlg.Subject; fAttendees = dlg.Attendees; fLocation = dlg.Location;
              fBody = dlg.Body; fStart = dlg.Start; fDur = dlg.DurationMinutes;
              fMode = dlg.OnlineMode; fLink = dlg.MeetingLink; fReminder = dlg.ReminderMinutes; }
        });
        if (!send) return "Okay - I didn't change the calendar.";
        // Recomputed from the edited attendees, because the user may have added or cleared them in
        // the dialog.
        personalAppointment = string.IsNullOrWhiteSpace(fAttendees);

        // Graph needs real addresses, so the edited list is checked again. Entries that already
        // carry an address pass unchanged, and the rest go back through ResolveRecipientAsync. The
        // Outlook path passes the label string as it is.
        if (!personalAppointment && useGraph)
        {
            var graphFinalLabels = new List<string>();
            foreach (var raw in fAttendees.Split(';', ','))
            {
                var name = raw.Trim();
                if (name.Length == 0) continue;
                if (AddressesFromLabels(name).Any()) { graphFinalLabels.Add(name); continue; }
                var (emailAddress, recipientLabel, recipientStatus, recipientMessage) = await ResolveRecipientAsync(name);
                if (recipientStatus < 0)
                    return recipientMessage;
                if (recipientStatus > 1)
                    return recipientMessage;
                // A resolution that did not stop is still rejected unless its address contains
                // '@'.
                if (!emailAddress.Contains('@'))
                    return $"I couldn't find an email address for '{name}'. Nothing was sent. Add the address in the review window and try again.";
                graphFinalLabels.Add(recipientLabel);
            }
            fAttendees = string.Join("; ", graphFinalLabels);
            // Catches lists whose labels all resolved without any extractable address.
            if (!AddressesFromLabels(fAttendees).Any()) return "No valid attendee email addresses were found. Nothing was sent.";
        }
        // Mode strings are compared case-sensitively. A Teams meeting is requested only when there
        // are attendees and the dialog returned "teams".
        bool wantTeams = !personalAppointment && fMode == "teams";
        // In "link" mode the URL goes at the top of the body. A body of "Agenda" with link L
        // becomes "Join the meeting:\nL\n\nAgenda", and a blank location becomes "Online meeting".
        if (fMode == "link" && !string.IsNullOrWhiteSpace(fLink))
        { fBody = ("Join the meeting:\n" + fLink + "\n\n" + fBody).Trim();
          if (string.IsNullOrWhiteSpace(fLocation)) fLocation = "Online meeting"; }
        // A reminder of zero or less adds no note. Otherwise ReminderLabel formats it, for example
        // 60 gives " Reminder 1 hour before."
        string reminderNote = fReminder > 0 ? $" Reminder {ReminderLabel(fReminder)} before." : "";
        string whereNote = string.IsNullOrWhiteSpace(fLocation) ? "" : $" at {fLocation}";

        if (useGraph)
        {
            try
            {
                // Graph receives the parsed addresses, not the display labels.
                var r = await graphMeeting.CreateEventAsync(fSubject, fStart, fDur, AddressesFromLabels(fAttendees), fBody, fLocation, fReminder, wantTeams, personalAppointment);
                if (r.Ok)
                {
                    // A join URL returned by Graph takes precedence. Only in "link" mode does the
                    // user's own link stand in.
                    string link = !string.IsNullOrWhiteSpace(r.JoinUrl) ? r.JoinUrl : (fMode == "link" ? fLink : "");
                    return personalAppointment
                        ? $"Calendar reminder saved for {fStart:ddd d MMM yyyy, HH:mm}{whereNote}.{reminderNote}"
                        : $"Meeting invite sent to {fAttendees} for {fStart:ddd d MMM yyyy, HH:mm}{whereNote}.{reminderNote}"
                          + (string.IsNullOrWhiteSpace(link) ? "" : "\nJoin link: " + link);
                }
                // Both the failure result and the exception return here, so the Outlook code below
                // runs only when Graph is not connected.
                Logger.Warn("[send_meeting_invite] Graph failed; no automatic Outlook retry: " + r.Error);
                return $"I couldn't create the calendar item in Microsoft 365 ({r.Error}). Nothing else was sent. Please retry once or reconnect Microsoft 365 in Settings.";
            }
            catch (Exception graphEx)
            {
                Logger.Warn("[send_meeting_invite] Graph exception; no automatic Outlook retry: " + graphEx.Message);
                return $"Microsoft 365 did not confirm that the calendar item was created ({graphEx.Message}). I did not retry through Outlook because that could create a duplicate. Check your calendar before retrying.";
            }
        }

        try
        {
            // Outlook automation runs on a pool thread. The archiver is disposed by using as soon
            // as the call returns.
            var r = await Task.Run(() =>
            {
                using var ar = new OutlookArchiver(meetDb);
                ar.Connect();
                return personalAppointment
                    ? ar.CreateAppointment(fSubject, fStart, fDur, fLocation, fBody, fReminder)
                    : ar.CreateMeeting(fSubject, fStart, fDur, fLocation, fBody, fAttendees, fReminder);
            });
            if (!r.Ok) return (personalAppointment ? "Couldn't save the calendar reminder: " : "Couldn't send the invite: ") + r.Message;
            if (personalAppointment) return $"Calendar reminder saved for {fStart:ddd d MMM yyyy, HH:mm}{whereNote}.{reminderNote}";
            string linkNote = (fMode == "link" && !string.IsNullOrWhiteSpace(fLink)) ? "\nJoin link: " + fLink : "";
            // The Graph branch returns in every case, so useGraph is false at this point and the
            // hint depends only on wantTeams.
            string hint = (!useGraph && wantTeams) ? "  (Connect Microsoft 365 once — Settings ⚙ → Connect Microsoft 365 — for an automatic Teams link.)" : "";
            // The recipients reported here come from the archiver's result, not from fAttendees.
            return $"✓ Meeting invite sent to {r.ResolvedTo} for {fStart:ddd d MMM yyyy, HH:mm}{whereNote}.{reminderNote}{linkNote}{hint}";
        }
        catch (Exception ex)
        {
            Logger.Warn("[send_meeting_invite] " + ex.Message);
            return "Couldn't send the invite — " + ex.Message;
        }
    }

    /// <summary>Reads a JSON string property, or "" if missing/not a string.</summary>
    internal static string Prop(JsonElement o, string k)
        => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : "";

    /// <summary>
    /// Pulls the e-mail addresses out of Flo's authoritative recipient label.
    /// Names must already have been resolved through <see cref="ResolveRecipientAsync"/>;
    /// this method does not "guess" an address from display text.
    /// </summary>
    internal static IEnumerable<string> AddressesFromLabels(string labels)
    {
        // Null is treated as empty. An entry in "Name <address>" form yields the text between its
        // first '<' and the following '>' if that text contains '@'. A bare entry containing '@'
        // yields itself. Any other entry is dropped.
        foreach (var raw in (labels ?? "").Split(';', ','))
        {
            var x = raw.Trim();
            int lt = x.IndexOf('<'), gt = x.IndexOf('>');
            // The continue means a bracketed entry never falls through to the bare check, even
            // when the text inside the brackets has no '@'.
            if (lt >= 0 && gt > lt) { var a = x.Substring(lt + 1, gt - lt - 1).Trim(); if (a.Contains('@')) yield return a; continue; }
            if (x.Contains('@')) yield return x;
        }
    }

    /// <summary>5 → "5 min", 15 → "15 min", 60 → "1 hour", 1440 → "1 day".</summary>
    internal static string ReminderLabel(int m)
    {
        // Whole days are checked first, then whole hours. For example, 2880 gives "2 days", 120
        // gives "2 hours", and 90 gives "90 min".
        if (m % 1440 == 0) return $"{m / 1440} day{(m / 1440 == 1 ? "" : "s")}";
        if (m % 60 == 0)   return $"{m / 60} hour{(m / 60 == 1 ? "" : "s")}";
        return $"{m} min";
    }
    /// <summary>
    /// Opens a project file with the shell's associated application. The checks run in this order:
    /// required inputs, project, root folder, path confinement, sensitive area, existence, and
    /// extension list.
    /// </summary>
    private async Task<string> DoOpenFileInDefaultApp(JsonElement input)
    {
        // Yields so the rest runs as a continuation instead of synchronously inside the caller's
        // call.
        await Task.Yield();
        string projectName = input.TryGetProperty("project_name", out var pn) ? (pn.GetString() ?? "") : "";
        string rel         = input.TryGetProperty("relative_path", out var rp) ? (rp.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(rel))
            return "Error: project_name and relative_path are both required.";
        string project;
        // ResolveOrError leaves project null on failure and returns the message to show.
        string err = ResolveOrError(projectName, out project);
        if (project == null) return err;

        // A blank Path means the folder is unavailable. BestEffort marks a root found by fallback,
        // which WithProjectRootNotice reports in the reply.
        ProjectRootPathResolution rootResolution = await ResolveProjectRootPathForReadAsync(project);
        if (string.IsNullOrWhiteSpace(rootResolution.Path))
            return rootResolution.Error ?? $"Project folder for '{project}' isn't on this PC.";
        // With allowProjectRoot false, rel has to name something below the root, not the root
        // itself.
        if (!TryResolveProjectPath(rootResolution.Path!, rel, allowProjectRoot: false,
                                    out var full, out var pathErr))
            return "Blocked - " + pathErr;
        // Checked on the resolved full path, so relative tricks in rel cannot reach the sensitive
        // area.
        if (IsSensitivePath(full))
            return "Blocked — that path is in the Sensitive HR area, which I'm not allowed to open.";
        if (!File.Exists(full))
            return $"File not found on disk: {rel}";

        // Only hand the file to a known application (see CanOpenInDefaultApp).
        if (!CanOpenInDefaultApp(full))
            return "Blocked - Flo can only open recognised document, drawing, image, audio, video, or email files. "
                 + $"`{Path.GetExtension(full)}` is not on that safe list.";

        try
        {
            // UseShellExecute must be true for the shell to pick the associated application. On
            // .NET Core and later the default is false, which would try to run a document as a
            // program.
            Process.Start(new ProcessStartInfo(full) { UseShellExecute = true });
            if (rootResolution.BestEffort)
                return WithProjectRootNotice($"Opening `{Path.GetFileName(full)}` in the default app. Full path: `{full}`", rootResolution);
            return $"📂 Opening **{Path.GetFileName(full)}** in your default app.\n"
                 + $"*(Full path: `{full}`)*";
        }
        catch (Exception ex)
        {
            Logger.Warn("[open_file] " + ex.Message);
            return $"Couldn't open `{rel}` — {ex.Message}";
        }
    }
    /// <summary>
    /// Returns a file's text for the model, capped to about 12,000 characters. It shares the path
    /// checks of DoOpenFileInDefaultApp, then adds a type whitelist, a byte-size cap and a consent
    /// prompt.
    /// </summary>
    private async Task<string> DoReadFileContent(JsonElement input)
    {
        // Declared outside the dispatcher lambda so the UI-thread answer is visible after the
        // await.
        bool consent;
        await Task.Yield();
        string projectName = input.TryGetProperty("project_name", out var pn) ? (pn.GetString() ?? "") : "";
        string rel         = input.TryGetProperty("relative_path", out var rp) ? (rp.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(rel))
            return "Error: project_name and relative_path are both required.";

        string project;
        string err = ResolveOrError(projectName, out project);
        if (project == null) return err;

        ProjectRootPathResolution rootResolution = await ResolveProjectRootPathForReadAsync(project);
        if (string.IsNullOrWhiteSpace(rootResolution.Path))
            return rootResolution.Error ?? $"Project folder for '{project}' isn't on this PC.";
        if (!TryResolveProjectPath(rootResolution.Path!, rel, allowProjectRoot: false,
                                    out var target, out var pathErr))
            return "Blocked - " + pathErr;
        if (IsSensitivePath(target))
            return "Blocked — that path is in the Sensitive HR area, which I'm not allowed to read.";
        if (!File.Exists(target))
            return $"File not found: {rel}";

        // Normalised to lower case without the dot. A file with no extension gives "" and falls to
        // the default case.
        string ext = (Path.GetExtension(target) ?? "").ToLowerInvariant().TrimStart('.');
        switch (ext)
        {
            // Only these types continue. docx and pdf go through their readers below, and the rest
            // are read as plain text.
            case "md": case "txt": case "log": case "csv": case "docx": case "pdf":
                break;
            case "doc": case "xlsx": case "xls":
                return $"I can see `{rel}` exists but I can't read the contents of .{ext} files yet — that's coming next. "
                     + $"For now, ask me to open it (`open_file_in_default_app`) or open it manually:  `{target}`";
            default:
                return $"I only read .md, .txt, .log, .csv, .docx and .pdf files at the moment. `{rel}` is .{ext}. "
                     + $"Ask me to open it (`open_file_in_default_app`) instead.";
        }

        // Size guardrail BEFORE the consent prompt — no point asking permission
        // to read a 50 MB log file that we're going to refuse anyway.
        var infoForSize = new FileInfo(target);
        // The megabyte figure uses integer division. A cap of 5_242_880 bytes, for instance, would
        // print 5.
        if (infoForSize.Length > ReadFileMaxBytes)
            return $"`{rel}` is {FormatSize(infoForSize.Length)} — too big for me to read in one go "
                 + $"(the {ReadFileMaxBytes / 1_048_576} MB cap is there so I don't blow my own context). "
                 + $"Ask me to open it instead (`open_file_in_default_app`) and you can read it in the right app.";

        // A project manager's own project skips the consent prompt. All other
        // users get the per-session consent prompt the first time they read
        // file content.
        bool isPmLibraryContext = IsPmProjectFor(project);
        // One Yes sets the session flag, so later reads of any file skip the prompt. A project
        // manager's own project skips it without setting the flag.
        if (!_readFileConfirmedThisSession && !isPmLibraryContext)
        {
            consent = false;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The message box runs on the UI thread through the dispatcher. Only Yes counts as
                // consent, and closing the box counts as No.
                var resul = System.Windows.MessageBox.Show(
                    $"Flo is about to read the full text of:\n\n" +
                    $"    {rel}\n\n" +
                    $"({FormatSize(infoForSize.Length)}, .{ext})\n\n" +
                    "The content will be sent to the cloud AI service selected for this chat (for example GPT or Claude). OK to read?\n\n" +
                    "Tick Yes and Flo can read this and any other file in this chat session without asking again.",
                    "Confirm — sending file contents to the selected cloud AI service",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                consent = resul == System.Windows.MessageBoxResult.Yes;
            });
            if (!consent) return "You said no — I haven't read it. (If you change your mind, ask me to read it again.)";
            _readFileConfirmedThisSession = true;
        }

        // docx and pdf are capped inside their readers at 12,000 characters. Each returns early
        // with its own header.
        if (ext == "docx")
        {
            try
            {
                var info    = new FileInfo(target);
                string text = DocxReader.ReadText(target, maxChars: 12_000);
                var sb      = new StringBuilder();
                sb.AppendLine($"📄  **{rel}**  ({FormatSize(info.Length)}, modified {info.LastWriteTime:yyyy-MM-dd}, Word document)");
                sb.AppendLine();
                sb.AppendLine(text);
                return WithProjectRootNotice(sb.ToString(), rootResolution);
            }
            catch (Exception ex) { return $"Couldn't read `{rel}`: {ex.Message}"; }
        }

        if (ext == "pdf")
        {
            try
            {
                var info    = new FileInfo(target);
                string text = PdfReader.ReadText(target, maxChars: 12_000);
                var sb      = new StringBuilder();
                sb.AppendLine($"📄  **{rel}**  ({FormatSize(info.Length)}, modified {info.LastWriteTime:yyyy-MM-dd}, PDF)");
                sb.AppendLine();
                sb.AppendLine(text);
                return WithProjectRootNotice(sb.ToString(), rootResolution);
            }
            catch (Exception ex) { return $"Couldn't read `{rel}`: {ex.Message}"; }
        }

        // Plain text is read whole and then cut to 12,000 characters. For example, a
        // 15,000-character log keeps its first 12,000 characters plus a truncation marker and a
        // closing line with the full path.
        try
        {
            var    info    = new FileInfo(target);
            string content = File.ReadAllText(target);
            bool   truncated = content.Length > 12_000;
            if (truncated) content = content[..12_000] + "\n\n*[file truncated — only the first 12 KB shown]*";
            var sb = new StringBuilder();
            sb.AppendLine($"📄  **{rel}**  ({FormatSize(info.Length)}, modified {info.LastWriteTime:yyyy-MM-dd})");
            sb.AppendLine();
            sb.AppendLine(content);
            if (truncated) sb.AppendLine($"\n*(Full file on disk: `{target}`)*");
            return WithProjectRootNotice(sb.ToString(), rootResolution);
        }
        catch (Exception ex)
        {
            return $"Couldn't read `{rel}`: {ex.Message}";
        }
    }
    /// <summary>
    /// Searches the local file index, not the disk, and matches the query case-insensitively
    /// against each relative path. Results are listed newest first, at most 25.
    /// </summary>
    private async Task<string> DoSearchFolder(JsonElement input)
    {
        // Yields so the index read runs after the caller's call has returned.
        await Task.Yield();

        string projectName = input.TryGetProperty("project_name", out var pn) ? (pn.GetString() ?? "") : "";
        string query       = input.TryGetProperty("query", out var q)  ? (q.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(query))
            return "Error: project_name and query are both required.";

        string folder, err;
        // On failure folder is null and err holds the message.
        err = ResolveOrError(projectName, out folder);
        if (folder == null) return err;

        // An unreadable index is reported as an error instead of as zero matches.
        FloIndexReadResult<FloIndexedFile> fileResult = _index.ReadFilesWithStatus(folder);
        if (!fileResult.Success)
            return $"I could not search \"{folder}\" because the local file-index database could not be read. I did not treat that as no matches. Error: {fileResult.Error}";

        // Case-insensitive substring scan across the indexed relative paths.
        var all  = fileResult.Items.Where(f =>
                       f.RelativePath.Contains(query, StringComparison.OrdinalIgnoreCase))
                   .ToList();

        // Order newest first. The date in the file's NAME leads; a file with
        // no date in its name falls back to its last-modified time.
        var top = all
            .Select(f => new { f, D = FilenameDate(FileNameOnly(f.RelativePath)) ?? f.ModifiedAt })
            .OrderByDescending(x => x.D)
            .Take(25)
            .ToList();

        // Empty → no match found in the index.
        if (top.Count == 0)
            return $"No files in \"{folder}\" match \"{query}\".";

        var sb = new StringBuilder();
        // With more than 25 matches the header shows the window. For example, 40 matches gives
        // "Newest 25 of 40 matches".
        sb.AppendLine(all.Count > top.Count
            ? $"Newest {top.Count} of {all.Count} matches for \"{query}\" in \"{folder}\" (top = most recent):"
            : $"{top.Count} match(es) for \"{query}\" in \"{folder}\" (newest first):");
        foreach (var x in top)
        {
            var f = x.f;
            // The date shown follows the same rule as the sort, so the listed dates explain the
            // order.
            var dateStr = FilenameDate(FileNameOnly(f.RelativePath))?.ToString("yyyy-MM-dd")
                          ?? $"modified {f.ModifiedAt:yyyy-MM-dd}";
            sb.AppendLine($"- {f.RelativePath}  ({FormatSize(f.SizeBytes)}, {dateStr})");
        }
        return sb.ToString();
    }
    /// <summary>
    /// Returns the text after the last '/' or '\'. For example, "a/b\c.pdf" gives "c.pdf", and a
    /// path with no separator comes back whole.
    /// </summary>
    internal static string FileNameOnly(string rel)
    {
        int slash = rel.LastIndexOfAny(new[] { '/', '\\' });
        return slash >= 0 ? rel.Substring(slash + 1) : rel;
    }
}
