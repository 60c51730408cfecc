namespace Syderio.Services;

/// <summary>
/// What happens when the sign-in comes back in the background after a start that was signed out
/// (the cloud could not be reached at launch).
/// </summary>
public static class LateSignInPolicy
{
    /// <summary>
    /// Syderio restarts once so the cloud services that only start on a signed-in launch (team
    /// hours, Diary, Planner) connect. Not when they already started, not when the restored
    /// person's own check has already queued a restart (<paramref name="restartAlreadyQueued"/>),
    /// and not on a farm-only computer, which connects without a restart.
    /// </summary>
    public static bool RestartAfterLateRestore(bool cloudServicesStarted, bool restartAlreadyQueued, bool farmOnly) =>
        !cloudServicesStarted && !restartAlreadyQueued && !farmOnly;
}
