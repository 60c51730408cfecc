/*
 * Defines event data for recorder state changes and faults, and the file paths and duration
 * produced by a desktop meeting recording.
 */
namespace Syderio.Modules.AiAssistant.Services;

public sealed record RecorderStateChangedEventArgs(
    RecorderState Previous,
    RecorderState Current);

public sealed record RecorderFaultEventArgs(Exception Exception);

public sealed record DesktopMeetingRecordingResult(
    string SessionDirectory,
    string MicrophoneWavPath,
    string SystemAudioWavPath,
    string TranscriptionWavPath,
    TimeSpan Duration,
    string OriginalAudioDirectory = null)
{
    /// <summary>
    /// Falls back to the session directory when no separate original audio directory is set.
    /// </summary>
    public string AudioSourceDirectory =>
        string.IsNullOrWhiteSpace(OriginalAudioDirectory)
            ? SessionDirectory
            : OriginalAudioDirectory;
}
