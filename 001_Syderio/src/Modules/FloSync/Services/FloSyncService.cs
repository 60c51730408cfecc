/*
 * Adds folders to the synced company root and keeps the Syncthing device list in step with the
 * company's cloud list of computers. A bring-in starts from a BringInContext whose delegates read
 * the folder list and device id at the moment they are used. BringInAsync checks the request,
 * writes the chosen targets, then adds an entry, links the folder in place with a junction, or
 * moves it with FolderMover, which FinishMove completes from the move journal. Cloud reads feed
 * CloudRemovalWatch, and ApplyCloudRemovalsAsync uses it to drop gone devices and restore
 * re-listed ones. Each list, link or removal change sets _reconcileNow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
    {
        /// <summary>
        /// Optional overrides; when null, the code falls back to _site.RootFolder,
        /// BringInProbe.Real, FloSyncJunction.Create, _myId and a FolderMover built from a null
        /// option.
        /// </summary>
        private BringInOptions _bringIn;
        /// <summary>
        /// Built on first use by the LinkGuard property; read it through that property so it is
        /// created under the lock.
        /// </summary>
        private LinkedFolderGuard _linkGuard;
        private readonly ICloudDeviceSource _cloudDevices;
        /// <summary>
        /// Stored as the "by" of a removal made because a device left the cloud list; only removals
        /// carrying exactly this text (ordinal compare) are undone when the device is listed again.
        /// </summary>
        public const string RemovedByCompanyList = "the company list";
        private readonly Func<bool> _companyOwner;
        /// <summary>
        /// Created by Watch() during the first cloud read; ApplyCloudRemovalsAsync returns at once
        /// while this is still null.
        /// </summary>
        private CloudRemovalWatch _removalWatch;
        public const string SettingsUnreadableText = "The company's take-over settings could not be read right now, so nothing is moved. Try again in a minute.";
        public const string BuildOutputQuestionText = "Answer the question about build output first.";
        private Task _relayLoop;
        private Task _conflictWalker;
        private readonly Func<bool> _qHealthy;

        private readonly FloSyncSite _site;
        private readonly string _exe;
        private readonly string _registryFolder;
        private readonly Func<FolderListRead> _readFolders;
        private readonly string _listFileOverride;
        private readonly string _pauseFileOption;
        private readonly Func<string, string> _folderCheck;

        private SyncthingHost _host;
        private SyncthingApiClient _api;
        private Task _monitor;
        /// <summary>
        /// Volatile so ticks and target listing on other threads see the latest value without a
        /// lock.
        /// </summary>
        private volatile bool _running;
        private string _lastLockKey;
        private string _lastCryptKey;
        private readonly DriveEncryptionReport _driveEncryption;
        private readonly Func<IReadOnlyList<ReportedProblem>> _reportedProblems;
        private readonly FloSyncDiskWatch _diskWatch;
        private string _lastDiskKey;
        private readonly MachineLoadReport _load;
        /// <summary>
        /// This computer's device id; ThisDeviceId prefers an id from _bringIn over this one.
        /// </summary>
        private string _myId;
        private long _lastEventId;
        private string _startTime;
        private Task _linkPublisher;
        private const int BusyEventLimit = 200;

        /// <summary>
        /// Creates the guard once, under _linkGuardLock, so concurrent callers share one instance.
        /// The _bringIn link delegates are captured at creation, so changing _bringIn later does
        /// not reach a guard that already exists.
        /// </summary>
        private LinkedFolderGuard LinkGuard
        {
            get
            {
                lock (_linkGuardLock)
                {
                    return _linkGuard ??= new LinkedFolderGuard(
                        _site, SafeHealthy, _bringIn?.LinkPathOf, _bringIn?.CreateLink);
                }
            }
        }

        /// <summary>
        /// Null when neither _bringIn nor _myId supplies an id.
        /// </summary>
        private string ThisDeviceId => _bringIn?.DeviceId ?? _myId;

        private string PathOf(FloSyncFolder entry) => FloSyncLinkedFolders.PathFor(_site, entry, _myId);

        /// <summary>
        /// A link-guard warning takes precedence over a marker warning; returns null when neither
        /// has one for the folder.
        /// </summary>
        private string WarningOf(string folderId)
        {
            var guard = LinkGuard.WarningOf(folderId);
            if (guard != null) return guard;
            return _markerWarnings.TryGetValue(folderId, out var m) ? m : null;
        }

        /// <summary>
        /// When the path is this device's own local path for the entry (after normalizing, ignoring
        /// letter case), it only checks that the folder may be used and already exists. Any other
        /// path goes to EnsureFolderExists.
        /// </summary>
        private bool EnsureEntryFolder(FloSyncFolder entry, string path, IReadOnlyList<FloSyncFolder> list)
        {
            var local = entry.LocalPathFor(_myId);
            if (local != null && string.Equals(
                    FloSyncSite.Normalize(path), FloSyncSite.Normalize(local), StringComparison.OrdinalIgnoreCase))
                return FloSyncPathGuard.MayUseFolder(path, SafeHealthy(), _site, list, _myId)
                       && Directory.Exists(path);
            return FloSyncPathGuard.EnsureFolderExists(path, SafeHealthy(), _site, list);
        }

        private async Task LinkWatchTickAsync(CancellationToken ct)
        {
            // Copies _api and _myId into locals so one tick works with a single client and id even
            // if the fields change during the awaits.
            var api = _api;
            var me = _myId;
            if (!_running || api == null || string.IsNullOrEmpty(me)) return;
            // Returns before any config request when no folder is linked on this device.
            if (FloSyncLinkedFolders.LinkedOn(_keeper.Entries, me).Count == 0) return;
            var cfg = await api.GetConfigAsync(ct).ConfigureAwait(false);
            // The guard gets the config's "folders" value only when it is a JSON array; otherwise
            // it gets null, as it also does when the config is null.
            await LinkGuard.RunAsync(api, _keeper.Entries, me, cfg?["folders"] as JsonArray, ct)
                .ConfigureAwait(false);
            // A recovered link asks the main loop for a fresh reconcile pass.
            if (LinkGuard.Recovered) _reconcileNow = true;
        }

        /// <summary>
        /// Folders and DeviceId are lambdas, so a wizard holding this context sees the list file
        /// and device id as they are when it reads them, not as they were when the context was
        /// built.
        /// </summary>
        private BringInContext NewBringInContext(bool isOwner) => new()
        {
            Site = _site,
            RootFolder = _bringIn?.RootFolder ?? _site.RootFolder,
            IsOwner = isOwner,
            Folders = () => ReadListFile().Folders,
            NotAvailable = BringInNotAvailable,
            DeviceId = () => ThisDeviceId,
            Probe = _bringIn?.Probe ?? BringInProbe.Real,
            Targets = BringInTargets,
            SameAs = WhoSameAsOptions,
        };

        /// <summary>
        /// For each company folder, sorted by name, collects the targets whose access roots cover
        /// the folder's canonical path. When the access read forbids adding, an empty list is
        /// returned, except when the access file is missing. Any exception ends the work and
        /// returns the options gathered so far.
        /// </summary>
        public IReadOnlyList<WhoSameAsOption> WhoSameAsOptions()
        {
            var add = new List<WhoSameAsOption>();
            try
            {
                var read = ReadAccess();
                if (!read.CanAdd && read.Status != AccessStatus.Missing) return add;
                var listRead = ReadListFile();
                // An unreadable or missing list file falls back to AllCompanyFolders instead of
                // yielding no options.
                var folders = listRead.Status == FolderListStatus.Ok
                    ? FloSyncFolders.CompanyFolders(listRead.Folders)
                    : AllCompanyFolders();
                Func<string, bool> isServer = ServerPredicate();
                var targets = BringInTargets();
                if (targets.Count == 0) return add;
                foreach (var f in folders.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var rel = FloSyncAccess.CanonPath(f.RelativePath);
                    var who = targets
                        .Where(t => AccessApply.RootsOf(read, t.Id, folders, isServer)
                            .Any(r => FloSyncAccess.Covers(FloSyncAccess.CanonPath(r), rel)))
                        .Select(t => t.Id).ToList();
                    add.Add(new WhoSameAsOption(f.Id, f.Name, who));
                }
            }
            catch { }
            return add;
        }

        /// <summary>
        /// Builds the list in this order: other computers sorted by user name, then machine; this
        /// computer inserted at the front if it was not among them; then every set-up cloud
        /// provider. Any exception returns the targets gathered so far.
        /// </summary>
        public IReadOnlyList<BringInTarget> BringInTargets()
        {
            var list = new List<BringInTarget>();
            try
            {
                var others = _deviceEntries.Values.ToList();
                var self = ThisDeviceId ?? MyIdForTakeover;
                // The cached device entries are used when there are any. Otherwise the registry is
                // read directly, but only while running or when the registry folder is not a known
                // one.
                if (others.Count == 0)
                {
                    if (_running
                        || !FloSyncSite.IsKnownRegistryFolder(_registryFolder))
                        others = FloSyncRegistry.ReadAll(_registryFolder, self, DateTime.UtcNow);
                }
                var removed = _access.RemovedPcsNow();
                foreach (var e in others.OrderBy(x => x.UserName, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(x => x.Machine, StringComparer.OrdinalIgnoreCase))
                {
                    // Invalid ids and computers on the removed list never become targets.
                    if (!FloSyncRegistry.IsValidDeviceId(e.DeviceId)
                        || RemovedPcs.IsRemoved(removed, e.DeviceId)) continue;
                    // A user name of "Server" (any case) marks a server target, labelled "Server
                    // (MACHINE)" instead of "user (MACHINE)".
                    var server = string.Equals(e.UserName, "Server", StringComparison.OrdinalIgnoreCase);
                    var name = NameOf(e.DeviceId, server ? "Server (" + e.Machine + ")"
                        : e.UserName + " (" + e.Machine + ")");
                    // Keep-all comes from the registry entry or from a keep-all mark for that id.
                    var keepAll = e.KeepAll || FloSyncKeepAll.IsMarked(_keepMarks, e.DeviceId);
                    list.Add(new BringInTarget(FloSyncAccess.NormalizeDevice(e.DeviceId), name,
                        server ? AccessTargetKind.Server : AccessTargetKind.Pc, keepAll,
                        string.Equals(e.DeviceId, self,
                            StringComparison.OrdinalIgnoreCase)));
                }
                // Adds this computer when it has a valid id and is not yet listed, using this
                // site's kind and PcKeepAllNow() for keep-all, and marking it as self.
                if (!string.IsNullOrEmpty(self) && FloSyncRegistry.IsValidDeviceId(self)
                    && !list.Any(t => string.Equals(t.Id, self, StringComparison.OrdinalIgnoreCase)))
                    list.Insert(0, new BringInTarget(FloSyncAccess.NormalizeDevice(self),
                        NameOf(self, _site.UserLabel + " (" + Environment.MachineName + ")"),
                        _site.Kind == FloSyncSiteKind.Server ? AccessTargetKind.Server : AccessTargetKind.Pc,
                        PcKeepAllNow(), true));
                // Each cloud provider is tried on its own, so one failing snapshot drops only that
                // provider; providers whose snapshot is not set up are left out.
                foreach (var svc in _cloud)
                {
                    try
                    {
                        var snap = svc.Snapshot();
                        if (!CloudIsSetUp(snap)) continue;
                        list.Add(new BringInTarget(
                            AccessTargets.ForProvider(svc.Provider),
                            CloudProviderInfo.DisplayName(svc.Provider),
                            AccessTargetKind.Cloud, false, false));
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns the first reason a bring-in cannot start, or null. A missing list file counts as
        /// a reason only while the keeper still holds a good list, because in that case the file is
        /// expected back shortly.
        /// </summary>
        private string BringInNotAvailable()
        {
            if (!SafeHealthy()) return "The Flo drive (Q:) is not available right now.";
            var listRead = ReadListFile();
            if (listRead.Status == FolderListStatus.Unreadable)
                return "The folder list could not be read right now. Try again in a minute.";
            if (listRead.Status == FolderListStatus.Missing && _keeper.HasGoodList)
                return "The folder list file is not there right now (it may be being copied). "
                    + "Try again in a minute.";
            return null;
        }

        public BringInWizardModel NewBringInWizard(bool isOwner, string droppedPath = null)
            => new BringInWizardModel(NewBringInContext(isOwner), droppedPath);

        /// <summary>
        /// The scan flag passed to FolderMover.Scan is true only for BringInMode.MoveIntoQ.
        /// </summary>
        public static MoveScan ScanFolder(string path, BringInMode mode,
            System.Threading.CancellationToken ct = default)
            => FolderMover.Scan(path, ct, mode == BringInMode.MoveIntoQ);

        public async Task<BringInResult> BringInAsync(BringInRequest request, bool isOwner,
            IProgress<MoveProgress> progress = null,
            System.Threading.CancellationToken ct = default)
        {
            var ctx = NewBringInContext(isOwner);
            // An early message, a null source or a null entry all stop the request before anything
            // is written or moved.
            var early = BringInChecks.CheckRequest(request, ctx,
                out var source, out var relative, out var entry);
            if (early != null || source == null || entry == null)
                return new BringInResult(false, early ?? "The folder is not valid.", null, null, null);

            // Trailing backslashes are trimmed from the root before the relative path is combined
            // with it.
            var destination = Path.Combine(
                ctx.RootFolder.TrimEnd('\\'), relative);
            List<string> targets = null;
            // Null Targets leaves targets untouched, while an empty list is refused. This device
            // is appended (normalized) when it has a valid id that is not already ticked, so the
            // folder also stays here. Targets are written before any link or move, so a refusal
            // leaves the files alone.
            if (request.Targets != null)
            {
                if (request.Targets.Count == 0)
                    return new BringInResult(false,
                        "Tick at least one place that gets this folder.", null, null, null);
                targets = request.Targets.ToList();
                var me = ThisDeviceId;
                if (!string.IsNullOrEmpty(me) && FloSyncRegistry.IsValidDeviceId(me)
                    && !targets.Any(t => string.Equals(AccessTargets.Normalize(t),
                        AccessTargets.Normalize(me), StringComparison.Ordinal)))
                    targets.Add(AccessTargets.Normalize(me));
                var setError = WriteTargetsFirst(entry.RelativePath, ReadListFile(),
                    targets, isOwner);
                if (setError != null)
                    return new BringInResult(false, setError, null, null, null);
            }

            switch (request.Mode)
            {
                // The folder is already under the root, so only the list entry is added.
                case BringInMode.AlreadyOnQ:
                    return AddBringInEntry(entry, isOwner,
                        "“" + relative + "” is in FloSync. It reaches every computer within a minute.");

                case BringInMode.LinkInPlace:
                {
                    // A non-null return from the link creator is an error message, and nothing
                    // further is done.
                    var creator = _bringIn?.CreateLink ?? FloSyncJunction.Create;
                    var madeLink = creator(destination, source.Path);
                    if (madeLink != null)
                        return new BringInResult(false, madeLink, null, null, null);
                    var outcome = AddBringInEntry(entry, isOwner,
                        "“" + relative + "” is linked. It stays at " + source.Path
                        + " on this PC (as " + destination + ") and reaches every other computer "
                        + "as " + destination + " within a minute.");
                    // If the entry cannot be added, the new link is removed, but only when the
                    // destination is still a junction pointing at the source. That way nothing
                    // else at that path is touched.
                    if (!outcome.Ok)
                        try
                        {
                            if (FloSyncJunction.KindOf(destination) == LinkKind.Junction
                                && FloSyncJunction.PointsAt(destination, source.Path))
                                FloSyncJunction.Remove(destination);
                        }
                        catch { }
                    else
                        FloSyncLog.WriteInfo("[FloSync] folder linked in place: "
                            + relative + " (" + source.Path + ", link " + destination + ")");
                    return outcome;
                }

                default:
                {
                    // The move runs on the thread pool. Task.Run gets CancellationToken.None so
                    // the delegate always starts, and ct reaches only mover.Start.
                    var mover = new FolderMover(_bringIn?.Mover);
                    var spec = new MoveSpec(source.Path, destination, relative,
                        entry.ServerCopy, entry.Id);
                    FloSyncLog.WriteInfo("[FloSync] bringing a folder in: moving "
                        + source.Path + " into " + destination);
                    var mr = await Task.Run(() => mover.Start(spec, progress, ct),
                        CancellationToken.None).ConfigureAwait(false);
                    return FinishMove(mover, mr, isOwner);
                }
            }
        }

        /// <summary>
        /// A failed move returns its message and journal id so the caller can offer resume or
        /// cancel. On success the journal is reloaded, and its destination must lie under the root
        /// to give the entry's relative path.
        /// </summary>
        private BringInResult FinishMove(FolderMover mover, MoveResult mr, bool isOwner)
        {
            if (!mr.Ok)
                return new BringInResult(false, mr.Message, null, mr, mr.JournalId);
            var journal = mr.JournalId == null ? null : mover.Load(mr.JournalId);
            if (journal == null)
                return new BringInResult(false, "The folder was moved but its record is missing. "
                    + "Add the folder from where it is now.", null, mr, null);
            var relative = FloSyncFolders.RelativeFromRoot(journal.Destination,
                _bringIn?.RootFolder ?? _site.RootFolder,
                out var rootReason);
            if (relative == null)
                return new BringInResult(false, rootReason, null, mr, journal.Id);

            var current = ReadListFile();
            // Reuses the journal's entry id unless the current list already has that id; otherwise
            // FloSyncFolders.MakeId derives one from the name and the existing ids.
            var entry = new FloSyncFolder(
                journal.EntryId != null
                && !current.Folders.Any(f => f.Id == journal.EntryId)
                    ? journal.EntryId
                    : FloSyncFolders.MakeId(journal.Name, current.Folders.Select(f => f.Id)),
                journal.Name, relative, _site.ActorLabel, DateTime.UtcNow)
            {
                // Any server-copy value that is not a placeholders value is stored as "full".
                ServerCopy = ServerCopyMode.IsPlaceholders(journal.ServerCopy)
                    ? "placeholders" : "full"
            };
            var message = "“" + journal.Name + "” is now in " + journal.Destination
                          + ". It reaches every computer within a minute.";
            // At most eight of the mover's notes are added to the message.
            if (mr.NotesOrEmpty.Count > 0)
                message += "\nSome things stayed behind in " + journal.Source + ":\n"
                           + string.Join("\n", mr.NotesOrEmpty.Take(8));
            var outcome = AddBringInEntry(entry, isOwner, message);
            // Returns before mover.Finish, so the journal is left as it was and the moved folder
            // can still be added later.
            if (!outcome.Ok)
                return new BringInResult(false, "The folder is now in " + journal.Destination
                    + " but it could not be added to the FloSync list: " + outcome.Message
                    + "\nIt is safe there. Continue to add it again.", null, mr, journal.Id);
            mover.Finish(journal.Id);
            FloSyncLog.WriteInfo("[FloSync] folder moved in: " + journal.Name
                                 + " (" + journal.Destination + ")");
            // Keeps the add result but attaches the move result and journal id.
            return outcome with { Move = mr, JournalId = journal.Id };
        }

        private BringInResult AddBringInEntry(FloSyncFolder entry, bool isOwner, string okMessage)
        {
            // The last argument is true when the keeper has no good list to check against.
            var added = _folderStore.Add(entry, isOwner, !_keeper.HasGoodList);
            if (!added.Ok)
                return new BringInResult(false, added.Message, null, null, null);
            FloSyncLog.WriteInfo("[FloSync] folder added to the list: " + entry.Name
                                 + " (" + entry.RelativePath + ")");
            _history.FolderAdded(added.Folder ?? entry, "");
            // Asks for a reconcile pass so the new folder starts syncing without waiting for the
            // next scheduled one.
            _reconcileNow = true;
            // Refreshes _folders at once when the list file reads as Ok. A failed refresh is
            // ignored and the add still reports success.
            try
            {
                var refreshed = ReadListFile();
                if (refreshed.Status == FolderListStatus.Ok)
                    _folders = FloSyncFolders.CompanyFolders(refreshed.Folders);
            }
            catch { }
            return new BringInResult(true, okMessage, added.Folder, null, null);
        }

        /// <summary>
        /// Describes each pending journal. The flag is true only for a journal that is Done but not
        /// yet added, meaning the files are in place and only the list entry is missing. Any error
        /// yields an empty array.
        /// </summary>
        public IReadOnlyList<PendingBringIn> PendingBringIns()
        {
            try
            {
                var mover = new FolderMover(_bringIn?.Mover);
                return mover.Pending().Select(j => new PendingBringIn(
                    j.Id, j.Name, j.Source, j.Destination,
                    j.Phase == MovePhase.Done && !j.Added
                        ? "“" + j.Name + "” was moved into " + j.Destination
                          + " but is not in the FloSync list yet."
                        : "Moving " + j.Source + " into " + j.Destination
                          + " did not finish.",
                    j.Phase == MovePhase.Done && !j.Added)).ToList();
            }
            catch { return Array.Empty<PendingBringIn>(); }
        }

        /// <summary>
        /// Runs the same permission checks as a new bring-in before resuming, then completes
        /// through FinishMove exactly like a first attempt.
        /// </summary>
        public async Task<BringInResult> ResumeBringInAsync(string id, bool isOwner,
            IProgress<MoveProgress> progress = null,
            System.Threading.CancellationToken ct = default)
        {
            var early = BringInChecks.CheckAllowed(NewBringInContext(isOwner));
            if (early != null) return new BringInResult(false, early, null, null, null);
            var mover = new FolderMover(_bringIn?.Mover);
            var mr = await Task.Run(() => mover.Resume(id, progress, ct),
                CancellationToken.None).ConfigureAwait(false);
            return FinishMove(mover, mr, isOwner);
        }

        /// <summary>
        /// Only the owner may roll back. The result is a success only when the rollback outcome is
        /// Cancelled, and it always carries the id.
        /// </summary>
        public BringInResult CancelBringIn(string id, bool isOwner)
        {
            if (!isOwner) return new BringInResult(false, "Only the owner adds company folders",
                null, null, null);
            var mr = new FolderMover(_bringIn?.Mover).Rollback(id);
            if (mr.Outcome == MoveOutcome.Cancelled)
                FloSyncLog.WriteInfo("[FloSync] a move was undone: " + id);
            return new BringInResult(mr.Outcome == MoveOutcome.Cancelled, mr.Message,
                null, mr, id);
        }

        private CloudRemovalWatch Watch()
            => _removalWatch ??= new CloudRemovalWatch(CloudRemovalWatch.FileFor(_site));

        /// <summary>
        /// A null check, a false result or an exception all count as not a manager.
        /// </summary>
        private bool SafeManager()
        {
            try { return OwnerCheck?.Invoke() == true; }
            catch { return false; }
        }

        /// <summary>
        /// Works only after Watch() has created the watch. Writing to the removed-computers set
        /// needs a manager on a desktop site with a healthy drive, a writable store and a
        /// removed-computers folder. Config deletions happen whenever the device is present, even
        /// without write rights.
        /// </summary>
        private async Task ApplyCloudRemovalsAsync(SyncthingApiClient api, JsonArray existingDevices,
            CancellationToken ct)
        {
            var watch = _removalWatch;
            if (watch == null) return;
            var removed = _access.RemovedPcsNow();
            var manager = SafeManager() && _site.Kind == FloSyncSiteKind.Desktop && SafeHealthy();
            var store = manager ? _access.Store : null;
            var folder = manager ? RemovedPcsFolder() : null;
            var canWrite = manager && store != null && store.CanWrite && folder != null;

            foreach (var (id, name) in watch.Gone())
            {
                // Device ids in the config are normalized before an ordinal compare against the
                // watch's ids.
                var present = existingDevices != null
                    && existingDevices.OfType<JsonObject>().Any(d =>
                        string.Equals(FloSyncAccess.NormalizeDevice(d["deviceID"]?.GetValue<string>()),
                            id, StringComparison.Ordinal));
                if (present)
                {
                    try
                    {
                        await api.DeleteDeviceAsync(id, ct).ConfigureAwait(false);
                        // With an empty name, the log falls back to the first seven characters of
                        // the id.
                        FloSyncLog.WriteInfo("[FloSync] " + (name.Length > 0 ? name : id.Substring(0, 7))
                            + " is no longer in the company list, so it is no longer a computer this one shares with.");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LogDeviceHourly(id, "no longer in the company list, could not be taken out of the config yet: " + ex.Message);
                    }
                }
                if (canWrite && !RemovedPcs.IsRemoved(removed, id))
                {
                    try
                    {
                        // A non-null refusal, such as for this computer or a server, skips the
                        // device without recording a removal.
                        if (RemovedPcChange.RemoveRefusal(id, _myId, IsServerDevice(id), true, removed) != null)
                            continue;
                        var r = RemovedPcChange.Remove(folder, store, id,
                            name.Length > 0 ? name : id.Substring(0, 7),
                            RemovedByCompanyList, DateTime.UtcNow, _history, VersionOf(id));
                        // The removed set is re-read after each success so later devices in the
                        // loop see the change.
                        if (r.Ok) { _reconcileNow = true; removed = _access.RemovedPcsNow(); }
                    }
                    catch (Exception ex)
                    {
                        LogDeviceHourly(id, "no longer in the company list, could not be put in the removed computers yet: " + ex.Message);
                    }
                }
            }

            // Re-listed devices are restored only when they were removed with
            // RemovedByCompanyList, so removals made for any other reason stay in place.
            foreach (var (id, name) in watch.TakeListedAgain())
            {
                var set = RemovedPcs.Find(removed, id);
                if (set == null) continue;
                if (!canWrite || !string.Equals(set.By, RemovedByCompanyList, StringComparison.Ordinal))
                    continue;
                try
                {
                    // Falls back to the name stored with the removal when the watch gives an empty
                    // name.
                    var r = RemovedPcChange.AddBack(folder, id, name.Length > 0 ? name : set.Name, _history);
                    if (r.Ok) { _reconcileNow = true; removed = _access.RemovedPcsNow(); }
                }
                catch (Exception ex)
                {
                    LogDeviceHourly(id, "listed again by the company, could not be added back yet: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// An exception from the delegate counts as not the company owner.
        /// </summary>
        private bool SafeCompanyOwner() { try { return _companyOwner?.Invoke() == true; } catch { return false; } }
        public bool CloudCompany { get; }

        public CloudDeviceRead LastCloudDevices { get; private set; }

        public IReadOnlyList<string> CloudOnlyDevices { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Reads the registry and cloud sources on the thread pool and stores the cloud results in
        /// LastCloudDevices and CloudOnlyDevices. The list returned is the one Watch().Apply gives
        /// back.
        /// </summary>
        private async Task<List<FloSyncDeviceEntry>> ReadOthersWithCloudAsync(CancellationToken ct)
        {
            var me = _myId;
            var now = DateTime.UtcNow;
            try
            {
                var sources = await Task.Run(
                    () => FloSyncDeviceSources.Read(_registryFolder, me, now, _cloudDevices), ct)
                    .ConfigureAwait(false);
                LastCloudDevices = sources.Cloud;
                var watched = Watch().Apply(sources.Cloud, sources.Others, now, me);
                CloudOnlyDevices = sources.CloudOnly;
                foreach (var id in sources.CloudOnly)
                {
                    // _cloudAnnounced.Add returns false for an id already seen, so each cloud-only
                    // computer is logged once while this instance lives.
                    if (!_cloudAnnounced.Add(id)) continue;
                    var entry = sources.Others.FirstOrDefault(o =>
                        string.Equals(o.DeviceId, id, StringComparison.OrdinalIgnoreCase));
                    FloSyncLog.WriteInfo("[FloSync] the cloud introduced a computer: "
                        + (entry?.DisplayName ?? id) + " (no card file from it yet).");
                }
                return watched;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                LogOnce("the cloud list of computers could not be used: " + ex.Message);
                return FloSyncRegistry.ReadAll(_registryFolder, me, now);
            }
        }

        public const int CloudSettledNeedCap = 1000;

        private PullErrorMemory _pullErrorMemoryField;

        /// <summary>
        /// The directory of the override list file, or else of the site's list file; null when
        /// neither gives a path.
        /// </summary>
        private string ListFolder
        {
            get
            {
                var listPath = _listFileOverride ?? FloSyncFolders.FileFor(_site);
                return listPath == null ? null : Path.GetDirectoryName(listPath);
            }
        }

        /// <summary>
        /// Reads the never-move entries from "takeover-settings.json" beside the list file; returns
        /// an empty list when there is no list folder.
        /// </summary>
        internal IReadOnlyList<string> CompanyNeverMove()
        {
            var folder = ListFolder;
            return folder == null
                ? Array.Empty<string>()
                : TakeoverSiteSettings.ReadNeverMove(Path.Combine(folder, "takeover-settings.json"));
        }

        private FloSyncLinkFile _linksWritten;

        private LinkCountRunner _linkCounter;
        private volatile bool _linksLit;
        private FloSyncSnapshot _lastSnapshot;

        private readonly FolderListKeeper _keeper;
        private readonly IFolderListStore _folderStore;
        private readonly DeletedBox _box;
        private readonly DeletedBoxWorker _boxWorker;
        private TombstonePass _tombPass;
        private volatile List<FloSyncTombstone> _tombstones;
        private readonly INameStore _nameStore;
        private volatile IReadOnlyList<FloSyncFolder> _accessFolders;

        private readonly string _driveRoot;
        private readonly TimeSpan _reconcileLimit;
        private readonly string _appVersion;
        private readonly string _appKind;
        private DateTime? _appSinceUtc;
        private readonly bool _systemFolderOn;

        private readonly LatestVersionReader _latest;
        private readonly AccessApplier _access;
        private volatile AccessRound _round;
        /// <summary>
        /// Set to true here after a folder is added, a link is recovered, or the removed-computers
        /// set changes.
        /// </summary>
        private volatile bool _reconcileNow;
        private readonly FloSyncInPlaceHost _inPlace;
        private SyncthingEventPump _pump;
        private readonly string _keepAllFileOverride;
        private readonly FloSyncHistoryRecorder _history;
        private readonly Func<FloSyncTraySettings> _settings;
        private readonly OnDemandHost _onDemand;
        private readonly DeviceKeyStore _keys;
        private volatile bool _keyLogged;
        private ControlSigner _controlSigner;
        private readonly PersonalStorageService _personal;
        private readonly CloudFetchService _fetch;

        private Task _diagWrite;
        private DateTime? _diagLastUtc;
        private bool _diagFolderReady;
        private bool _diagWarned;

        private int _lastRelayRefused;

        internal const string NightlyScanFileName = "nightly-full-scan.txt";

        private Task _nightlyScan;
        private DateTime? _nightlyLastLocal;
        private bool _nightlyLastRead;

        private FloSyncPauseKeeper _pauseKeeper;
        private FloSyncPauseControl _pauseControl;
        private Task _pauseLoop;
        private DateTime? _pauseAppliedUntil;
        private string _lastPauseKey;

        private readonly IPhoneStore _phones;
        private PhoneListRead _phoneRead;
        private int _phoneReading;
        private readonly IFloSyncCloudListMirror _listMirror;
        private int _listMirroring;
        private ResilioRemoveWorker _resilioRemover;
        private Task _resilioRemoveTask;
        private readonly string _serverDriveLabelFileOverride;
        private SharedDiskInfo _sharedDisk;
        private string _sharedDiskFor;
        private string _systemFolderProblem;
        private SyderioMoveReport _lastMoveReport;
        private bool _setReportsLinked;
        private FloSyncSystemSwitchWatch _systemSwitch;
        private TakeoverOptions _takeoverOptions;
        private TakeoverEngine _takeoverEngine;
        private IReadOnlyList<FloSyncFolder> _takeoverAllFolders;
        private IReadOnlyList<string> _resilioReportLast;
        private SyderioSystemReadiness _readiness;

        private int _emptyRunning;
        private string _emptyReportKey;
        private string _serverListKey;
        private ResilioLogTail _logTail;
        private bool _logTailMade;
        private MyCopyServiceOptions _myCopy;
        private Func<string> _myCopyQBacking;
    }
}
