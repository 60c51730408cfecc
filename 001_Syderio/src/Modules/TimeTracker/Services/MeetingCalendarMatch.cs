using System.Text.RegularExpressions;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Matches a detected meeting window against the stored calendar events
/// (<see cref="MeetingCalendarEvent"/>). Pure: no Outlook handles, no service, so the match
/// rule can be tested without Outlook.
/// </summary>
public static class MeetingCalendarMatch
{
    /// <summary>How far an event's start may lie from the detected start to count as aligned
    /// with this meeting; also widens the read window on both sides.</summary>
    public static readonly TimeSpan Slack = TimeSpan.FromMinutes(15);

    /// <summary>
    /// This is the floor that both ReadWindow and Pick use for short sightings; the two must agree,
    /// or Pick could rank items that the read never fetched.
    /// </summary>
    private static readonly TimeSpan MinimumCallLength = TimeSpan.FromMinutes(30);

    // Outlook busy-status values.
    private const int BusyFree = 0;
    /// <summary>
    /// Out of office counts as clear in-person evidence in IsClearlyInPerson.
    /// </summary>
    private const int BusyOutOfOffice = 3;

    /// <summary>The calendar read window: slack on both sides of the attended window, with a
    /// 30-minute floor for short sightings.</summary>
    public static (DateTime From, DateTime To) ReadWindow(DateTime meetingStart, DateTime meetingEnd)
    {
        // Example: a 10-minute sighting from 09:00 to 09:10 is stretched to 09:30, so the read
        // window becomes 08:45 to 09:45.
        var floorEnd = meetingEnd > meetingStart + MinimumCallLength
            ? meetingEnd
            : meetingStart + MinimumCallLength;
        return (meetingStart - Slack, floorEnd + Slack);
    }

    /// <summary>An item is an online meeting when its Location or Body names a conferencing
    /// product.</summary>
    public static bool IsOnline(MeetingCalendarEvent e) =>
        Online.IsMatch(e.Location ?? "") || Online.IsMatch(e.BodyExcerpt ?? "");

    /// <summary>A conferencing join link in Location or Body, or a conferencing product named
    /// in Location.</summary>
    public static bool HasOnlineJoin(MeetingCalendarEvent e) =>
        JoinLink.IsMatch(e.Location ?? "") || JoinLink.IsMatch(e.BodyExcerpt ?? "")
        || Online.IsMatch(e.Location ?? "");

    /// <summary>An explicit 'in person' / 'on site' title or an out-of-office busy status;
    /// otherwise, without an online join, a location that looks like an address (a digit or
    /// a comma).</summary>
    public static bool IsClearlyInPerson(MeetingCalendarEvent e)
    {
        if (InPersonSubject.IsMatch(e.Subject ?? "")) return true;
        if (e.BusyStatus == BusyOutOfOffice) return true;
        // A join link or a product named in Location overrules the address heuristic below,
        // because an online item may still list a room.
        if (HasOnlineJoin(e)) return false;

        var location = (e.Location ?? "").Trim();
        // A digit or a comma is taken to mean a street address; a bare room name such as
        // "Boardroom" does not count as in person.
        return location.Length > 0 && (location.Any(char.IsDigit) || location.Contains(','));
    }

