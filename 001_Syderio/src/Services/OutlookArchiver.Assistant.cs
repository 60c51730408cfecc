namespace Syderio.Services;

/// <summary>
/// Calendar sends for the Assistant: meeting invites and private appointments through the
/// user's own Outlook.
/// </summary>
public partial class OutlookArchiver
{
    /// <summary>Outcome of a calendar send.</summary>
    public sealed record InviteResult(bool Success, string Message);

    /// <summary>
    /// With no venue, a meeting with one other person is held online; a venue, nobody to invite
    /// or a group means in person.
    /// </summary>
    public static bool ShouldBeOnlineMeeting(string? location, int attendeeCount)
        => string.IsNullOrWhiteSpace(location) && attendeeCount == 1;

    /// <summary>
    /// Sends a meeting invite to the attendees, or saves a private appointment when there are
    /// none. An online meeting carries the given join link in its location. <paramref name="onSent"/>
    /// runs once Outlook has taken the item.
    /// </summary>
    public InviteResult SendMeetingInvite(string subject, DateTime start, string? attendees, int durationMinutes,
        string body, bool online, string? location, Func<Task> onSent, int reminderMinutes, string? meetingLink)
    {
        if (_outlookApp == null) throw new InvalidOperationException("Not connected to Outlook");
        try
        {
            var item = _outlookApp.CreateItem(1) as dynamic; // 1 = AppointmentItem
            item.Subject = subject ?? "";
            item.Start = start;
            item.Duration = durationMinutes;
            item.Body = body ?? "";
            var where = online && !string.IsNullOrWhiteSpace(meetingLink)
                ? (string.IsNullOrWhiteSpace(location) ? meetingLink!.Trim() : location!.Trim() + " / " + meetingLink!.Trim())
                : (location ?? "").Trim();
            item.Location = where;
            item.ReminderSet = reminderMinutes > 0;
            if (reminderMinutes > 0) item.ReminderMinutesBeforeStart = reminderMinutes;

            var people = (attendees ?? "").Split(new[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (people.Count == 0)
            {
                item.Save();
                onSent().GetAwaiter().GetResult();
                return new InviteResult(true, $"Saved \"{subject}\" to your calendar for {start:ddd d MMM yyyy HH:mm}.");
            }

            item.MeetingStatus = 1; // olMeeting
            foreach (var person in people) item.Recipients.Add(person);
            // Outlook queues an unresolvable address and moves on, so it is caught here instead.
            if (!(bool)item.Recipients.ResolveAll())
            {
                var unresolved = new List<string>();
                int count = (int)item.Recipients.Count;
                for (int i = 1; i <= count; i++)
                {
                    var rec = item.Recipients[i];
                    bool ok = true;
                    try { ok = (bool)rec.Resolved; } catch { }
                    if (!ok) unresolved.Add(SafeStr(() => (string)rec.Name));
                }
                return new InviteResult(false, $"Outlook couldn't find an address for: {string.Join(", ", unresolved)}. Give me their email address and I'll try again.");
            }
            item.Send();
            onSent().GetAwaiter().GetResult();
            return new InviteResult(true, $"Invite \"{subject}\" sent to {string.Join(", ", people)} for {start:ddd d MMM yyyy HH:mm}"
                + (string.IsNullOrWhiteSpace(where) ? "." : $" ({where})."));
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"OutlookArchiver.SendMeetingInvite: {ex.Message}");
            return new InviteResult(false, ex.Message);
        }
    }
}
