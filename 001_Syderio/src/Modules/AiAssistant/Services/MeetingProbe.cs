namespace Syderio.Modules.AiAssistant.Services;

/// <summary>One visible top-level window: the exe that owns it (without ".exe") and its title.</summary>
public sealed record MeetingWindowInfo(string ProcessName, string Title);

/// <summary>
/// One reading of the meeting signals: whether the microphone and camera are in use, the apps
/// using them, and the visible windows.
/// </summary>
public sealed record MeetingProbe(
    bool MicrophoneInUse,
    bool CameraInUse,
    IReadOnlyList<string> DeviceUsers,
    IReadOnlyList<MeetingWindowInfo> Windows);
