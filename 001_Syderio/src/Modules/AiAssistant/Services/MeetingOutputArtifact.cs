/*
 * Lists the four things a meeting can produce, from recording to summary.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum MeetingOutputArtifact
    {
        Recording,
        Transcript,
        Minutes,
        Summary,
    }
}
