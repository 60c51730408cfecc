
namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Reserves the process exit for an automatic update unless a meeting lifecycle is active.
/// Once the exit is reserved, no meeting may start.
/// </summary>
internal sealed class MeetingAutomaticUpdateGate
{
    private bool _updateExitReserved;

    public bool CanStartMeeting => !_updateExitReserved;

    /// <summary>
    /// Returns false without reserving while a meeting lifecycle is active; once reserved, the flag
    /// is never cleared, so CanStartMeeting stays false.
    /// </summary>
    public bool TryReserve(bool meetingLifecycleActive)
    {
        if (meetingLifecycleActive)
            return false;

        _updateExitReserved = true;
        return true;
    }
}
