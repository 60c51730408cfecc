using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The FloSync folder-list syncing: keeps the central folder list in step
/// with the folders this computer shares, and lets the owner give a folder
/// back to Resilio.
/// </summary>
public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>Gives a folder back to Resilio: its entry leaves the folder
    /// list. Only the owner may do this, and not once the move is finished.</summary>
    public FolderAddResult GiveBackToResilio(string folderId, bool isOwner)
    {
        // The owner check comes first, so a non-owner gets the ownership refusal even when the
        // move is finished or the drive is down.
        if (!isOwner)
            return new FolderAddResult(false, "Only the owner moves folders to FloSync or gives them back to Resilio", null);
        // A finished move is refused before the drive health check, so the answer does not depend
        // on whether the drive can be reached.
        if (TakeoverEng.IsFinished(folderId))
            return new FolderAddResult(false, "The move of this folder is finished: it is a normal FloSync folder now and stays with FloSync.", null);
        if (!SafeHealthy())
            return new FolderAddResult(false, "The Flo drive (Q:) is not available right now.", null);

        // The per-file route is taken only when a list file override is set and the site allows
        // adding for this owner; otherwise the give-back goes through the site's own folder list.
        var result = _listFileOverride != null && FloSyncFolders.CanAdd(isOwner, _site)
            ? FloSyncTakeoverList.GiveBackInFile(_listFileOverride, Path.GetDirectoryName(_listFileOverride), folderId, isOwner)
            : FloSyncTakeoverList.GiveBack(_site, folderId, isOwner);
        if (result.Ok)
        {
            FloSyncLog.WriteInfo("[FloSync] " + (result.Folder?.Name ?? folderId) + " is given back to Resilio (the entry left the folder list).");
            _history.GivenBack(result.Folder
                ?? new FloSyncFolder(folderId, folderId, folderId, "", null, null, false, null, "full"));
            // Asks for a reconcile on the next round, so the local state follows the changed
            // folder list.
            _reconcileNow = true;
        }
        return result;
    }

    /// <summary>How often a connected computer's state is re-said.</summary>
    public static readonly TimeSpan ControlRelayEvery = TimeSpan.FromSeconds(30);
    /// <summary>The time limit of saying one state, so a computer that is not
    /// there any more stops holding fast.</summary>
    public static readonly TimeSpan ControlRelayLimit = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How often every shared folder is checked for conflict copies.
    /// </summary>
    public static readonly TimeSpan ConflictWalkEvery = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Added to every shared folder's ignore list, so lock and temp files
    /// are not synced.
    /// </summary>
    public static readonly string[] IgnorePatterns =
        { "~$*", "*.tmp", "*.rsls", "_gsdata_" };
    /// <summary>How often recent Resilio log text is picked up for a status
    /// read.</summary>
    public static readonly TimeSpan ResilioLogCheckEvery = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long a finding about a peer is kept before it counts as stale.
    /// </summary>
    public static readonly TimeSpan PeerFindingKeep = TimeSpan.FromDays( 7);

    /// <summary>
    /// How long the nightly scan keeps calling before it gives up.
    /// </summary>
    private static readonly TimeSpan NightlyScanCallLimit = TimeSpan.FromHours(8);

    /// <summary>How often the signed device list is read, to see whether the owner
    /// stopped or left FloSync for one computer by hand.</summary>
    public static readonly TimeSpan PauseCheckEvery = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How often a nearby phone's card is refreshed.
    /// </summary>
    public static readonly TimeSpan PhoneRefreshEvery = TimeSpan.FromSeconds(15);
    /// <summary>How often the folder list mirror is tried again.</summary>
    public static readonly TimeSpan ListMirrorEvery = TimeSpan.FromMinutes(2);
    /// <summary>How often Resilio's files left behind by a removal at another
    /// computer are worked at.</summary>
    public static readonly TimeSpan ResilioRemoveCheckEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long to wait after a write before the folder is scanned.
    /// </summary>
    internal static readonly TimeSpan ScanAfterWriteDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long the list of folders this computer's own Resilio syncs is
    /// cached before it is read again.
    /// </summary>
    private static readonly TimeSpan SyncedFoldersCacheFor = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How often it is checked whether the app holding the shared disk this
    /// computer turned on (if any) still holds it.
    /// </summary>
    private static readonly TimeSpan SharedDiskLookEvery = TimeSpan.FromSeconds(30);

    /// <summary>How often the syderio system folder conversion is retried.</summary>
    public static readonly TimeSpan SystemFolderCheckEvery = TimeSpan.FromMinutes(30);

    /// <summary>How often the off-system-drive system folders are looked at
    /// again, so a folder that was busy is retried once it is free.</summary>
    public static readonly TimeSpan SystemMoveEvery = TimeSpan.FromMinutes(5);

    /// <summary>How often the left-behind peers of the moved folders are looked
    /// for and recorded, while a move is under way.</summary>
    public static readonly TimeSpan TakeoverReconcileEvery = TimeSpan.FromSeconds(15);

    /// <summary>How often Resilio's share reports are checked.</summary>
    public static readonly TimeSpan ResilioReportCheckEvery = TimeSpan.FromMinutes(10);

    /// <summary>How long the mount and placement reading is cached.</summary>
    public static readonly TimeSpan AreaStatesCacheFor = TimeSpan.FromSeconds(30);

    /// <summary>How long a name Resilio showed but that is not in the central list
    /// is kept after it is seen gone, before it counts as gone for good.</summary>
    public static readonly TimeSpan ReservedNamesKeepFor = TimeSpan.FromMinutes(5);

    /// <summary>Releases the folder's files for a wipe through the in-place
    /// host, or unregisters the cloud files root when there is none.</summary>
    private string ReleaseProviderForWipe(string id, string path) =>
        _inPlace != null ? _inPlace.ReleaseForWipe(id, path) : CloudFilesRoot.TryUnregister(path);

    /// <summary>
    /// Resilio is called only when the drive is healthy, the folder has no link warning, it is not
    /// the trial folder, and its path under the root is not a real reparse link.
    /// </summary>
    private bool ResilioMayBeCalled(string id, string rel) =>
        SafeHealthy() && LinkGuard.WarningOf(id) == null
        && !string.Equals(id, FloSyncFolders.Trial.Id, StringComparison.Ordinal)
        && !ReparseLinks.IsRealLink(Path.Combine(_site.RootFolder, rel));
    /// <summary>
    /// A permanent problem pauses the folder in the in-place host; with no host this does nothing.
    /// </summary>
    private void PermanentProblemOn(string id) => _inPlace?.PauseFolder(id);
    /// <summary>True while any cloud copy is syncing.</summary>
    private bool CloudFetchRunning() =>
        _cloud.Any( c => c.SyncingNow);
    /// <summary>The moment this computer's own pause ends, if it is paused.</summary>
    private DateTime? MyPausedUntil() =>
        OwnPausedUntil();
    /// <summary>The moment of the owner's let-go, if any.</summary>
    private long? LetGoEpochNow() =>
        PauseKeeper.LetGoEpoch;
    private SharedDiskInfo? DiskNow() =>
        SharedDiskNow();
    private IReadOnlyCollection<string> KnownComputersFor() =>
        SyderioSystemFolder.OwnerComputers(
            SafeCompanyOwner(), _myId, LastCloudDevices?.Cards);
    private string? StoreBacking()
    {
        // Only a server site has a store backing, and that backing is its root folder.
        if (_site.Kind != FloSyncSiteKind.Server) return null;
        return _site.RootFolder;
    }
    private string BringInRoot() => _site.HomeFolder;
    private IReadOnlyList<string>? FolderStatusesNow() =>
        _folderStatuses;
    private void LogDeleted(DeletedBoxEntry e) =>
        _history.DeletedBoxBoxed( e, _box.KeepDays);
    private string? AccessUserId()
    {
        // An empty id counts the same as a missing one.
        if (!string.IsNullOrEmpty(_myId)) return _myId;
        return null;
    }
    private IEnumerable<DeletedBoxProblem> TrashProblems() =>
        _access.BoxProblems;
    private OnDemandCloudInfo? OnDemandInfo() =>
        _onDemand?.CloudInfo();
    private bool PausedLocallyNow() =>
        OwnPausedUntil().HasValue;
    private string? HolderConflictReason(FloSyncFolder f) =>
        _inPlace?.CloudRefusalFor( f);
    private Task<bool> SweepingFiles(
        FloSyncFolder f, IReadOnlyList<string> paths, CancellationToken c) =>
        AreDeletesRecordedAsync(f.Id, paths, c);
    private string? NameSaidFor(string id) =>
        CustomNameOf(id);
    private DeletedBoxListing? SharedBoxListing() =>
        DeletedBoxShared.Read(SharedFolder);
    private IReadOnlyList<FloSyncFolder>? GuardView()
    {
        // Before the keeper holds a good list, the guard gets no view at all rather than a
        // possibly stale one.
        if (!_keeper.HasGoodList) return null;
        return _accessFolders;
    }
    private void CloudTrashMoved(CloudProvider prov, DeletedBoxListedEntry e) =>
        _history.CloudCopyDeleted( prov, e.Name, e.RelativePath);
    /// <summary>
    /// A provider with no cloud copy here counts as not covering the folder.
    /// </summary>
    private bool CloudCoversHere(string id, CloudProvider provider) =>
        _cloud.FirstOrDefault(c => c.Provider == provider)
            ?.CoversFolderHere(id) ?? false;
    private string? FetchHolderConflict(FloSyncFolder f) =>
        _inPlace?.FetchRefusalFor( f);
    /// <summary>
    /// The guard list of the running round is used when there is one, so the guard checks the same
    /// list that round works on.
    /// </summary>
    private IReadOnlyList<FloSyncFolder> ListForGuard() =>
        _round?.GuardList ?? _folders;
    /// <summary>
    /// A custom name wins over the device name; with neither, the answer is null.
    /// </summary>
    private string? NameFor(string id) =>
        CustomNameOf( id) ?? (_deviceNames.TryGetValue(id, out var d) ? d : null);
    private bool OnDemandWanted() =>
        _settings().OnDemand;
    private IReadOnlyList<FloSyncFolder> CurrentFolders() =>
        _folders;
    /// <summary>True when this computer keeps the folder's whole content.</summary>
    private bool KeepsWhole(FloSyncFolder f) => _fetch?.KeepsWhole(f.Id) ?? false;
    private IReadOnlyCollection<string> PlaceholdersFor(FloSyncFolder f) =>
        InPlaceHolders.For(
            f, _deviceEntries.Values.ToList(), _myId,
            PausedOthers(), null);
    /// <summary>
    /// A trial folder needs the on-demand host to be plain-ready, if that host exists; any folder
    /// being let go is never wanted plain.
    /// </summary>
    private bool PlainWanted(FloSyncFolder f) =>
        (!f.IsTrial || _onDemand == null || _onDemand.PlainReady)
        && !_access.IsLettingGo(f.Id);
    private IReadOnlyList<string> FilesPinned(FloSyncFolder f) =>
        FloSyncCodeTree.PinsHere( f, _myId, _site.Kind);
    private bool FilesPulled(FloSyncFolder f) =>
        FloSyncCodeTree.PlainHere(f, _myId);
    /// <summary>
    /// Only the plain-copy watch is changed; every other option is kept as given.
    /// </summary>
    private InPlaceOptions WatchedDefaults(InPlaceOptions o) =>
        o with { WatchPlainCopies = () => MyCopyAvailable };
    /// <summary>True when a folders row is deleted. A row with no flag, or one
    /// that cannot be read, counts as not deleted.</summary>
    internal static bool RowIsDeleted(JsonNode n)
    {
        try
        {
            // Only a JSON object whose "deleted" value reads as boolean true counts; a missing
            // key, a null, or a non-object node gives false.
            return n is JsonObject o && o["deleted"]?.GetValue<bool>() == true;
        }
        catch
        {
            // GetValue throws when "deleted" holds something other than a boolean, such as a
            // string or number; that row then counts as not deleted instead of failing the read.
            return false;
        }
    }

    /// <summary>Puts one configured folder path into one form: forward slashes,
    /// and no slash at the start or end.</summary>
    internal static string NormalizedPath(string p) => p.Replace('\\', '/').Trim('/');

    /// <summary>A copy of the conflict copies known for one folder.</summary>
    private IEnumerable<FloSyncConflictCopy> CopiesOf(FloSyncFolder f)
    {
        // The list is copied, so the caller can go through it while the stored list changes. A
        // folder with no entry gives an empty list.
        return _conflictCopiesByFolder.TryGetValue(f.Id, out var list) ? list.ToList()
            : new List<FloSyncConflictCopy>();
    }
}
