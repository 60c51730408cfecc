namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// Why SydeRio stopped.
    /// </summary>
    public enum AppExitReason
    {
        /// <summary>
        /// Known causes come first. Unknown is the catch-all when nothing was recorded.
        /// </summary>
        WindowsShutdown,
        WindowsLogoff,
        Update,
        UserExit,
        Crash,
        Unknown,
    }
}
