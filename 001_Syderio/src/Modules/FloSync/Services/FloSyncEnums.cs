/*
 * Declares the enumerations FloSync services share for moves, pause lengths, site and tray states,
 * areas, catch-up kinds, guard actions, load groups and simple read or conflict results. Every
 * member has an explicit number, so its integer value stays the same if members are reordered.
 */
namespace Syderio.Modules.FloSync.Services
{
    public enum FloSyncMoveOutcome
    {
        AlreadyDone = 0,
        Finished = 1,
        Fresh = 2,
        Moved = 3,
        NotChosen = 4,
        Busy = 5,
        Failed = 6
    }

    /// <summary>
    /// Each number equals the hours the name states, so (int)FloSyncPauseLength.TwoDays is 48. No
    /// member is 0, so default(FloSyncPauseLength) is not a named value.
    /// </summary>
    public enum FloSyncPauseLength
    {
        OneHour = 1,
        ThreeHours = 3,
        SixHours = 6,
        OneDay = 24,
        TwoDays = 48
    }

    public enum FloSyncSiteKind
    {
        Desktop = 0,
        Server = 1
    }

    public enum FloSyncTrayState
    {
        Synced = 0,
        Syncing = 1,
        Offline = 2,
        Error = 3,
        Paused = 4
    }

    public enum SyderioArea
    {
        Installer = 0,
        Reports = 1,
        Lists = 2,
        People = 3,
        FloSync = 4
    }

    public enum SyderioAreaPlace
    {
        General = 0,
        System = 1
    }

    public enum SyderioAreaStage
    {
        General = 0,
        Moving = 1,
        Moved = 2
    }

    public enum SyderioCatchUpKind
    {
        Append = 0,
        SingleWriter = 1,
        Shared = 2
    }

    public enum SyderioGuardAction
    {
        Restore = 0,
        AcceptDelete = 1
    }

    public enum LoadGroup
    {
        Syderio = 0,
        Sync = 1,
        Cloud = 2,
        Resilio = 3
    }

    public enum StopsStatus
    {
        Ok = 0,
        Missing = 1,
        Unreadable = 2
    }

    public enum SupabaseConflict
    {
        Fail = 0,
        Merge = 1,
        Ignore = 2
    }

    public enum TokenAction
    {
        Keep = 0,
        Remove = 1
    }
}
