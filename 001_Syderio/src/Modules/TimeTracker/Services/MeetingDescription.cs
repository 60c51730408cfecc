using Syderio.Models;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Meeting block descriptions: 'Meeting: ' + the title or event subject, within the
/// 200-char description budget, plus the helpers that read them back.
/// </summary>
public static class MeetingDescription
{
    public const int MaxLength = 200;

    /// <summary>Suffixes that mark calendar fills; kept whole when the subject is clipped.</summary>
    public const string InPersonSuffix = " - in person";
    public const string OnlineAwaySuffix = " - online, PC away";

    /// <summary>Online calendar fill: 'Meeting: ' + subject + ' - online, PC away', clipped
    /// to 200 chars with the suffix kept whole.</summary>
    public static string BuildOnlineAway(MeetingCalendarEvent item)
    {
        const string prefix = "Meeting: ";
        var subject = OneLine(item.Subject);
        if (subject.Length == 0) subject = "meeting";

        // Example: 200 - 9 - 18 leaves 173 characters for the subject, so the suffix survives
        // clipping whole and IsCalendarFill still recognizes it.
        var room = MaxLength - prefix.Length - OnlineAwaySuffix.Length;
        if (subject.Length > room) subject = subject[..room].TrimEnd();

        return prefix + subject + OnlineAwaySuffix;
    }

    /// <summary>Calendar fill: the online form when the event has an online join, else the
    /// in-person form.</summary>
    public static string BuildFill(MeetingCalendarEvent item)
        => MeetingCalendarMatch.HasOnlineJoin(item) ? BuildOnlineAway(item) : BuildInPerson(item);

    /// <summary>True for a description minted by either calendar fill builder.</summary>
    public static bool IsCalendarFill(string? description) =>
        IsInPerson(description)
        || ((description ?? "").StartsWith("Meeting: ", StringComparison.Ordinal)
            && (description ?? "").EndsWith(OnlineAwaySuffix, StringComparison.Ordinal));

    /// <summary>"Meeting: " + the client title and/or the event subject + an optional short
    /// tail with organiser and attendee count, e.g.
    /// 'Meeting: Weekly sync - organiser Jane Doe, 5 attendees', within the 200-char
    /// description limit.</summary>
    public static string Build(string? cleanTitle, string? app, MeetingCalendarEvent? item)
    {
        const string prefix = "Meeting: ";
        var client = OneLine(cleanTitle);
        var generic = MeetingPresenceRule.IsGenericTitle(client, app);
        var subject = OneLine(item?.Subject);

        string body;
        if (subject.Length > 0)
            body = generic || subject.Contains(client, StringComparison.OrdinalIgnoreCase)
                || client.Contains(subject, StringComparison.OrdinalIgnoreCase)
                ? subject
                : client + " (" + subject + ")";
        else
            body = !generic ? client : Fallback(app);

        var tail = "";
        // The tail is added only when a subject is present, so a block named from its title alone
        // carries no organiser or attendee details.
        if (item != null && subject.Length > 0)
        {
            var details = new List<string>();
            var organizer = OneLine(item.Organizer);
            if (organizer.Length > 0) details.Add("organiser " + organizer);
            var attendees = item.Attendees.Count;
            if (attendees > 0) details.Add(attendees == 1 ? "1 attendee" : attendees + " attendees");
            if (details.Count > 0) tail = " - " + string.Join(", ", details);
        }

        var room = MaxLength - prefix.Length;
        // The organiser and attendee tail is dropped when keeping it would leave the body under 20
        // characters; the body is then clipped to the room that is left.
        if (tail.Length > 0 && room - tail.Length < 20) tail = "";
        // Example: with a 30-character tail the body can take at most 200 - 9 - 30 = 161
        // characters.
        if (body.Length > room - tail.Length) body = body[..(room - tail.Length)].TrimEnd();
        return prefix + body + tail;
    }

    /// <summary>In-person calendar fill: 'Meeting: X - in person', clipped at 200 with the
    /// suffix kept whole.</summary>
    public static string BuildInPerson(MeetingCalendarEvent item)
    {
        const string prefix = "Meeting: ";
        var subject = OneLine(item.Subject);
        if (subject.Length == 0) subject = "meeting";

        var room = MaxLength - prefix.Length - InPersonSuffix.Length;
        if (subject.Length > room) subject = subject[..room].TrimEnd();

        return prefix + subject + InPersonSuffix;
    }

