/*
 * Moves a top-level folder that Resilio syncs into FloSync (a take-over) and runs the checks that
 * guard the move. NewTakeoverWhoQuestion gathers what the user needs to choose targets and a
 * source, and starts the name and code screens early. The MoveToFloSync overloads check the move,
 * screen the folder's names afresh, and then write the change: MoveAfterChecks writes the
 * computers' ticks to the access list before it adds the folder list entry. The reserved-name
 * screens share the _reservedScans cache and the _reservedRunning tasks, both guarded by locking
 * _reservedScans. Every successful change sets _reconcileNow so the next pass acts at once, and
 * FinishTakeover reuses the devices that BuildTakeoverSnapshot last saved in _takeoverDevices.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>
    /// Returns null with why set only when neither this PC nor the server can be the source, or
    /// when no targets are known yet; otherwise why stays null and a question is built, even if
    /// only one of the two sources passed.
    /// </summary>
    public TakeoverWhoQuestion? NewTakeoverWhoQuestion(string topLevelName, bool isOwner, out string? why)
    {
        // Both sources are checked so that one refusal alone does not stop the question; the
        // server is looked up only for an owner.
        var refusedByPc = CheckMoveToFloSync(topLevelName, isOwner);
        var serverInfo = isOwner ? KnownServerId() : null;
        // With no known server, or a non-owner, the server counts as refused with the text "no
        // server". That text is never shown as why, because when both sources are refused the PC's
        // reason wins. For example, a non-owner gets the PC check's "Only the owner…" message.
        var refusedByServerSource = serverInfo is null
            ? "no server"
            : CheckMoveToFloSync(topLevelName, isOwner, serverInfo);
        why = refusedByPc is not null && refusedByServerSource is not null ? refusedByPc : null;
        if (why is not null) return null;
        var name = topLevelName.Trim();
        var targets = BringInTargets();
        if (targets.Count == 0)
        {
            why = "FloSync does not know the computers yet, so it cannot ask who gets this folder. Try again in a minute.";
            return null;
        }
        // Keyed by target id with ordinal comparison: true means Resilio reports the name there,
        // false means it reports it absent, and a missing key means no report.
        var resilioState = new Dictionary<string, bool>(StringComparer.Ordinal);
        try
        {
            // The reports of this name, read out of the Resilio report folder. A computer that
            // reported the name is known to hold it or not; a computer with no report at all is
            // left out.
            var (holding, reported) = ResilioShareReports.Holders(
                ResilioShareReports.ReadAll(ResilioReportFolder, DateTime.UtcNow), name);
            // Only PC targets take their state from the reports; any failure while reading the
            // reports leaves the dictionary with what it had, and the question goes on.
            foreach (var target in targets.Where(t => t.Kind == AccessTargetKind.Pc))
            {
                if (reported.Contains(target.Id)) resilioState[target.Id] = holding.Contains(target.Id);
            }
        }
        catch { }
        // This PC has already been checked above.
        var myId = MyIdForTakeover;
        // This PC is marked as holding the folder only when it passed the PC check, which already
        // confirmed that Resilio syncs the folder here; its key is normalized the same way as the
        // other ids.
        if (!string.IsNullOrEmpty(myId) && refusedByPc is null) resilioState[AccessTargets.Normalize(myId)] = true;
        // The ids known to hold the name are handed to WhoGetsChoice.
        var blank = resilioState.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
        // The server is offered only when its source check passed; it is looked up again among the
        // freshly built targets by the id from KnownServerId.
        var server = refusedByServerSource is null ? targets.FirstOrDefault(t => t.Id == serverInfo) : null;
        string? whyPlan;
        // A plan that cannot be made does not stop the question; its reason travels in
        // PlanProblem.
        var plan = PlanFor(name, out whyPlan);
        // FilesFromServer is true only when this PC is refused and the server passed. For example,
        // if this PC lacks the folder on disk but the server holds it, the files come from the
        // server.
        return new TakeoverWhoQuestion
        {
            Name = name,
            Who = new WhoGetsChoice(targets, blank, WhoSameAsOptions(), true),
            ResilioState = resilioState,
            ThisPcCanBeSource = refusedByPc is null,
            ThisPcWhy = refusedByPc,
            ServerId = server?.Id,
            ServerName = server?.Name,
            FilesFromServer = refusedByPc is not null && server is not null,
            CheckNames = StartNamesCheck(name),
            CheckCode = StartCodeCheck(name),
            Plan = plan,
            PlanLine = plan?.Line(d => DeviceNameForTakeover(d)),
            PlanProblem = whyPlan,
        };
    }

    /// <summary>
    /// With no source named, this PC is the source.
    /// </summary>
    public FolderAddResult MoveToFloSync(string topLevelName, bool isOwner, IReadOnlyCollection<string> targets)
        => MoveToFloSync(topLevelName, isOwner, targets, null);

    /// <summary>
    /// The same, with the source of the files named. Only this PC and the server can be the
    /// source; anything else is refused.</summary>
    public FolderAddResult MoveToFloSync(string topLevelName, bool isOwner, IReadOnlyCollection<string> targets,
        string? sourceDeviceId, TakeoverMoveSettings? settings = null)
        => Task.Run(() => MoveToFloSyncAsync(topLevelName, isOwner, targets, sourceDeviceId, settings)).GetAwaiter().GetResult();

    /// <summary>
    /// The same, awaited: the move is checked first, then the names in the folder are screened
    /// afresh before the move itself.
    /// </summary>
    public async Task<FolderAddResult> MoveToFloSyncAsync(string topLevelName, bool isOwner,
        IReadOnlyCollection<string> targets, string? sourceDeviceId, TakeoverMoveSettings? settings = null)
    {
        // The move is checked before the screen, and the fresh screen bypasses the cached names
        // result; MoveAfterChecks then checks the move again, since the screen can take time.
        var refusedByCheck = CheckMoveToFloSync(topLevelName, isOwner, sourceDeviceId);
        if (refusedByCheck is not null) return new FolderAddResult(false, refusedByCheck, null);
        var refusedByNames = await CheckNamesAsync(topLevelName, fresh: true).ConfigureAwait(false);
        if (refusedByNames is not null) return new FolderAddResult(false, refusedByNames, null);
        return MoveAfterChecks(topLevelName, isOwner, targets, sourceDeviceId, settings);
    }

    /// <summary>
    /// Returns a failed result with a message at the first refusal; nothing is written before all
    /// the checks and the tick plan have passed.
    /// </summary>
    private FolderAddResult MoveAfterChecks(string topLevelName, bool isOwner,
        IReadOnlyCollection<string> targets, string? sourceDeviceId,
        TakeoverMoveSettings? settings = null)
    {
        var refusedByCheck = CheckMoveToFloSync(topLevelName, isOwner, sourceDeviceId);
        if (refusedByCheck is not null) return new FolderAddResult(false, refusedByCheck, null);
        if (targets is null || targets.Count == 0)
            return new FolderAddResult(false, "Tick at least one place that gets this folder.", null);
        var name = topLevelName.Trim();
        var myId = MyIdForTakeover;
        // A source counts as the server only when it is not blank and differs from this PC's id
        // after normalizing; passing null or this PC's own id means this PC is the source.
        var fromTheServer = !string.IsNullOrWhiteSpace(sourceDeviceId)
                            && !string.Equals(AccessTargets.Normalize(sourceDeviceId!),
                                AccessTargets.Normalize(myId), StringComparison.Ordinal);
        var sourceId = fromTheServer ? AccessTargets.Normalize(sourceDeviceId!) : myId;
        // The folder's path on disk.
        var disk = ShareDiskPath(name);
        // MoveRules yields the skip list, the code tree and a refusal from the settings; a code
        // tree also requires the folder on disk to pass the build check.
        var (skip, codeTree, refusal1) = MoveRules(name, disk, fromTheServer, settings);
        if (refusal1 is not null) return new FolderAddResult(false, refusal1, null);
        if (codeTree is not null)
        {
            if (FolderBuildRefusal(disk, name) is string buildReason)
                return new FolderAddResult(false, buildReason, null);
        }
        var existing = ReadListFile();
        // The id is made against the ids of removed entries as well as live ones.
        var entry = new FloSyncFolder(
            FloSyncFolders.MakeId(name, existing.Folders.Concat(existing.Removed).Select(f => f.Id)),
            name, name, _site.ActorLabel, DateTime.UtcNow, null,
            true, sourceId, "full")
        { Skip = skip, CodeTree = codeTree };
        // The computers that were asked for, and the source. A source that is not ticked gets
        // its rule anyway.
        var wanted = targets.Select(AccessTargets.Normalize).Where(t => t.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // This PC is added when it has a valid device id and was not ticked. For example, targets
        // {server} from this PC become {server, this PC}.
        if (!string.IsNullOrEmpty(myId) && FloSyncRegistry.IsValidDeviceId(myId)
            && !wanted.Contains(AccessTargets.Normalize(myId))) wanted.Add(AccessTargets.Normalize(myId));
        // A server source that was not ticked is added the same way.
        if (fromTheServer && !wanted.Contains(sourceId)) wanted.Add(sourceId);
        // Check the whole take-over before anything is written: one behind computer refuses the
        // move as a whole.
        if (FloSyncCodeTree.NeedsNewRules(entry))
        {
            // Only device ids are checked for the folder rules; a single computer that is behind
            // refuses the whole move before anything is written.
            var behind = BehindOnFolderRules(wanted.Where(AccessTargets.IsDevice));
            if (behind.Count > 0) return new FolderAddResult(false, BehindText(name, behind), null);
        }
        // The computers' ticks are written first, the folder list entry after them.
        var pathError = WriteTakeoverTargetsFirst(entry, existing, wanted, isOwner);
        // A failure to write the ticks stops the move before the folder list entry is added.
        if (pathError is not null) return new FolderAddResult(false, pathError, null);
        // The folder list entry is added only after the ticks are written.
        var result = _folderStore.Add(entry, isOwner, !_keeper.HasGoodList);
        if (result.Ok)
        {
            FloSyncLog.WriteInfo($"[FloSync] {name} is moved to FloSync (taken over from Resilio), " +
                                 $"{(fromTheServer ? "the server is the source of the files" : "this PC is the source")}, for {TargetsText(wanted)}.");
            if (FloSyncCodeTree.NeedsNewRules(entry))
                FloSyncLog.WriteInfo($"[FloSync] {name}: Every computer that gets this folder and the server must run a Syderio with the folder rules (this build or newer): an older build does not know the skip list or the code-tree rules.");
            // The history records the folder as the store returned it, or the entry built here
            // when the store returned none.
            _history.MovedToFloSync(result.Folder ?? entry);
            // Tells the next reconcile pass to run at once.
            _reconcileNow = true;
            // The folder snapshots are refreshed right away.
            try
            {
                // The snapshots are replaced only when the list reads Ok; otherwise, or on an
                // exception, the old snapshots stay and the move still counts as done.
                var fresh = ReadListFile();
                if (fresh.Status == FolderListStatus.Ok)
                {
                    _folders = FloSyncFolders.CompanyFolders(fresh.Folders);
                    _accessFolders = fresh.Folders.Concat(fresh.Removed).ToList();
                }
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// The folder's ticks for every computer that gets it, written to the access list before the
    /// folder list entry is. A file store is read and written with the new entry already in its
    /// view of the folder list.
    /// </summary>
    private string? WriteTakeoverTargetsFirst(FloSyncFolder entry, FolderListRead current,
        IReadOnlyCollection<string> wanted, bool isOwner)
    {
        // Returns null on success, or the message that refuses the move; a store that is missing
        // or cannot be written refuses.
        var store = _access.Store;
        if (store is null || !store.CanWrite) return "Access can only be changed from a PC.";
        // One invalid or phone target refuses the whole set.
        var refusal = wanted.FirstOrDefault(t => !AccessTargets.IsValid(t) || AccessTargets.IsPhone(t));
        if (refusal is not null) return $"\"{refusal}\" is not a computer or a storage FloSync knows.";
        // Holds the live and removed folders plus the new entry, which is not in the folder list
        // file yet.
        var listNow = current.Folders.Concat(current.Removed).Append(entry).ToList();
        // For a file store, a new FileAccessStore over the same directory is given a list source
        // that returns listNow, so reading and writing already see the new entry; any other store
        // is used as it is.
        IAccessStore writer = store is FileAccessStore fileStore && Path.GetDirectoryName(fileStore.File) is string root
            ? new FileAccessStore(root, true, () => listNow)
            : store;
        AccessRead note;
        // A read that throws counts as unreadable; the access list is brought up to date against
        // listNow.
        try { note = AccessVersions.Upgrade(writer.Read(), listNow); }
        catch { note = AccessRead.Unreadable; }
        // A missing access list may be written; any other list that cannot take an addition
        // refuses.
        if (!note.CanAdd && note.Status != AccessStatus.Missing)
            return "The access list could not be read right now, so the folder was not moved. Try again in a minute.";
        // The company folders come from the current list, without the new entry and without
        // removed ones, unlike listNow.
        var list = FloSyncFolders.CompanyFolders(current.Folders);
        var known = KnownTargets(note);
        IFolderTree? tree = null;
        // If the drive root cannot be opened, the planner gets no tree.
        try { tree = new DiskFolderTree(_driveRoot ?? FloSyncAccess.RootOf(_site)); }
        catch { }
        var (order, computerReason) = AccessNewFolderTicks.Plan(note, listNow, list, entry.RelativePath,
            wanted, known, tree, ServerPredicate());
        // The planner's refusal about a computer is returned as it is.
        if (computerReason is not null) return computerReason;
        // The ticks are saved and recorded with the company folders list.
        var saved = SaveAccessAndRecord(writer, order, isOwner, list, true);
        if (!saved.Ok) return saved.Message;
        _reconcileNow = true;
        return null;
    }

    /// <summary>The folder's own object in the reporter's syncthing.folders array, if it has one.</summary>
    private static JsonObject? ExistingFolder(JsonArray folders, string id)
        => folders is null ? null : folders.OfType<JsonObject>().FirstOrDefault(f => f["id"]?.GetValue<string>() == id);

    /// <summary>
    /// Gives the removed take-over folders back to the computers' Resilio shares; when anything
    /// changed, the next pass reconciles at once.
    /// </summary>
    private void TakeoverGiveBack(IReadOnlyList<FloSyncFolder> list, JsonArray syncthingFolders,
        ISet<string> removedFolderIds, IReadOnlyList<FloSyncFolder>? removedEntries = null)
    {
        try
        {
            // Each removed entry gives the first segment of its path before a backslash. For
            // example, "Projects\Old" gives "Projects".
            var removedTopLevels = (removedEntries ?? Array.Empty<FloSyncFolder>())
                .Select(r => r.RelativePath.Split('\\')[0]).ToList();
            var context = MakeTakeoverContext(list, syncthingFolders, null, null, removedTopLevels);
            // The removed ids are copied into a new ordinal set before they are handed to the
            // engine; any change triggers an immediate reconcile.
            var changed = TakeoverEng.GiveBack(context, new HashSet<string>(removedFolderIds, StringComparer.Ordinal));
            if (changed.Count > 0) _reconcileNow = true;
        }
        catch (Exception ex) { LogOnce("giving a share back failed: " + ex.Message); }
    }

    /// <summary>
    /// Devices without an id are dropped. The rest are kept in _takeoverDevices for FinishTakeover,
    /// and any failure returns null instead of a snapshot.
    /// </summary>
    private TakeoverSnapshot? BuildTakeoverSnapshot(IEnumerable<FloSyncDeviceView> devices)
    {
        try
        {
            var take = devices.Where(d => !string.IsNullOrEmpty(d.DeviceId))
                .Select(d => (d.DeviceId, d.Name, d.IsThisPc, d.Connected)).ToList();
            _takeoverDevices = take;
            return TakeoverEng.Snapshot(new TakeoverContext
            {
                List = _keeper.Entries,
                MyDeviceId = _myId ?? "",
                Devices = take,
                MemberIds = TakeoverMemberIds(),
                GetsFolder = TakeoverGetsFolder(),
                SystemReadiness = SystemReadiness(false),
                CompanyNeverMove = CompanyNeverMove() ?? Array.Empty<string>(),
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Finishes a take-over. Owner only, from a PC, with the Flo drive available and the folder
    /// list readable; the take-over engine does the rest.
    /// </summary>
    public FolderAddResult FinishTakeover(string folderId, bool isOwner)
    {
        // The checks run in order (owner, PC, Flo drive, folder list), and the first one that
        // fails gives the message.
        if (!isOwner) return new FolderAddResult(false, "Only the owner moves folders to FloSync or gives them back to Resilio", null);
        if (!FloSyncFolders.CanAdd(isOwner, _site)) return new FolderAddResult(false, "The move can only be finished from a PC.", null);
        if (!SafeHealthy()) return new FolderAddResult(false, "The Flo drive (Q:) is not available right now.", null);
        // An override file, when set, is read in place of the usual folder list.
        var file = _listFileOverride is not null ? FloSyncFolders.Read(_listFileOverride) : ReadListFile();
        if (file.Status != FolderListStatus.Ok) return new FolderAddResult(false, "The folder list could not be read right now. Try again in a minute.", null);
        // The devices are those saved by the last BuildTakeoverSnapshot, so they may lag behind
        // the live device list.
        var result = TakeoverEng.Finish(new TakeoverContext
        {
            List = file.Folders,
            MyDeviceId = _myId ?? "",
            Devices = _takeoverDevices,
            MemberIds = TakeoverMemberIds(),
            GetsFolder = TakeoverGetsFolder(),
        }, folderId, _site.ActorLabel);
        if (result.Ok) _reconcileNow = true;
        return result;
    }

    /// <summary>
    /// With no source named, this PC is the source, so the PC checks apply.
    /// </summary>
    public string? CheckMoveToFloSync(string topLevelName, bool isOwner)
        => CheckMoveToFloSync(topLevelName, isOwner, null);

    /// <summary>
    /// The server among the computers FloSync knows, if it is not this PC.
    /// </summary>
    public string? KnownServerId()
        => BringInTargets()
            .FirstOrDefault(t => t.Kind == AccessTargetKind.Server && !t.IsThisPc)?.Id;

    /// <summary>
    /// A move from this PC is checked against this PC's own disk; a move with the server as the
    /// source is checked against the server's Resilio reports instead.
    /// </summary>
    public string? CheckMoveToFloSync(string topLevelName, bool isOwner, string? sourceDeviceId)
    {
        var myId = MyIdForTakeover;
        // The same rule as in MoveAfterChecks: only a non-blank source that differs from this PC
        // after normalizing is the server.
        var fromTheServer = !string.IsNullOrWhiteSpace(sourceDeviceId)
                            && !string.Equals(AccessTargets.Normalize(sourceDeviceId!),
                                AccessTargets.Normalize(myId), StringComparison.Ordinal);
        if (!fromTheServer) return CheckMoveFromThisPc(topLevelName, isOwner);
        // The same checks as from this PC, except for the folder on this PC's disk.
        if (!isOwner) return "Only the owner moves folders to FloSync or gives them back to Resilio";
        if (!FloSyncFolders.CanAdd(isOwner, _site)) return "Folders can only be moved from a PC.";
        if (!SafeHealthy()) return "The Flo drive (Q:) is not available right now.";
        // A null name is treated as empty before it is trimmed.
        var name = (topLevelName ?? "").Trim();
        var ready = SystemReadiness(true);
        var doNotMove = CompanyNeverMove();
        // Null means the company's never-move settings could not be read, which refuses the move.
        if (doNotMove is null) return SettingsUnreadableText;
        var trap = FloSyncFolders.TakeoverRefusal(name, ready, doNotMove);
        if (trap is not null) return trap;
        // A null normalized path means the name was refused, and bad holds the reason.
        if (FloSyncFolders.NormalizeTakeoverPath(name, out var bad, ready, doNotMove) is null) return bad;
        if (string.IsNullOrEmpty(MyIdForTakeover)) return "FloSync is still starting. Try again in a minute.";
        var serverId = KnownServerId();
        // The normalized source must equal the known server's id exactly (ordinal); an unknown
        // server refuses.
        if (serverId is null
            || !string.Equals(serverId, AccessTargets.Normalize(sourceDeviceId!), StringComparison.Ordinal))
            return "Only this PC or the server can be the source of the files, and FloSync does not know the server yet.";
        // A server that reported the name but does not hold it cannot be the source.
        try
        {
            // Only a report that names the server without it holding the folder refuses; a server
            // with no report at all passes this step.
            var (holding, reported) = ResilioShareReports.Holders(
                ResilioShareReports.ReadAll(ResilioReportFolder, DateTime.UtcNow), name);
            if (reported.Contains(serverId) && !holding.Contains(serverId))
                return $"The server does not have \"{name}\" in Resilio, so the files cannot come from the server.";
        }
        catch { /* unreadable reports: the folder list check still stands */ }
        // The last step is the folder list check, shared with the PC path.
        return CheckListForMove(name);
    }

    /// <summary>
    /// The folder's path on disk, as the take-over engine names it.
    /// </summary>
    private string ShareDiskPath(string name)
    {
        // A probe entry with this PC as the source exists only so the engine can compute the path.
        var preview = new FloSyncFolder("probe", name, name, "", null, null, true, MyIdForTakeover, "full");
        return TakeoverEng.DiskPath(preview);
    }

    /// <summary>
    /// Gives DateTime.MinValue when the time cannot be read, so two failed reads still compare
    /// equal in the cache check.
    /// </summary>
    private static DateTime FolderChangedUtc(string disk)
    {
        try { return Directory.GetLastWriteTimeUtc(disk); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Returns null when the path cannot be computed, the folder is missing, or the scan fails;
    /// callers treat null as no refusal.
    /// </summary>
    private Task<TakeoverReservedNames.ScanResult?> NamesLookAsync(string name, bool fresh)
    {
        string disk;
        try { disk = ShareDiskPath(name); }
        catch { return Task.FromResult<TakeoverReservedNames.ScanResult?>(null); }
        lock (_reservedScans)
        {
            // A cached result is used only when not asked fresh, not dated in the future, younger
            // than ReservedNamesKeepFor, and the folder's last write time is unchanged since the
            // scan.
            if (!fresh && _reservedScans.TryGetValue(disk, out var held)
                && DateTime.UtcNow >= held.Asked && DateTime.UtcNow - held.Asked < ReservedNamesKeepFor
                && FolderChangedUtc(disk) == held.FolderChanged)
                return Task.FromResult<TakeoverReservedNames.ScanResult?>(held.Result);
            // A call that is not fresh joins a scan that is still running for the same path; a
            // fresh call always starts a new scan.
            if (!fresh && _reservedRunning.TryGetValue(disk, out var running) && !running.IsCompleted) return running;
            // A scanner set in the take-over options replaces the built-in scan.
            var scan = _takeoverOptions?.NameScan;
            var task = Task.Run<TakeoverReservedNames.ScanResult?>(() =>
            {
                try
                {
                    if (!Directory.Exists(disk)) return null;
                    // The change time is read before the scan, so a change during the scan leaves
                    // a mismatch and the next call scans again.
                    var changedAt = FolderChangedUtc(disk);
                    var screened = scan is not null
                        ? scan(disk)
                        : TakeoverReservedNames.Scan(disk, BusyEventLimit, 2000000);
                    // The result is cached under the lock with the time asked and the change time.
                    lock (_reservedScans) _reservedScans[disk] = (DateTime.UtcNow, changedAt, screened);
                    if (!screened.Clear)
                        LogOnce($"{name} holds {screened.Count} name(s) that Windows and FloSync refuse, " +
                                $"the move waits until they are renamed: {string.Join(", ", screened.Found.Take(5))}");
                    return screened;
                }
                catch { return null; }
                finally { lock (_reservedScans) _reservedRunning.Remove(disk); }
            });
            // The task's finally needs this same lock, so it cannot remove the entry before the
            // entry is added here.
            if (!task.IsCompleted) _reservedRunning[disk] = task;
            return task;
        }
    }

    /// <summary>
    /// Starts screening the folder's names now and hands back the question that waits for the
    /// answer.
    /// </summary>
    private Func<Task<string?>> StartNamesCheck(string name)
    {
        // The screen starts at once, and may reuse a cached or running result; each call of the
        // returned function awaits that same task.
        var first = NamesLookAsync(name, fresh: false);
        return async () =>
        {
            var clipped = await first.ConfigureAwait(false);
            return clipped is null ? null : TakeoverReservedNames.Refusal(name, clipped);
        };
    }

    /// <summary>
    /// Screens the folder's names, afresh if asked, and returns the refusal, if any.
    /// </summary>
    public async Task<string?> CheckNamesAsync(string topLevelName, bool fresh = false)
    {
        var name = (topLevelName ?? "").Trim();
        // An empty name has nothing to screen, so there is no refusal.
        if (name.Length == 0) return null;
        var clipped = await NamesLookAsync(name, fresh).ConfigureAwait(false);
        return clipped is null ? null : TakeoverReservedNames.Refusal(name, clipped);
    }

    /// <summary>
    /// Returns null when the name is free in the folder list, otherwise the reason.
    /// </summary>
    private string? CheckListForMove(string name)
    {
        var file = ReadListFile();
        if (file.Status == FolderListStatus.Unreadable) return "The folder list could not be read right now. Try again in a minute.";
        // A missing file refuses only while a good list is known; without one, the move goes on.
        if (file.Status == FolderListStatus.Missing && _keeper.HasGoodList)
            return "The folder list file is not there right now (it may be being copied). Try again in a minute.";
        var clash = file.Folders.FirstOrDefault(f => FloSyncFolders.Overlaps(f.RelativePath, name));
        if (clash is not null)
        {
            // Any overlap refuses. Only a take-over entry with the same path, compared
            // case-insensitively, gets the "already moved" message.
            if (!clash.Takeover || !string.Equals(clash.RelativePath, name, StringComparison.OrdinalIgnoreCase))
                return $"\"{clash.Name}\" is already shared and overlaps this folder.";
            return $"\"{name}\" is already moved to FloSync.";
        }
        return null;
    }

    /// <summary>
    /// The checks for a move with this PC as the source: the owner, the Flo drive, the name, and
    /// a real folder on this disk (no shortcut or link) that Resilio syncs here, then the folder
    /// list.
    /// </summary>
    private string? CheckMoveFromThisPc(string topLevelName, bool isOwner)
    {
        if (!isOwner) return "Only the owner moves folders to FloSync or gives them back to Resilio";
        if (!FloSyncFolders.CanAdd(isOwner, _site)) return "Folders can only be moved from a PC.";
        if (!SafeHealthy()) return "The Flo drive (Q:) is not available right now.";
        var name = (topLevelName ?? "").Trim();
        var ready = SystemReadiness(true);
        var doNotMove = CompanyNeverMove();
        if (doNotMove is null) return SettingsUnreadableText;
        var trap = FloSyncFolders.TakeoverRefusal(name, ready, doNotMove);
        if (trap is not null) return trap;
        if (FloSyncFolders.NormalizeTakeoverPath(name, out var bad, ready, doNotMove) is null) return bad;
        if (string.IsNullOrEmpty(MyIdForTakeover)) return "FloSync is still starting. Try again in a minute.";
        // The probe entry lets the engine name the path on this disk.
        var preview = new FloSyncFolder("probe", name, name, "", null, null, true, MyIdForTakeover, "full");
        var disk = TakeoverEng.DiskPath(preview);
        try
        {
            if (!Directory.Exists(disk)) return "That folder does not exist.";
            // A reparse point, such as a junction or a symbolic link, is refused; any error while
            // reading refuses with the exception's message.
            if ((File.GetAttributes(disk) & FileAttributes.ReparsePoint) != 0)
                return "A shortcut or linked folder cannot be moved. Choose the real folder.";
        }
        catch (Exception ex) { return "That folder cannot be read: " + ex.Message; }
        // The folder must be a Resilio share on this PC.
        if (!ResilioLetGo.IsResilioShare(disk))
            return $"\"{name}\" is not synced by Resilio on this PC.";
        return CheckListForMove(name);
    }

    /// <summary>
    /// This PC is always the source here, and no targets, skip list or code tree are set. Ticks are
    /// added after the entry, not before it, and the check is not repeated after the name screen.
    /// </summary>
    public FolderAddResult MoveToFloSync(string topLevelName, bool isOwner)
    {
        var refusedByCheck = CheckMoveToFloSync(topLevelName, isOwner);
        if (refusedByCheck is not null) return new FolderAddResult(false, refusedByCheck, null);
        // The async screen runs on the thread pool and is waited on here, so it does not resume on
        // the caller's context.
        var refusedByNames = Task.Run(() => CheckNamesAsync(topLevelName, fresh: true)).GetAwaiter().GetResult();
        if (refusedByNames is not null) return new FolderAddResult(false, refusedByNames, null);
        var name = topLevelName.Trim();
        var existing = ReadListFile();
        var entry = new FloSyncFolder(
            FloSyncFolders.MakeId(name, existing.Folders.Concat(existing.Removed).Select(f => f.Id)),
            name, name, _site.ActorLabel, DateTime.UtcNow, null,
            true, MyIdForTakeover, "full");
        var result = _folderStore.Add(entry, isOwner, !_keeper.HasGoodList);
        if (result.Ok)
        {
            FloSyncLog.WriteInfo($"[FloSync] {name} is moved to FloSync (taken over from Resilio), this PC is the source.");
            _history.MovedToFloSync(result.Folder ?? entry);
            _reconcileNow = true;
            try
            {
                var fresh = ReadListFile();
                if (fresh.Status == FolderListStatus.Ok)
                {
                    _folders = FloSyncFolders.CompanyFolders(fresh.Folders);
                    _accessFolders = fresh.Folders.Concat(fresh.Removed).ToList();
                }
            }
            catch { }
            // Ticks are added only after the entry was added; a failure there is only logged, and
            // the move stands.
            KeepTakeoverForEveryComputer(name, isOwner);
        }
        return result;
    }

    /// <summary>
    /// Adds the moved folder to the ticks of every computer that has ticks of its own and does
    /// not cover the folder yet; a computer without ticks of its own gets it anyway.
    /// </summary>
    private void KeepTakeoverForEveryComputer(string name, bool isOwner)
    {
        // Any failure is logged once and swallowed, so the caller's result is not affected.
        try
        {
            var store = _access.Store;
            if (store is null || !store.CanWrite) return;
            var note = ReadAccess();
            if (!note.CanAdd)
            {
                LogOnce($"the access list could not be read, so {name} was not added to the computers' ticks; computers without their own ticks get it anyway.");
                return;
            }
            var order = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            // Only device ids that have their own entry in the access list are considered; a
            // computer whose roots already cover the name is skipped.
            foreach (var id in note.Meta.Keys.Where(AccessTargets.IsDevice))
            {
                var roots = note.List.Roots(id);
                if (roots.Any(r => FloSyncAccess.Covers(r, name))) continue;
                // The name is appended to that computer's existing roots.
                order[id] = roots.Append(name).ToList();
            }
            // When every computer already covers the folder, nothing is saved.
            if (order.Count == 0) return;
            var result = SaveAccessAndRecord(store, order, isOwner, AllCompanyFolders(), true);
            if (!result.Ok) LogOnce($"{name} could not be added to the computers' ticks: {result.Message}");
        }
        catch (Exception ex) { LogOnce($"{name} could not be added to the computers' ticks: {ex.Message}"); }
    }

}
