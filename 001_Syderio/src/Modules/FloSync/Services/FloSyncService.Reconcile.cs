/*
 * Runs one reconcile pass against the local Syncthing engine. It checks health and that the engine
 * answers, then rewrites this computer's registry card when a tracked key changed or a timer ran
 * out. It then adds, updates or deletes the other computers in the config and builds an access
 * round and a filtered set of folder plans. Next it removes unmanaged folders and applies each
 * ready plan, then runs the access, deletion, on-demand and owner cleanup steps in that order. A
 * ReconcilePass object carries the per-pass values to its filters, while the _last* fields keep
 * what was last written so the next pass can compare against it.
 */
namespace Syderio.Modules.FloSync.Services;

using System.Text.Json;
using System.Text.Json.Nodes;
using Syderio.Modules.FloSync;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>The values one reconcile pass shares with its plan and folder filters.</summary>
    private sealed partial class ReconcilePass
    {
        /// <summary>
        /// Filled from _access.RemovedPcsNow() before the device loop, so every check in that loop
        /// sees the same list.
        /// </summary>
        public IReadOnlyList<FloSyncRemovedPc> removedPcs;
        /// <summary>
        /// Reset to false on each pass and set to true only when the on-demand helper reports
        /// Blocked.
        /// </summary>
        public bool trialBlocked;
        /// <summary>
        /// The config's "folders" array, or null when the config holds no array under that key.
        /// </summary>
        public JsonArray? folders;
        /// <summary>
        /// Can be built twice in one pass: a second time when HonorDeletedFoldersAsync reports it
        /// acted.
        /// </summary>
        public AccessRound round;
        /// <summary>
        /// Whatever TakeoverStepAsync returned for this pass's guard list.
        /// </summary>
        public TakeoverPass takeover;
    }

    /// <summary>
    /// One reconcile pass: writes this computer's registry card, brings the
    /// engine's devices and folders in line with the registry and the folder
    /// list, and finishes the access, deletion and on-demand steps.
    /// </summary>
    private async Task ReconcileAsync(CancellationToken ct)
    {
        // A fresh object on each call, so no filter value carries over from an earlier pass.
        var pass = new ReconcilePass();
        var api = _api ?? throw new InvalidOperationException("not started");
        // Names the stage the pass has reached, and later assignments move it forward. Every early
        // return leaves the _last* keys untouched, so the registry write is retried on the next
        // pass.
        _reconcileStep = "start";
        if (!SafeHealthy())
        {
            LogOnce(_site.HealthLabel + " is not healthy; configuration skipped.");
            return;
        }

        if (!await api.PingAsync(ct).ConfigureAwait(false))
        {
            LogOnce("Syncthing is not answering yet.");
            return;
        }

        // Asks the engine for its id only while _myId is null, so a null answer is asked again on
        // the next pass.
        _myId ??= await api.GetMyIdAsync(ct).ConfigureAwait(false);
        // An unusable id ends the pass before anything is written.
        if (string.IsNullOrEmpty(_myId) || !FloSyncRegistry.IsValidDeviceId(_myId)) return;

        RefreshKeepMarks();
        _inPlace?.BeginPass();
        // These four keys and KeepKey() snapshot the current state. They are compared with the
        // _last* values to decide whether the card must be rewritten.
        var lockKey = FloSyncLockStateSource.Current()?.Key;
        var cryptKey = DriveEncryptionJson.Key(_driveEncryption.Current());
        var diskKey = _diskWatch.Key();
        var pauseKey = PauseKey();
        // The server flag comes from the site kind. publishFolder is computed only when UsesOutbox
        // agrees, and is null otherwise.
        var publishFolder = FloSyncLinks.UsesOutbox(_registryFolder, _site.Kind == FloSyncSiteKind.Server, _site.RootFolder, _myId)
            ? FloSyncLinks.PublishFolder(_registryFolder, _site.Kind == FloSyncSiteKind.Server, _site.RootFolder, _myId)
            : null;

        string? cardProblem = null;
        // The card check runs at most once per HealGap after the last heal. Any exception counts
        // as "no problem".
        if (DateTime.UtcNow - _lastCardHealUtc >= FloSyncOwnCard.HealGap)
        {
            try
            {
                cardProblem = FloSyncOwnCard.Problem(_registryFolder, publishFolder, Environment.MachineName, _site.UserLabel, _myId);
            }
            catch
            {
                cardProblem = null;
            }
        }

        // Any single reason is enough to trigger a write. For example, a changed pause key forces
        // a write even if RegistryRefresh has not yet passed since the last one.
        if (DateTime.UtcNow - _lastRegistryWriteUtc >= FloSyncConstants.RegistryRefresh
            || KeepKey() != _lastKeepKey
            || lockKey != _lastLockKey
            || cryptKey != _lastCryptKey
            || diskKey != _lastDiskKey
            || pauseKey != _lastPauseKey
            || cardProblem != null)
        {
            try
            {
                if (cardProblem != null)
                {
                    // Updated only when a problem is found, so while the card is fine the check
                    // repeats on every pass once HealGap has elapsed.
                    _lastCardHealUtc = DateTime.UtcNow;
                    // No warning is logged when nothing has been written yet in this run and the
                    // problem text ends in "missing".
                    if (_lastRegistryWriteUtc != DateTime.MinValue || !cardProblem.EndsWith("missing", StringComparison.Ordinal))
                        FloSyncLog.WriteWarn($"[FloSync] this computer's card is written again: {cardProblem}.");
                }

                FloSyncRegistry.WriteOwn(_registryFolder, OwnRegistryEntry(_myId));
                // The outbox copy is written only while healing a card problem and only when a
                // publish folder exists.
                if (cardProblem != null && publishFolder != null)
                    FloSyncOwnCard.WriteOutboxCopy(publishFolder, OwnRegistryEntry(_myId));
                RetireOldIdentities(_myId);
                // The keys are stored only after WriteOwn succeeds, so a failed write keeps the
                // condition true for the next pass.
                _lastPauseKey = pauseKey;
                _lastRegistryWriteUtc = DateTime.UtcNow;
                _lastKeepKey = KeepKey();
                _lastLockKey = lockKey;
                _lastCryptKey = cryptKey;
                _lastDiskKey = diskKey;
            }
            catch (Exception ex)
            {
                LogOnce("registry write failed: " + ex.Message);
            }
        }

        var others = _cloudDevices == null
            ? FloSyncRegistry.ReadAll(_registryFolder, _myId, DateTime.UtcNow)
            : await ReadOthersWithCloudAsync(ct).ConfigureAwait(false);

        // A null config throws and ends the whole pass.
        var config = await api.GetConfigAsync(ct).ConfigureAwait(false) ?? throw new InvalidOperationException("no config");
        var devices = config["devices"] as JsonArray;
        var configured = new List<FloSyncDeviceEntry>();
        pass.removedPcs = _access.RemovedPcsNow();
        // Holds are fetched only when some computer is removed; otherwise an empty dictionary
        // stands in.
        IReadOnlyDictionary<string, IReadOnlySet<string>> holds = pass.removedPcs.Count <= 0
            ? new Dictionary<string, IReadOnlySet<string>>()
            : _access.HoldsNow();

        foreach (var e in others)
        {
            var removed = RemovedPcs.Find(pass.removedPcs, e.DeviceId);
            if (removed != null)
            {
                var holdsFolders = holds.TryGetValue(FloSyncAccess.NormalizeDevice(e.DeviceId), out var held) && held.Count > 0;
                // A removed computer that may still share stays in the configured list and skips
                // the deletion below.
                if (RemovedPcs.MayStillShareWith(removed, holdsFolders, e.AppVersion, e.AppKind, DateTime.UtcNow))
                {
                    configured.Add(e);
                    continue;
                }

                try
                {
                    // Deletes only a device already in the config, matching the id without regard
                    // to case.
                    if (devices != null && devices.OfType<JsonObject>().Any(d => string.Equals(d["deviceID"]?.GetValue<string>(), e.DeviceId, StringComparison.OrdinalIgnoreCase)))
                    {
                        await api.DeleteDeviceAsync(e.DeviceId, ct).ConfigureAwait(false);
                        FloSyncLog.WriteInfo($"[FloSync] {e.DisplayName} was removed from the network: it is no longer a computer this one shares with.");
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogDeviceHourly(e.DeviceId, "removed from the network, could not be taken out of the config yet: " + ex.Message);
                }

                continue;
            }

            try
            {
                // Called with just this entry, so a non-zero count means this device needs a put.
                // The existing config object, if any, is handed to BuildDevice.
                if (SyncthingConfigPlanner.DevicesToUpsert(devices, new[] { e }).Count > 0)
                {
                    var existing = devices?.OfType<JsonObject>().FirstOrDefault(d => string.Equals(d["deviceID"]?.GetValue<string>(), e.DeviceId, StringComparison.OrdinalIgnoreCase));
                    await api.PutDeviceAsync(e.DeviceId, SyncthingConfigPlanner.BuildDevice(e, existing), ct).ConfigureAwait(false);
                    FloSyncLog.WriteInfo("[FloSync] device set: " + e.DisplayName);
                }

                // Added only after a successful put or no-op, so a failed device takes no part in
                // the folder plans.
                configured.Add(e);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogDeviceHourly(e.DeviceId, "could not be configured: " + ex.Message);
            }
        }

        if (CloudRemovalWatch.Applies(_cloudDevices))
            await ApplyCloudRemovalsAsync(api, devices, ct).ConfigureAwait(false);

        // Built from all others, removed computers included. Keys are case-insensitive, so two ids
        // differing only in case would make ToDictionary throw.
        _deviceNames = others.ToDictionary(o => o.DeviceId, o => o.DisplayName, StringComparer.OrdinalIgnoreCase);
        _deviceEntries = others.ToDictionary(o => o.DeviceId, o => o, StringComparer.OrdinalIgnoreCase);

        // Stays false when there is no on-demand helper or it is blocked.
        var useStore = false;
        pass.trialBlocked = false;
        if (_onDemand != null)
        {
            await _onDemand.PrepareAsync(api, ct).ConfigureAwait(false);
            if (_onDemand.Blocked)
            {
                LogOnce(_onDemand.StatusText);
                pass.trialBlocked = true;
            }
            else
            {
                useStore = _onDemand.UseStore;
            }
        }

        var folderList = ReadFolderList();
        RefreshTombstones();
        var companyFolders = FloSyncFolders.CompanyFolders(folderList);
        pass.folders = config["folders"] as JsonArray;
        var removedIds = _keeper.Removed;
        pass.round = _access.Begin(companyFolders, _myId, others, _keeper.LastReadWasOk, removedIds);
        if (await HonorDeletedFoldersAsync(pass.folders, pass.round, api, ct).ConfigureAwait(false))
            pass.round = _access.Begin(companyFolders, _myId, others, _keeper.LastReadWasOk, removedIds);

        _round = pass.round;
        MirrorListsInBackground(DateTime.UtcNow);
        _folders = pass.round.Wanted.Company;
        _takeoverAllFolders = folderList;
        // From here on, the takeover and link guard see the round's guard list rather than the
        // full list, which was kept in _takeoverAllFolders.
        folderList = pass.round.GuardList;

        _reconcileStep = "take-over of Resilio shares";
        pass.takeover = await TakeoverStepAsync(api, folderList, pass.folders, ct).ConfigureAwait(false);
        // Plans pass through IncludesPlan, then AllowsPlan, then AdjustPlan, in that order.
        var plans = _access.Plan(pass.round, pass.folders, configured.Select(o => o.DeviceId), useStore)
            .Where(pass.IncludesPlan)
            .Where(pass.AllowsPlan)
            .Select(pass.AdjustPlan)
            .ToList();

        _reconcileStep = "linked folder guard";
        var guarded = await LinkGuard.RunAsync(api, folderList, _myId, pass.folders, ct).ConfigureAwait(false);
        var ready = new List<FolderPutPlan>();
        foreach (var plan in plans)
        {
            if (guarded.Contains(plan.Entry.Id)) continue;
            // Trial entries go to the store path only when the store is in use.
            var inStore = useStore && plan.Entry.IsTrial;
            var path = inStore ? _site.StoreFolderPath : PathOf(plan.Entry);
            if (!(inStore
                    ? FloSyncPathGuard.EnsureStoreExists(path, SafeHealthy(), _site, null)
                    : EnsureEntryFolder(plan.Entry, path, pass.round.ValidationList)))
                LogOnce("folder path refused: " + plan.Entry.Name);
            else
                ready.Add(plan);
        }

        // If there were 3 plans and all 3 were refused, the pass ends here. With 0 plans it goes
        // on to the removals.
        if (ready.Count == 0 && plans.Count > 0) return;

        var removedNow = new HashSet<string>(StringComparer.Ordinal);
        // Each id the keeper returns for the config folders, given the managed ids plus the system
        // folder ids, is taken out.
        foreach (var extra in _keeper.RemovalsFor(pass.folders, AccessApplier.ManagedIds(companyFolders, pass.folders, removedIds).Concat(SystemFolderIds())))
        {
            string? oldPath = null;
            try
            {
                // A failed path lookup is swallowed, leaving oldPath null.
                oldPath = pass.folders?.OfType<JsonObject>().FirstOrDefault(f => f["id"]?.GetValue<string>() == extra)?["path"]?.GetValue<string>();
            }
            catch
            {
            }

            // Not wrapped in try, so a failed delete ends the pass.
            await api.DeleteFolderAsync(extra, ct).ConfigureAwait(false);
            removedNow.Add(extra);
            _keeper.Forget(extra);
            // "default" and a folder with no known path get no relative path, so they never count
            // as stopped.
            var relative = extra != "default" && oldPath != null
                ? AccessApply.RelativeFromConfigPath(_site.RootFolder, oldPath, _accessFolders)
                : null;
            var stopped = relative != null && AccessStops.IsStopped(pass.round.Stops, _myId, relative);
            AfterFolderLeftTheList(extra, oldPath, relative, stopped, stopped ? SharedDiskNow() : null);
            _markerWarnings.TryRemove(extra, out _);
            FloSyncLog.WriteInfo(extra == "default"
                ? "[FloSync] removed unexpected folder from Syncthing config: default"
                : $"[FloSync] folder {extra} is no longer in the folder list: removed from Syncthing's config on this PC. Its files were not touched.");
        }

        // Runs after the removals so it knows which ids this pass just deleted.
        TakeoverGiveBack(folderList, pass.folders, removedNow, removedIds);

        try
        {
            // Every pending offer is dismissed; a failure is logged and the pass continues.
            foreach (var offer in await api.GetPendingFolderOffersAsync(ct).ConfigureAwait(false))
                await api.DismissPendingFolderAsync(offer.Item1, offer.Item2, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogOnce("pending offers check failed: " + ex.Message);
        }

        foreach (var plan in ready)
        {
            _reconcileStep = "folder " + plan.Entry.Name;
            try
            {
                // Each folder has its own try, so one failure does not stop the rest.
                await ReconcileFolderAsync(api, plan, useStore && plan.Entry.IsTrial, pass.round.ValidationList, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogOnce($"folder {plan.Entry.Name} failed: {ex.Message}");
            }
        }

        _reconcileStep = "system folder";
        await SystemFolderStepAsync(api, pass.folders, configured, others, pass.AllowsSystemFolder, ct).ConfigureAwait(false);

        // ToList takes a snapshot of the keys before any are removed from the dictionary.
        foreach (var folderId in _conflictCopiesByFolder.Keys.Where(pass.DropsConflictCopies).ToList())
            _conflictCopiesByFolder.TryRemove(folderId, out _);

        WriteKeptReport();
        try
        {
            _inPlace?.StartLoops();
        }
        catch (Exception ex)
        {
            LogOnce("placeholders could not start: " + ex.Message);
        }

        // The task is started and not awaited.
        if (_inPlace != null) _ = _inPlace.FollowMovesAsync(ct);

        _reconcileStep = "access list (letting go, holds)";
        // The adapter wraps the same api client for the access list's finishing step.
        await _access.FinishAsync(pass.round, new SyncthingAccessAdapter(api), pass.folders, ct).ConfigureAwait(false);

        _reconcileStep = "deleted items and delete everywhere";
        RunDeletedBox();
        await RunDeleteEverywhereAsync(api, ct).ConfigureAwait(false);

        if (useStore && _onDemand != null)
        {
            try
            {
                await _onDemand.StartEngineAsync(api, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogOnce("files on demand could not start: " + ex.Message);
            }
        }

        // Both cleanups run only on a desktop, after a good keeper read, and when IsOwnerHere() is
        // true.
        if (_site.Kind == FloSyncSiteKind.Desktop && removedIds.Count > 0 && _keeper.LastReadWasOk && IsOwnerHere())
            ForgetRemovedFolders(pass.round, others);
        if (_site.Kind == FloSyncSiteKind.Desktop && pass.round.Stops.Count > 0 && _keeper.LastReadWasOk && IsOwnerHere())
            UnlistStoppedFolders(pass.round, others);

        // Cleared only when a pass reaches its end; the early returns leave it as it was.
        _lastLogged = "";
    }
}
