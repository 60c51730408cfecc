/*
 * Six recorder states, from Idle through Stopping and Mixing to Stopped or Failed.
 */
namespace Syderio.Modules.AiAssistant.Services
{
    public enum RecorderState
    {
        Idle,
        Recording,
        Stopping,
        Mixing,
        Stopped,
        Failed,
    }
}
