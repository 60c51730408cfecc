/*
 * Tags an audio stream as mixed, microphone, system audio or other.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum MeetingRecordingStreamKind
    {
        Mixed,
        Microphone,
        SystemAudio,
        Other,
    }
}
