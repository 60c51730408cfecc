namespace Syderio.Models;

/// <summary>
/// The lanes a time block can sit on. Only an explicit "meeting", in any casing, is the meeting
/// lane; anything else, null included, is main.
/// </summary>
public static class TimeBlockLane
{
    public const string Main = "main";
    public const string Meeting = "meeting";

    public static bool IsMeeting(string? lane)
        => string.Equals((lane ?? "").Trim(), Meeting, StringComparison.OrdinalIgnoreCase);

    public static string Normalize(string? lane) => IsMeeting(lane) ? Meeting : Main;

    public static bool Same(string? a, string? b) => Normalize(a) == Normalize(b);
}
