/*
 * Lists three kinds of draft source: evidence, participants and prior minutes.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum MeetingDraftSourceKind
    {
        Evidence,
        Participant,
        PriorMinutes,
    }
}
