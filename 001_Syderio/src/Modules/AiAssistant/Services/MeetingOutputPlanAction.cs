/*
 * Two choices: file the selected artifacts, or discard the whole meeting.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum MeetingOutputPlanAction
    {
        FileSelectedArtifacts,
        DiscardEntireMeeting,
    }
}
