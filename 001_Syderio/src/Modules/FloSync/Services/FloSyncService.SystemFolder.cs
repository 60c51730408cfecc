using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    #region Syderio's own files, always there

    /// <summary>
    /// Keeps Syderio's own system folder going on this computer: makes sure the built-in folders
    /// are configured in Syncthing, writes this computer's seen file, hands local changes of
    /// Control to the server or undoes local changes of the installers, and on a server mirrors
    /// the installers, tidies conflict copies, guards the company and people folders and moves
    /// Syderio's own files.
    /// </summary>
    private async Task SystemFolderStepAsync(SyncthingApiClient api, JsonArray? configFolders,
        IReadOnlyList<FloSyncDeviceEntry> okDevices, IReadOnlyList<FloSyncDeviceEntry> registry,
        Func<string, bool> isRetired, CancellationToken ct)
    {
        // Without this computer's own device ID, or with an unhealthy engine, nothing here can be
        // configured or attributed, so the whole step waits for a later cycle.
        if (!_systemFolderOn || string.IsNullOrEmpty(_myId) || !SafeHealthy())
        {
            return;
        }

        var now = DateTime.UtcNow;

        // The folders are checked again once the spot-check interval has run out, the clock went
        // back, or the last spot-check found a problem.
        if (now - _systemFolderCheckedUtc >= SystemFolderCheckEvery
            || now < _systemFolderCheckedUtc || _systemFolderProblem != null)
        {
            // The spot-check only tracks the first result; a problem from KeepNative is logged
            // through LogOnce and never sets _systemFolderProblem, so it does not force an early
            // recheck.
            var wouldAt = SyderioSystemFolder.EnsureCreated(_site.RootFolder);
            if (wouldAt != null && wouldAt != _systemFolderProblem)
            {
                // Once per what went wrong, not once per spot-check.
                FloSyncLog.WriteWarn("[FloSync] Syderio's system folder: " + wouldAt);
            }
            var keepNativeProblem = SyderioSystemFolder.KeepNative(_site.RootFolder,
                CloudCompany, _site.Kind == FloSyncSiteKind.Server);

            if (keepNativeProblem != null)
            {
                LogOnce("the native marker of the system folder could not be kept: " + keepNativeProblem);
            }

            // Cleared to null once EnsureCreated reports nothing, so a later return of the same
            // problem is warned about again.
            _systemFolderProblem = wouldAt;
            _systemFolderCheckedUtc = now;
        }

        var isServer = _site.Kind == FloSyncSiteKind.Server;
        var configured = new HashSet<string>(StringComparer.Ordinal);

        // Cloud company without a server here: the command folder follows the company owner.
        SyderioSystemFolder.NoServerControl? noServer = null;
        var controlIsMine = false;

        if (CloudCompany && !isServer)
        {
            noServer = SyderioSystemFolder.NoServerFrom(
                SafeCompanyOwner(), LastCloudDevices?.Cards);
            controlIsMine = SyderioSystemFolder.OwnerSendsControl(noServer, okDevices);
        }

        foreach (var folder in SyderioSystemFolder.Plan(_site.RootFolder, isServer, _myId,
            okDevices, noServer))
        {
            try
            {
                // A built-in folder whose directory is missing is neither configured nor added to
                // configured, so every later step keyed on that folder ID is skipped for this
                // cycle too.
                if (!Directory.Exists(folder.Path))
                {
                    continue;
                }

                // The lookup compares IDs exactly; a folder with no "id" or a non-string one
                // simply never matches.
                var existing = configFolders is null ? null
                    : configFolders.OfType<JsonObject>().FirstOrDefault(o => o["id"]?.GetValue<string>() == folder.Id);

                var wanted = SyderioSystemFolder.BuildConfig(existing, folder);

                // The folder is only written back when it differs, so an unchanged configuration
                // causes no PUT every cycle.
                if (!SyderioSystemFolder.Matches(existing, wanted))
                {
                    await api.PutFolderAsync(folder.Id, wanted, ct).ConfigureAwait(false);
                    FloSyncLog.WriteInfo("[FloSync] built-in folder configured: " + folder.Label + " (" + folder.Type + ")");
                }

                await api.EnsureIgnoresAsync(folder.Id, folder.IgnoreLines, ct).ConfigureAwait(false);

                // Only folders that got all the way through configuration and ignores count as
                // configured; the relay, undo, tidy and guard steps below rely on this set.
                configured.Add(folder.Id);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                LogOnce("built-in folder " + folder.Label + " failed: " + ex.Message);
            }
        }

        // Whether the reports written here reach the server through the folders just configured.
        if (!isServer)
        {
            // Recomputed every cycle on clients from the configuration read at the start of the
            // cycle, so a folder just put above is reflected one cycle later.
            SyderioDataLocations.ReportsSentToServerHere =
                SyderioSystemFolder.ReportsLinkedToServer(configFolders, _site.RootFolder, _myId, okDevices);
            _setReportsLinked = true;
        }

        // This computer's seen file: where it keeps each area, so the other computers can read it.
        try
        {
            var dataNow = new SyderioDataLocations(_site.RootFolder);
            var places = new Dictionary<SyderioArea, SyderioAreaPlace>();

            foreach (SyderioArea a in Enum.GetValues(typeof(SyderioArea)))
            {
                places[a] = dataNow.PlaceOf(a);
            }

            // The own location: where FloSync's registry actually is right now.
            places[SyderioArea.FloSync] = SyderioSystemLayout.IsUnderSystemRoot(_registryFolder)
                ? SyderioAreaPlace.System : SyderioAreaPlace.General;

            // A mismatch means the data locations already point elsewhere while this process still
            // uses the old registry; it only switches on the next start.
            if (places[SyderioArea.FloSync] != dataNow.PlaceOf(SyderioArea.FloSync))
            {
                LogOnce("FloSync's own files have moved; this computer follows them at the next start of "
                    + FloSyncAppKinds.ProgramName(_appKind) + ".");
            }

            SyderioAreaFiles.WriteSeen(dataNow.SystemRoot,
                new SyderioSeen(_myId, _appVersion, places, now));
        }
        catch (Exception ex)
        {
            LogOnce("the system folder's seen file could not be written: " + ex.Message);
        }

        var systemRoot = SyderioSystemLayout.SystemRoot(_site.RootFolder);

        // Not a server: local changes to Control are handed over to the server, local changes to
        // the installers are undone.
        if (!isServer)
        {
            // When this computer is the company owner sending Control itself, there is no server
            // to hand changes to and they must not be undone here.
            if (configured.Contains("syderio-system-control") && !controlIsMine)
            {
                try
                {
                    await HandOverControlChangesAsync(api, systemRoot, now, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    LogOnce("the changes to FloSync's own files could not be handed to the server: " + ex.Message);
                }
            }

            if (configured.Contains("syderio-system-installer"))
            {
                try
                {
                    await UndoInstallerChangesAsync(api, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    LogOnce("the local changes to the installers could not be undone: " + ex.Message);
                }
            }

            // Everything after this point is server-only work.
            return;
        }

        if (!RunsControlRelayLoop(_site.Kind, _systemFolderOn, _listFileOverride != null))
        {
            // Without a dedicated relay loop the control folder is relayed once per cycle here.
            await RelayControlOnceAsync(ct).ConfigureAwait(false);
        }

        // The work on the server's own files runs at its own interval.
        if (now - _systemMoveRunUtc >= SystemMoveEvery || now < _systemMoveRunUtc)
        {
            // Set before the work starts, so a failing run is not retried before the next interval
            // either.
            _systemMoveRunUtc = now;

            var mover = new SyderioSystemMover(_site.RootFolder);

            try
            {
                // Runs whether or not the installer folder was configured this cycle, unlike the
                // clash cleanup below.
                await Task.Run(() => mover.MirrorInstallers(), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                LogOnce("the installers could not be kept the same in both installer folders: " + ex.Message);
            }

            if (configured.Contains("syderio-system-installer"))
            {
                var installers = Path.Combine(systemRoot, "Company", "Installer");

                try
                {
                    // Passes a fresh time rather than the cycle's now, since the mirroring before
                    // it may have taken a while.
                    await Task.Run(() => SyderioInstallerClashCleanup.Run(installers, DateTime.UtcNow, FloSyncLog.WriteInfo), ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    LogOnce("the old clash copies of the installers could not be put aside: " + ex.Message);
                }
            }

            // Conflict copies of the computers' own cards in Control are put aside, out of the folder.
            if (configured.Contains("syderio-system-control"))
            {
                try
                {
                    await Task.Run(() => TidyControlConflictCopies(systemRoot, now), ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    LogOnce("the conflict copies of the computers' own cards in Control could not be put aside: " + ex.Message);
                }
            }

            foreach (var folderId in SyderioSystemGuardian.GuardedFolderIds)
            {
                if (configured.Contains(folderId))
                {
                    try
                    {
                        await GuardFolderAsync(api, folderId, systemRoot, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        LogOnce("the guard of " + folderId + " failed: " + ex.Message);
                    }
                }
            }

            SyderioMoveReport report;

            try
            {
                // The server's own entry is added so its own files are moved like those of every
                // other registered computer.
                var allRegistry = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(registry, [OwnRegistryEntry(_myId)]));

                report = await Task.Run(() => mover.RunOnce(allRegistry, isRetired, "server"), ct).ConfigureAwait(false);

                // Logged only when the text changes, so a stable state does not repeat in the log
                // every interval.
                if (_lastMoveReport?.Text != report.Text)
                {
                    FloSyncLog.WriteInfo("[FloSync] Syderio's own files: " + report.Text);
                }

                _lastMoveReport = report;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                LogOnce("the move of Syderio's own files failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Puts the conflict copies of the computers' own cards in Control away to a holding folder,
    /// and purges old day folders there at most once a day.
    /// </summary>
    private void TidyControlConflictCopies(string systemRoot, DateTime now)
    {
        var holding = SyderioControlConflictTidy.HoldingRootFor(_site);

        if (holding == null)
        {
            return;
        }

        var control = SyderioControlRelay.ControlRoot(systemRoot);
        var store = new RemovedCopiesStore(holding, () => now, true);

        SyderioControlConflictTidy.Run(control, store, FloSyncLog.WriteInfo);

        // The purge runs at most once a day; a clock that went back before the last purge allows
        // it again at once.
        if (now >= _controlHoldingPurgedUtc && now - _controlHoldingPurgedUtc < TimeSpan.FromDays(1))
        {
            return;
        }

        // Stamped before the existence check, so a missing holding folder also waits a full day.
        _controlHoldingPurgedUtc = now;

        if (!Directory.Exists(holding))
        {
            return;
        }

        var purged = store.Purge();

        if (purged > 0)
        {
            // The 30 days here is only log text; the age actually purged is whatever
            // RemovedCopiesStore.Purge uses.
            FloSyncLog.WriteInfo("[FloSync] " + purged + " day folder(s) of the held conflict copies of Control older than " + 30 + " days were deleted.");
        }
    }

    /// <summary>
    /// Hands the local changes to the Control folder over to the server, and undoes them here
    /// once SyderioControlRelay.ShouldRevert says so.
    /// </summary>
    private async Task HandOverControlChangesAsync(SyncthingApiClient api, string systemRoot, DateTime now, CancellationToken ct)
    {
        var pendingJson = await api.GetLocalChangedAsync("syderio-system-control", ct).ConfigureAwait(false);
        var changes = SyderioControlRelay.ParseLocalChanged(pendingJson);

        if (changes.Count == 0)
        {
            // No pending changes means everything handed over has settled, so the record of
            // earlier hand-overs is dropped.
            if (_controlHandedOver.Count > 0)
            {
                _controlHandedOver = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            }

            return;
        }

        // Only this computer's own card stem is passed, so Forward hands over changes for this
        // computer's own entry.
        string[] stems = [SyderioControlRelay.StemOf(OwnRegistryEntry(_myId))];

        var handedOver = await Task.Run(() => SyderioControlRelay.Forward(systemRoot, _myId, stems, changes, _controlHandedOver, now), ct)
            .ConfigureAwait(false);

        // A timestamp equal to this cycle's now marks a change handed over just now, as opposed to
        // one carried from an earlier cycle.
        if (handedOver.Values.Any(t => t == now))
        {
            FloSyncLog.WriteInfo("[FloSync] " + changes.Count + " change(s) to FloSync's own files were handed to the server (the server sends them to every computer).");
        }

        _controlHandedOver = handedOver;

        if (SyderioControlRelay.ShouldRevert(changes, handedOver, now))
        {
            // After the revert the server's copy comes back through sync, so the hand-over record
            // is cleared to start fresh.
            await api.RevertFolderAsync("syderio-system-control", ct).ConfigureAwait(false);
            _controlHandedOver = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            FloSyncLog.WriteInfo("[FloSync] the local changes to FloSync's own files were undone here (the server's copy is the one that counts).");
        }
    }

    /// <summary>
    /// Undoes local changes to the installer folder; only the server sends the installers.
    /// </summary>
    private async Task UndoInstallerChangesAsync(SyncthingApiClient api, CancellationToken ct)
    {
        var pendingJson = await api.GetLocalChangedAsync("syderio-system-installer", ct).ConfigureAwait(false);
        var changes = SyderioControlRelay.ParseLocalChanged(pendingJson);

        if (changes.Count == 0)
        {
            return;
        }

        // The setup file's info is read even when it is not among the changes;
        // ShouldRevertInstallers decides from both.
        var fileInfo = await api.GetFileInfoAsync("syderio-system-installer", "Syderio-Setup.exe", ct).ConfigureAwait(false);

        var revert = SyderioSystemFolder.ShouldRevertInstallers(changes, fileInfo);

        if (!revert)
        {
            return;
        }

        await api.RevertFolderAsync("syderio-system-installer", ct).ConfigureAwait(false);
        FloSyncLog.WriteInfo("[FloSync] " + changes.Count + " local change(s) to the installers were undone here (only the server sends the installers).");
    }

    /// <summary>
    /// Keeps the files of the company or people folder safe: files deleted elsewhere but still
    /// here are put back, or deleted here where the guardian accepts the deletion, and the folder
    /// is rescanned afterwards.
    /// </summary>
    private async Task GuardFolderAsync(SyncthingApiClient api, string folderId,
        string systemRoot, CancellationToken ct)
    {
        var folderPath = folderId == "syderio-system-company"
            ? Path.Combine(systemRoot, "Company")
            : Path.Combine(systemRoot, "People");

        // A depth of -1 asks for the whole tree; a null answer means the folder could not be
        // browsed and nothing is touched.
        var rows = await api.BrowseGlobalAsync(folderId, null, -1, ct).ConfigureAwait(false);

        if (rows == null)
        {
            return;
        }

        var global = InPlaceNames.ParseGlobal(rows);
        // Candidates is given the limits 50 and 50000 as passed; how they bound the check is up to
        // the guardian.
        var names = await Task.Run(() => SyderioSystemGuardian.Candidates(folderPath, global, 50, 50000, folderId), ct)
            .ConfigureAwait(false);

        var restored = 0;
        var accepted = 0;
        var now = DateTime.UtcNow;

        foreach (var rel in names)
        {
            var apiPath = InPlaceNames.ToApiPath(rel);
            // Each candidate costs one API call, which is why the candidate list is bounded above.
            var info = await api.GetFileInfoAsync(folderId, apiPath, ct).ConfigureAwait(false);

            if (!SyderioSystemGuardian.DeletedElsewhereButHere(info))
            {
                continue;
            }

            if (SyderioSystemGuardian.ActionFor(folderId, rel) == SyderioGuardAction.AcceptDelete)
            {
                // One file failing to go is no reason to stop with the rest.
                try
                {
                    // A file the owner cleared elsewhere is removed here too, instead of being put
                    // back.
                    File.Delete(Path.Combine(folderPath, rel));

                    ++accepted;
                }
                catch
                {
                }

                continue;
            }

            // Touch returns false when the file could not be brought back, so only real restores
            // are counted.
            if (SyderioSystemGuardian.Touch(folderPath, rel, now))
            {
                ++restored;
            }
        }

        // With nothing changed, no rescan is forced on the engine.
        if (restored + accepted == 0)
        {
            return;
        }

        // The sync engine has to see the changed files before the others get them.
        await api.ScanAsync(folderId, null, ct).ConfigureAwait(false);

        if (restored > 0)
        {
            FloSyncLog.WriteWarn("[FloSync] Syderio's system folder: " + restored + " file(s) a computer deleted were put back (" + folderId + ").");
        }

        if (accepted > 0)
        {
            FloSyncLog.WriteInfo("[FloSync] Syderio's system folder: " + accepted + " capture setting(s) the owner cleared were deleted on the server too.");
        }
    }

    private bool SystemFolderReadyNow(DateTime now)
    {
        if (!_systemFolderOn)
        {
            return false;
        }

        // Built once on first use with the server flag of that moment; later calls reuse the same
        // watch.
        _systemSwitch ??= new FloSyncSystemSwitchWatch(_site.Kind == FloSyncSiteKind.Server,
            () => SyderioSystemLayout.IsUnderSystemRoot(_registryFolder),
            () => new SyderioDataLocations(_site.RootFolder).PlaceOf(SyderioArea.FloSync) == SyderioAreaPlace.System,
            null);

        return _systemSwitch.Ready();
    }

    #endregion

    #region Takeover

    internal TakeoverEngine TakeoverEng
    {
        get
        {
            lock (_takeoverLock)
            {
                // Created lazily under the lock so concurrent first uses share a single engine.
                return _takeoverEngine ??= new TakeoverEngine(_site, _takeoverOptions);
            }
        }
    }

    /// <summary>
    /// Falls back to the device ID from the takeover options when the engine has not yet reported
    /// its own.
    /// </summary>
    private string? MyIdForTakeover => !string.IsNullOrEmpty(_myId) ? _myId : _takeoverOptions?.DeviceId;

    /// <summary>
    /// Reconciles every <see cref="FloSyncConstants.ReconcileEvery"/> when nothing is in motion,
    /// every <see cref="TakeoverReconcileEvery"/> while the takeover engine is busy.
    /// </summary>
    private TimeSpan ReconcileSpacing() => TakeoverEng.Busy ? TakeoverReconcileEvery : FloSyncConstants.ReconcileEvery;

    /// <summary>
    /// Who holds the update, or null when that could not be read.
    /// </summary>
    public string UpdateHeldBy()
    {
        try
        {
            return TakeoverEng.UpdateHeldBy();
        }
        catch
        {
            // Returned as null despite the non-nullable signature; callers must treat null as
            // unknown.
            return null!;
        }
    }

    private IEnumerable<string> IgnorePatternsFor(FloSyncFolder entry)
    {
        IReadOnlyList<string>? imported = null;

        try
        {
            if (entry.Takeover && !entry.IsDeviceEntry)
            {
                imported = TakeoverEng.ImportedIgnoreOf(entry.Id);
            }
        }
        catch
        {
            // A failing lookup of imported ignores still yields the normal patterns, just without
            // the imported ones.
            imported = null;
        }

        return TakeoverEngine.IgnorePatternsFor(entry, IgnorePatterns, imported);
    }

    private IReadOnlyList<string> IgnoreToRemoveFor(FloSyncFolder entry)
    {
        try
        {
            if (entry.IsDeviceEntry)
            {
                return Array.Empty<string>();
            }

            // Folders not under takeover still get their removals looked up here, unlike
            // ImportedIgnoreFor.
            return TakeoverEng.IgnoreToRemoveOf(entry.Id);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private IReadOnlyList<string> ImportedIgnoreFor(FloSyncFolder entry)
    {
        try
        {
            if (!entry.Takeover || entry.IsDeviceEntry)
            {
                return Array.Empty<string>();
            }

            return TakeoverEng.ImportedIgnoreOf(entry.Id);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The person's name of the actor, or the Windows user name when there is none.
    /// </summary>
    public static string ClashUserNameOf(FloSyncActor? actor)
    {
        if (string.IsNullOrWhiteSpace(actor?.PersonName))
        {
            return Environment.UserName;
        }

        return actor.PersonName.Trim();
    }

    private string ClashUserName()
    {
        FloSyncActor? actor = null;

        try
        {
            // A throwing actor source falls back to the Windows user name rather than failing the
            // takeover.
            actor = ActorSource?.Invoke();
        }
        catch
        {
        }

        return ClashUserNameOf(actor);
    }

    public TakeoverContext MakeTakeoverContext(IReadOnlyList<FloSyncFolder> list, JsonArray? syncthingFolders, ITakeoverApi api, IReadOnlyList<(string Id, string Name, bool Paused, bool Unknown)>? devices = null, IReadOnlyCollection<string>? removedNames = null)
    {
        // Folder id to path and to type, as Syncthing has them configured.
        var configured = new Dictionary<string, string>(StringComparer.Ordinal);
        var configuredTypes = new Dictionary<string, string>(StringComparer.Ordinal);

        if (syncthingFolders is not null)
        {
            foreach (var obj in syncthingFolders.OfType<JsonObject>())
            {
                var id = obj["id"]?.GetValue<string>();

                if (id is not null)
                {
                    // A folder without a path is recorded with an empty path, so it is still known
                    // as configured.
                    configured[id] = obj["path"]?.GetValue<string>() ?? "";

                    // A non-string "type" would throw from GetValue; it is skipped so the folder
                    // still counts as configured with its path.
                    try
                    {
                        var type = obj["type"]?.GetValue<string>();

                        if (type is not null)
                        {
                            configuredTypes[id] = type;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        return new TakeoverContext
        {
            List = list,
            MyDeviceId = _myId ?? "",
            MyName = string.IsNullOrEmpty(_myId) ? _site.UserLabel : NameOf(_myId, _site.UserLabel + " (" + Environment.MachineName + ")"),
            MyUserName = ClashUserName(),
            Machine = Environment.MachineName,
            UserLabel = _site.UserLabel,
            Configured = configured,
            ConfiguredTypes = configuredTypes,
            NameOfDevice = DeviceNameForTakeover,
            Api = api,
            ListReadOk = _keeper.LastReadWasOk,
            Devices = devices ?? [],
            RemovedNames = removedNames ?? [],
            AllFolders = _takeoverAllFolders,
            ServerId = SafeServerId(),
            GetsFolder = TakeoverGetsFolder(),
            SharedDisk = SharedDiskNow(),
        };
    }

    /// <summary>
    /// The known server's device ID, or null when it could not be read.
    /// </summary>
    private string SafeServerId()
    {
        try
        {
            return KnownServerId();
        }
        catch
        {
            return null!;
        }
    }

    /// <summary>
    /// The name of a device by its ID, or null when there is none.
    /// </summary>
    /// <param name="deviceId">The device ID.</param>
    private string? DeviceNameForTakeover(string deviceId)
    {
        try
        {
            // Tuples are value types, so no match gives default with a null Item2, handled by the
            // fallback to an empty name.
            var found = _takeoverDevices.FirstOrDefault(d => string.Equals(d.Item1, deviceId, StringComparison.OrdinalIgnoreCase));
            var raw = found.Item2 ?? "";
            var name = NameOf(deviceId, raw);
            // A blank name is reported as null so callers can tell unnamed devices apart.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The IDs of the folders in the current round's guard list, or null without a round.
    /// </summary>
    private IReadOnlySet<string>? TakeoverMemberIds()
    {
        var folders = _round?.GuardList;

        if (folders is not null)
        {
            return new HashSet<string>(folders.Select(f => f.Id), StringComparer.Ordinal);
        }

        return null;
    }

    /// <summary>
    /// Whether a device gets a folder, as the current access view says; null without a view.
    /// </summary>
    private Func<string, string, bool>? TakeoverGetsFolder()
    {
        var world = _access.View?.World;

        if (world is not null)
        {
            return (folderId, deviceId) => world.Wants(deviceId, folderId);
        }

        return null;
    }

    /// <summary>
    /// One step of the takeover engine, then the history of removed stale copies, the Resilio
    /// report, the empty folder files check and the removal of Resilio shares, each when due.
    /// </summary>
    private async Task<TakeoverPass> TakeoverStepAsync(SyncthingApiClient api, IReadOnlyList<FloSyncFolder> list, JsonArray? syncthingFolders, CancellationToken ct)
    {
        var pass = await TakeoverEng.StepAsync(MakeTakeoverContext(list, syncthingFolders, new SyncthingTakeoverApi(api)), ct).ConfigureAwait(false);

        foreach (var stale in pass.StaleCopies)
        {
            try
            {
                _history.StaleCopyRemoved(MyIdForTakeover ?? "", Environment.MachineName, stale);
            }
            catch
            {
            }
        }
        // Each of the following runs on its own schedule; only the check of empty folder files is
        // shielded here, the others catch their own failures.
        PublishResilioSharesIfDue(DateTime.UtcNow);
        try
        {
            EmptyFolderFilesCheckIfDue(DateTime.UtcNow);
        }
        catch
        {

        }
        ResilioRemoveIfDue(syncthingFolders);
        return pass;
    }

    /// <summary>
    /// Where this computer's own report of its Resilio shares goes.
    /// </summary>
    private string? ResilioReportFolder
    {
        get
        {
            return _takeoverOptions?.ResilioReportFolder ?? ResilioShareReports.FolderFor(_site);
        }
    }

    /// <summary>
    /// The trailing backslash is trimmed so paths combined from the root come out the same either
    /// way.
    /// </summary>
    private string TakeoverRoot => (_takeoverOptions?.RootFolder ?? _site.RootFolder).TrimEnd('\\');

    /// <summary>
    /// The Resilio shares here that a takeover could take over.
    /// </summary>
    private List<string> LocalResilioShares()
    {
        var readiness = SystemReadiness();
        // Without a list of company folders that never move, nothing is excluded on that account.
        var company = CompanyNeverMove() ?? [];

        return [.. ResilioLetGo.FindShares(TakeoverRoot).Where(n => FloSyncFolders.IsTakeoverCandidate(n, readiness, company))];
    }

    internal SyderioSystemReadiness SystemReadiness(bool fresh = false)
    {
        var now = DateTime.UtcNow;
        var cached = _readiness;

        // The cached readiness is reused within AreaStatesCacheFor; a clock that went back past
        // the last read forces a rebuild.
        if (!fresh && cached is not null && now >= _readinessReadUtc && now - _readinessReadUtc < AreaStatesCacheFor)
        {
            return cached;
        }

        SyderioSystemReadiness built;

        try
        {
            var root = TakeoverRoot;
            var commonRoot = SyderioSystemLayout.SystemRoot(root);
            var states = SyderioAreaFiles.ReadMoveOrderStates(commonRoot);
            var registry = _deviceEntries.Values.ToList();

            // An empty in-memory registry is read from disk only while running or when the
            // registry folder is not a known one.
            if (registry.Count == 0)
            {
                if (_running || !FloSyncSite.IsKnownRegistryFolder(_registryFolder))
                {
                    registry = FloSyncRegistry.ReadAll(_registryFolder, _myId, now);
                }
            }

            var removed = _access.RemovedPcsNow();
            // Both the registry folder in use and where it should be now are passed, so readiness
            // accounts for either location.
            var registryNow = FloSyncSite.RegistryFolderNow(root,
                Path.Combine(SyderioSystemLayout.GeneralRoot(root), "FloSync", "devices"),
                Path.Combine(commonRoot, "Control", "devices"));
            built = SyderioSystemReadiness.Build(
                states,
                registry,
                SyderioAreaFiles.ReadAllSeen(commonRoot),
                MyIdForTakeover,
                Environment.MachineName,
                [_registryFolder, registryNow],
                id => RemovedPcs.IsRemoved(removed, id),
                now);
        }
        catch
        {
            // Any failure yields an empty readiness that is still cached, so failures are not
            // retried more often than good reads.
            built = new SyderioSystemReadiness([], []);
        }

        _readiness = built;
        _readinessReadUtc = now;
        return built;
    }

    /// <summary>
    /// Writes this PC's own report of its Resilio shares, at most once every
    /// <see cref="ResilioReportCheckEvery"/> and only when it changed, unless forced.
    /// </summary>
    public void PublishResilioSharesIfDue(DateTime nowUtc, bool force = false)
    {
        try
        {
            var myId = MyIdForTakeover;

            // Reports are keyed by device ID, so without a valid one nothing is written.
            if (string.IsNullOrEmpty(myId) || !FloSyncRegistry.IsValidDeviceId(myId))
            {
                return;
            }

            var folder = ResilioReportFolder;

            if (folder is null)
            {
                return;
            }

            if (!force && nowUtc - _resilioReportCheckedUtc < ResilioReportCheckEvery && nowUtc >= _resilioReportCheckedUtc)
            {
                return;
            }

            // The check time is stamped before the shares are read, so an unchanged or failing
            // read still waits a full interval.
            _resilioReportCheckedUtc = nowUtc;

            var shares = LocalResilioShares();

            if (!force && !ResilioShareReports.ShouldWrite(shares, _resilioReportLast, _resilioReportWrittenUtc, nowUtc))
            {
                return;
            }

            ResilioShareReports.WriteOwn(folder,
                new ResilioShareReport(myId.ToUpperInvariant(), Environment.MachineName, _site.UserLabel, shares, nowUtc));

            _resilioReportLast = shares;
            _resilioReportWrittenUtc = nowUtc;
        }
        catch (Exception ex)
        {
            LogOnce("the report of this PC's Resilio shares could not be written: " + ex.Message);
        }
    }

    #endregion
}
