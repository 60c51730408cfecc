/*
 * Runs the action. If it throws, onFailure runs first and the original exception is then rethrown.
 */
namespace Syderio.Modules.AiAssistant.Services;

internal static class MeetingUiHandoffGuard
{
    public static void Run(Action action, Action onFailure)
    {
        try
        {
            action();
        }
        catch
        {
            onFailure();
            throw;
        }
    }
}
