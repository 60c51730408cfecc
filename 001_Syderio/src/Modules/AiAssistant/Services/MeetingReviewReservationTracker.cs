namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Tracks the meeting session folders reserved for review, compared by full path ignoring case.
/// </summary>
internal sealed class MeetingReviewReservationTracker
{
    private readonly HashSet<string> _sessions =
        new(StringComparer.OrdinalIgnoreCase);

    public int Count => _sessions.Count;

    /// <summary>
    /// Paths are normalized to full form first, so relative and absolute spellings of one folder
    /// count as the same reservation; false means already reserved.
    /// </summary>
    public bool TryReserve(string sessionDirectory)
        => _sessions.Add(Path.GetFullPath(sessionDirectory));

    /// <summary>
    /// Returns false if the folder was not reserved.
    /// </summary>
    public bool Release(string sessionDirectory)
        => _sessions.Remove(Path.GetFullPath(sessionDirectory));
}
