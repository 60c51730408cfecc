namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// One recording's session folder together with its recording result and metadata.
/// `IsLegacy` marks a folder that predates the receipts.
/// </summary>
public sealed record MeetingRecordingSession(
    string SessionDirectory,
    DesktopMeetingRecordingResult Recording,
    MeetingRecordingSessionMetadata Metadata,
    bool IsLegacy,
    string RecoveryNote)
{
    /// <summary>
    /// Defaults to true, so a session counts as complete unless the scan explicitly marks it
    /// otherwise.
    /// </summary>
    public bool IsComplete { get; init; } = true;

    /// <summary>
    /// Defaults to true; a session is reviewable unless marked otherwise.
    /// </summary>
    public bool CanReview { get; init; } = true;

    /// <summary>
    /// The audio file for replay/review. Empty when no usable artifact exists.
    /// </summary>
    public string BestAvailableAudioPath { get; init; } = "";

    /// <summary>
    /// The folder holding the session's audio; defaults to the session folder.
    /// </summary>
    public string AudioDirectory { get; init; } = SessionDirectory;

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool IsMirrorBacked { get; init; }

    /// <summary>
    /// Incomplete or unreadable audio artifacts surfaced during the scan.
    /// </summary>
    public IReadOnlyList<string> AudioProblems { get; init; } = [];
}
