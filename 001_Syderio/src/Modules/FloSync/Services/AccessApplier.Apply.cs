/*
 * Applies the access list on one computer, one round at a time. Begin reads the access store,
 * falling back to the last good or last applied list when the store cannot add. It also reads the
 * holds, declines, stops and removed-PC records, and builds the round's world, wanted folders and
 * diff against the last applied list. Plan turns each wanted folder into a Syncthing folder
 * config. FinishAsync then takes every managed configured folder that is no longer wanted and
 * either drops it from the config, stops it, unshares and later wipes it, or recycles it into
 * Deleted Items. Removals that span several rounds are kept in the pending-wipe store, and their
 * reasons and countdowns are published in this PC's holds file; the last applied list is saved
 * only after a round in which nothing was left waiting or pending.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The instance keeps state from one round to the next: the loaded last-applied text, the declined
/// map, the scan runs, the countdowns and the log times. A new instance reloads the files and
/// starts again with no scan runs or log throttling.
/// </summary>
public sealed class AccessApplier
{
    private readonly FloSyncSite _site;
    private readonly IAccessStore _store;
    private readonly string _root;
    /// <summary>
    /// Null when the site has no access state folder and no option names a file; SaveLastApplied
    /// then returns false and no applied list is ever kept.
    /// </summary>
    private readonly string? _lastAppliedFile;
    /// <summary>
    /// Where every computer's holds file is read and this PC's own is written; PublishHolds and
    /// PublishRemovingNow write nothing while it is null.
    /// </summary>
    private readonly string? _holdsFolder;
    /// <summary>
    /// The persisted list of removals in progress (wipes, recycles and stops), so a removal begun
    /// in one round or run is carried on in the next.
    /// </summary>
    private readonly WipePendingStore _pending;
    private readonly DeclinedStore _declinedStore;
    private readonly bool _isServer;
    /// <summary>
    /// Only used as the default for _scanWait (30 seconds when not set).
    /// </summary>
    private readonly TimeSpan _idleWait;
    /// <summary>
    /// How long a folder stays unshared before step 2 may take it out of the config and delete it,
    /// 40 seconds by default.
    /// </summary>
    private readonly TimeSpan _unshareWait;
    /// <summary>
    /// Once a folder removed for everyone is older than this, wipes skip the unshare steps and
    /// recycles stop waiting for other holders.
    /// </summary>
    private readonly TimeSpan _removedGrace;
    /// <summary>
    /// The limit CallAsync puts on each single Syncthing call, two minutes by default.
    /// </summary>
    private readonly TimeSpan _callWait;
    /// <summary>
    /// How long one round waits for a scan to finish before it reports the folder as still
    /// scanning.
    /// </summary>
    private readonly TimeSpan _scanWait;
    /// <summary>
    /// The clock for every time stamp and wait; it is compared with UTC values throughout.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// When set, it replaces the Deleted Items move that BoxMover would build.
    /// </summary>
    private readonly Func<string, string>? _recycleMover;
    /// <summary>
    /// When set, it replaces AccessStopClean.Run when a stopped folder's placeholders are cleaned.
    /// </summary>
    private readonly Func<string, WipeResult>? _stopCleaner;
    /// <summary>
    /// Null on a server unless one is passed in; SaveHeldAsync writes no held manifest while it is
    /// null.
    /// </summary>
    private readonly IRecycler? _recycler;
    private readonly string? _keptRoot;
    private readonly string? _stateDir;
    private readonly RemovalNoticeStore _notices;
    /// <summary>
    /// Counts of recycled and kept files per folder, added up over every partial wipe of that
    /// folder until FinishRemovalNotice reads them into the user's message and clears them.
    /// </summary>
    private readonly Dictionary<string, (int Recycled, int Kept, string? KeptIn)> _removalCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Gates the config-only removals. It is reset in any round that may not remove, and an id is
    /// forgotten once its removal succeeded.
    /// </summary>
    private readonly FolderRemovalGate _gate = new();
    /// <summary>
    /// The same kind of gate for stops, kept apart so the two kinds of removal are observed
    /// independently.
    /// </summary>
    private readonly FolderRemovalGate _stopGate = new();
    private readonly StopsKeeper _stops;
    public string? StopsFile { get; }

    /// <summary>
    /// The wait reason used when the current round is not known, when a scan belongs to an earlier
    /// round, or when Syncthing reports a hold.
    /// </summary>
    public const string ResumingReason = "syncing is resuming after a pause, it goes once this PC has sent its changes";

    public AccessApplier(FloSyncSite site, AccessApplierOptions? options = null, Func<IReadOnlyList<FloSyncFolder>>? folders = null, IAccessStore? store = null)
    {
        _site = site;
        _isServer = site.Kind == FloSyncSiteKind.Server;
        // An explicit options store wins over the store argument, which wins over the site's file
        // store.
        _store = options?.Store ?? store ?? FileAccessStore.ForSite(site, folders);
        _root = options?.Root ?? site.RootFolder;
        var stateFolder = site.AccessStateFolder;
        // An option wins; otherwise the file sits in the site's state folder, and it stays null
        // when there is none.
        _lastAppliedFile = options?.LastAppliedFile ?? (stateFolder is null ? null : Path.Combine(stateFolder, "access-last-applied.json"));
        _pending = new WipePendingStore(options?.PendingFile ?? (stateFolder is null ? null : Path.Combine(stateFolder, "access-wipe-pending.json")));
        // When an explicit pending file is given, the declined and notices files and the held
        // manifests go next to it; otherwise they go in the site state folder.
        var stateDir = options?.PendingFile is not null ? Path.GetDirectoryName(options.PendingFile) : stateFolder;
        _declinedStore = new DeclinedStore(options?.DeclinedFile ?? (stateDir is null ? null : Path.Combine(stateDir, "access-declined.json")));
        _holdsFolder = options?.HoldsFolder ?? AccessHolds.FolderFor(site);
        _idleWait = options?.IdleWait ?? TimeSpan.FromSeconds(30);
        _callWait = options?.CallWait ?? TimeSpan.FromMinutes(2);
        _scanWait = options?.ScanWait ?? _idleWait;
        _unshareWait = options?.UnshareWait ?? TimeSpan.FromSeconds(40);
        // Seven days unless the options give another grace.
        _removedGrace = options?.RemovedGrace ?? DefaultRemovedGrace;
        _recycleMover = options?.RecycleMover;
        _stopCleaner = options?.StopCleaner;
        // NoRecycler wins over any given recycler; without options a server gets none and every
        // other computer gets WindowsRecycler.Instance.
        _recycler = options?.NoRecycler == true ? null : options?.Recycler ?? (_isServer ? null : WindowsRecycler.Instance);
        _keptRoot = options?.KeptRoot;
        _stateDir = stateDir;
        _notices = new RemovalNoticeStore(options?.NoticesFile ?? (stateDir is null ? null : Path.Combine(stateDir, "access-removal-notices.json")));
        // An explicit file wins; otherwise the file goes next to a file-based access store, and
        // otherwise to the site's default place.
        var stopsFile = options?.StopsFile ?? StopsNextTo(_store) ?? AccessStops.FileFor(site);
        StopsFile = stopsFile;
        // The keeper reads the path through a lambda over the local, so it always uses the file
        // chosen here.
        _stops = new StopsKeeper(() => stopsFile);
        // The removed-PCs file defaults to the stops file's directory, and stays null when there
        // is no stops file.
        var removedFile = options?.RemovedPcsFile ?? (stopsFile is null ? null : Path.Combine(Path.GetDirectoryName(stopsFile)!, "removed-pcs.json"));
        RemovedPcsFile = removedFile;
        _removedPcs = new RemovedPcsKeeper(() => removedFile);
        _now = options?.Now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Gives a path beside the store's own file only for a FileAccessStore whose file has a
    /// directory; any other store, or any error, gives null.
    /// </summary>
    private static string? StopsNextTo(object store)
    {
        try
        {
            if (store is not FileAccessStore f) return null;
            var dir = Path.GetDirectoryName(f.File);
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "access-stopped.json");
        }
        catch { return null; }
    }

    /// <summary>
    /// Any failure to read gives an empty list, so for that round no folder counts as stopped.
    /// </summary>
    public IReadOnlyList<FloSyncStop> Stops()
    {
        try { return _stops.Current(); } catch { return Array.Empty<FloSyncStop>(); }
    }
    /// <summary>
    /// The time each LogEvery key was last written; it is read and written only under its own lock.
    /// </summary>
    private readonly Dictionary<string, DateTime> _loggedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// An unchanged holds file is still written again once this much time has passed since its last
    /// write.
    /// </summary>
    private static readonly TimeSpan HoldsRefresh = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DefaultRemovedGrace = TimeSpan.FromDays(7);
    /// <summary>
    /// The waits between scan retries while Syncthing says the folder is not running: attempt 0
    /// waits 2 s, attempt 1 waits 5 s, and attempt 2 gives up for this round.
    /// </summary>
    internal static readonly TimeSpan[] NotRunningRetry = { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5) };
    /// <summary>
    /// A slow scan that completed is reused for this long after it finished before a new one is
    /// started.
    /// </summary>
    internal static readonly TimeSpan ScanFresh = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The hard limit on one scan's token, and the age after which a still-running or watched run
    /// is replaced.
    /// </summary>
    internal static readonly TimeSpan ScanLimit = TimeSpan.FromHours(3);

    private bool _lastAppliedLoaded;
    /// <summary>
    /// Empty means no applied list is known, and LastApplied then returns null.
    /// </summary>
    private string _lastAppliedText = "";
    /// <summary>
    /// A fingerprint of what PublishHolds last wrote. Clearing it forces the next PublishHolds to
    /// write even when nothing else changed.
    /// </summary>
    private string _holdsText = "";
    private DateTime _holdsWrittenUtc = DateTime.MinValue;
    private Dictionary<string, AccessHolds.HoldWait> _waiting = new(StringComparer.Ordinal);
    /// <summary>
    /// The last store read that could add folders. It is reused when the store becomes missing or
    /// unreadable.
    /// </summary>
    private AccessRead? _lastGood;
    /// <summary>
    /// The reasons collected during the FinishAsync pass that is running now, keyed by folder; it
    /// is null outside a pass.
    /// </summary>
    private Dictionary<string, string>? _waitPass;

    /// <summary>The owner computers offered by the caller, or null when there is nobody to ask or the call fails.</summary>
    private IReadOnlyCollection<string>? SafeOwners()
    {
        // A throwing provider is treated like a missing one.
        try { return OwnerComputers?.Invoke(); } catch { return null; }
    }

    /// <summary>
    /// When set, Begin asks OwnerComputers and passes the owners to the world build.
    /// </summary>
    public bool Serverless
    {
        get; init;
    }

    public Func<IReadOnlyCollection<string>?>? OwnerComputers
    {
        get; init;
    }

    /// <summary>
    /// The id, holds and declines that PublishHolds last wrote. PublishRemovingNow reuses them and
    /// writes nothing until PublishHolds has run once.
    /// </summary>
    private (string Id, List<string> Holds, Dictionary<string, DateTime> Declined)? _lastHoldsArgs;

    /// <summary>What this PC is taking away right now, per folder, published with its holds so the other computers can
    /// show the countdown.</summary>
    private readonly Dictionary<string, AccessHolds.HoldRemoving> _removing = new(StringComparer.Ordinal);
    private DateTime _removingWrittenUtc = DateTime.MinValue;

    /// <summary>Folders that are being let go of on this PC.</summary>
    private volatile HashSet<string> _lettingGo = new(StringComparer.Ordinal);

    private readonly object _declinedLock = new();
    private Dictionary<string, DateTime>? _ownDeclined;
    /// <summary>
    /// Set before the first seeding attempt, so the pending list is read for this only once even
    /// when that read fails.
    /// </summary>
    private bool _lettingGoSeeded;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DeletedBoxProblem> _boxProblems = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one scan run per folder, shared between rounds and checked under a lock on the
    /// dictionary itself.
    /// </summary>
    private readonly Dictionary<string, ScanRun> _scans = new(StringComparer.Ordinal);

    /// <summary>The folders this PC took away on purpose, loaded once from its store.</summary>
    private Dictionary<string, DateTime> OwnDeclined()
    {
        // Loaded lazily under the lock; every later call returns the same cached map until Decline
        // or ClearDeclines swaps it.
        lock (_declinedLock) return _ownDeclined ??= _declinedStore.Load();
    }

    public IReadOnlyDictionary<string, IReadOnlySet<string>> HoldsNow()
    {
        // Any read error gives an empty map, as if no computer held anything.
        try { return AccessHolds.ReadAllFull(_holdsFolder, _now()).ToDictionary(kv => kv.Key, kv => kv.Value.Folders, StringComparer.Ordinal); }
        catch { return new Dictionary<string, IReadOnlySet<string>>(); }
    }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, AccessHolds.HoldWait>> WaitingNow()
    {
        try { return AccessHolds.WaitingOf(AccessHolds.ReadAllFull(_holdsFolder, _now())); }
        catch { return new Dictionary<string, IReadOnlyDictionary<string, AccessHolds.HoldWait>>(); }
    }

    public IReadOnlyDictionary<string, AccessHolds.HoldsFile> HoldsFilesNow()
    {
        try { return AccessHolds.ReadAllFull(_holdsFolder, _now()); }
        catch { return new Dictionary<string, AccessHolds.HoldsFile>(); }
    }

    /// <summary>Why this PC is still waiting on each folder it lets go of.</summary>
    public IReadOnlyDictionary<string, AccessHolds.HoldWait> OwnWaiting => _waiting;

    public bool IsLettingGo(string folderId) => _lettingGo.Contains(folderId);

    /// <summary>Every folder with an unfinished removal in the wipe list counts as being let go of from the first round.</summary>
    private void SeedLettingGo(IReadOnlyList<FloSyncFolder> pathList)
    {
        // Only the first round seeds the set; later rounds rebuild it at the end of FinishAsync.
        if (_lettingGoSeeded) return;
        _lettingGoSeeded = true;
        try
        {
            // Clean entries are stops, which keep their files, so only wipes and recycles count as
            // letting go.
            var ids = _pending.Load(pathList).Where(p => !p.Clean).Select(p => p.FolderId).ToList();
            if (ids.Count is 0) return;
            // A copy is filled and then swapped in, keeping readers of the volatile field on a
            // complete set.
            var next = new HashSet<string>(_lettingGo, StringComparer.Ordinal);
            foreach (var id in ids) next.Add(id);
            _lettingGo = next;
        }
        catch { }
    }

    /// <summary>What this PC itself is counting down.</summary>
    public IReadOnlyList<AccessHolds.HoldRemoving> OwnRemoving
    {
        // A snapshot is taken under the lock, so the caller can enumerate it while a wipe keeps
        // updating the countdown.
        get { lock (_removing) return _removing.Values.ToList(); }
    }

    /// <summary>Pauses a folder's sync engine on this computer while it is being taken away.</summary>
    public Action<string>? PauseFolderEngine
    {
        get; set;
    }

    /// <summary>
    /// A failed pause only logs, at most once an hour per folder, and the removal goes on.
    /// </summary>
    private void PauseEngine(string folderId)
    {
        try { PauseFolderEngine?.Invoke(folderId); }
        catch (Exception ex) { LogEvery($"pause-{folderId}", TimeSpan.FromHours(1), $"[FloSync] the placeholders of folder {folderId} could not be paused: {ex.Message}"); }
    }

    /// <summary>What is still holding a folder up: remembered for this pass and logged at most once a day per reason.</summary>
    private void Waiting(string folderId, string relativePath, string reason)
    {
        // A blank reason becomes a generic retry text before it is clipped.
        var text = AccessHolds.HoldWait.Clip(string.IsNullOrWhiteSpace(reason) ? "trying again at the next check" : reason);
        // Within one pass the first reason given for a folder is kept, and later ones for the same
        // folder only log; outside a pass nothing is recorded.
        if (_waitPass is { } pass && !pass.ContainsKey(folderId)) pass[folderId] = text;
        // The key includes the text, so each distinct reason per folder is logged once a day.
        LogEvery($"letgo-{folderId}|{text}", TimeSpan.FromDays(1), $"[FloSync] still letting go of {relativePath}: {text}.");
    }

    /// <summary>The computers the owner took away from the network.</summary>
    private readonly RemovedPcsKeeper _removedPcs;
    public string? RemovedPcsFile { get; }

    public IReadOnlyList<FloSyncRemovedPc> RemovedPcsNow()
    {
        // A failed read gives an empty list, so no computer counts as removed in that round.
        try { return _removedPcs.Current(); } catch { return Array.Empty<FloSyncRemovedPc>(); }
    }

    /// <summary>Puts a folder aside before its files are touched.</summary>
    public Action<string, string>? ReleaseFolder
    {
        get; set;
    }

    /// <summary>The same, but says why when a folder cannot be set aside. null is success.</summary>
    public Func<string, string, string?>? ReleaseFolderChecked
    {
        get; set;
    }

    /// <summary>Whether a paused folder may be resumed so its last changes can be sent.</summary>
    public Func<string, string, bool>? MayResumeFolder
    {
        get; set;
    }

    /// <summary>True while the cloud folder is being copied right now: recycles then wait.</summary>
    public Func<bool>? CloudBusy
    {
        get; set;
    }

    /// <summary>Until when this PC is held off removing folders.</summary>
    public Func<DateTime?>? PausedUntil
    {
        get; set;
    }

    private DateTime? PausedUntilNow()
    {
        // Only a time still in the future counts as paused; a past time or a throwing provider
        // gives null.
        try { var u = PausedUntil?.Invoke(); return u is { } t && t > _now() ? t : null; }
        catch { return null; }
    }

    /// <summary>The marker of this PC's current round, null while it is not yet known. A scan only counts for the round
    /// it was started in.</summary>
    public Func<long?>? LetGoEpoch
    {
        get; set;
    }

    /// <summary>
    /// Without a provider it succeeds with epoch 0, so every scan run counts. A provider that
    /// returns null or throws makes it fail, and callers then wait with ResumingReason.
    /// </summary>
    private bool LetGoEpochNow(out long epoch)
    {
        epoch = 0;
        if (LetGoEpoch is null) return true;
        try
        {
            if (LetGoEpoch() is { } current) { epoch = current; return true; }
            return false;
        }
        catch { return false; }
    }

    /// <summary>Whether the cloud folder of this PC sits on a drive another Windows profile on the same computer also syncs:
    /// while it does, nothing is taken away here. Servers never ask.</summary>
    public Func<SharedDiskInfo>? SharedDisk
    {
        get; set;
    }

    private SharedDiskInfo? SharedDiskNow()
    {
        // Servers never check for a shared drive; a throwing provider counts as no sharing.
        if (_isServer) return null;
        try { return SharedDisk?.Invoke(); }
        catch { return null; }
    }

    /// <summary>Each shared-drive wait is said once.</summary>
    private readonly HashSet<string> _sharedLogged = new(StringComparer.Ordinal);

    private void SharedDiskSkip(SharedDiskInfo shared, string rel)
    {
        // Each distinct text is logged only once. After more than 500 texts the set is cleared,
        // which bounds the memory, and messages may then be logged again.
        var text = SharedDiskGuard.NotClearedText(rel, shared);
        lock (_sharedLogged)
        {
            if (!_sharedLogged.Add(text)) return;
            if (_sharedLogged.Count > 500) _sharedLogged.Clear();
        }
        FloSyncLog.WriteWarn($"[FloSync] {text}");
    }

    /// <summary>The access view this round was built from.</summary>
    public AccessView? View => _view;
    /// <summary>
    /// Volatile, so other threads reading View see the most recently built view.
    /// </summary>
    private volatile AccessView? _view;

    /// <summary>What is in the access list store right now, missing where there is no store.</summary>
    public AccessRead ReadStore()
    {
        // No store reads as Missing, and a throwing store reads as Unreadable, which Begin treats
        // differently for logging.
        try { return _store?.Read() ?? AccessRead.Missing; }
        catch { return AccessRead.Unreadable; }
    }

    /// <summary>The access list store itself.</summary>
    public IAccessStore? Store => _store;

    /// <summary>What this PC has taken away on purpose, as folder id to the time it was taken away.</summary>
    public IReadOnlyDictionary<string, DateTime> Declined
    {
        // A copy is handed out, so callers never see later swaps.
        get { lock (_declinedLock) return new Dictionary<string, DateTime>(OwnDeclined(), StringComparer.Ordinal); }
    }

    /// <summary>Records one folder as taken away on this PC.</summary>
    public bool Decline(string folderId)
    {
        // An id that fails validation is refused without touching the store.
        if (FloSyncFolders.ValidateId(folderId) is not null) return false;
        lock (_declinedLock)
        {
            // The new map is built aside and only replaces the cached one after it is saved, so a
            // failed save leaves memory and file in agreement.
            var next = new Dictionary<string, DateTime>(OwnDeclined(), StringComparer.Ordinal) { [folderId] = _now() };
            try { _declinedStore.Save(next); }
            catch (Exception ex)
            {
                LogEvery($"decl-save", TimeSpan.FromHours(1), $"[FloSync] the folders deleted on this PC could not be saved: {ex.Message}");
                return false;
            }
            _ownDeclined = next;
        }
        // Forces the next PublishHolds to write, so the other computers learn about the decline.
        _holdsText = "";
        return true;
    }

    /// <summary>Forgets folders this PC had taken away.</summary>
    private void ClearDeclines(IEnumerable<string> ids)
    {
        lock (_declinedLock)
        {
            var current = OwnDeclined();
            // Only ids that are really declined count; with none, nothing is saved and the holds
            // text is kept.
            var gone = ids.Where(current.ContainsKey).ToList();
            if (gone.Count is 0) return;
            var next = new Dictionary<string, DateTime>(current, StringComparer.Ordinal);
            foreach (var id in gone) next.Remove(id);
            try { _declinedStore.Save(next); }
            catch (Exception ex)
            {
                LogEvery($"decl-save", TimeSpan.FromHours(1), $"[FloSync] the folders deleted on this PC could not be saved: {ex.Message}");
                return;
            }
            _ownDeclined = next;
        }
        _holdsText = "";
    }

    /// <summary>Reads everything one round needs.</summary>
    public AccessRound Begin(IReadOnlyList<FloSyncFolder> company, string myId,
        IReadOnlyList<FloSyncDeviceEntry> others, bool folderListOk, IReadOnlyList<FloSyncFolder>? removed = null)
    {
        // The device id is normalized, so it compares ordinally with the ids in the store, the
        // holds and the config.
        var me = FloSyncAccess.NormalizeDevice(myId);
        var comp = FloSyncFolders.CompanyFolders(company);
        // The folders the owner took away still have to be recognised as company folders.
        var removedList = (removed ?? Array.Empty<FloSyncFolder>()).Where(t => t is not null).ToList();
        // The path list also holds the removed folders, so their paths are still recognised when
        // parsing and when wiping.
        var pathList = comp.Concat(removedList).ToList();
        // Both loads run only once per instance; later rounds return straight away.
        EnsureLastAppliedLoaded();
        SeedLettingGo(pathList);

        // An older store format is upgraded in memory against the full path list before anything
        // uses it.
        var read = AccessVersions.Upgrade(ReadStore(), pathList);
        if (read.Upgraded) LogEvery("upgraded", TimeSpan.FromHours(6),
            "[FloSync] the access list is an older one (version 1): the folders moved from Resilio (" +
            string.Join(", ", comp.Where(c => c.Takeover).Select(c => c.Name)) +
            ") are kept for every computer that has an entry, as the owner never took them away.");
        AccessRead withEntry;
        // Only a read that can add becomes the last good list. A read that cannot add falls back
        // to that list, then to the last applied one, then to Missing, in that order.
        if (read.CanAdd)
        {
            withEntry = read;
            _lastGood = read;
        }
        else
        {
            var prior = _lastGood ?? LastApplied(pathList);
            withEntry = prior ?? AccessRead.Missing;
            // It logs when the store is unreadable or when an earlier list is used; a missing
            // store with no earlier list stays silent.
            if (read.Status is AccessStatus.Unreadable || prior is not null) LogEvery("read", TimeSpan.FromHours(1),
                $"[FloSync] the access list file {(read.Status is AccessStatus.Missing ? "does not exist right now" : "could not be read")}: " +
                (prior is not null ? "going on with the last good list" : "every computer gets every folder as before") + ", nothing is removed.");
        }

        // At most five left-out entries are named in the log.
        if (read.Status is AccessStatus.Partial && read.Dropped.Count > 0) LogEvery("partial", TimeSpan.FromHours(1),
            $"[FloSync] access list entries left out: {string.Join("; ", read.Dropped.Take(5))}. Folders are added from it, none is taken away while this lasts.");

        // Another computer counts as a server when its user name is "Server" in any case; this PC
        // is added last with its own kind.
        var devices = others.Select(o => new AccessDevice(FloSyncAccess.NormalizeDevice(o.DeviceId), string.Equals(o.UserName, "Server", StringComparison.OrdinalIgnoreCase))).Concat(new[] { new AccessDevice(me, _isServer) }).ToList();
        var now = _now();
        var holdsFiles = AccessHolds.ReadAllFull(_holdsFolder, now);
        var holds = holdsFiles.ToDictionary(kv => kv.Key, kv => kv.Value.Folders, StringComparer.Ordinal);
        // Declines of other computers come from their holds files; this PC's entry is replaced
        // below by its own store.
        var declinedByDevice = new Dictionary<string, IReadOnlyDictionary<string, DateTime>>(AccessHolds.DeclinedOf(holdsFiles), StringComparer.Ordinal);
        var own = Declined;
        // This PC's own store is the truth for its declines: an empty store removes any stale
        // entry read from its own holds file.
        if (own.Count > 0) declinedByDevice[me] = own; else declinedByDevice.Remove(me);

        // A removed-PC marker is never applied to the server itself.
        var stops = Stops();
        var removedPcs = RemovedPcsNow();
        var removedSet = new HashSet<string>(removedPcs.Select(p => p.DeviceId), StringComparer.Ordinal);
        var selfRemoved = _isServer ? null : RemovedPcs.Find(removedPcs, me);
        // Owners are only asked for in serverless networks.
        var owners = Serverless ? SafeOwners() : null;

        var world = AccessWorld.Build(withEntry, comp, devices, me, declinedByDevice, stops, removedSet, Serverless, owners);
        foreach (var skip in world.Skipped) LogEvery($"skip-{skip}", TimeSpan.FromHours(6), $"[FloSync] access folder left out: {skip}");
        var wanted = world.WantedOf(me);

        // Removal needs both a store read that allows removing and a folder list that loaded well;
        // the same condition guards forgetting declines.
        var maySync = read.CanRemove && folderListOk;

        // A folder taken away here is forgotten once it is ticked again, or once it is no company folder or subfolder any more.
        if (own.Count > 0 && maySync)
        {
            var subIds = new HashSet<string>(world.Subs.Select(s => s.Id), StringComparer.Ordinal);
            // A decline is released when the folder is wanted again, or when the id is no company
            // folder, no known subfolder and not even shaped like a subfolder id.
            var released = own.Keys.Where(id => wanted.Has(id) ||
                (!comp.Any(c => c.Id == id) && !subIds.Contains(id) && !AccessApply.IsSubId(id))).ToList();
            if (released.Count > 0)
            {
                ClearDeclines(released);
                foreach (var id in released.Where(wanted.Has))
                    FloSyncLog.WriteInfo($"[FloSync] folder {id} was ticked again for this PC by the owner: it comes back.");
            }
        }

        // A PC removed from the network diffs against a list emptied of its own entry, but only
        // when the store read can add; otherwise the raw read is used.
        var emptied = selfRemoved is not null && read.CanAdd ? AccessApply.Emptied(read, me, pathList, selfRemoved) : read;
        // The || is applied before the ?:, so this PC or any known server settles the flag to
        // _isServer; in a serverless network the owner predicate decides, and otherwise it stays
        // null for unknown.
        var selfIsServer = _isServer || world.ServerIds.Count > 0 ? _isServer :
            Serverless ? (owners is not null && AccessWorld.OwnerPredicate(owners)(me)) : (bool?)null;
        // The diff compares what was last applied here with the list for this round.
        var diff = AccessApply.DiffForSelf(LastApplied(pathList), emptied, me, comp, selfIsServer);

        // The round carries the full read (withEntry), so later steps see the same list Begin
        // decided on.
        var round = new AccessRound(me, comp, withEntry, world, wanted, diff, maySync, holds, removedList, stops)
        { RemovedPcs = removedPcs, SelfRemoved = selfRemoved, SharedDisk = SharedDiskNow() };
        if (selfRemoved is not null) LogEvery("self-removed", TimeSpan.FromHours(6),
            $"[FloSync] this PC was removed from the network on {selfRemoved.RemovedUtc:u} by {selfRemoved.By}: " +
            "its FloSync folders are removed from it once its changes are sent.");
        // The view gets everything when this PC has no entry and the no-entry rule grants
        // everything; the rule is told about servers only when selfIsServer is known.
        var box = new AccessView(wanted.Company, wanted.Subs, id => DevicesOfCore(world, holds, me, id),
            !AccessApply.HasEntry(withEntry, me) && AccessApply.NoEntryGetsEverything(withEntry, me,
                selfIsServer is null ? null : _ => selfIsServer.Value))
        { World = world, Read = withEntry, Declined = declinedByDevice, Stops = stops };
        // The view is published only after it is fully built.
        _view = box;
        return round;
    }

    /// <summary>
    /// Always includes this PC, sorted ordinally, with no duplicates.
    /// </summary>
    private static IReadOnlyList<string> DevicesOfCore(AccessWorld world, IReadOnlyDictionary<string, IReadOnlySet<string>> holds, string me, string folderId) =>
        new SortedSet<string>(world.DevicesFor(folderId, holds), StringComparer.Ordinal) { me }.ToList();

    /// <summary>What each wanted folder's Syncthing config has to look like for the access list.</summary>
    public List<FolderPutPlan> Plan(AccessRound r, JsonArray? existingFolders, IEnumerable<string> okDeviceIds, bool trialOnStore = false)
    {
        // Only ids in okDeviceIds, normalized, may receive a folder, and this PC is never added as
        // its own peer.
        var ok = new HashSet<string>(okDeviceIds.Select(FloSyncAccess.NormalizeDevice), StringComparer.Ordinal);
        var plans = new List<FolderPutPlan>();
        foreach (var entry in r.Wanted.All)
        {
            try
            {
                // A server does not make a subfolder again whose parent is there but which itself is gone.
                if (_isServer && AccessApply.IsSubId(entry.Id) && SubFolderMissingOnServer(entry, r.Company)) {
                    LogEvery($"sub-missing-{entry.Id}", TimeSpan.FromHours(6),
                        $"[FloSync] {entry.RelativePath} is not on the server any more (renamed or deleted?), so it is not made again; " +
                        "the computers that have only this folder keep their copy. Tick its new place for them.");
                    continue;
                }
                // The existing config entry is found by exact id; null means the folder is new
                // here.
                var existing = existingFolders?.OfType<JsonObject>().FirstOrDefault(f => f["id"]?.GetValue<string>() == entry.Id);
                var devices = r.World.DevicesFor(entry.Id, r.Holds).Where(d => ok.Contains(d) && !string.Equals(d, r.MyId, StringComparison.Ordinal));
                // Trial handling only applies when the caller asks for it and the entry itself is
                // a trial.
                var wanted = SyncthingConfigPlanner.BuildFolderFor(entry, r.ValidationList, existing, r.MyId, devices,
                    _site, trialOnStore && entry.IsTrial);
                // The flag is true when the existing config does not match the planned one, so
                // unchanged folders can be skipped by the caller.
                plans.Add(new FolderPutPlan(entry, wanted, !SyncthingConfigPlanner.FolderMatches(existing, wanted)));
            }
            catch (Exception ex) { LogEvery($"plan-{entry.Id}", TimeSpan.FromHours(1), $"[FloSync] folder {entry.Name} is not configured: {ex.Message}"); }
        }
        return plans;
    }

    /// <summary>True when a subfolder's parent is still on this PC but the subfolder itself is not. When the parent is not
    /// there either, nothing is dropped.</summary>
    private bool SubFolderMissingOnServer(FloSyncFolder entry, IReadOnlyList<FloSyncFolder> company)
    {
        try
        {
            // The parent is the first company folder whose path strictly contains the subfolder,
            // for example Projects for Projects\A.
            var sub = FloSyncAccess.CanonPath(entry.RelativePath);
            var parent = company.FirstOrDefault(c => FloSyncAccess.StrictlyInside(FloSyncAccess.CanonPath(c.RelativePath), sub));
            // With no parent known, the subfolder is never treated as missing.
            if (parent is null) return false;
            var root = _root.TrimEnd('\\');
            // With root D:\Sync and sub Projects\A, it is true only when D:\Sync\Projects exists
            // and D:\Sync\Projects\A does not; any error gives false.
            return Directory.Exists(root + "\\" + FloSyncAccess.CanonPath(parent.RelativePath)) && !Directory.Exists(root + "\\" + sub);
        }
        catch { return false; }
    }

    /// <summary>The ignore lines that keep granted subfolders out of a folder the server shares. Empty on every computer that
    /// is not the server.</summary>
    public IReadOnlyList<string> ExtraIgnore(AccessRound r, FloSyncFolder entry) =>
        !_isServer ? Array.Empty<string>() : AccessApply.NestedIgnoreLines(entry.RelativePath, r.World.Subs);

    /// <summary>Ids the manager manages: every company folder, the ones the owner is taking away right now, and any subfolder
    /// this PC already has in Syncthing.</summary>
    public static IEnumerable<string> ManagedIds(IEnumerable<FloSyncFolder> company, JsonArray? configFolders, IEnumerable<FloSyncFolder>? removed = null)
    {
        // Every company folder and every folder being taken away is managed, even when it is not
        // configured here.
        var ids = new HashSet<string>(company.Select(c => c.Id), StringComparer.Ordinal);
        foreach (var r in removed ?? Array.Empty<FloSyncFolder>()) ids.Add(r.Id);
        if (configFolders is not null)
            foreach (var f in configFolders.OfType<JsonObject>())
            {
                var id = f["id"]?.GetValue<string>();
                // Subfolders are only managed when Syncthing already has them and their id has the
                // subfolder shape.
                if (id is not null && AccessApply.IsSubId(id)) ids.Add(id);
            }
        return ids;
    }

    private List<CfgFolder> ReadConfigFolders(JsonArray? folders, IReadOnlyList<FloSyncFolder> pathList)
    {
        // A null array gives an empty list.
        var list = new List<CfgFolder>();
        if (folders is null) return list;
        foreach (var f in folders.OfType<JsonObject>())
        {
            var id = f["id"]?.GetValue<string>() ?? "";
            // Entries without an id are skipped.
            if (id.Length is 0) continue;
            var path = f["path"]?.GetValue<string>() ?? "";
            // Device ids are normalized, and entries without one are dropped.
            var devices = (f["devices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(d => FloSyncAccess.NormalizeDevice(d["deviceID"]?.GetValue<string>())).Where(d => d.Length > 0).ToList();
            // Rel is null when the configured path does not map to a FloSync folder under the
            // root; FinishAsync leaves such folders alone.
            list.Add(new CfgFolder(id, path, AccessApply.RelativeFromConfigPath(_root, path, pathList), devices));
        }
        return list;
    }

    /// <summary>The full path of a folder under the root.</summary>
    private string FullPathOf(string rel) => _root.TrimEnd('\\') + "\\" + rel;

    /// <summary>Puts a folder aside for the wipe and returns why it could not, or null once it is done.</summary>
    private string? Release(string folderId, string rel)
    {
        try
        {
            // The checked delegate wins when it is set; its non-null answer is both logged and
            // returned as the reason to wait.
            if (ReleaseFolderChecked is not null)
            {
                var problem = ReleaseFolderChecked(folderId, FullPathOf(rel));
                if (problem is not null) LogEvery($"rel-{folderId}|{problem}", TimeSpan.FromHours(1), $"[FloSync] the placeholders of {rel} could not be let go of yet ({problem}), nothing is deleted, trying again.");
                return problem;
            }
            // With only the unchecked delegate, or none at all, putting the folder aside always
            // counts as done.
            ReleaseFolder?.Invoke(folderId, FullPathOf(rel));
            return null;
        }
        catch (Exception ex)
        {
            LogEvery($"rel-{folderId}", TimeSpan.FromHours(1), $"[FloSync] the placeholders of {rel} could not be stopped cleanly: {ex.Message}");
            // An exception blocks the wipe only when the checked delegate is in use; with the
            // plain one it is logged and treated as done.
            return ReleaseFolderChecked is null ? null : ex.Message;
        }
    }

    /// <summary>Null once Syncthing has let go of a folder (no longer in its config, no status) and the folder has been put
    /// aside; otherwise why it still waits.</summary>
    private async Task<string?> ReadyToTouchAsync(IAccessSyncthing st, string folderId, string rel, CancellationToken ct)
    {
        try
        {
            // The order matters: the folder must be out of the config, then have no status, and
            // only then is it released, so files are never touched while Syncthing still serves
            // them.
            if (await st.InConfigAsync(folderId, ct) is true) return "Syncthing still has the folder in its config";
            if (await st.FolderStatusAsync(folderId, ct) is not null) return "Syncthing still has the folder";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return "Syncthing could not be asked whether it let go of the folder: " + SyncthingApiException.BodyOf(ex); }
        var problem = Release(folderId, rel);
        return problem is null ? null : "its placeholders could not be let go of yet: " + problem;
    }

    /// <summary>
    /// Neither done nor refused, no files deleted, and the reason given as the single failure, so
    /// callers keep the removal pending.
    /// </summary>
    private static WipeResult NotYet(string why) => new(false, false, why, 0, new[] { why });

    /// <summary>True when the removal takes files away that nobody asked to have removed for everyone.</summary>
    private static bool ClearsBecauseNotTicked(AccessRound r, string folderId, string rel, bool recycle, bool clean) =>
        clean || !recycle && AccessApply.RemovedCovering(r.Removed, folderId, rel) is null;

    private async Task<WipeResult> WipeNowAsync(IAccessSyncthing st, string folderId, string rel, IReadOnlyList<string> keep, AccessRound r, CancellationToken ct)
    {
        // Files are only wiped once Syncthing has let go and the folder has been put aside.
        var problem = await ReadyToTouchAsync(st, folderId, rel, ct);
        if (problem is not null) return NotYet(problem);
        return WipeNow(folderId, rel, keep, r);
    }

    private WipeResult WipeNow(string folderId, string rel, IReadOnlyList<string> keep, AccessRound r)
    {
        // The name and the total first, so the other computers count the same folder down while it goes.
        var total = LocalEditFingerprint.CountFiles(_root, rel, keep, 1_000_000);
        var name = NameOf(folderId, rel, r);
        // The first countdown entry is forced out at once, with left equal to total.
        if (total > 0) SetRemoving(new AccessHolds.HoldRemoving(folderId, name, total, total, _now(), false), force: true);
        var heldFile = HeldManifest.FileFor(_stateDir, folderId);
        // The held manifest, saved at unshare time, travels with the wipe, and so do the recycler
        // and the kept-files root.
        var safety = new WipeSafety { Held = HeldManifest.Load(heldFile), Recycler = _recycler, KeptRoot = _keptRoot };
        var result = AccessWipe.Run(_root, rel, keep, r.PathList, true,
            total > 0 ? deleted => SetRemoving(new AccessHolds.HoldRemoving(folderId, name,
                Math.Max(0, total - deleted), total, _now(), false), force: false) : null, safety);
        if (result.RecycleRefusals.Count > 0) LogEvery($"rbin-{folderId}", TimeSpan.FromHours(1), $"[FloSync] {rel}: some files could not go to the Recycle Bin and were kept instead ({string.Join("; ", result.RecycleRefusals.Take(3))}).");
        // A refused wipe adds nothing to the counts.
        if (!result.Refused) CountRemoval(folderId, result);
        // A removal that finished also tells its users.
        if (result.Done && !_isServer) FinishRemovalNotice(folderId, rel, name, r, heldFile);
        // A finished subfolder leaves no empty parent folders behind.
        if (result.Done && !_isServer && AccessApply.IsSubId(folderId) && keep.Count == 0)
            AccessWipe.RemoveEmptyParents(_root, rel);
        // Done or refused ends the countdown and is published at once.
        if (result.Done || result.Refused)
        {
            lock (_removing) _removing.Remove(folderId);
            PublishRemovingNow(true);
        }
        else
        {
            // Not finished: what stays counted is the work that is left now.
            var left = total > 0 ? Math.Max(1, total - result.FilesDeleted) : Math.Max(1, result.Failures.Count);
            // The entry is marked with true here, and the total never shows less than what is
            // left.
            SetRemoving(new AccessHolds.HoldRemoving(folderId, name, left, Math.Max(total, left), _now(), true), force: true);
        }
        return result;
    }
    private void CountRemoval(string folderId, WipeResult res)
    {
        lock (_removalCounts)
        {
            // The recycled and kept counts add up; the kept folder is the latest one reported, or
            // the earlier one when none is reported now.
            var prev = _removalCounts.TryGetValue(folderId, out var p) ? p : (0, 0, null);
            _removalCounts[folderId] = (prev.Item1 + res.FilesRecycled, prev.Item2 + res.FilesKept, res.KeptFolder ?? prev.Item3);
        }
    }

    /// <summary>Books the user's message for a removal that finished, with its counts and the time, and removes the held
    /// manifest that vouched for it.</summary>
    private void FinishRemovalNotice(string folderId, string rel, string name, AccessRound r, string? heldFile)
    {
        try
        {
            (int Recycled, int Kept, string? KeptIn) counted;
            // The counts are taken and cleared under the lock, so a later removal of the same
            // folder starts again from zero.
            lock (_removalCounts)
            {
                counted = _removalCounts.TryGetValue(folderId, out var p) ? p : (0, 0, null);
                _removalCounts.Remove(folderId);
            }
            // Marks whether the folder was removed for everyone rather than only from this PC.
            var withdrawn = AccessApply.RemovedCovering(r.Removed, folderId, rel) is not null;
            var notice = new RemovalNotice(
                folderId + "|" + _now().Ticks.ToString(CultureInfo.InvariantCulture),
                name, rel, _now(), counted.Item1, counted.Item2, counted.Item3, withdrawn);
            if (!_notices.Add(notice)) LogEvery($"notice-{folderId}", TimeSpan.FromHours(1), $"[FloSync] the message about {rel} could not be saved for the user.");
            FloSyncLog.WriteInfo($"[FloSync] {rel} left this PC: {counted.Item1} files went to the Recycle Bin, {counted.Item2} were kept" +
                                 (counted.Item3 is null ? "" : $" in {counted.Item3}") + ". The user is told.");
            // The held manifest is deleted only after the notice has been made.
            if (heldFile is not null && File.Exists(heldFile)) File.Delete(heldFile);
        }
        catch (Exception ex) { LogEvery($"notice-{folderId}", TimeSpan.FromHours(1), $"[FloSync] the message about {rel} could not be made: {ex.Message}"); }
    }

    /// <summary>The computer's removal messages.</summary>
    public IReadOnlyList<RemovalNotice> RemovalNotices()
    {
        // A failed load shows no messages.
        try { return _notices.Load(); } catch { return Array.Empty<RemovalNotice>(); }
    }
    public void DismissRemovalNotice(string id)
    {
        // A failed dismiss is ignored; the message stays listed.
        try { _notices.Dismiss(id); } catch { }
    }

    private async Task SaveHeldAsync(AccessRound r, IAccessSyncthing st, CfgFolder f, AccessRemovalPlan plan, CancellationToken ct)
    {
        // Without a state folder or a recycler, no manifest is kept.
        var file = HeldManifest.FileFor(_stateDir, f.Id);
        if (file is null || _recycler is null) return;
        // Whatever was saved before is cleared first.
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) { LogEvery($"held-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] an old list of {plan.RelativePath} could not be cleared, every file is kept: {ex.Message}"); return; }
        // A PC removed from the network keeps no manifest.
        if (r.SelfRemoved is not null) return;
        // Only where a server shares the folder.
        if (!f.Devices.Any(d => !string.Equals(d, r.MyId, StringComparison.Ordinal) && r.World.IsServer(d))) return;
        // When the covering company or removed folder has its server keep placeholders only, no
        // manifest is kept.
        if (r.Company.Concat(r.Removed).FirstOrDefault(c => FloSyncAccess.Covers(c.RelativePath, plan.RelativePath))?.ServerKeepsPlaceholdersOnly ?? false) return;
        try
        {
            // The server's file tree is read through the bounded call; a null answer leaves no
            // manifest.
            var manifest = await CallAsync("the list of the folder's files", t => st.GlobalTreeAsync(f.Id, t), ct);
            if (manifest is null) return;
            var built = HeldManifest.Build(_root, plan.RelativePath, manifest);
            if (built is null) { LogEvery($"held-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] {plan.RelativePath} could not be listed in full, every file of it is kept at the removal."); return; }
            built.Save(file);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A failed read leaves no list behind.
            LogEvery($"held-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] what the server holds of {plan.RelativePath} could not be read, every file of it is kept at the removal: {ex.Message}");
            // Any partly written manifest is removed, so the wipe keeps every file.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }

    private void PruneHeld(IEnumerable<PendingWipe> pending)
    {
        try
        {
            if (_stateDir is null) return;
            // Held manifests live in access-wipe-held as one .txt per folder id.
            var dir = Path.Combine(_stateDir, "access-wipe-held");
            if (!Directory.Exists(dir)) return;
            // Matched without regard to case, and any manifest whose folder is no longer pending
            // is deleted.
            var keep = new HashSet<string>(pending.Select(p => p.FolderId), StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.EnumerateFiles(dir, "*.txt"))
                if (!keep.Contains(Path.GetFileNameWithoutExtension(f))) File.Delete(f);
        }
        catch { }
    }

    private static string NameOf(string folderId, string rel, AccessRound r)
    {
        // Company and removed folders come first, then the world's subfolders.
        var known = r.Company.Concat(r.Removed).FirstOrDefault(x => x.Id == folderId) ?? r.World.Subs.FirstOrDefault(x => x.Id == folderId);
        if (known is not null && !string.IsNullOrWhiteSpace(known.Name)) return known.Name;
        var slash = rel.LastIndexOf('\\');
        // With no known name, the last path part is used, for example A for Projects\A.
        return slash < 0 ? rel : rel.Substring(slash + 1);
    }

    private void SetRemoving(AccessHolds.HoldRemoving entry, bool force)
    {
        // The entry replaces any earlier one for the same folder.
        lock (_removing) _removing[entry.Id] = entry;
        PublishRemovingNow(force);
    }

    /// <summary>Writes this PC's own holds file straight away, so the countdown moves on between rounds, at most every few
    /// seconds unless forced.</summary>
    private void PublishRemovingNow(bool force)
    {
        try
        {
            var args = _lastHoldsArgs;
            // Nothing is written before the first PublishHolds has stored its arguments.
            if (_holdsFolder is null || args is not { } a) return;
            var now = _now();
            // Unforced writes are at least five seconds apart.
            if (!force && now - _removingWrittenUtc < TimeSpan.FromSeconds(5)) return;
            List<AccessHolds.HoldRemoving> removing;
            lock (_removing) removing = _removing.Values.ToList();
            // The holds and declines of the last PublishHolds are written again with the current
            // waits and countdowns.
            AccessHolds.WriteOwn(_holdsFolder, a.Id, a.Holds, now, a.Declined,
                new Dictionary<string, AccessHolds.HoldWait>(_waiting, StringComparer.Ordinal), removing);
            _removingWrittenUtc = now;
            // Clearing the text makes the next PublishHolds write again, so the two writers do not
            // leave a stale file.
            _holdsText = "";
        }
        catch (Exception ex) { LogEvery("holds-removing", TimeSpan.FromHours(1), $"[FloSync] the countdown of a removal could not be published: {ex.Message}"); }
    }

    /// <summary>Moves the folder into Deleted Items once Syncthing has let go of it; a folder that could not be moved is
    /// listed as a box problem.</summary>
    private async Task<WipeResult> RecycleNowAsync(IAccessSyncthing st, string folderId, string rel, AccessRound r, CancellationToken ct)
    {
        var problem = await ReadyToTouchAsync(st, folderId, rel, ct);
        if (problem is not null) return NotYet(problem);
        // A test mover wins over BoxMover; BoxMover returns null when there is no box.
        var result = AccessRecycle.Run(_root, rel, r.PathList, true, _recycleMover ?? BoxMover(folderId, rel, r));
        var tomb = AccessApply.RemovedCovering(r.Removed, folderId, rel);
        // A done recycle clears any listed problem. A failed one adds a problem, or only updates
        // the message of one already listed so its first time is kept.
        if (result.Done) _boxProblems.TryRemove(folderId, out _);
        else _boxProblems.AddOrUpdate(folderId,
            _ => new DeletedBoxProblem(folderId, tomb?.Name ?? NameOfPath(rel), rel, result.Message, _now()),
            (_, old) => old with { Message = result.Message });
        return result;
    }

    private static string NameOfPath(string rel)
    {
        // Uses the canonical path, then its last part, for example A for Projects\A.
        var path = FloSyncAccess.CanonPath(rel);
        var slash = path.LastIndexOf('\\');
        return slash < 0 ? path : path[(slash + 1)..];
    }

    /// <summary>The Deleted Items problems of this PC, sorted by path.</summary>
    public IReadOnlyList<DeletedBoxProblem> BoxProblems =>
        _boxProblems.Values.OrderBy(p => p.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Where a finished removal is moved into Deleted Items; null where there is none.</summary>
    public DeletedBox? Box
    {
        get; set;
    }

    /// <summary>Who asked for a folder's removal, for the record kept with it in Deleted Items; null or empty writes
    /// "someone".</summary>
    public Func<string, string, FloSyncFolder?, string?>? DeletedByOf
    {
        get; set;
    }

    /// <summary>The move of one finished removal. Returns the reason it could not be moved, null when it is done.</summary>
    private Func<string, string?>? BoxMover(string folderId, string rel, AccessRound r)
    {
        // The box is read once when the mover is built, so a later change to Box does not affect
        // it.
        var box = Box;
        if (box is null) return null;
        return full =>
        {
            // The covering removal, if any, supplies the name, the time and the flags of the
            // record.
            var tomb = AccessApply.RemovedCovering(r.Removed, folderId, rel);
            string by;
            // A throwing or empty answer becomes "someone".
            try { by = DeletedByOf?.Invoke(folderId, rel, tomb) ?? ""; } catch { by = ""; }
            var item = new DeletedBoxItem(folderId, tomb?.Name ?? NameOfPath(rel), rel, by.Length > 0 ? by : "someone",
                tomb?.RemovedUtc, tomb?.ServerKeepsPlaceholdersOnly ?? false, tomb?.Takeover ?? false);
            var moved = box.MoveIn(full, item);
            // The box's message is returned as the reason when the move did not complete.
            if (!moved.Done) return moved.Message;
            // Errors from the Boxed callback are ignored, so the move still counts as done.
            if (moved.Entry is not null) try { Boxed?.Invoke(moved.Entry); } catch { }
            return null;
        };
    }

    /// <summary>Called once per folder that went into Deleted Items.</summary>
    public Action<DeletedBoxEntry>? Boxed
    {
        get; set;
    }

    /// <summary>True once the removal grace has passed since the folder was removed for everyone.</summary>
    private bool RemovedLongAgo(AccessRound r, string folderId, string rel)
    {
        // Only folders removed for everyone qualify.
        var tomb = AccessApply.RemovedCovering(r.Removed, folderId, rel);
        // A missing removal time counts as the Unix epoch, so the grace has always passed. With a
        // seven-day grace, a removal eight days ago is long ago.
        return tomb is not null && _now() - (tomb.RemovedUtc ?? DateTime.UnixEpoch) >= _removedGrace;
    }

    public async Task<AccessOutcome> FinishAsync(AccessRound r, IAccessSyncthing st, JsonArray? configFolders, CancellationToken ct)
    {
        // Config folders are read once, and every step of the pass decides from this snapshot.
        var cfg = ReadConfigFolders(configFolders, r.PathList);
        // The ids taken out of the config during this pass; KeepFor and PublishHolds exclude them.
        var removed = new HashSet<string>(StringComparer.Ordinal);
        var complete = true;
        // Any wait leaves complete false, which keeps the last applied list from being saved this
        // round.
        var wiped = 0; var configOnly = 0; var waiting = 0; var recycled = 0; var stopped = 0;
        var waitNow = new Dictionary<string, string>(StringComparer.Ordinal);
        // From here on, Waiting records reasons for this pass.
        _waitPass = waitNow;
        var shared = r.SharedDisk;
        try
        {
            // Pending wipes first: their folders are usually no longer in the config, so the loops below could not reach them.
            var pending = _pending.Load(r.PathList);
            // A corrupt list is only logged here.
            if (_pending.Corrupt) LogEvery("pending-corrupt", TimeSpan.FromHours(6), "[FloSync] the list of folders being removed from this PC could not be read, nothing is deleted from it.");
            var pendingChanged = false;
            foreach (var p in pending.ToList())
            {
                // An entry is in the config when a config folder has its id or covers its path.
                var inConfig = cfg.Any(c => c.Id == p.FolderId || (c.Rel is not null && FloSyncAccess.Covers(c.Rel, p.RelativePath)));
                // Access came back when a wanted folder covers the path; a config folder with no
                // unshare time recorded also drops the entry.
                if (r.Wanted.All.Any(w => FloSyncAccess.Covers(w.RelativePath, p.RelativePath)) || (inConfig && p.UnsharedUtc is null)) { pending.Remove(p); pendingChanged = true; continue; }
                // Another profile on this computer syncs the same drive: nothing is taken away on this side, and a folder
                // still in the config is shared again.
                if (shared is not null && ClearsBecauseNotTicked(r, p.FolderId, p.RelativePath, p.Recycle, p.Clean))
                {
                    SharedDiskSkip(shared, p.RelativePath);
                    complete = false;
                    // It is shared again only when the exact id is still configured, with the
                    // recorded devices or, without any, the configured ones.
                    if (inConfig && cfg.Any(c => c.Id == p.FolderId))
                        try { await st.ReshareFolderAsync(p.FolderId, p.Devices is { Count: > 0 } ? p.Devices : cfg.First(c => c.Id == p.FolderId).Devices.ToList(), ct); pending.Remove(p); pendingChanged = true; FloSyncLog.WriteInfo($"[FloSync] {p.RelativePath} is shared with the other computers again: its removal from this PC was stopped because another Windows profile on this computer syncs the same Q: drive."); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (Exception ex) { LogEvery($"shared-reshare-{p.FolderId}", TimeSpan.FromHours(1), $"[FloSync] {p.RelativePath} could not be shared again yet: {ex.Message}"); }
                    continue;
                }
                // Entries still in the config are handled by the loops below.
                if (!inConfig)
                {
                    if (p.Clean)
                    {
                        // A stop entry cleans the placeholder folders recorded when it was
                        // surveyed.
                        var res = await CleanNowAsync(st, p.FolderId, p.RelativePath, r, new StopSurvey(p.CleanDirs ?? Array.Empty<string>()), ct);
                        // A refused cleanup also ends the stop, like a done one.
                        if (res.Done || res.Refused) { pending.Remove(p); pendingChanged = true; stopped++; FloSyncLog.WriteInfo($"[FloSync] stopped syncing on this computer: {p.RelativePath} ({res.Message})."); }
                        else { complete = false; waiting++; Waiting(p.FolderId, p.RelativePath, "its placeholders are not cleaned up yet: " + res.Message); LogEvery($"pc-{p.FolderId}", TimeSpan.FromMinutes(30), $"[FloSync] stopped syncing: {p.RelativePath}, {res.Message}, trying again."); }
                    }
                    else if (!r.MayRemove) { complete = false; waiting++; Waiting(p.FolderId, p.RelativePath, "the access list could not be read in full, nothing is removed while that lasts"); }
                    else
                    {
                        // Recycles move the folder into Deleted Items; wipes delete it while
                        // keeping what KeepFor lists.
                        var res = p.Recycle ? await RecycleNowAsync(st, p.FolderId, p.RelativePath, r, ct) : await WipeNowAsync(st, p.FolderId, p.RelativePath, KeepFor(p.RelativePath, p.Keep, r.Wanted, cfg, removed), r, ct);
                        if (res.Done)
                        {
                            pending.Remove(p); pendingChanged = true;
                            if (p.Recycle) recycled++; else wiped++;
                            FloSyncLog.WriteInfo($"[FloSync] {(p.Recycle ? "removed for everyone: " + p.RelativePath + " was moved into the server's FloDrive Deleted Items (finished: " : "access taken away: " + p.RelativePath + " was deleted from this PC (finished: ")}{res.Message}).");
                        }
                        else
                        {
                            complete = false; waiting++; Waiting(p.FolderId, p.RelativePath, $"not fully {(p.Recycle ? "moved into FloDrive Deleted Items" : "deleted")} yet: " + res.Message);
                            LogEvery($"pw-{p.FolderId}", TimeSpan.FromMinutes(30), $"[FloSync] {p.RelativePath} is not fully {(p.Recycle ? "moved into FloDrive Deleted Items" : "deleted")} yet ({res.Message}), trying again.");
                        }
                    }
                }
            }
            // The pending list is saved once after the loop, and only when it changed.
            if (pendingChanged) SavePending(pending);
            var stillPending = new HashSet<string>(pending.Where(p => !cfg.Any(c => c.Id == p.FolderId)).Select(p => p.FolderId), StringComparer.Ordinal);
            // Along with the removed folders and subfolder ids, these ids mark which config
            // folders this pass manages.
            var companyIds = new HashSet<string>(r.Company.Select(c => c.Id), StringComparer.Ordinal);
            var declined = new HashSet<string>(r.Removed.Select(c => c.Id), StringComparer.Ordinal);
            var configOnlyNow = new List<CfgFolder>();
            var wipes = new List<(CfgFolder F, AccessRemovalPlan Plan)>();
            var recycles = new List<(CfgFolder F, AccessRemovalPlan Plan)>();
            var stops2 = new List<(CfgFolder F, AccessRemovalPlan Plan)>();
            foreach (var f in cfg)
            {
                // Company folders, folders the owner took away and subfolders are managed here; every other folder is left alone.
                var mine = companyIds.Contains(f.Id) || declined.Contains(f.Id) || AccessApply.IsSubId(f.Id);
                if (!mine || r.Wanted.Has(f.Id) || stillPending.Contains(f.Id)) continue;
                // A managed folder whose path cannot be mapped is left alone and logged every six
                // hours.
                if (f.Rel is null) { LogEvery($"map-{f.Id}", TimeSpan.FromHours(6), $"[FloSync] folder {f.Id} is not wanted here but its path {f.Path} is not a FloSync folder path, it is left alone."); continue; }
                // DecideRemoval gets the wanted set, the diff, the server flag, whether removal is
                // allowed, the removed folders and whether this PC stopped the folder.
                var plan = AccessApply.DecideRemoval(f.Id, f.Rel, r.Wanted, r.Diff, _isServer, r.MayRemove, r.Removed, AccessStops.IsStopped(r.Stops, r.MyId, f.Rel));
                // On a shared drive, stops are always held back, and wipes are held back when
                // nobody asked for them for everyone.
                if (shared is not null && (plan.Kind is AccessRemoval.Stop || plan.Kind is AccessRemoval.Wipe && ClearsBecauseNotTicked(r, f.Id, f.Rel, false, false)))
                {
                    SharedDiskSkip(shared, f.Rel);
                    complete = false;
                    continue;
                }
                // Any other kind of removal is not acted on here.
                if (plan.Kind is AccessRemoval.ConfigOnly) configOnlyNow.Add(f);
                else if (plan.Kind is AccessRemoval.Wipe) wipes.Add((f, plan));
                else if (plan.Kind is AccessRemoval.Recycle) recycles.Add((f, plan));
                else if (plan.Kind is AccessRemoval.Stop) stops2.Add((f, plan));
            }
            // Resetting the gate makes every stop wait through its observation again once removal
            // is allowed.
            if (!r.MayRemove) _stopGate.Reset();
            var stopIds = new HashSet<string>(_stopGate.Observe(stops2.Select(s => s.F.Id)), StringComparer.Ordinal);
            // Longest path first, so an inner folder is stopped before the folder around it.
            foreach (var s in stops2.Where(s => stopIds.Contains(s.F.Id)).OrderByDescending(s => s.Plan.RelativePath.Length))
                switch (await StopAsync(r, st, s.F, s.Plan, pending, removed, ct))
                {
                    case { Done: true }: stopped++; _stopGate.Forget(s.F.Id); break;
                    // Any result that is not done counts as waiting; a null log means Syncthing is
                    // still stopping the folder.
                    case var (_, log): complete = false; waiting++; Waiting(s.F.Id, s.Plan.RelativePath, log ?? "Syncthing is still stopping it"); if (log is not null) LogEvery($"st-{s.F.Id}", TimeSpan.FromHours(1), $"[FloSync] stopped syncing: {s.Plan.RelativePath} is not out yet ({log}), trying again."); break;
                }
            // The config-only gate is reset the same way.
            if (!r.MayRemove) _gate.Reset();
            // Folders that are only taken out of the config, once the gate lets them through.
            foreach (var id in _gate.Observe(configOnlyNow.Select(bin => bin.Id)))
                try
                {
                    // Only the config entry is removed; the files stay.
                    await st.DeleteFolderAsync(id, ct);
                    removed.Add(id);
                    _gate.Forget(id);
                    configOnly++;
                    FloSyncLog.WriteInfo($"[FloSync] folder {id} is no longer shared on its own here: removed from Syncthing's config on this PC. Its files were not touched.");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { LogEvery($"co-{id}", TimeSpan.FromHours(1), $"[FloSync] could not remove folder {id} from the config: {ex.Message}"); }
            if (recycles.Count > 0)
            {
                // Recycles add their done and waiting counts separately; any wait makes the pass
                // incomplete.
                var (rDone, rWait) = await RecycleAsync(r, st, recycles, pending, removed, ct);
                recycled += rDone; waiting += rWait;
                if (rWait > 0) complete = false;
            }
            if (wipes.Count > 0)
            {
                // Paused, or the current round is not known yet: nothing is wiped this round.
                var pausedUntil = PausedUntilNow();
                // Whether paused or resuming, every wipe of the round waits with the same reason
                // and the list is cleared.
                if (pausedUntil is not null || !LetGoEpochNow(out _))
                {
                    var why = pausedUntil is { } held ? FloSyncPauseText.PausedUntil(held, _now()) : ResumingReason;
                    foreach (var w in wipes) { complete = false; waiting++; Waiting(w.F.Id, w.Plan.RelativePath, why); }
                    wipes.Clear();
                }
            }
            if (wipes.Count > 0)
            {
                // Folders removed for everyone longer ago than the grace are deleted directly.
                var direct = wipes.Where(w => RemovedLongAgo(r, w.F.Id, w.Plan.RelativePath)).ToList();
                // Every direct wipe's engine is paused before any of them is touched.
                foreach (var bad in direct) PauseEngine(bad.F.Id);
                // Deepest first, so inner folders go before the folders around them.
                foreach (var w in direct.OrderByDescending(x => x.Plan.RelativePath.Length))
                    switch (await DirectWipeAsync(r, st, w.F, w.Plan, pending, removed, cfg, ct))
                    {
                        case { Done: true }: wiped++; break;
                        case var (_, log): complete = false; waiting++; Waiting(w.F.Id, w.Plan.RelativePath, log ?? "Syncthing is still stopping it"); if (log is not null) LogEvery($"dw-{w.F.Id}", TimeSpan.FromHours(1), $"[FloSync] removed for everyone: {w.Plan.RelativePath} is not deleted yet ({log}), trying again."); break;
                    }
                // The remaining wipes take the two-step path.
                wipes = wipes.Except(direct).ToList();
                //   step 1: no pending entry: check that everything has been sent, then stop sharing the folder and end this round.
                //   step 2: it has been unshared long enough: unless it was edited since, take it out of the config and delete
                //           its files.
                var step1 = new List<(CfgFolder F, AccessRemovalPlan Plan)>();
                var readySeq = new Dictionary<string, long>(StringComparer.Ordinal);
                var step2 = new List<(CfgFolder F, AccessRemovalPlan Plan, PendingWipe entry)>();
                foreach (var w in wipes)
                {
                    // Only an entry with an unshare time counts as having passed step 1.
                    var entry = pending.FirstOrDefault(p => p.FolderId == w.F.Id && p.UnsharedUtc is not null);
                    if (entry is null) { step1.Add(w); continue; }
                    // With the default 40 seconds, a folder unshared 30 seconds ago still waits,
                    // and one unshared 45 seconds ago moves on to step 2.
                    if (_now() - entry.UnsharedUtc!.Value >= _unshareWait) { step2.Add((w.F, w.Plan, entry)); continue; }
                    waiting++;
                    complete = false;
                    Waiting(w.F.Id, w.Plan.RelativePath, "it is no longer shared with the other computers and is removed from this PC at the next check");
                }
                // Every remaining wipe has its engine paused, whatever its step.
                foreach (var w in wipes) PauseEngine(w.F.Id);
                // The readiness check fills readySeq with each ready folder's sequence number.
                var ready = step1.Count == 0 ? new List<(CfgFolder F, AccessRemovalPlan Plan)>() : await CheckReadyAsync(r, st, step1, readySeq, ct);
                // Each step-1 folder that is not ready counts as waiting.
                waiting += step1.Count - ready.Count;
                if (ready.Count < step1.Count) complete = false;
                foreach (var w in ready)
                {
                    // Records the sequence number and a fingerprint of the local files, so step 2
                    // can notice an edit made after the server had everything.
                    var item = new PendingWipe(w.F.Id, w.Plan.RelativePath, w.Plan.Keep, _now(), _now(), w.F.Devices.ToList(),
                        Sequence: readySeq.TryGetValue(w.F.Id, out var seq) ? seq : null, Recycle: false, Clean: false, CleanDirs: null,
                        Fingerprint: LocalEditFingerprint.Of(_root, w.Plan.RelativePath));
                    // The held manifest is read while the folder is still shared.
                    await SaveHeldAsync(r, st, w.F, w.Plan, ct);
                    pending.Add(item);
                    // The pending entry is saved before unsharing, so a crash right after still
                    // finds the folder listed. A failure removes the entry again and keeps the
                    // folder.
                    try { _pending.Save(pending); await st.UnshareFolderAsync(w.F.Id, r.MyId, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { pending.Remove(item); SavePending(pending); complete = false; waiting++; Waiting(w.F.Id, w.Plan.RelativePath, "it could not stop being shared first: " + ex.Message); LogEvery($"pu-{w.F.Id}", TimeSpan.FromHours(1), $"[FloSync] " + w.Plan.Reason + $": {w.Plan.RelativePath} is kept, it could not stop being shared first: {ex.Message}"); continue; }
                    // Even a successful unshare waits, because step 2 runs in a later round.
                    complete = false;
                    waiting++;
                    Waiting(w.F.Id, w.Plan.RelativePath, "it is no longer shared with the other computers and is removed from this PC at the next check");
                    FloSyncLog.WriteInfo("[FloSync] " + w.Plan.Reason + $": {w.Plan.RelativePath} is no longer shared with the other computers, it is removed from this PC at the next check.");
                }
                // Deepest first, as with the other deletions.
                foreach (var w in step2.OrderByDescending(x => x.Plan.RelativePath.Length))
                {
                    var f = w.F; var plan = w.Plan; var item = w.entry;
                    // A local change after the server had everything wins over the removal.
                    string? edited;
                    // A failed check keeps the folder for this round.
                    try { edited = await LocalEditSinceAsync(st, item, f, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { complete = false; waiting++; Waiting(f.Id, plan.RelativePath, "it could not be checked for edits yet: " + ex.Message); LogEvery($"pe-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] " + plan.Reason + $": {plan.RelativePath} is kept, it could not be checked for edits yet: {ex.Message}"); continue; }
                    if (edited is not null)
                    {
                        // An edit drops the pending entry and shares the folder again with its
                        // recorded devices, so it restarts at step 1. When sharing again fails,
                        // the entry stays.
                        try { await st.ReshareFolderAsync(f.Id, item.Devices is { Count: > 0 } reshare ? reshare : f.Devices, ct); pending.Remove(item); SavePending(pending); FloSyncLog.WriteInfo($"[FloSync] " + plan.Reason + $": {plan.RelativePath} is kept for now ({edited}), it is shared again so the change reaches the server first."); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (Exception ex) { LogEvery($"pr-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] " + plan.Reason + $": {plan.RelativePath} is kept ({edited}), it could not be shared again yet: {ex.Message}"); }
                        Waiting(f.Id, plan.RelativePath, "it was edited on this PC, it is shared again so the change reaches the server first");
                        complete = false; waiting++; continue;
                    }
                    // The config entry goes first; files are touched only after Syncthing has let
                    // go.
                    try { await st.DeleteFolderAsync(f.Id, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { complete = false; waiting++; Waiting(f.Id, plan.RelativePath, "it could not be taken out of the config: " + ex.Message); LogEvery($"pd-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] " + plan.Reason + $": {plan.RelativePath} is kept, it could not be taken out of the config: {ex.Message}"); continue; }
                    removed.Add(f.Id);
                    // When Syncthing still reports the folder after the wait, its files are
                    // deleted in a later round.
                    if (!await WaitGoneAsync(st, f.Id, ct)) { complete = false; waiting++; Waiting(f.Id, plan.RelativePath, "Syncthing is still stopping it, its files are deleted at the next check"); LogEvery($"pg-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] " + plan.Reason + $": {plan.RelativePath} is out of the config, Syncthing is still stopping it, its files are deleted at the next check."); continue; }
                    // Kept paths include wanted and still-configured folders inside this one.
                    var done = await WipeNowAsync(st, f.Id, plan.RelativePath, KeepFor(plan.RelativePath, plan.Keep, r.Wanted, cfg, removed), r, ct);
                    // Only a finished wipe drops its pending entry.
                    if (done.Done) { pending.Remove(item); SavePending(pending); wiped++; FloSyncLog.WriteInfo($"[FloSync] " + plan.Reason + $": {plan.RelativePath} was deleted from this PC ({done.Message})."); }
                    else { complete = false; waiting++; Waiting(f.Id, plan.RelativePath, "not fully deleted yet: " + done.Message); LogEvery($"pw-{f.Id}", TimeSpan.FromMinutes(30), $"[FloSync] " + plan.Reason + $": {plan.RelativePath} is not fully deleted yet ({done.Message}), trying again."); }
                }
            }
            // Held manifests of folders no longer pending are deleted.
            PruneHeld(pending);
            // The applied list is saved only once nothing is left waiting.
            var changed = false;
            // The applied list is saved only when removal was allowed, nothing waited and nothing
            // is pending, so the next diff still sees unfinished removals.
            if (r.MayRemove && complete && pending.Count == 0) changed = SaveLastApplied(r.Current);
            UpdateWaiting(waitNow);
            // The new set holds pending wipes and recycles, every folder that waited this pass,
            // and each wipe not yet out of the config or still pending.
            var lettingGo = new HashSet<string>(pending.Where(p => !p.Clean).Select(p => p.FolderId), StringComparer.Ordinal);
            foreach (var id in waitNow.Keys) lettingGo.Add(id);
            foreach (var w in wipes)
                if (!removed.Contains(w.F.Id) || pending.Any(p => p.FolderId == w.F.Id)) lettingGo.Add(w.F.Id);
            _lettingGo = lettingGo;
            // Countdowns of folders no longer being let go of are dropped.
            lock (_removing) foreach (var k in _removing.Keys.Where(k => !lettingGo.Contains(k)).ToList()) _removing.Remove(k);
            // Holds are published last, so they include this pass's reasons and countdowns.
            PublishHolds(r, cfg, removed);
            return new AccessOutcome(wiped, configOnly, waiting, changed) { Recycled = recycled, Stopped = stopped };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // An unexpected error returns the counts reached so far and reports no saved change.
            LogEvery("finish", TimeSpan.FromMinutes(30), $"[FloSync] applying the access list failed, trying again at the next check: {ex.Message}");
            return new AccessOutcome(wiped, configOnly, waiting, false) { Recycled = recycled, Stopped = stopped };
        }
    }

    // -------- stopping on this computer --------

    /// <summary>Stops a folder on this computer: out of Syncthing, then its placeholders are cleaned up. The files stay where
    /// they are.</summary>
    private async Task<(bool Done, string? Log)> StopAsync(AccessRound r, IAccessSyncthing st, CfgFolder f, AccessRemovalPlan plan, List<PendingWipe> pending, HashSet<string> removed, CancellationToken ct)
    {
        // Clean marks it as a stop, whose files stay.
        var item = new PendingWipe(f.Id, plan.RelativePath, Array.Empty<string>(), _now(), _now(), f.Devices.ToList(), Sequence: null, Recycle: false, Clean: true, CleanDirs: null, Fingerprint: null);
        // Any earlier entry of the folder is replaced, so there is only one entry per folder.
        pending.RemoveAll(p => p.FolderId == f.Id);
        pending.Add(item);
        // Without a saved entry the folder is not taken out of the config.
        try { _pending.Save(pending); }
        catch (Exception ex) { pending.Remove(item); return (false, "the list of folders being removed could not be saved: " + ex.Message); }
        try { await st.DeleteFolderAsync(f.Id, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return (false, "it could not be taken out of the config: " + ex.Message); }
        removed.Add(f.Id);
        FloSyncLog.WriteInfo($"[FloSync] stopped syncing on this computer: {plan.RelativePath} is out of Syncthing, its files stay here.");
        // A null log means it is still stopping; the pending entry carries the cleanup on in a
        // later round.
        if (!await WaitGoneAsync(st, f.Id, ct)) return (false, null);
        // The placeholder folders found now are recorded, so a later round cleans the same set.
        var survey = AccessStopClean.Survey(_root, plan.RelativePath, r.PathList);
        if (survey.PlaceholderDirs.Count > 0)
        {
            var record = item with { CleanDirs = survey.PlaceholderDirs };
            pending.Remove(item); pending.Add(record); item = record;
            SavePending(pending);
        }
        var done = await CleanNowAsync(st, f.Id, plan.RelativePath, r, survey, ct);
        // A refused cleanup still finishes the stop.
        if (!done.Done && !done.Refused) return (false, done.Message);
        pending.Remove(item);
        SavePending(pending);
        FloSyncLog.WriteInfo($"[FloSync] stopped syncing on this computer: {plan.RelativePath} ({done.Message}).");
        return (true, null);
    }

    private async Task<WipeResult> CleanNowAsync(IAccessSyncthing st, string folderId, string rel, AccessRound r, StopSurvey survey, CancellationToken ct)
    {
        // Cleaning waits until Syncthing has let go of the folder.
        var problem = await ReadyToTouchAsync(st, folderId, rel, ct);
        if (problem is not null) return NotYet(problem);
        // A throwing cleaner becomes a not-done result with its message.
        try { return _stopCleaner is not null ? _stopCleaner(rel) : AccessStopClean.Run(_root, rel, r.PathList, survey); }
        catch (Exception ex) { return new WipeResult(false, false, "the placeholders could not be looked at: " + ex.Message, 0, new[] { ex.Message }); }
    }

    /// <summary>Removed for everyone long enough ago: the folder is taken out of the config and its files are deleted
    /// without waiting for the unshare steps.</summary>
    private async Task<(bool Done, string? Log)> DirectWipeAsync(AccessRound r, IAccessSyncthing st, CfgFolder f, AccessRemovalPlan plan, List<PendingWipe> pending, HashSet<string> removed, List<CfgFolder> cfg, CancellationToken ct)
    {
        // An existing pending entry of the folder is reused; otherwise a new wipe entry is made
        // with no sequence and no fingerprint.
        var item = pending.FirstOrDefault(p => p.FolderId == f.Id) ?? new PendingWipe(f.Id, plan.RelativePath, plan.Keep, _now(), _now(), f.Devices.ToList(), Sequence: null, Recycle: false, Clean: false, CleanDirs: null, Fingerprint: null);
        if (!pending.Contains(item)) pending.Add(item);
        // The entry is saved before the config changes, so an interrupted wipe is taken up again
        // from the pending list.
        try { _pending.Save(pending); }
        catch (Exception ex) { pending.Remove(item); return (false, "the list of folders being removed could not be saved: " + ex.Message); }
        try { await st.DeleteFolderAsync(f.Id, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return (false, "it could not be taken out of the config: " + ex.Message); }
        removed.Add(f.Id);
        // A null log means Syncthing is still stopping the folder.
        if (!await WaitGoneAsync(st, f.Id, ct)) return (false, null);
        // The same keep rules as step 2 apply.
        var done = await WipeNowAsync(st, f.Id, plan.RelativePath, KeepFor(plan.RelativePath, plan.Keep, r.Wanted, cfg, removed), r, ct);
        if (!done.Done) return (false, done.Message);
        pending.Remove(item);
        SavePending(pending);
        FloSyncLog.WriteInfo($"[FloSync] {plan.Reason}: {plan.RelativePath} was deleted from this PC ({done.Message}).");
        return (true, null);
    }

    /// <summary>Removed for everyone: each folder waits until the other computers have let go of it and no cloud copy is
    /// running, is taken out of the config, and is then moved into Deleted Items. A folder inside another one that goes in
    /// the same pass is only taken out of the config.</summary>
    private async Task<(int Done, int Waiting)> RecycleAsync(AccessRound r, IAccessSyncthing st,
        List<(CfgFolder F, AccessRemovalPlan Plan)> recycles, List<PendingWipe> pending, HashSet<string> removed, CancellationToken ct)
    {
        var done = 0; var wait = 0;
        var cloudBusy = false;
        // The cloud copy is asked about once for all recycles; a throwing check counts as not
        // busy.
        try { cloudBusy = CloudBusy?.Invoke() ?? false; } catch { cloudBusy = false; }
        // Deepest first, so an inner folder is handled before the folder around it.
        foreach (var w in recycles.OrderByDescending(x => x.Plan.RelativePath.Length))
        {
            var f = w.F; var plan = w.Plan;
            // Inner means a folder strictly inside another recycle of this pass. It is only taken
            // out of the config, because its parent's move carries its files.
            var inner = recycles.Any(o => o.F.Id != f.Id && FloSyncAccess.StrictlyInside(o.Plan.RelativePath, plan.RelativePath));
            // The other non-server computers whose holds still list the folder.
            var waitingOn = r.Holds.Where(kv => !r.World.IsServer(kv.Key) && !string.Equals(kv.Key, r.MyId, StringComparison.Ordinal)
                && kv.Value.Contains(f.Id)).Select(kv => kv.Key).ToList();
            // It waits for those holders until the removal grace has passed.
            if (waitingOn.Count > 0 && !RemovedLongAgo(r, f.Id, plan.RelativePath)) { wait++; LogEvery($"rw-{f.Id}", TimeSpan.FromHours(6),
                $"[FloSync] removed for everyone: {plan.RelativePath} stays on this computer until " +
                $"{waitingOn.Count} {(waitingOn.Count == 1 ? "computer has" : "computers have")} let go of it."); continue; }
            // A busy cloud copy holds back outer folders only.
            if (cloudBusy && !inner) { wait++; LogEvery($"rcb-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] removed for everyone: {plan.RelativePath} waits for the cloud copy that is running now."); continue; }
            // An inner folder is never marked as a recycle.
            var item = new PendingWipe(f.Id, plan.RelativePath, plan.Keep, _now(), _now(), f.Devices.ToList(), Sequence: null, Recycle: !inner, Clean: false, CleanDirs: null, Fingerprint: null);
            if (!inner)
            {
                // Only outer folders get a saved pending entry, replacing any earlier one.
                pending.RemoveAll(p => p.FolderId == f.Id); pending.Add(item);
                try { _pending.Save(pending); } catch (Exception ex) { pending.Remove(item); wait++; LogEvery($"rs-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] removed for everyone: {plan.RelativePath} is kept, the list of folders being removed could not be saved: {ex.Message}"); continue; }
            }
            try { await st.DeleteFolderAsync(f.Id, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { wait++; LogEvery($"rd-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] removed for everyone: {plan.RelativePath} could not be taken out of the config yet: {ex.Message}"); continue; }
            removed.Add(f.Id);
            FloSyncLog.WriteInfo($"[FloSync] removed for everyone: {plan.RelativePath} is no longer shared by this computer.");
            if (inner) continue;
            // The move waits until Syncthing has let go of the folder.
            if (!await WaitGoneAsync(st, f.Id, ct)) { wait++; continue; }
            var res = await RecycleNowAsync(st, f.Id, plan.RelativePath, r, ct);
            if (res.Done)
            {
                pending.Remove(item); SavePending(pending); done++;
                FloSyncLog.WriteInfo($"[FloSync] removed for everyone: {plan.RelativePath} was moved into the server's FloDrive Deleted Items ({res.Message}).");
            }
            else { wait++; LogEvery($"rr-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] removed for everyone: {plan.RelativePath} {res.Message}."); }
        }
        return (done, wait);
    }

    /// <summary>What a deletion of <paramref name="rel"/> has to keep: <paramref name="named"/>, and every wanted folder or
    /// configured folder still in use strictly inside it.</summary>
    private static IReadOnlyList<string> KeepFor(string rel, IReadOnlyList<string> named, AccessWanted wanted, List<CfgFolder> cfg, HashSet<string> removed)
    {
        // The named keeps come first, then every wanted folder strictly inside rel, then every
        // configured folder strictly inside it that was not removed this pass.
        var keep = new List<string>(named);
        keep.AddRange(wanted.All.Where(w => FloSyncAccess.StrictlyInside(rel, w.RelativePath)).Select(w => w.RelativePath));
        keep.AddRange(cfg.Where(c => c.Rel is not null && !removed.Contains(c.Id) && FloSyncAccess.StrictlyInside(rel, c.Rel)).Select(c => c.Rel!));
        // The paths are made canonical and reduced to a minimal set; for example, A\B and A\B\C
        // reduce to A\B.
        return FloSyncAccess.Minimal(keep.Select(FloSyncAccess.CanonPath));
    }

    /// <summary>Polls until Syncthing has let the folder go, at most 10 seconds.</summary>
    private async Task<bool> WaitGoneAsync(IAccessSyncthing st, string id, CancellationToken ct)
    {
        // Polls every 300 ms for at most 10 seconds.
        var until = _now() + TimeSpan.FromSeconds(10);
        while (true)
        {
            JsonObject? status;
            try { status = await st.FolderStatusAsync(id, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { status = null; }
            if (status is null) return true;
            if (_now() >= until) return false;
            await Task.Delay(300, ct);
        }
    }

    /// <summary>The folders of step 1 that have sent everything and may stop being shared; the others wait with their
    /// reason. Scans of folders no longer in the list are forgotten.</summary>
    private async Task<List<(CfgFolder F, AccessRemovalPlan Plan)>> CheckReadyAsync(AccessRound r, IAccessSyncthing st,
        List<(CfgFolder F, AccessRemovalPlan Plan)> wipes, Dictionary<string, long> sequences, CancellationToken ct)
    {
        var ready = new List<(CfgFolder F, AccessRemovalPlan Plan)>();
        // Scan runs of folders that are no longer in step 1 are dropped.
        lock (_scans)
            foreach (var k in _scans.Keys.Where(k => !wipes.Any(w => w.F.Id == k)).ToList()) _scans.Remove(k);
        IReadOnlySet<string>? connected;
        // When the list of connected computers cannot be read, nobody counts as connected.
        try { connected = await CallAsync("the list of connected computers", t => st.ConnectedAsync(t), ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { connected = new HashSet<string>(); }
        foreach (var (f, plan) in wipes)
        {
            string? reason;
            try { reason = await NotReadyReasonAsync(r, st, f, plan, connected, sequences, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (SlowCallException ex) { reason = ex.Message; }
            catch (OperationCanceledException) { reason = "Syncthing took too long to answer, trying again at the next check"; }
            catch (Exception ex) { reason = ex.Message; }
            if (reason is null) ready.Add((f, plan));
            else Waiting(f.Id, plan.RelativePath, reason);
        }
        return ready;
    }

    /// <summary>Whether the scan of a run still counts for the current round. When it does not, the run is dropped and the
    /// folder waits.</summary>
    private string? ScanStillCounts(string folderId, ScanRun run)
    {
        // It counts only when the epoch is known and equals the run's epoch.
        if (LetGoEpochNow(out var epoch) && epoch == run.Epoch) return null;
        // The run is dropped only while it is still the current one for the folder, so a newer run
        // is never removed.
        lock (_scans) if (_scans.TryGetValue(folderId, out var cur) && ReferenceEquals(cur, run)) _scans.Remove(folderId);
        return ResumingReason;
    }

    private ScanRun StartScan(IAccessSyncthing st, string folderId, long epoch)
    {
        // The run remembers the round it was started in.
        var run = new ScanRun { StartedUtc = _now(), Epoch = epoch };
        // The token limits the scan to ScanLimit and is not linked to the round's token, so a scan
        // can outlive the round that started it.
        var cts = new CancellationTokenSource(ScanLimit);
        run.Task = Task.Run(async () => { try { await st.ScanAsync(folderId, cts.Token); } finally { cts.Dispose(); } });
        // The continuation reads the exception of a faulted scan, so the fault counts as observed.
        run.Task.ContinueWith(t => t.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        return run;
    }

    private string StillScanning(ScanRun run)
    {
        // Negative spans count as zero; 0 minutes reads "less than a minute" and 1 reads "1
        // minute".
        var minutes = (int)Math.Max(0, (_now() - run.StartedUtc).TotalMinutes);
        var since = minutes < 1 ? "less than a minute" : minutes == 1 ? "1 minute" : $"{minutes} minutes";
        return $"Syncthing is still scanning it (started {since} ago, a big folder takes a while), trying again at the next check";
    }

    /// <summary>When the folder last changed state; an unreadable value counts as none.</summary>
    private static DateTime? StateChangedUtc(JsonObject? status)
    {
        // A missing or unparsable value gives null.
        var raw = status?["stateChanged"]?.ToString();
        return raw is not null && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed) ? parsed.UtcDateTime : null;
    }

    /// <summary>Resumes a folder Syncthing has paused while it is being taken away, when that is allowed. Returns the message
    /// the round waits with.</summary>
    private async Task<string> ResumePausedAsync(IAccessSyncthing st, string folderId, string rel, CancellationToken ct)
    {
        bool allowed;
        // A throwing or missing check forbids resuming.
        try { allowed = MayResumeFolder?.Invoke(folderId, rel) ?? false; } catch { allowed = false; }
        if (!allowed) return "Syncthing has the folder paused";
        try
        {
            // Even after a resume the round waits, so the folder is checked again in a later
            // round.
            await st.ResumeFolderAsync(folderId, ct);
            FloSyncLog.WriteInfo($"[FloSync] {rel} was paused in Syncthing while it is being taken away from this PC: resumed, so its last changes can reach the server first.");
            return "Syncthing had the folder paused, it is resumed so its last changes can be sent, trying again at the next check";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return "Syncthing has the folder paused and it could not be resumed: " + SyncthingApiException.BodyOf(ex); }
    }

    /// <summary>Loads the last applied access list saved on this PC, once.</summary>
    private void EnsureLastAppliedLoaded()
    {
        if (_lastAppliedLoaded) return;
        // Marked as loaded before reading, so a failed read is not retried.
        _lastAppliedLoaded = true;
        try
        {
            if (_lastAppliedFile is null || !File.Exists(_lastAppliedFile)) return;
            var text = File.ReadAllText(_lastAppliedFile);
            var read = FileAccessStore.Parse(text, null);
            // Only an Ok or Partial text is kept.
            if (read.Status is AccessStatus.Ok or AccessStatus.Partial) _lastAppliedText = text;
            else FloSyncLog.WriteWarn("[FloSync] the saved last applied access list on this PC is not readable, it is ignored.");
        }
        catch (Exception ex) { FloSyncLog.WriteWarn("[FloSync] the saved last applied access list could not be read: " + ex.Message); }
    }

    private AccessRead? LastApplied(IReadOnlyList<FloSyncFolder> pathList)
    {
        if (_lastAppliedText.Length is 0) return null;
        // It is parsed again against this round's path list each time.
        var read = FileAccessStore.Parse(_lastAppliedText, pathList);
        return read.Status is AccessStatus.Ok or AccessStatus.Partial ? read : null;
    }

    private bool SaveLastApplied(AccessRead cur)
    {
        if (_lastAppliedFile is null) return false;
        try
        {
            var text = FileAccessStore.Serialize(cur.List, cur.Meta);
            // Identical text is not written again and counts as no change.
            if (text == _lastAppliedText) return false;
            var dir = Path.GetDirectoryName(_lastAppliedFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _lastAppliedFile + ".tmp";
            // Written to a temporary file without a byte order mark, then moved over the old file,
            // so the file is replaced in one step.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            File.Move(tmp, _lastAppliedFile, overwrite: true);
            // The cached text only changes after the file was written.
            _lastAppliedText = text;
            return true;
        }
        catch (Exception ex) { LogEvery("save-last", TimeSpan.FromHours(1), "[FloSync] the applied access list could not be saved on this PC: " + ex.Message); return false; }
    }

    private void SavePending(List<PendingWipe> pending)
    {
        // A failed save only logs; the list in memory stays as it is.
        try { _pending.Save(pending); }
        catch (Exception ex) { LogEvery("save-pending", TimeSpan.FromHours(1), "[FloSync] the list of folders being removed from this PC could not be saved: " + ex.Message); }
    }

    private void PublishHolds(AccessRound r, List<CfgFolder> cfg, HashSet<string> removed)
    {
        // Nothing is published without a holds folder or with an invalid id for this PC.
        if (_holdsFolder is null || !FloSyncRegistry.IsValidDeviceId(r.MyId)) return;
        try
        {
            // What this PC still holds: managed folders still in its config, and every folder it wants.
            var managed = new HashSet<string>(r.Company.Select(c => c.Id).Concat(r.Removed.Select(c => c.Id)), StringComparer.Ordinal);
            // Holds are the managed folders still configured and not removed this pass, plus every
            // wanted folder, without duplicates and sorted.
            var holds = cfg.Select(c => c.Id)
                .Where(id => (managed.Contains(id) || AccessApply.IsSubId(id)) && !removed.Contains(id))
                .Concat(r.Wanted.All.Select(f => f.Id)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Servers publish no declines.
            var declined = _isServer ? new Dictionary<string, DateTime>() : new Dictionary<string, DateTime>(Declined, StringComparer.Ordinal);
            var waiting = new Dictionary<string, AccessHolds.HoldWait>(_waiting, StringComparer.Ordinal);
            List<AccessHolds.HoldRemoving> removing;
            lock (_removing) removing = _removing.Values.OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
            // Stored for PublishRemovingNow, so its writes between rounds repeat these holds.
            _lastHoldsArgs = (r.MyId, holds, declined);
            // The text joins the holds, the declines and the wait reasons, and is compared with
            // the last written text.
            var text = string.Join("|", holds) + "#" + string.Join("|", declined.OrderBy(x => x.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.Ticks))
                + "#" + string.Join("|", waiting.OrderBy(x => x.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.Reason + "@" + kv.Value.SinceUtc.Ticks));
            var now = _now();
            // The write is skipped only when the text is unchanged, the last write is under ten
            // minutes old and no countdown is running.
            if (text == _holdsText && now - _holdsWrittenUtc < HoldsRefresh && removing.Count == 0) return;
            AccessHolds.WriteOwn(_holdsFolder, r.MyId, holds, now, declined, waiting, removing);
            _holdsText = text; _holdsWrittenUtc = now;
        }
        catch (Exception ex) { LogEvery("holds", TimeSpan.FromHours(1), "[FloSync] what this PC holds could not be published: " + ex.Message); }
    }

    private sealed record CfgFolder(string Id, string Path, string? Rel, IReadOnlyList<string> Devices);

    /// <summary>Of <paramref name="now"/>, the reasons that began before this round keep the time they began with. A folder
    /// that is being let go of for the first time starts now.</summary>
    public static Dictionary<string, AccessHolds.HoldWait> WaitingAfter(IReadOnlyDictionary<string, AccessHolds.HoldWait> before,
        IReadOnlyDictionary<string, string> now, DateTime nowUtc)
    {
        // Only the folders in the current pass are kept; a folder that stops waiting is dropped.
        var next = new Dictionary<string, AccessHolds.HoldWait>(StringComparer.Ordinal);
        foreach (var kv in now)
        {
            // A reason that started earlier keeps its start time; for example, a folder waiting
            // since 10:00 still shows 10:00 at 10:05.
            next[kv.Key] = new AccessHolds.HoldWait(kv.Value, before.TryGetValue(kv.Key, out var p) ? p.SinceUtc : nowUtc);
        }
        return next;
    }


    private sealed class SlowCallException : Exception
    {
        /// <summary>
        /// The message names the call and its limit.
        /// </summary>
        public SlowCallException(string what, TimeSpan limit) : base($"Syncthing took longer than {BoundedStep.LimitText(limit)} to answer ({what}), trying again at the next check") { }
    }

    private void UpdateWaiting(IReadOnlyDictionary<string, string> now)
    {
        // Only the folders that waited in this pass stay listed.
        _waiting = WaitingAfter(_waiting, now, _now());
        _waitPass = null;
    }

    private void LogEvery(string key, TimeSpan every, string text)
    {
        var now = _now();
        lock (_loggedAt)
        {
            // Within the period the message is dropped; otherwise the time is noted and the
            // message is written as a warning.
            if (_loggedAt.TryGetValue(key, out var last) && now - last < every) return;
            _loggedAt[key] = now;
        }
        FloSyncLog.WriteWarn(text);
    }

    private async Task<string?> LocalEditSinceAsync(IAccessSyncthing st, PendingWipe item, CfgFolder f, CancellationToken ct)
    {
        // A fingerprint taken when the folder stopped being shared is compared directly.
        if (item.Fingerprint is { } held)
        {
            // A fingerprint kept from the unshare is compared with one taken now; a listing that
            // fails throws, and the caller keeps the folder.
            var now = LocalEditFingerprint.Of(_root, item.RelativePath);
            if (now is null) throw new IOException("its files could not be listed");
            return string.Equals(now, held, StringComparison.Ordinal)
                ? null
                : "it was edited on this PC after the server had everything";
        }
        // Otherwise a local change shows in the folder's sequence number.
        if (item.Sequence is null) return "no sequence number was noted";
        // The folder is scanned first, so a fresh change moves the sequence number.
        await st.ScanAsync(f.Id, ct);
        var status = await st.FolderStatusAsync(f.Id, ct);
        // A folder Syncthing no longer knows counts as not edited.
        if (status is null) return null;
        var now2 = status["sequence"] is JsonValue sv && sv.TryGetValue<long>(out var sequence) ? sequence : (long?)null;
        if (now2 is null) return "Syncthing gave no sequence number";
        // Any difference from the recorded sequence counts as an edit.
        return now2.Value != item.Sequence ? "it was edited on this PC after the server had everything" : null;
    }

    /// <summary>Null when the folder has sent everything and may stop being shared, otherwise why it still has to wait. The
    /// folder's sequence number is noted when it is ready.</summary>
    private async Task<string?> NotReadyReasonAsync(AccessRound r, IAccessSyncthing st, CfgFolder f, AccessRemovalPlan plan,
        IReadOnlySet<string> connected, Dictionary<string, long> sequences, CancellationToken ct)
    {
        // The .stfolder marker must be in the folder on disk.
        if (!Directory.Exists(Path.Combine(_root.TrimEnd('\\'), plan.RelativePath, ".stfolder"))) return "its folder marker is not there";
        var status = await CallAsync("the folder's status", t => st.FolderStatusAsync(f.Id, t), ct);
        if (status is null) return "Syncthing does not know the folder";
        // A scan right now, so a change made after the last status snapshot still waits.
        var scanRefusal = await ScanForRemovalAsync(st, f.Id, plan.RelativePath, ct);
        if (scanRefusal is not null) return scanRefusal;
        status = await CallAsync("the folder's status", t => st.FolderStatusAsync(f.Id, t), ct);
        if (status is null) return "Syncthing does not know the folder";
        // A folder in error is never unshared before the error is gone.
        var error = status["error"]?.GetValue<string>();
        // An error text blocks the unshare.
        if (!string.IsNullOrWhiteSpace(error)) return "the folder has an error: " + error.Trim();
        // The folder must be idle: Syncthing has no more work for it.
        var state = status["state"]?.GetValue<string>() ?? "";
        // For example, a folder that is "scanning" or "syncing" waits, and an empty state reads as
        // not idle.
        if (state is not "idle") return "the folder is " + (state.Length is 0 ? "not idle" : state);
        // A computer removed from the network longer ago than the grace does not wait for the server.
        if (r.SelfRemoved is not null && RemovedPcs.GraceIsOver(r.SelfRemoved, _now()))
        {
            var after = await CallAsync("the folder's status", t => st.FolderStatusAsync(f.Id, t), ct);
            if (after is null) return "Syncthing does not know the folder";
            var sequence = after["sequence"] is JsonValue sv && sv.TryGetValue<long>(out var value) ? value : (long?)null;
            if (sequence is null) return "Syncthing gave no sequence number for the folder";
            sequences[f.Id] = sequence.Value;
            LogEvery($"removed-wipe-{f.Id}", TimeSpan.FromHours(6), $"[FloSync] this PC was removed from the network more than {RemovedPcs.ShareGrace.TotalDays} days ago: " +
                $"{plan.RelativePath} is removed without waiting for the server (nobody shares with it any more).");
            return null;
        }
        // The servers of the folder are judged when there are any, otherwise every connected member.
        var targets = f.Devices.Where(d => !string.Equals(d, r.MyId, StringComparison.Ordinal)).ToList();
        var servers = targets.Where(r.World.IsServer).ToList();
        // When the folder has servers, only they are judged; otherwise only the connected members
        // are.
        var judged = servers.Count > 0 ? servers : targets.Where(connected.Contains).ToList();
        if (judged.Count is 0) return "no other computer to send its changes to";
        foreach (var device in judged)
        {
            // A judged server that is not connected blocks the unshare.
            if (!connected.Contains(device)) return (r.World.IsServer(device) ? "the server" : "a computer") + " is not connected";
            JsonObject? completion;
            try { completion = await CallAsync("what the other computer still needs", t => st.CompletionAsync(f.Id, device, t), ct); }
            catch (System.Net.Http.HttpRequestException ex) when (!ct.IsCancellationRequested)
            {
                // A paused folder is resumed where that is allowed; nothing is removed meanwhile.
                LogEvery($"cmp-{f.Id}", TimeSpan.FromHours(1), $"[FloSync] {plan.RelativePath}: Syncthing could not say what the other computer still needs: {ex.Message}");
                // A paused folder may be resumed; otherwise the API body is returned as the
                // reason.
                return SyncthingApiException.SaysPaused(ex)
                    ? await ResumePausedAsync(st, f.Id, plan.RelativePath, ct)
                    : "Syncthing could not say what the other computer still needs: " + SyncthingApiException.BodyOf(ex);
            }
            if (completion is null) return "Syncthing does not know the other computer's copy yet";
            // The remote copy must report "valid".
            if (!string.Equals(completion["remoteState"]?.ToString(), "valid", StringComparison.OrdinalIgnoreCase)) return "the other computer does not have the folder open yet";
            var needItems = completion["needItems"] is null ? 0 : completion["needItems"]!.GetValue<long>();
            var needBytes = completion["needBytes"]?.GetValue<long>() ?? 0;
            var needDeletes = completion["needDeletes"]?.GetValue<long>() ?? 0;
            // Any item, byte or deletion still needed blocks the unshare.
            if (needItems > 0 || needBytes > 0 || needDeletes > 0) return (r.World.IsServer(device) ? "the server" : "a computer") + " has not received everything yet";
        }
        // The sequence number at the moment every member had everything.
        status = await CallAsync("the folder's status", t => st.FolderStatusAsync(f.Id, t), ct);
        if (status is null) return "Syncthing does not know the folder";
        var sequenceNow = status["sequence"] is JsonValue sv2 && sv2.TryGetValue<long>(out var s2) ? s2 : (long?)null;
        if (sequenceNow is null) return "Syncthing gave no sequence number for the folder";
        sequences[f.Id] = sequenceNow.Value;
        return null;
    }

    /// <summary>Scans the folder at the moment a removal is decided, so a change that made the folder dirty after the last
    /// status snapshot still waits. One scan per folder runs at a time and is shared between rounds; a scan only counts for
    /// the round it was started in.</summary>
    private async Task<string?> ScanForRemovalAsync(IAccessSyncthing st, string folderId, string rel, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            // Without a known round, it waits.
            if (!LetGoEpochNow(out var epoch)) return ResumingReason;
            ScanRun run;
            lock (_scans)
            {
                // A new scan starts when there is none, when the run belongs to another round, or
                // when NeedsNewScan says so.
                if (!_scans.TryGetValue(folderId, out run!) || run.Epoch != epoch || NeedsNewScan(run))
                {
                    run = StartScan(st, folderId, epoch);
                    _scans[folderId] = run;
                }
            }
            // A scan that ran past its wait is watched through the folder's own state: it counts once the folder became idle
            // after the scan started.
            if (run.Watching)
            {
                var idleStatus = await CallAsync("the folder's status", t => st.FolderStatusAsync(folderId, t), ct);
                var idleState = idleStatus?["state"]?.GetValue<string>() ?? "";
                var idleAt = StateChangedUtc(idleStatus);
                // A watched scan counts once the folder turned idle after the scan started.
                if (idleState is "idle" && idleAt is { } idle && idle > run.StartedUtc) { run.Watching = false; run.DoneUtc = idle; return ScanStillCounts(folderId, run); }
                // An idle folder whose idle time is not after the start, or no status at all,
                // drops the run; the first attempt starts a new scan, and later attempts wait.
                if (idleState is "idle" || idleStatus is null) { lock (_scans) _scans.Remove(folderId); if (attempt > 0) return StillScanning(run); }
                else return StillScanning(run);
            }
            else
            {
                if (!run.Task.IsCompleted)
                {
                    // The round waits up to the scan wait, and the scan keeps running after that.
                    await Task.WhenAny(run.Task, Task.Delay(_scanWait, ct));
                    ct.ThrowIfCancellationRequested();
                    // Slow marks the run, so its result is reused only for ScanFresh after it
                    // finishes.
                    if (!run.Task.IsCompleted) { run.Slow = true; return StillScanning(run); }
                }
                // The first done time is kept.
                if (run.Task.IsCompletedSuccessfully) { run.DoneUtc ??= _now(); return ScanStillCounts(folderId, run); }
                var error = run.Task.Exception?.GetBaseException();
                // A scan that hit its limit is not treated as a failure.
                if (error is TimeoutException || run.Task.IsCanceled || error is OperationCanceledException)
                {
                    // Limit reached: the scan is watched through the folder's state from now on.
                    run.Watching = true; run.Slow = true;
                }
                else
                {
                    // Any other failure drops the run, so the next attempt scans afresh.
                    lock (_scans) _scans.Remove(folderId);
                    if (error is HttpRequestException hex)
                    {
                        // A hold answer waits with the resuming reason.
                        if (SyncthingApiException.SaysHold(hex)) return ResumingReason;
                        LogEvery($"scan-{folderId}|{SyncthingApiException.BodyOf(hex)}", TimeSpan.FromHours(1), $"[FloSync] {rel}: Syncthing could not scan it before letting go ({hex.Message}).");
                        if (SyncthingApiException.SaysPaused(hex)) return await ResumePausedAsync(st, folderId, rel, ct);
                        if (SyncthingApiException.SaysNotRunning(hex))
                        {
                            // Retries loop back and start a new scan after 2 s and then 5 s.
                            if (attempt < NotRunningRetry.Length) await Task.Delay(NotRunningRetry[attempt], ct);
                            else return "Syncthing is still starting the folder, trying again at the next check";
                        }
                        else { string? err = null; try { err = (await CallAsync("the folder's status", t => st.FolderStatusAsync(folderId, t), ct))?["error"]?.GetValue<string>(); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch { } return "Syncthing could not scan the folder: " + (!string.IsNullOrWhiteSpace(err) ? err.Trim() : SyncthingApiException.BodyOf(hex)); }
                    }
                    else return "Syncthing could not scan the folder: " + (error?.Message ?? "unknown error");
                }
            }
            // Only the not-running retry and the watched-scan restart come back here.
            attempt++;
        }
    }

    private bool NeedsNewScan(ScanRun run)
    {
        // Watched and running runs are replaced only after ScanLimit.
        if (run.Watching) return _now() - run.StartedUtc > ScanLimit;
        if (!run.Task.IsCompleted) return _now() - run.StartedUtc > ScanLimit;
        // A failed run is kept; ScanForRemovalAsync itself decides whether to drop it.
        if (!run.Task.IsCompletedSuccessfully) return false;
        // A run that finished quickly is always replaced; a slow one is reused until it is
        // ScanFresh old.
        return !run.Slow || (run.DoneUtc is { } done && _now() - done >= ScanFresh);
    }

    /// <summary>Bounds one Syncthing call by its own time limit: once the limit passes, the call is abandoned and reported as
    /// slow.</summary>
    private async Task<T?> CallAsync<T>(string what, Func<CancellationToken, Task<T?>> call, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The limit covers this call only, while the round's token still cancels it.
        cts.CancelAfter(_callWait);
        try { return await call(cts.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new SlowCallException(what, _callWait); }
        catch (TimeoutException) when (!ct.IsCancellationRequested) { throw new SlowCallException(what, _callWait); }
    }

    /// <summary>
    /// Shared between rounds under the _scans lock; its fields are changed by the round that is
    /// awaiting it.
    /// </summary>
    private sealed class ScanRun
    {
        /// <summary>
        /// Starts as a completed task until StartScan sets the real one.
        /// </summary>
        public System.Threading.Tasks.Task Task = System.Threading.Tasks.Task.CompletedTask;
        public DateTime StartedUtc;
        public DateTime? DoneUtc;
        /// <summary>
        /// Set when the scan outran a round's wait or its limit.
        /// </summary>
        public bool Slow;
        /// <summary>
        /// While set, progress is read from the folder's state and not from the task.
        /// </summary>
        public bool Watching;
        public long Epoch;
    }
}