    /// <summary>True for a description the in-person builder minted.</summary>
    public static bool IsInPerson(string? description) =>
        (description ?? "").StartsWith("Meeting: ", StringComparison.Ordinal)
        && (description ?? "").EndsWith(InPersonSuffix, StringComparison.Ordinal);

    /// <summary>Reads a meeting description back as a short title for logs and summaries:
    /// the 'Meeting:' prefix and the detail suffix (organiser, attendees, fill markers) are
    /// dropped.</summary>
    public static string ShortTitle(TimeBlock block)
        => ShortTitle(block.Description, block.StartTime);

    /// <summary>The start-based core of <see cref="ShortTitle(TimeBlock)"/>: a bare or
    /// generic call name gets the start time appended.</summary>
    public static string ShortTitle(string? description, DateTime start)
    {
        var said = OneLine(description);
        // After Trim the anchor is "Meeting:", so a prefix whose trailing space was lost is still
        // stripped.
        var anchor = "Meeting: ".Trim();
        if (said.StartsWith(anchor, StringComparison.Ordinal)) said = said[anchor.Length..].Trim();
        // DetailSuffix removes only one trailing detail group, the one added by Build or a fill
        // builder.
        said = DetailSuffix.Replace(said, "").Trim();

        static string ForStart(string label, DateTime start) =>
            label + " " + start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        // A bare filler or a generic call type says nothing on its own; the start time
        // tells such meetings apart.
        if (said.Length == 0 || said.Equals("meeting", StringComparison.OrdinalIgnoreCase))
            return ForStart("Meeting", start);
        if (said.Equals("Teams meeting", StringComparison.OrdinalIgnoreCase))
            return ForStart("Teams call", start);
        if (said.Equals("Zoom meeting", StringComparison.OrdinalIgnoreCase))
            return ForStart("Zoom call", start);
        if (said.Equals("Webex meeting", StringComparison.OrdinalIgnoreCase))
            return ForStart("Webex call", start);
        if (said.Equals("Google Meet", StringComparison.OrdinalIgnoreCase)
            || said.Equals("Skype", StringComparison.OrdinalIgnoreCase)
            || said.Equals("Slack huddle", StringComparison.OrdinalIgnoreCase)
            || said.Equals("WhatsApp call", StringComparison.OrdinalIgnoreCase))
            return ForStart(said.EndsWith("call", StringComparison.OrdinalIgnoreCase)
                || said.EndsWith("huddle", StringComparison.OrdinalIgnoreCase) ? said : said + " call", start);

        return said;
    }

    /// <summary>
    /// This must stay in step with Build's tail text and the two fill suffixes, or ShortTitle will
    /// keep those details in the title.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DetailSuffix = new(
        @"\s-\s(?:organiser\s.*?(?:,\s\d+\sattendees?)?|\d+\sattendees?|in person|online, PC away)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static string Tooltip(TimeBlock block, string? note = null)
    {
        var said = OneLine(block.Description);
        if (said.Length == 0) said = ShortTitle(block);
        var span = $"{said}\n{block.StartTime:HH:mm}-{block.EndTime:HH:mm} ({block.DurationText})";
        return string.IsNullOrWhiteSpace(note) ? span : span + "\n" + note;
    }

    /// <summary>
    /// Only Teams, Zoom and Webex get " meeting" added; ShortTitle maps exactly these forms to
    /// "&lt;app&gt; call HH:mm".
    /// </summary>
    private static string Fallback(string? app)
    {
        var clean = (app ?? "").Trim();
        if (clean.Length == 0) return "meeting";
        return clean is "Teams" or "Zoom" or "Webex" ? clean + " meeting" : clean;
    }

    /// <summary>Line breaks (with the whitespace around them) become '; ' separators, runs of
    /// spaces and tabs collapse to one space, and leading or trailing spaces and semicolons
    /// are trimmed.</summary>
    internal static string OneLine(string? s) => System.Text.RegularExpressions.Regex.Replace(
        System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s*[\r\n]+\s*", "; "),
        @"[ \t]+", " ").Trim(' ', ';');
}
