namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// A calendar entry as read from the calendar: booked title, times,
/// organizer, attendees, location, an excerpt of the body and its status.
/// </summary>
public sealed record MeetingCalendarEvent(
    string Subject,
    DateTime Start,
    DateTime End,
    string Organizer,
    IReadOnlyList<string> Attendees,
    string Location,
    string BodyExcerpt,
    bool IsCancelled = false,
    bool IsAllDay = false,
    int BusyStatus = -1,
    int ResponseStatus = -1,
    string Categories = "")
{
    /// <summary>MAPI olFree: the booking does not block the user's time.</summary>
    public const int BusyFree = 0;
    /// <summary>MAPI olOutOfOffice: the user is away (vacation, absence).</summary>
    public const int BusyOutOfOffice = 3;
    /// <summary>The user declined the invitation (rsvpStatus declined).</summary>
    public const int ResponseDeclined = 4;
    /// <summary>The user did not answer the invitation (not responded).</summary>
    public const int ResponseNotResponded = 5;
}
