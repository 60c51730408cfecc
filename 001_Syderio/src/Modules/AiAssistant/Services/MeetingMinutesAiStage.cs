/*
 * Names the three stages at which minutes processing calls the AI gateway.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    internal enum MeetingMinutesAiStage
    {
        Evidence,
        Draft,
        Verification,
    }
}
