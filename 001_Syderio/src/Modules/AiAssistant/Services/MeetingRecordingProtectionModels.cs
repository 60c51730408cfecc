/*
 * Result shapes for protecting recording files: one entry per stream, with its source and final
 * path, length, reuse flag and optional hash. Each path property returns the final path of the
 * first entry for that stream, or null if there is none.
 */
namespace Syderio.Modules.AiAssistant.Services;

public sealed record ProtectedMeetingRecordingFile(
    MeetingRecordingStreamKind Stream,
    string SourcePath,
    string FinalPath,
    long Length,
    bool ReusedExisting,
    string? Sha256 = null);

public sealed record MeetingRecordingProtectionResult(
    bool Success,
    IReadOnlyList<ProtectedMeetingRecordingFile> ProtectedFiles,
    string? Error)
{
    public string? MixedWavPath => PathFor(MeetingRecordingStreamKind.Mixed);
    public string? MicrophoneWavPath => PathFor(MeetingRecordingStreamKind.Microphone);
    public string? SystemAudioWavPath => PathFor(MeetingRecordingStreamKind.SystemAudio);

    private string? PathFor(MeetingRecordingStreamKind stream)
        => ProtectedFiles.FirstOrDefault(file => file.Stream == stream)?.FinalPath;
}
