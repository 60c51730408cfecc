using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>A drafted task straight out of
/// an Outlook email — title, project, date, and a context note. Project
/// is carried as free text here; the caller matches it to a real project
/// id before creating anything.</summary>
public sealed record EmailTaskDraft(string      Title,
                                      string?     ProjectName,
                                      string?     AssignedTo,
                                      DateOnly?    DueDate,
                                      string?     Note,
                                      string?     EmailSubject,
                                      string?     SenderName);

/// <summary>Drafts an action-centre task from whatever email is open or
/// selected in Outlook at the time. The email is read through
/// <see cref="Syderio.Services.OutlookArchiver.ReadActiveEmail"/>; its header
/// and (truncated) body go to Claude, which proposes the task fields.</summary>
public sealed class EmailTaskService
{
    private readonly Syderio.Data.SyderioDatabase _db;
    private readonly ClaudeService _claude;

    public EmailTaskService(Syderio.Data.SyderioDatabase db, ClaudeService claude)
    {
        _db     = db;
        _claude = claude;
    }

    /// <summary>Returns the drafted fields. <paramref name="projectNames"/> is the
    /// candidate list Claude matches the email against; <paramref name="defaultAssignee"/>
    /// is mapped from the signed-in user by the caller. On any failure returns a
    /// friendly error string and a null draft.</summary>
    public async Task<(EmailTaskDraft? Draft, string? Error)> DraftFromActiveEmailAsync(
        IReadOnlyList<string> projectNames, string? defaultAssignee)
    {
        // Checked before any connection attempt, so a closed Outlook gets its own message rather
        // than the generic connection failure below.
        if (!Syderio.Services.OutlookArchiver.IsOutlookRunning())
            return (null, "Open Outlook and click the email first — Outlook isn't running.");

        Syderio.Services.OutlookArchiver.ActiveEmail? email;
        try
        {
            // The Outlook connection and read run on a worker thread and the archiver is disposed
            // inside it, so no connection outlives this call.
            email = await Task.Run(() =>
            {
                using var arc = new Syderio.Services.OutlookArchiver(_db);
                arc.Connect();
                return arc.ReadActiveEmail();
            });
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"EmailTaskService.Connect: {ex.Message}");
            return (null, "Couldn't talk to Outlook just now. Open the email in Outlook and try again.");
        }

        // A null result means Outlook answered but nothing was open or selected, which is a
        // different message from a connection failure.
        if (email is null)
            return (null, "Open or select an email in Outlook first, then try again.");

        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var body = email.Body ?? "";
        // Caps the body at 6000 characters plus a marker to bound the prompt size; a
        // 9000-character email sends its first 6000 and " …[truncated]".
        if (body.Length > 6000) body = body[..6000] + " …[truncated]";

        // An empty candidate list still sends a placeholder line, so the project key should come
        // back as "" and the draft keeps no project.
        var projects = projectNames.Count > 0
            ? string.Join("\n", projectNames.Select(p => "- " + p))
            : "(no projects available)";

        var system =
            "You turn an email into ONE concise action for an engineering consultancy's task planner. " +
            "Reply with ONLY a JSON object (no prose, no code fences) with keys: " +
            $"\"title\" (a short imperative action — what actually needs doing, not the email subject verbatim), " +
            $"\"project\" (the best match from the PROJECT LIST, or \"\" if none fits), " +
            $"\"due_date\" (\"YYYY-MM-DD\", or \"\" — only when the email clearly implies a deadline; today is {today}), " +
            $"\"note\" (1-2 sentence summary including the sender and any phone/contact detail). British English.";

        var user =
            $"PROJECT LIST:\n{projects}\n\n" +
            $"EMAIL\nFrom: {email.SenderName} <{email.SenderEmail}>\n" +
            $"Received: {email.ReceivedTime:yyyy-MM-dd}\nTo: {email.To}\nCC: {email.Cc}\n" +
            $"Subject: {email.Subject}\n\n{body}";

        var (reply, err, _) = await _claude.SendAsync(system,
            new[] { new Syderio.Modules.AiAssistant.Models.AssistantChatMessage("user", user) },
            maxTokens: 600, model: "claude-haiku-5-5");

        if (reply is null)
            return (null, err ?? "Couldn't reach Claude to draft the task.");

        // A reply that isn't valid JSON still yields a draft; ParseDraft falls back to the subject
        // and a generated note rather than failing.
        return (ParseDraft(reply, email, projectNames, defaultAssignee), null);
    }

    private static EmailTaskDraft ParseDraft(string reply, Syderio.Services.OutlookArchiver.ActiveEmail email,
        IReadOnlyList<string> projectNames, string? defaultAssignee)
    {
        // Every field starts from a default so any key that is missing, not a string, or
        // unparsable leaves the rest of the draft usable.
        var title   = email.Subject;
        string? proj = null;
        DateOnly? due = null;
        var note = "";

        try
        {
            using var doc = JsonDocument.Parse(ExtractJson(reply));
            var root = doc.RootElement;
            if (root.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(t.GetString()))
                title = t.GetString()!.Trim();
            if (root.TryGetProperty("project", out var p) && p.ValueKind == JsonValueKind.String)
            {
                var name = p.GetString()?.Trim();
                // The proposed project is never used verbatim; it is kept only when it maps onto a
                // name from the supplied list.
                if (!string.IsNullOrWhiteSpace(name))
                    proj = BestMatch(name, projectNames);
            }
            // A due date that doesn't parse is dropped silently rather than guessed.
            if (root.TryGetProperty("due_date", out var d) && d.ValueKind == JsonValueKind.String
                && DateOnly.TryParse(d.GetString(), out var dd))
                due = dd;
            if (root.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String)
                note = n.GetString()?.Trim() ?? "";
        }
        catch { /* keep defaults — the user can edit before creating */ }

        // A blank note is replaced with the subject and sender, so the draft always carries some
        // context.
        if (string.IsNullOrWhiteSpace(note))
            note = ($"From email \"{email.Subject}\" — {email.SenderName}").Trim();

        return new EmailTaskDraft(title, proj, defaultAssignee, due, note,
                                    email.Subject, email.SenderName);
    }

    /// <summary>Pull a JSON object out of a reply that might be fenced or wrapped in prose.</summary>
    private static string ExtractJson(string s)
    {
        int start = s.IndexOf('{');
        int end   = s.LastIndexOf('}');
        // Takes the first '{' through the last '}', so fences or prose around the object are
        // stripped; with no braces the reply is parsed as-is and the parse fails into the
        // defaults.
        return start >= 0 && end > start ? s[start..(end + 1)] : s;
    }

    /// <summary>Map a proposed project name onto a real one (case-insensitive exact,
    /// then contains either way). Null if nothing plausibly fits — the user can pick
    /// from the dropdown.</summary>
    private static string? BestMatch(string proposed, IReadOnlyList<string> names)
    {
        var exact = names.FirstOrDefault(n => string.Equals(n, proposed, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        // Containment works in both directions and the first listed name wins, so "Bridge" matches
        // "Bridge Repairs" and "Bridge Repairs Phase 2" matches "Bridge Repairs".
        return names.FirstOrDefault(n =>
            n.Contains(proposed, StringComparison.OrdinalIgnoreCase) ||
            proposed.Contains(n, StringComparison.OrdinalIgnoreCase));
    }
}
