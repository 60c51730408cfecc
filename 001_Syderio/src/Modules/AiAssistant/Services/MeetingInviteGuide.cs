using System.Text;

namespace Syderio.Services;

/// <summary>
/// The body of a meeting invite Flo prepares: what to do first (join or attend), then the
/// meeting's details grouped beneath.
/// </summary>
public static class MeetingInviteGuide
{
    public static string BuildInviteBody(string? meetingLocation, string? meetingLink, bool includeOnlineLink)
    {
        var hasLocation = !string.IsNullOrWhiteSpace(meetingLocation);
        var hasLink = includeOnlineLink && !string.IsNullOrWhiteSpace(meetingLink);
        var sb = new StringBuilder();
        if (hasLink) sb.AppendLine("Join online: " + meetingLink!.Trim());
        else if (includeOnlineLink) sb.AppendLine("Join online with the Teams link in this invite.");
        if (hasLocation) sb.AppendLine((includeOnlineLink ? "Or attend in person at: " : "Please attend in person at: ") + meetingLocation!.Trim());
        sb.AppendLine();
        sb.AppendLine("Meeting details");
        sb.AppendLine("- Where: " + (hasLocation ? meetingLocation!.Trim() : includeOnlineLink ? "Online" : "To be confirmed"));
        if (hasLink) sb.AppendLine("- Link: " + meetingLink!.Trim());
        return sb.ToString();
    }
}