    /// <summary>True for a meeting app's name (Teams, Zoom, Google Meet, Webex) or for no
    /// name at all.</summary>
    public static bool IsOnlineApp(string? app)
    {
        var clean = (app ?? "").Trim();
        // An empty name counts as a meeting app, so an unnamed client still gets the online rules.
        return clean.Length == 0
            || clean.Equals("Teams", StringComparison.OrdinalIgnoreCase)
            || clean.Equals("Zoom", StringComparison.OrdinalIgnoreCase)
            || clean.Equals("Google Meet", StringComparison.OrdinalIgnoreCase)
            || clean.Equals("Webex", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the online rules apply: the meeting-name pick applies for the call's
    /// start and the app is a meeting app (or unnamed).</summary>
    /// <param name="app">The meeting client's name.</param>
    /// <param name="gateFrom">The moment from which the name pick applies (null = no gate).</param>
    public static bool OnlineRulesFor(string? app, DateTime callStart, DateTime? gateFrom = null)
        => Syderio.Services.TimeBlockPolicy.MeetingNamePickApplies(callStart, gateFrom) && IsOnlineApp(app);

    /// <summary>Up to <paramref name="max"/> candidate events, best first: online evidence,
    /// then start-aligned, then most overlap, then nearest start. A candidate either starts
    /// within <see cref="Slack"/> of the meeting or overlaps it by at least 5 minutes.</summary>
    /// <param name="onlineRules">Drop clearly in-person events and rank by
    /// <see cref="HasOnlineJoin"/>; otherwise rank by <see cref="IsOnline"/>.</param>
    public static IReadOnlyList<MeetingCalendarEvent> Pick(
        IEnumerable<MeetingCalendarEvent> items, DateTime meetingStart, DateTime meetingEnd, int max = 3,
        bool onlineRules = false)
    {
        // Short calls are measured against at least the minimum call length.
        var end = meetingEnd > meetingStart + MinimumCallLength
            ? meetingEnd
            : meetingStart + MinimumCallLength;

        // The filters run before ranking, so cancelled, all-day, zero-length, Free and
        // over-12-hour items can never be picked, whatever their overlap.
        return items
            .Where(i => !i.IsCancelled && !i.IsAllDay && i.End > i.Start)
            // 'Free' is a reservation, not a commitment; over-long items are no single meeting.
            .Where(i => i.BusyStatus != BusyFree && (i.End - i.Start) <= MaxItemLength)
            .Where(i => !onlineRules || !IsClearlyInPerson(i))
            .Select(i => new
            {
                Item = i,
                Minutes = Math.Max(0,
                    (Min(i.End, end) - Max(i.Start, meetingStart)).TotalMinutes),
                Distance = Math.Abs((i.Start - meetingStart).TotalMinutes),
                Aligned = Math.Abs((i.Start - meetingStart).TotalMinutes) <= Slack.TotalMinutes,
            })
            .Where(c => c.Aligned || c.Minutes >= 5)
            .OrderByDescending(c => onlineRules ? HasOnlineJoin(c.Item) : IsOnline(c.Item))
            .ThenByDescending(c => c.Aligned)
            .ThenByDescending(c => c.Minutes)
            .ThenBy(c => c.Distance)
            .Take(max)
            .Select(c => c.Item)
            .ToList();
    }

    /// <summary>The longest calendar item that can count as a meeting.</summary>
    public static readonly TimeSpan MaxItemLength = TimeSpan.FromHours(12);

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>Same item across sightings: same start and same subject.</summary>
    public static bool SameItem(MeetingCalendarEvent? a, MeetingCalendarEvent? b) =>
        a != null && b != null && a.Start == b.Start && string.Equals(a.Subject, b.Subject, StringComparison.Ordinal);

    /// <summary>
    /// Word boundaries stop "teams" from matching inside a longer word, while the meet.google.com
    /// host matches anywhere.
    /// </summary>
    private static readonly Regex Online = new(
        @"\bteams\b|\bzoom\b|meet\.google\.com|google meet|\bwebex\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Actual join targets only. Keep this narrower than Online: Online also treats a plain
    // product name such as 'Teams meeting' as an online hint.
    private static readonly Regex JoinLink = new(
        @"teams\.microsoft\.com|teams\.live\.com|zoom\.us|meet\.google\.com|webex\.com",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The pattern is anchored to the start of the subject, so "In-person review" matches but
    /// "Review (in person)" does not.
    /// </summary>
    private static readonly Regex InPersonSubject = new(
        @"^\s*(?:in[\s-]?person|on[\s-]?site)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
