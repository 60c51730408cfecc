using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What the Computers page gets from its source.
/// </summary>
public interface IFloSyncPageSource
{
    /// <summary>The site the page shows.</summary>
    FloSyncSite Site { get; }

    /// <summary>
    /// Called repeatedly by the page; ct lets it stop a poll.
    /// </summary>
    Task<FloSyncSnapshot> PollAsync(CancellationToken ct);

    // The drive-letter folders on the PC.
    IReadOnlyList<DriveFolderRow> DriveFolders();

    // What the left-hand folder list is built from.
    IFolderTree? DriveTree { get; }

    // Every folder any computer has.
    IReadOnlyList<FloSyncFolder> AllCompanyFolders();

    // The folders of the current PC's own cards.
    IReadOnlyList<FloSyncFolder> AccessFolders();

    // What the computer list's rights are read from.
    IAccessStore? PageAccessStore { get; }

    // The places a folder exists on, given the planned changes.
    IReadOnlyList<string> CopiesOf(string folderId,
        IReadOnlyDictionary<string, IReadOnlyList<string>> planned);

    /// <summary>
    /// The mutating members take isOwner or isManager, so each source decides permission itself.
    /// </summary>
    string Rename(string deviceId, string newName, bool isOwner);
    string SetComputerKeepAll(string deviceId, bool on, bool isOwner);
    string SetServerCopy(string folderId, bool placeholdersOnly, bool isOwner);
    FolderAddResult RemoveFolderForEveryone(string folderId, bool isOwner);
    FloSyncDeletePlan PlanDelete(string relativePath);
    FolderAddResult DeleteForEveryone(string relativePath, bool isOwner);
    FolderAddResult StopSyncingForEveryone(string relativePath, bool isOwner);
    FolderAddResult ClearForEveryone(string relativePath, bool isOwner);
    /// <summary>
    /// Refusal members return why an action would be refused, so the page can disable it before it
    /// is tried.
    /// </summary>
    string StopOnComputerRefusal(string deviceId);
    AccessSaveResult StopOnComputer(string deviceId, IReadOnlyList<string> screenRoots, IReadOnlyList<string> stopPaths, bool isOwner);
    IReadOnlyList<FloSyncStop> Stops();
    IReadOnlyList<FloSyncRemovedPc> RemovedPcList();
    string RemovePcRefusal(string deviceId);
    FolderAddResult RemovePcFromNetwork(string deviceId, bool isOwner);
    FolderAddResult AddPcBack(string deviceId, bool isOwner);
    /// <summary>
    /// Deleted files kept in the network folder.
    /// </summary>
    IReadOnlyList<FloSyncHistoryEntry> ReadHistory();
    /// <summary>
    /// The restore boxes this computer has folders on.
    /// </summary>
    DeletedBoxListing DeletedFolders();
    /// <summary>
    /// The entry ids that already have a restore request waiting.
    /// </summary>
    IReadOnlySet<string> RestoresWaiting();
    /// <summary>
    /// A request is queued rather than done at once; RestoresWaiting lists what is already queued.
    /// </summary>
    string RequestRestore(string entryId, bool isOwner);
    string SetDeletedKeepDays(int days, bool isOwner);
    /// <summary>
    /// Keeps a folder on every PC. By default this source cannot do it.
    /// </summary>
    string SetKeepOnEveryPc(string folderId, IReadOnlyList<string> paths, bool isOwner) => "This can only be changed from a PC.";

    /// <summary>
    /// Asks that folders be removed from every PC. By default this source
    /// cannot do it.
    /// </summary>
    string RequestDeleteEverywhere(IReadOnlyList<string> drivePaths, bool isManager) => "Delete everywhere is not available here.";

    /// <summary>
    /// Measures what a delete everywhere would take; nothing by default.
    /// </summary>
    (long Files, long Bytes) MeasureDeleteEverywhere(IReadOnlyList<string> drivePaths) => (0L, 0L);

    /// <summary>
    /// Why a delete everywhere is refused for a path.
    /// </summary>
    string DeleteEverywhereRefusal(string drivePath) => "Delete everywhere is not available here.";

    /// <summary>
    /// Asks for the placeholders of a folder to be repaired. By default this
    /// source cannot do it.
    /// </summary>
    string RequestPlaceholderRepair(string folderId) => "Placeholders are not repaired from here.";

    /// <summary>
    /// What the repair had to leave - (path, retries, reason). None by default.
    /// </summary>
    IReadOnlyList<(string Path, int Retries, string Reason)> PlaceholderRepairProblems(string folderId)
        => System.Array.Empty<(string, int, string)>();

    /// <summary>
    /// None by default, for a source that does not repair placeholders.
    /// </summary>
    PlaceholderHealth PlaceholderHealthOf(string folderId) => PlaceholderHealth.None;

    /// <summary>
    /// The delete-everywhere requests asked for on this PC with their
    /// results, and the tombstones kept. Empty by default.
    /// </summary>
    (IReadOnlyList<(DeleteEverywhereRequest Request, DeleteEverywhereResult Result)> Results,
     IReadOnlyList<TombstoneKept> Kept) DeleteEverywhereStatus()
        => (System.Array.Empty<(DeleteEverywhereRequest, DeleteEverywhereResult)>(),
            System.Array.Empty<TombstoneKept>());
}
