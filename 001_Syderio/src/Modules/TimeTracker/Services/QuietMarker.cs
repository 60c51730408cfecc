namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// The kinds of quiet marker recorded in the timeline.
    /// </summary>
    public static class QuietMarkerKind
    {
        /// <summary>
        /// These strings are written into the timeline, so changing one leaves earlier markers
        /// under the old text.
        /// </summary>
        public const string IdleStart = "idle-start";
        public const string Idle = "idle";
        public const string Lock = "lock";
        public const string Unlock = "unlock";

        public const string Suspend = "suspend";
        public const string Resume = "resume";
        public const string Shutdown = "shutdown";
        public const string Startup = "startup";

        // The taskbar Pause button. Distinct from `lock` and `suspend`.
        public const string PauseStart = "pause-start";
        public const string PauseEnd = "pause-end";
    }
    /// <summary>
    /// Whose timesheet store is meant: the owner's or one person's.
    /// </summary>
    internal enum TimesheetStoreKind { Owner, Person }
}
