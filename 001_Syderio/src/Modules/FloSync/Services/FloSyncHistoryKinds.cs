/*
 * Holds the string kinds that label FloSync history entries, such as folders added or removed,
 * renames, pauses, restores, purges and computers leaving or returning.
 */
namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Each value is a public const, so its text is copied into calling code when that code is
    /// compiled. A changed value only reaches other assemblies once they are rebuilt. The text of
    /// CloudCopyDeleted is cloud-deleted, not a spelled-out form of its name.
    /// </summary>
    public static class FloSyncHistoryKinds
    {
        public const string Access = "access";
        public const string FolderAdded = "folder-added";
        public const string FolderRemoved = "folder-removed";
        public const string ServerCopy = "server-copy";
        public const string Rename = "rename";
        public const string KeepAll = "keep-all";
        public const string MovedToFloSync = "moved-to-flosync";
        public const string GivenBack = "given-back";
        public const string DeletedForEveryone = "deleted-for-everyone";
        public const string Cleared = "cleared";
        public const string StoppedSyncing = "stopped-syncing";
        public const string StoppedOn = "stopped-on";
        public const string SyncingAgain = "syncing-again";
        public const string Cloud = "cloud";
        public const string Boxed = "boxed";
        public const string RestoreAsked = "restore-asked";
        public const string Restored = "restored";
        public const string Purged = "purged";
        public const string CloudCopyDeleted = "cloud-deleted";
        public const string DeletedKeepDays = "deleted-keep-days";
        public const string PcRemoved = "pc-removed";
        public const string PcBack = "pc-back";
        public const string StaleCopyRemoved = "stale-copy-removed";
        public const string ResilioShareRemoved = "resilio-share-removed";
    }
}
