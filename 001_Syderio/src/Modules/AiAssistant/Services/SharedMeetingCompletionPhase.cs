/*
 * Three phases: None, Prepared and Completed; None is zero and so is the default.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum SharedMeetingCompletionPhase
    {
        None,
        Prepared,
        Completed,
    }
}
