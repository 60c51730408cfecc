using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Keeps the company folders syncing through Syncthing on this machine.
    /// </summary>
    public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
    {
        /// <summary>Whether a cloud copy is connected on this PC.</summary>
        bool CloudRunnerHere()
        {
            try
            {
                foreach (CloudCopyService cloud in _cloud)
                {
                    if (cloud.ConnectedHere) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Whether this PC keeps every file: set here, or marked for it in the shared file.</summary>
        bool PcKeepAllNow()
        {
            try
            {
                if (_settings().KeepAllFiles) return true;
            }
            catch { }
            // The shared marks are checked when the local setting is off or cannot be read; the
            // marks in use are the ones the last refresh read.
            return FloSyncKeepAll.IsMarked(_keepMarks, _myId);
        }

        void RefreshKeepMarks()
        {
            // A failed read keeps the earlier marks and does not clear them.
            try { _keepMarks = FloSyncKeepAll.Read(_keepAllFileOverride ?? FloSyncKeepAll.FileFor(_site)); }
            catch { }
        }

        string KeepKey()
        {
            // The key changes when keep-all or the keep folder list changes, so the two can be
            // compared to spot a change.
            return PcKeepAllNow().ToString() + "|" + string.Join(",", (IEnumerable<string>)(_inPlace?.KeepFolders ?? Array.Empty<string>()));
        }

        /// <summary>The PCs a takeover can hand over to, this one included once its ID is known; removed PCs are left out.</summary>
        public IReadOnlyList<HandoverTarget> GetHandoverTargets()
        {
            try
            {
                List<FloSyncDeviceEntry> entries = FloSyncRegistry.ReadAll(_registryFolder, null, DateTime.UtcNow);
                string me = _myId;
                // This PC is added from its own entry when the shared registry does not list it
                // yet, so it can be picked before its entry reaches the registry.
                if (!string.IsNullOrEmpty(me) && !entries.Any(e => string.Equals(e.DeviceId, me, StringComparison.OrdinalIgnoreCase)))
                    entries.Add(OwnRegistryEntry(me));
                IReadOnlyList<FloSyncRemovedPc> removedPcs = _access.RemovedPcsNow();
                // Removed PCs are filtered after this PC is added, so a removed PC is left out
                // even when it is this one.
                entries = entries.Where(e => !RemovedPcs.IsRemoved(removedPcs, e.DeviceId)).ToList();
                return HandoverTargets.Build(entries, me, id => CustomNameOf(id));
            }
            catch
            {
                // Any failure gives an empty list and not a part-built one.
                return Array.Empty<HandoverTarget>();
            }
        }

        /// <summary>The registry entry this PC writes about itself.</summary>
        public FloSyncDeviceEntry OwnRegistryEntry(string myId)
        {
            string publicKey = null;
            try { publicKey = _keys.EnsureKeyPair(); }
            catch (Exception e) { LogOnce("device key could not be made: " + e.Message); }
            // The key fingerprint is logged once per service, on the first entry built with a key.
            if (publicKey != null && !_keyLogged)
            {
                _keyLogged = true;
                FloSyncLog.WriteInfo("[FloSync] device key ready, fingerprint " + DeviceKeys.Fingerprint(publicKey));
            }
            bool cloudInstalled = _cloud.Any(c => c.Installed);
            IReadOnlyList<string> keepFolders = _inPlace?.KeepFolders;
            // With no key there is no fingerprint, and the cloud flag stays false even if a cloud
            // copy is installed; an empty keep list is written as null.
            return new FloSyncDeviceEntry(myId, Environment.MachineName, _site.UserLabel, DateTime.UtcNow, publicKey,
                publicKey == null ? null : DeviceKeys.Fingerprint(publicKey), cloudInstalled && publicKey != null, PcKeepAllNow(),
                keepFolders != null && keepFolders.Count > 0 ? keepFolders : null, _appVersion, _appVersion == null ? null : _appKind,
                AppVersionSince(), FloSyncLockStateSource.Current(), _driveEncryption.Current(), _load.Current(), CurrentProblems(),
                1, false, OwnHoldMark());
        }

        public string AppVersion => _appVersion;
        public string AppKind => _appKind;

        /// <summary>When the version now shown began; read once and kept.</summary>
        DateTime? AppVersionSince()
        {
            if (_appVersion == null) return null;
            // The stamp is read once and kept; if reading fails, the time now is kept, so it is
            // never read again.
            if (_appSinceUtc.HasValue) return _appSinceUtc;
            try { _appSinceUtc = AppVersionStamp.Ensure(AppVersionStamp.FileFor(_site), _appVersion, _appKind, DateTime.UtcNow); }
            catch { _appSinceUtc = DateTime.UtcNow; }
            return _appSinceUtc;
        }

        public FloSyncLatestVersions LatestVersions(DateTime nowUtc)
        {
            try { return _latest.Read(nowUtc); }
            catch { return FloSyncLatestVersions.Unknown; }
        }

        /// <summary>Whether every file is kept here: set on this PC, or a cloud copy is connected here.</summary>
        bool KeepAllNow()
        {
            try
            {
                // Unlike PcKeepAllNow, a cloud copy connected here counts, while the shared marks
                // do not.
                if (_settings().KeepAllFiles) return true;
                foreach (CloudCopyService cloud in _cloud)
                {
                    if (cloud.ConnectedHere) return true;
                }
            }
            catch { }
            return false;
        }

        // The handler that brings a file down when a program opens it.
        internal OnDemandHost OnDemandHost => _onDemand;

        /// <summary>
        /// Called by the settings page when one of its own toggles changes, so the on-demand handler and
        /// this service's own set of folders and links catch up without waiting out a whole check.
        /// </summary>
        public void NotifySettingsChanged()
        {
            try { _onDemand?.ApplySettings(); } catch { }
            _reconcileNow = true;
        }

        /// <summary>The service that brings down, and removes, the copies of folders the cloud copy holds and this machine does not yet have.</summary>
        public CloudFetchService CloudFetch => _fetch;

        /// <summary>What this machine has brought down, for the Cloud Copy page of FloSync.</summary>
        public System.Collections.Generic.IReadOnlyList<FolderSourceView> FolderSources() => _fetch?.Views() ?? System.Array.Empty<FolderSourceView>();
        public PersonalStorageService Personal => _personal;
        public FloSyncSite Site => _site;
        public string KeyFolder => _keys.Folder;

        /// <summary>Every cloud copy FloSync was asked to keep. Empty when none is set.</summary>
        public IReadOnlyList<CloudCopyService> CloudCopies => _cloud;

        List<CloudCopySnapshot> CloudSnapshots()
        {
            List<CloudCopySnapshot> list = new List<CloudCopySnapshot>();
            // A copy whose snapshot fails is left out, and the rest still go in.
            foreach (CloudCopyService c in _cloud) { try { list.Add(c.Snapshot()); } catch { } }
            return list;
        }

        public IReadOnlyList<FloSyncFolder> Folders => _folders;   // present and marked, each with where it lives

        /// <summary>
        /// Every company folder in the list, shared with this machine or not.
        /// The write paths still use Folders, the shared ones only.
        /// </summary>
        public IReadOnlyList<FloSyncFolder> AllCompanyFolders()
        {
            return FloSyncFolders.CompanyFolders(_keeper.Entries);
        }

        public AccessView Access => _access.View;   // what this user can reach, and who decided it

        /// <summary>All folders, company and subfolders together.</summary>
        IEnumerable<FloSyncFolder> AllWanted()
        {
            return _folders.Concat(_access.View?.Subs ?? System.Array.Empty<FloSyncFolder>());
        }

        /// <summary>Narrows the company folders to the ones this user may reach.</summary>
        IReadOnlyList<FloSyncFolder> KeepWanted(IReadOnlyList<FloSyncFolder> company)
        {
            AccessView view = _access.View;
            // An empty or missing access view lets through every company folder.
            if (view == null || view.NoEntry) return company;   // staff without a list of their own copy everything
            // Folders are matched by Id; a company folder not in the user's view is dropped.
            List<FloSyncFolder> kept = company.Where(f => view.Company.Any(c => c.Id == f.Id)).ToList();
            return kept;
        }

        /// <summary>
        /// Whether Syncthing has recorded every listed file as deleted in this
        /// folder, locally and globally, right now. False when Syncthing is not
        /// running, the list is empty, or a path cannot be asked.
        /// </summary>
        public async Task<bool> AreDeletesRecordedAsync(string folderId, IReadOnlyList<string> paths, CancellationToken ct)
        {
            SyncthingApiClient api = _api;
            // An empty list returns false rather than true, so "nothing to check" is never taken
            // as proof that deletes went through.
            if (!_running || api == null || paths.Count == 0) return false;
            try
            {
                foreach (string path in paths)
                {
                    ct.ThrowIfCancellationRequested();
                    // One path not yet recorded ends the walk with false, and later paths are not
                    // asked.
                    if (!IsRecordedDelete(await api.GetFileInfoAsync(folderId, InPlaceNames.ToApiPath(path), ct).ConfigureAwait(false)))
                        return false;
                }
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// Whether a file report from Syncthing shows the file as deleted both
        /// locally and globally.
        /// </summary>
        public static bool IsRecordedDelete(JsonObject info)
        {
            if (info == null) return false;
            bool Has(JsonNode n)
            {
                bool? v = null;
                try { v = n?["deleted"]?.GetValue<bool>(); } catch { }
                // The deleted field is the deleted mark; both the local and the global record
                // must carry it before a path counts as recorded, so a delete seen on only one
                // side is never enough.
                return v == true;
            }
            return Has(info["local"]) && Has(info["global"]);
        }

        /// <summary>
        /// Whether any company folder is settled enough for the cloud copy.
        /// False before the first reconcile reads the list.
        /// </summary>
        public async Task<bool> IsAnyFolderSettledForCloudAsync(CancellationToken ct)
        {
            // Folders are checked in order and the first settled one ends the walk; with no
            // folders read yet the answer is false.
            foreach (FloSyncFolder folder in _folders)
            {
                if (await IsFolderSettledForCloudAsync(folder.Id, ct).ConfigureAwait(false)) return true;
            }
            return false;
        }

        PullErrorMemory _pullErrorMemory => _pullErrorMemoryField ?? (_pullErrorMemoryField = new PullErrorMemory(PullErrorMemory.FileFor(_site)));

        /// <summary>
        /// Whether a folder is settled enough for the cloud copy: idle, or with
        /// only a few items left that are all pull errors Syncthing cannot apply.
        /// </summary>
        public async Task<bool> IsFolderSettledForCloudAsync(string folderId, CancellationToken ct)
        {
            SyncthingApiClient api = _api;
            if (!_running || api == null) return false;
            try
            {
                JsonObject status = await api.GetFolderStatusAsync(folderId, ct).ConfigureAwait(false);
                if (status == null) return false;
                if (IsIdleStatus(status))
                {
                    // Becoming idle clears the logged count, so a later settled-with-errors state
                    // is logged afresh.
                    _settledWithErrorsLogged.TryRemove(folderId, out _);
                    return true;
                }
                // The cheap status-only test runs first, and the need and error lists are fetched
                // only when it passes.
                if (!IsSettledForCloud(status, null, null, CloudSettledNeedCap, true)) return false;
                // One more name than the cap is asked for, so a list longer than the cap shows up
                // and fails the name test.
                List<string> need = await api.GetFolderNeedNamesAsync(folderId, CloudSettledNeedCap + 1, ct).ConfigureAwait(false);
                if (need == null) return false;
                List<string> errorPaths = await api.GetFolderErrorPathsAsync(folderId, 10000, ct).ConfigureAwait(false);
                // The pull errors pass through the remembered set for the folder, and that set is
                // what the need names are matched against.
                IReadOnlyCollection<string> errors = _pullErrorMemory.Remember(folderId, errorPaths);
                bool settled = IsSettledForCloud(status, need, errors, CloudSettledNeedCap, false);
                // The log line is written again only when the number of needed items changes, and
                // an idle folder clears the mark so the next settled-with-errors pass logs again.
                if (settled && (!_settledWithErrorsLogged.TryGetValue(folderId, out int logged) || logged != need.Count))
                {
                    _settledWithErrorsLogged[folderId] = need.Count;
                    FloSyncLog.WriteInfo("[FloSync] cloud copy of folder " + folderId + " goes ahead: the " + need.Count.ToString() + " item(s) it still needs are pull errors Syncthing cannot apply");
                }
                return settled;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// The settled test on a folder status: no error, idle or scanning, and
        /// either nothing left or at most cap items, every one of them a known
        /// pull error. With statusOnly the names are not compared.
        /// </summary>
        public static bool IsSettledForCloud(JsonObject status, IReadOnlyCollection<string> needNames, IReadOnlyCollection<string> errorPaths, int cap = CloudSettledNeedCap, bool statusOnly = false)
        {
            long Read(JsonObject s, string key)
            {
                // A key that is absent reads as 0, while a value that cannot be read as a number
                // reads as -1, which the caller turns into not settled.
                try { return s[key]?.GetValue<long>() ?? 0; }
                catch { return -1; }
            }

            string error;
            // An error field that cannot be read as text counts as an error, so an odd status can
            // never pass as settled.
            try { error = status["error"]?.GetValue<string>(); } catch { error = "?"; }
            if (!string.IsNullOrWhiteSpace(error)) return false;

            string state;
            try { state = status["state"]?.GetValue<string>(); } catch { state = null; }
            // Scanning and scan-waiting are allowed here though the idle test allows only idle, so
            // a rescan in progress does not hold back the cloud copy.
            if (state != "idle" && state != "scanning" && state != "scan-waiting") return false;

            long files = Read(status, "needFiles");
            long deletes = Read(status, "needDeletes");
            long bytes = Read(status, "needBytes");
            if (files < 0 || deletes < 0 || bytes < 0) return false;
            if (files == 0 && deletes == 0 && bytes == 0) return true;
            // Files and deletes are counted against the cap but bytes are not; with a cap of 5, 3
            // files and 2 deletes pass on to the name check, while 3 and 3 stop here.
            if (files + deletes > cap) return false;
            // With statusOnly the counts alone decide, which lets the caller skip the need and
            // error calls when the status already rules the folder out.
            if (statusOnly) return true;
            if (needNames == null || errorPaths == null) return false;
            // An empty need list while the counts say work is left means the two reads disagree,
            // so that is not settled; a list longer than the cap fails the same way.
            if (needNames.Count == 0 || needNames.Count > cap) return false;

            // Blank error paths are dropped and both sides are normalized and compared without
            // case, so every needed name must match some remembered pull error.
            HashSet<string> errs = new HashSet<string>(errorPaths.Where(p => !string.IsNullOrEmpty(p)).Select(Normalize), StringComparer.OrdinalIgnoreCase);
            return needNames.All(n => !string.IsNullOrEmpty(n) && errs.Contains(Normalize(n)));
        }

        /// <summary>Whether any company folder is idle right now.</summary>
        public async Task<bool> IsFolderIdleAsync(CancellationToken ct)
        {
            foreach (FloSyncFolder folder in _folders)
            {
                if (await IsFolderIdleAsync(folder.Id, ct).ConfigureAwait(false)) return true;
            }
            return false;
        }

        public async Task<bool> IsFolderIdleAsync(string folderId, CancellationToken ct)
        {
            SyncthingApiClient api = _api;
            if (!_running || api == null) return false;
            try
            {
                JsonObject status = await api.GetFolderStatusAsync(folderId, ct).ConfigureAwait(false);
                return status != null && IsIdleStatus(status);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// The current device ID and which peers Syncthing is connected to here, for the
        /// cloud copy's Syncthing registry. Null when Syncthing is not running.
        /// </summary>
        public async Task<CloudPeerInfo> GetCloudPeersAsync(CancellationToken ct)
        {
            SyncthingApiClient api = _api;
            if (!_running || api == null) return null;
            string id = _myId;
            if (string.IsNullOrEmpty(id))
            {
                id = await api.GetMyIdAsync(ct).ConfigureAwait(false);
            }
            // The ID is asked from Syncthing only when none is stored yet, and anything that is
            // not a valid device ID gives null rather than a record for a wrong peer.
            if (string.IsNullOrEmpty(id) || !FloSyncRegistry.IsValidDeviceId(id)) return null;
            JsonObject conns = await api.GetConnectionsAsync(ct).ConfigureAwait(false);
            return new CloudPeerInfo(id, ParseConnectedIds(conns));
        }

        /// <summary>
        /// Which device IDs in an /rest/system/connections report are marked as connected.
        /// Public so the parsing, which is easy to get subtly wrong, can be tested.
        /// </summary>
        public static System.Collections.Generic.HashSet<string> ParseConnectedIds(JsonObject conns)
        {
            System.Collections.Generic.HashSet<string> set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (conns?["connections"] is JsonObject list)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, JsonNode> kv in list)
                {
                    // A connected field that is missing counts as not connected, and entries that
                    // are not objects are skipped.
                    if (kv.Value is JsonObject one && (one["connected"]?.GetValue<bool>() ?? false)) set.Add(kv.Key);
                }
            }
            return set;
        }

        /// <summary>The calm test: no pending pull error, state back at idle, and nothing left to copy or plan.</summary>
        public static bool IsIdleStatus(JsonObject st)
        {
            // Unlike the settled test, a field of the wrong type throws here; the callers catch it
            // and read it as not idle.
            if (!string.IsNullOrWhiteSpace(st["error"]?.GetValue<string>())) return false;
            if (st["state"]?.GetValue<string>() != "idle") return false;
            if ((st["needBytes"]?.GetValue<long>() ?? 0) != 0) return false;
            if ((st["needFiles"]?.GetValue<long>() ?? 0) != 0) return false;
            return (st["needDeletes"]?.GetValue<long>() ?? 0) == 0;
        }

        public void Start()
        {
            // Cloud copies, fetch and personal storage are started even when Syncthing is not
            // installed.
            foreach (CloudCopyService cloud in _cloud) cloud.Start();
            _fetch?.Start();
            _personal?.Start();
            if (!Installed)
            {
                FloSyncLog.WriteInfo("[FloSync] not installed");
                StatusText = NotInstalledText;
                return;
            }
            // The ledger is set once per process, and an earlier one is kept.
            if (FloSyncRenameLedger.Current == null)
            {
                // The rename records live in the site's home folder.
                FloSyncRenameLedger.Current = new FloSyncRenameLedger(System.IO.Path.Combine(_site.HomeFolder, "flosync-rename-ledger.json"), null);
            }
            if (_listFileOverride == null && FloSyncControlWatch.Current == null)
            {
                ControlWatcher watcher = ControlWatcher.ForSite(_site);
                if (watcher != null)
                {
                    FloSyncControlWatch.Install(watcher);
                    // The watcher's signer is kept so this PC's replies carry the same signing as
                    // the watcher.
                    _controlSigner = watcher.Signer;   // one signing, so this PC's own replies hold
                }
            }
            // Everything above runs on every call, but the loops are begun only once, while no
            // monitor task exists.
            if (_monitor != null) return;

            _monitor = Task.Run(() => MonitorAsync(_cts.Token));
            _linkPublisher = Task.Run(() => PublishLinksAsync(_cts.Token));
            StartControlRelayLoop();
            StartPauseLoop();
            // One long-poll feed for all folders. The full pass still runs
            // on its spacing as the safety net.
            if (_inPlace != null && _pump == null)
            {
                _pump = new SyncthingEventPump(
                    () => _running ? _api : null,
                    id => _inPlace.PokeFolder(id),
                    // A whole Syncthing restart pokes every folder.
                    () => _inPlace.PokeAll());
                _pump.Start();
            }
            FloSyncLog.WriteInfo("[FloSync] service started.");
        }

        /// <summary>Whether the site is healthy right now; a failing check counts as not healthy.</summary>
        bool SafeHealthy()
        {
            try { return _qHealthy.Invoke(); } catch { return false; }
        }

        /// <summary>
        /// Keeps Syncthing running exactly while the site is healthy, and runs
        /// the reconcile and the other checks on their own spacing.
        /// </summary>
        async Task MonitorAsync(CancellationToken ct)
        {
            DateTime lastReconcile = DateTime.MinValue;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A failing health check reads as unhealthy, so Syncthing is paused and
                    // stopped rather than left running while the check cannot be made.
                    if (!SafeHealthy())
                    {
                        if (_running) await DisableFloSyncFoldersAsync().ConfigureAwait(false);
                        StatusText = _site.Kind == FloSyncSiteKind.Server
                            ? "Waiting for " + _site.HealthLabel + " to be healthy."
                            : FloSyncDriveText.WaitingForHealthy;
                    }
                    else
                    {
                        // A fresh start resets the reconcile time, so the first pass runs at once
                        // on the new Syncthing.
                        if (!_running && TryStartSyncthing()) lastReconcile = DateTime.MinValue;
                        if (_running && (DateTime.UtcNow - lastReconcile >= ReconcileSpacing() || _reconcileNow))
                        {
                            // The flag is cleared before the pass runs, so a settings change that
                            // comes in during the pass asks for one more pass.
                            _reconcileNow = false;
                            lastReconcile = DateTime.UtcNow;
                            // The pass is held to its time limit; when it runs too long, the step
                            // it reached is logged to show where it stopped.
                            BoundedStepOutcome ok = await BoundedStep.RunAsync(ReconcileAsync, _reconcileLimit, "reconcile", LogOnce, ct).ConfigureAwait(false);
                            if (ok == BoundedStepOutcome.TookTooLong)
                                FloSyncLog.WriteWarn("[FloSync] the stopped reconcile was at: " + _reconcileStep);
                        }
                        else if (_running)
                        {
                            // Off the reconcile pass, so a moved watch path reaches the watcher sooner.
                            await RunBoundedAsync(LinkWatchTickAsync, TimeSpan.FromMinutes(2), "linked folder check", ct).ConfigureAwait(false);
                        }
                        if (_running) NightlyScanTick(ct);
                        if (_running) DiagnosticsTick(ct);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e) { LogOnce("monitor error: " + e.Message); }

                // Ten seconds between turns sets the pace of the health check; a cancel during the
                // wait ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }

        /// <summary>One wrapper every bounded caller shares, so its step names reach this own log through LogOnce; the rule lives in BoundedStep.</summary>
        Task RunBoundedAsync(Func<CancellationToken, Task> step, TimeSpan limit, string what, CancellationToken ct)
        {
            return BoundedStep.RunAsync(step, limit, what, LogOnce, ct);
        }

        bool TryStartSyncthing()
        {
            // After a failed or blocked start, tries wait at least 60 seconds.
            if (DateTime.UtcNow < _nextStartTryUtc) return false;
            try
            {
                if (_host == null) _host = new SyncthingHost(_site);
                _host.Prepare();
                // The old client is disposed and a new one built from this Prepare, so the key and
                // address match the host as it is now.
                _api?.Dispose();
                _api = new SyncthingApiClient(_host.BaseUrl, _host.ApiKey);

                // A false start is taken as Syncthing already running for another user on this PC;
                // that case is not logged as an error.
                if (!_host.Start())
                {
                    OtherUserRunning = true;
                    StatusText = OtherUserText;
                    _nextStartTryUtc = DateTime.UtcNow.AddSeconds(60);
                    return false;
                }
                OtherUserRunning = false;
                _running = true;
                // The ID is cleared so it is read again from the Syncthing that just started.
                _myId = null;   // re-read once this Syncthing is up
                StatusText = "FloSync is starting.";
                FloSyncLog.WriteInfo("[FloSync] Syncthing started (" + _site.HealthLabel + " healthy).");
                KickPause();
                return true;
            }
            catch (Exception e)
            {
                LogOnce("could not start: " + e.Message);
                StatusText = "FloSync could not start. See the Syderio log.";
                _nextStartTryUtc = DateTime.UtcNow.AddSeconds(60);
                return false;
            }
        }

        void LogOnce(string msg)
        {
            // Only a message that differs from the last one is written; if two messages take
            // turns, each turn is logged.
            if (msg == _lastLogged) return;          // same problem again, no new line
            _lastLogged = msg;
            FloSyncLog.WriteWarn("[FloSync] " + msg);
        }

        void LogDeviceHourly(string id, string msg)
        {
            // The lock is held only for the time check and the stamp; the write happens outside
            // it.
            lock (_deviceLogAt)
            {
                if (_deviceLogAt.TryGetValue(id, out DateTime at) && DateTime.UtcNow - at < TimeSpan.FromHours(1)) return; // once per hour
                _deviceLogAt[id] = DateTime.UtcNow;
            }
            FloSyncLog.WriteWarn("[FloSync] device " + id + ": " + msg);
        }

        // =====================================================================
        // the folder list
        // =====================================================================

        // Reads the shared folder list from its store.
        FolderListRead ReadListFile()
        {
            return _folderStore.Read();
        }

        /// <summary>The company folder list, fresh from the list file this pass.</summary>
        public IReadOnlyList<FloSyncFolder> RefreshFolderList()
        {
            return ReadFolderList();
        }

        IReadOnlyList<FloSyncFolder> ReadFolderList()
        {
            IReadOnlyList<FloSyncFolder> entries = _keeper.Refresh();
            // The visible folders are narrowed on every pass, bad list or not.
            _folders = KeepWanted(FloSyncFolders.CompanyFolders(entries));
            // On a calm pass, every folder a naming was read for (shared or not)
            // becomes what the access decision may grant. On a bad one the last
            // calm list is kept untouched.
            if (_keeper.HasGoodList)
                _accessFolders = entries.Concat(_keeper.Removed).ToList();
            return entries;
        }
    }
}
