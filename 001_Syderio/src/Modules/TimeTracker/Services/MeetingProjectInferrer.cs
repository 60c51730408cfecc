
/*
 * Two immutable records: one holds meeting evidence from app, title and calendar events, the other
 * a project decision with its confidence, basis and reason.
 */
namespace Syderio.Modules.TimeTracker.Services;

public sealed record MeetingEvidence(
    string? App,
    string? Title,
    IReadOnlyList<MeetingCalendarEvent> CalendarEvents)
{
    public bool UseCalendarProject { get; init; }
    /// <summary>
    /// Pools every event's attendees and organizer, drops blank entries, and keeps one per
    /// case-insensitive match, so "Ann" and "ann" count once.
    /// </summary>
    public IEnumerable<string> Participants =>
        CalendarEvents
            .SelectMany(e => e.Attendees.Append(e.Organizer))
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase);
}

public sealed record MeetingProjectDecision(
    string? Project,
    string Confidence,
    string Basis,
    string Reason);
