/*
 * Maps a free-form chat message, in English or Afrikaans, to the name of the tool it calls for,
 * using plain lowercase substring and prefix checks. RequiredTool is the entry point: it drops
 * negated requests, then tries email archiving, project reminders, project status, meetings and
 * reminders in that fixed order, and returns the first hit or null. IsProjectStatusRequest and
 * IsEmailArchiveRequest normalise their own input, so they also work when called alone.
 * IsProjectStatusReadTool classifies tool names rather than message text.
 */
namespace Syderio.Modules.AiAssistant.Services;

public static class FloActionIntentRouter
{
    public static string? RequiredTool(string text, bool inProject = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var lower = text.Trim().ToLowerInvariant();
        // A "don't forget" phrase is an instruction, not a refusal, so it skips the negation
        // guard; any other "don't", "do not" or "moenie", or a leading "no " or "nee ", makes the
        // whole message route to nothing. Example: "don't forget to remind me" returns
        // create_planner_task, while "don't remind me" returns null.
        if (!(lower.Contains("don't forget") || lower.Contains("dont forget") || lower.Contains("do not forget") || lower.Contains("moenie vergeet")))
        {
            if (lower.Contains("don't") || lower.Contains("dont") || lower.Contains("do not") ||
                lower.Contains("moenie") || lower.StartsWith("no ") || lower.StartsWith("nee "))
            {
                return null;
            }
        }
        // Checks run in priority order and the first match wins, so "back up the email and remind
        // me" yields run_email_archive; the archive check has no negation guard of its own.
        if (IsEmailArchiveRequest(lower))
            return "run_email_archive";
        var projectReminderRequest = lower.Contains("project reminder") ||
            lower.Contains("project reminders") ||
            lower.Contains("add to the project reminders") ||
            lower.Contains("pm update reminder") ||
            lower.Contains("next project update");
        // Project reminder phrases count only inside a project; outside one they fall through to
        // the later checks.
        if (inProject && projectReminderRequest)
            return "add_project_reminder";
        // IsProjectStatusRequest applies its own negation guard without the "don't forget"
        // exception, so such a message never routes to read_project_memory.
        if (IsProjectStatusRequest(lower, inProject))
            return "read_project_memory";
        var wantsMeeting = new[]
        {
            "set up a meeting", "setup a meeting", "schedule a meeting", "book a meeting",
            "send me a meeting invite", "send a meeting invite", "send the meeting invite",
            "schedule a call", "invite them to a meeting", "invite him to a meeting",
            "invite her to a meeting", "create a calendar entry", "add a calendar entry",
            "make a calendar entry", "create a calendar event", "add a calendar event",
            "make a calendar event", "put it in my calendar", "add it to my calendar",
            "create an appointment", "add an appointment", "book an appointment",
        }.Any(lower.Contains);
        if (wantsMeeting)
            return "send_meeting_invite";

        var wantsReminder = new[]
        {
            "set a reminder", "set up a reminder", "remind me", "sit 'n reminder",
            "sit n reminder", "stel 'n herinnering", "stel n herinnering",
        }.Any(lower.Contains);
        if (wantsReminder)
            return "create_planner_task";

        return null;
    }

    public static bool IsProjectStatusRequest(string text, bool inProject = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().ToLowerInvariant();
        if (t.Contains("don't") || t.Contains("dont") || t.Contains("do not") || t.Contains("moenie") ||
            t.StartsWith("no ") || t.StartsWith("nee ")) return false;
        // Outside a project the text must mention "project" after a space or at its start, so
        // "project status" qualifies but a bare "latest" does not.
        if (!(inProject || t.Contains(" project", StringComparison.Ordinal) || t.StartsWith("project ", StringComparison.Ordinal))) return false;
        if (new[]
        {
            "what is happening on", "what's happening on", "whats happening on",
            "what is happening with", "what's happening with", "whats happening with",
            "what is going on with", "what's going on with", "whats going on with",
            "where are we on", "where do we stand on", "tell me about", "catch me up on",
            "what is the latest on", "what's the latest on", "whats the latest on",
            "status of", "status on", "update on", "project status", "project update",
        }.Any(t.Contains))
            return true;
        // Inside a project, short bare phrases count only when the whole message is the phrase or
        // starts with it plus a space: "status please" matches, "what status" does not.
        return inProject && new[]
        {
            "what's the latest", "whats the latest", "latest", "status", "summary", "summarise",
            "summarize", "give me an update", "how is it going", "what is happening", "what's happening",
            "whats happening",
        }.Any(p => t.Equals(p, StringComparison.Ordinal) || t.StartsWith(p + " "));
    }

    /// <summary>
    /// Exact, case-sensitive match against a fixed list of ten tool names; any other name,
    /// including a differently cased one, gives false.
    /// </summary>
    internal static bool IsProjectStatusReadTool(string toolName) => toolName switch
    {
        "read_project_memory" or "read_flo_open_items" or "read_flo_index" or
        "read_flo_glance" or "read_project_instructions" or "read_file" or "find_file" or
        "list_folder" or "list_my_tasks" or "whats_outstanding" => true,
        _ => false,
    };

    public static bool IsEmailArchiveRequest(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().ToLowerInvariant();
        if (!(t.Contains("email") || t.Contains("e-mail") || t.Contains("mail") || t.Contains("inbox")))
            return false;
        if (t.Contains("back up") || t.Contains("backup") || t.Contains("back-up") ||
            t.Contains("archive") || t.Contains("did you back") || t.Contains("haven't backed") ||
            t.Contains("havent backed"))
            return true;
        if (t.Contains("pull the latest email") || t.Contains("pull latest email") ||
            t.Contains("pull the new email") || t.Contains("pull new email") ||
            t.Contains("fetch the latest email") || t.Contains("fetch latest email") ||
            t.Contains("fetch new email") || t.Contains("import new email") ||
            t.Contains("import the latest email"))
            return true;
        // Loose verbs need an explicit project destination, so "sync my email into the project" is
        // true but "fetch my email" alone is false.
        return (t.Contains("sync") || t.Contains("pull") || t.Contains("fetch") || t.Contains("import")) &&
               (t.Contains("into the project") || t.Contains("into project") ||
                t.Contains("to the project folder") || t.Contains("to project folder"));
    }
}
