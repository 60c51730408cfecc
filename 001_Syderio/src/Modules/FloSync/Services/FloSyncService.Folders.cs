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
    public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
    {
        /// <summary>
        /// Brings one folder's ignore rules, client configuration, marker check, conflict copies
        /// and tombstones in line with the plan. With store set, the folder is the site's store
        /// folder rather than the entry's own path, and tombstones are skipped.
        /// </summary>
        private async Task ReconcileFolderAsync(SyncthingApiClient api, FolderPutPlan p, bool store,
            IReadOnlyList<FloSyncFolder> list, CancellationToken ct)
        {
            var entry = p.Entry;
            string folderPath = store ? _site.StoreFolderPath : PathOf(entry);
            // In-place handling is only tried for a non-store folder and only when the host
            // exists. When it prepares the folder itself, both ignore writes below are skipped.
            bool inPlace = !store && _inPlace != null && _inPlace.PrepareFolder(api, entry, list);
            if (store) _onDemand.WriteInitialIgnore();
            // Patterns that used to be ignored and are now to be let go. A store folder never has
            // any.
            var released = store ? Array.Empty<string>() : IgnoreToRemoveFor(entry);
            // Starts true and turns false if either the file write or the client confirmation
            // fails. The released patterns are then only reported as gone once both steps have
            // succeeded.
            bool releasedGone = true;
            // The .stignore file on disk is written before the client is told, using the same
            // pattern set that EnsureIgnoresAsync gets below.
            if (!store && !inPlace)
                releasedGone &= WriteStignoreFile(folderPath, list,
                    IgnorePatternsFor(entry).Concat(ExtraIgnoreFor(entry)), released);
            // The folder configuration is only sent when the plan found a difference, so an
            // unchanged folder costs no PUT.
            if (p.Changed)
            {
                await api.PutFolderAsync(entry.Id, p.Wanted, ct).ConfigureAwait(false);
                FloSyncLog.WriteInfo("[FloSync] folder configured: " + entry.Name + " (" + folderPath + ")");
            }
            if (!store && !inPlace)
            {
                try
                {
                    // A failure here is logged once and does not end the reconcile. It only keeps
                    // the released patterns from being reported as removed this round.
                    await api.EnsureIgnoresAsync(entry.Id,
                        IgnorePatternsFor(entry).Concat(ExtraIgnoreFor(entry)), ct, released).ConfigureAwait(false);
                }
                catch (Exception ex) { releasedGone = false; LogOnce("ignores not confirmed yet: " + ex.Message); }
            }
            // Only reported when there is something to report and both the file write and the
            // client confirmation went through. Otherwise the same patterns are tried again on a
            // later cycle.
            if (released.Count > 0 && releasedGone) TakeoverEng.IgnoreRemoved(entry.Id, released);
            // FloSync never re-creates a missing folder marker on its own.
            try
            {
                // Any failure reading the status is swallowed. The marker warning then stays as it
                // was until a later read succeeds.
                JsonObject status = await api.GetFolderStatusAsync(entry.Id, ct, true).ConfigureAwait(false);
                string err = status?["error"]?.GetValue<string>();
                // The error text is matched loosely on "marker", ignoring case.
                if (!string.IsNullOrEmpty(err) && err.Contains("marker", StringComparison.OrdinalIgnoreCase))
                {
                    _markerWarnings[entry.Id] = "The folder marker (.stfolder) is missing in " + folderPath
                        + ". FloSync will not recreate it by itself. Ask Morgan to check the folder before continuing.";
                    LogOnce("WARNING folder marker missing in " + folderPath + " (not recreated automatically): " + err);
                }
                else
                {
                    // A status without a marker error clears an earlier warning for this folder,
                    // so the warning disappears once the marker is back.
                    _markerWarnings.TryRemove(entry.Id, out _);
                }
            }
            catch { }
            // On Windows this walk is slow on a lot of files,
            // so it runs on its own and the sync keeps running.
            if (WalksConflictsInBackground(_site.Kind)) { QueueConflictWalk(entry, folderPath, store, list); }
            else
            {
                try
                {
                    // Runs off the calling thread. Cancellation that comes from ct is passed on,
                    // while any other failure is only logged, so the tombstone step below still
                    // runs.
                    await Task.Run(() => HandleConflictCopies(entry, folderPath, store, list), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { LogOnce("conflict copies check failed: " + ex.Message); }
            }
            if (!store)
            {
                await RunTombstonesAsync(api, entry, folderPath, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A name-only view of the devices. The entry for this computer comes first and is flagged
        /// as its own. Every other field is left at an empty default.
        /// </summary>
        private List<FloSyncDeviceView> DeviceListForNames()
        {
            var list = new List<FloSyncDeviceView>();
            // Without a known id for this computer, only the remembered devices are listed.
            if (!string.IsNullOrEmpty(_myId))
                list.Add(new FloSyncDeviceView(_myId, NameOf(_myId,
                    _site.UserLabel + " (" + Environment.MachineName + ")"), true, true, 0, 0, "", "", null,
                    true, null, false, null, null, null, null, null, null, null, null));
            foreach (var kv in _deviceNames)
                list.Add(new FloSyncDeviceView(kv.Key, NameOf(kv.Key, kv.Value), false, false, 0, 0, "", "", null,
                    true, null, false, null, null, null, null, null, null, null, null));
            return list;
        }

        /// <summary>
        /// The fallback is used when the names file has no display name for the id.
        /// </summary>
        private string NameOf(string id, string fallback)
        {
            RefreshNames();
            // The names dictionary is swapped under _pollLock in RefreshNames, so the read takes
            // the same lock.
            lock (_pollLock) { return FloSyncNames.DisplayName(_names, id, fallback); }
        }

        /// <summary>
        /// The custom names file, cached and re-read every few seconds, so a page
        /// full of devices does not read the file once per device name.
        /// </summary>
        private void RefreshNames(bool force = false)
        {
            // The 10-second cache means a rename made on another computer can show here up to ten
            // seconds later. Rename passes force so that its own change shows at once.
            if (!force && DateTime.UtcNow - _namesReadUtc < TimeSpan.FromSeconds(10)) return;
            Dictionary<string, FloSyncNameEntry> names;
            // Names are matched ignoring case. A names file that cannot be read becomes an empty
            // list instead of an error, so display names fall back to their defaults.
            try { names = new Dictionary<string, FloSyncNameEntry>(_nameStore.Read(), StringComparer.OrdinalIgnoreCase); }
            catch { names = new Dictionary<string, FloSyncNameEntry>(StringComparer.OrdinalIgnoreCase); }
            // The new dictionary is built outside the lock and swapped in whole, so readers never
            // see it half filled.
            lock (_pollLock) { _names = names; _namesReadUtc = DateTime.UtcNow; }
        }

        public string CustomNameOf(string deviceId)
        {
            RefreshNames();
            lock (_pollLock) { return FloSyncNames.CustomName(_names, deviceId); }
        }

        public string MyDeviceId => _myId;

        /// <summary>
        /// Returns null on success, otherwise the message to show. The checks run in order: site
        /// kind, right to rename, name validation, then drive health.
        /// </summary>
        public string Rename(string deviceId, string newName, bool isOwner)
        {
            if (_site.Kind != FloSyncSiteKind.Server)
                return "Computers can only be renamed from a PC.";
            if (!FloSyncNames.CanRename(isOwner, deviceId, _myId))
                return "You can only rename your own PC.";
            // Validate returns null together with the reason when the name is refused.
            string name = FloSyncNames.Validate(newName, out string message);
            if (name == null) return message;
            try
            {
                if (!SafeHealthy()) return FloSyncDriveText.NotAvailable;
                // The history line says what the name changed from, so this is
                // asked before the new name replaces it.
                string before = HistoryNameOf(FloSyncAccess.NormalizeDevice(deviceId));
                _nameStore.Set(deviceId, name, _site.ActorLabel, DateTime.UtcNow);
                // Forced, so the very next name lookup already sees the new name despite the
                // 10-second cache.
                RefreshNames(true);
                _history.Renamed(deviceId, before, name);
                return null;
            }
            catch (Exception ex) { return "Could not save the name: " + ex.Message; }
        }

        /// <summary>
        /// Returns null on success or a message. A saved change asks for a reconcile on the next
        /// cycle instead of applying it here.
        /// </summary>
        public string SetFolderKeepAll(string folderId, bool on)
        {
            if (_inPlace == null || !_inPlace.Enabled)
                return "Placeholders are not on for this computer.";
            if (!_folders.Any(f => f.Id == folderId))
                return "That folder is not in the list.";
            if (!_inPlace.SetFolderKeepAll(folderId, on))
                return "Could not save the setting.";
            _reconcileNow = true;
            return null;
        }

        public bool IsComputerKeepAll(string deviceId)
        {
            // This computer also counts as keeping all when its own PC setting is on, even with no
            // mark on the drive.
            return FloSyncKeepAll.IsMarked(_keepMarks, deviceId)
                || (string.Equals(deviceId, _myId, StringComparison.OrdinalIgnoreCase) && PcKeepAllNow());
        }

        public string SetComputerKeepAll(string deviceId, bool on, bool isOwner)
        {
            if (_site.Kind != FloSyncSiteKind.Server)
                return "This can only be changed from a PC.";
            // A mark on a drive is a setting of the company, so only its writer
            // can make it - the same rule as the share list.
            if (!FloSyncKeepAll.CanChange(isOwner))
                return "Only an admin or the owner can make changes.";
            try
            {
                // The health check is skipped when the keep-all file path is overridden.
                if (_keepAllFileOverride == null && !SafeHealthy())
                    return FloSyncDriveText.NotAvailable;
                string by = _site.ActorLabel;
                if (_keepAllFileOverride != null)
                {
                    // Tests point the server-side read and write somewhere else.
                    FloSyncKeepAll.Set(Path.GetDirectoryName(_keepAllFileOverride), deviceId, on, by, DateTime.UtcNow, isOwner);
                }
                else FloSyncKeepAll.Set(_site, deviceId, on, by, DateTime.UtcNow, isOwner);
                // The marks are reloaded before the reconcile is requested, so the next cycle sees
                // the new mark.
                RefreshKeepMarks();
                _reconcileNow = true;
                _history.KeepAllChanged(deviceId, on);
                return null;
            }
            catch (Exception ex) { return "Could not save: " + ex.Message; }
        }

        /// <summary>
        /// Sets whether the server keeps only placeholders or every file of one folder. It is
        /// stored as the policy string "placeholders" or "full".
        /// </summary>
        public string SetServerCopy(string folderId, bool placeholdersOnly, bool isOwner)
        {
            // The server the copy is about is the one that can say on itself that
            // it reaches the folder - the step is not open to every
            // computer and every login.
            if (!FloSyncFolders.CanAdd(isOwner, _site))
                return isOwner ? "This can only be changed from a PC." : "Only an admin or the owner can make changes.";
            if (!SafeHealthy()) return FloSyncDriveText.NotAvailable;
            string policy = placeholdersOnly ? "placeholders" : "full";
            // The store reads the whole list again, the way adding one folder and
            // taking one off do, so even a concurrent change survives.
            FolderAddResult result = _folderStore.SetServerCopy(folderId, policy, isOwner);
            // The store's own message is passed back unchanged when it refuses.
            if (!result.Ok) return result.Message;
            FloSyncLog.WriteInfo("[FloSync] the server keeps " + (placeholdersOnly ? "only placeholders" : "every file")
                + " of folder " + folderId + " (set from " + Environment.MachineName + ").");
            // The row to name is the one this very change put on this computer. A
            // fresh read right after it can still be the file the sync client is
            // in the middle of writing, and the history line would carry the id.
            _history.ServerCopyChanged(result.Folder ?? AllCompanyFolders().FirstOrDefault(f => f.Id == folderId)
                ?? new FloSyncFolder(folderId, folderId, folderId, "", null, null, false, null, "full"), placeholdersOnly, ServerIdForHistory());
            // The list is reread after the change so the page shows the new policy at once. If it
            // cannot be read, _folders stays as it was until the next poll.
            _reconcileNow = true;
            try
            {
                FolderListRead read = ReadListFile();
                if (read.Status == FolderListStatus.Ok) _folders = FloSyncFolders.CompanyFolders(read.Folders);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A null path list is passed on as an empty one.
        /// </summary>
        public string SetKeepOnEveryPc(string folderId, IReadOnlyList<string> paths, bool isOwner)
        {
            // Only the owner chooses it.
            if (!isOwner) return "Only the owner chooses what every PC keeps.";
            if (!FloSyncFolders.CanAdd(isOwner, _site)) return "This can only be changed from a PC.";
            if (!SafeHealthy()) return FloSyncDriveText.NotAvailable;
            FolderAddResult result = _folderStore.SetKeepOnEveryPc(folderId, paths ?? Array.Empty<string>(), isOwner);
            if (!result.Ok) return result.Message;
            // The count is 0 when the store returns no folder or no list.
            FloSyncLog.WriteInfo("[FloSync] every PC keeps " + (result.Folder?.KeepOnEveryPc?.Count ?? 0)
                + " sub-folder(s) of folder " + folderId + " on the computer (set from " + Environment.MachineName + ").");
            _reconcileNow = true;
            try
            {
                FolderListRead read = ReadListFile();
                if (read.Status == FolderListStatus.Ok) _folders = FloSyncFolders.CompanyFolders(read.Folders);
            }
            catch { }
            return null;
        }

        internal FloSyncInPlaceHost InPlaceHost => _inPlace;

        /// <summary>
        /// The part of adding that is checked against this computer only: who may
        /// add, that this is a PC with FloDrive, that the folder can be read, the
        /// name. This check is made without knowing the listed folders, so a
        /// folder whose own path already contains another one passes it. The
        /// sub-folder check itself is PlanAdd, against the folders that really
        /// exist - the page asks it too, before a row appears over a row that
        /// cannot be added.
        /// </summary>
        public string CheckAddFolder(string absolutePath, bool isOwner)
        {
            // The ownership check comes first, so a non-owner gets this message even off a PC.
            if (!isOwner) return "Only the owner adds company folders";
            if (!FloSyncFolders.CanAdd(isOwner, _site)) return "Folders can only be added from a PC.";
            if (!SafeHealthy()) return FloSyncDriveText.NotAvailable;
            FolderListRead read = ReadListFile();
            if (read.Status == FolderListStatus.Unreadable) return "The folder list could not be read right now. Try again in a minute.";
            // A missing list file is only refused when a good list was seen before. A first ever
            // add on a site with no list yet goes through.
            if (read.Status == FolderListStatus.Missing && _keeper.HasGoodList) return "The folder list file is not there right now (it may be being copied). Try again in a minute.";
            string rel = FloSyncFolders.PlanAdd(absolutePath, _site, read.Folders, out string reason);
            if (rel == null) return reason;
            // The folder is checked at the root plus the planned relative path, joined with a
            // backslash.
            string dir = _site.RootFolder + "\\" + rel;
            // When an injected folder check is set, it replaces the disk checks below entirely.
            if (_folderCheck != null) return _folderCheck(dir);
            try
            {
                if (!Directory.Exists(dir)) return "That folder does not exist.";
                // Reparse points, such as links and junctions, are refused.
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                    return "A shortcut or linked folder cannot be shared. Choose the real folder.";
            }
            catch (Exception ex) { return "That folder cannot be read: " + ex.Message; }
            return null;
        }

        /// <summary>
        /// Adding a folder writes to the shared drive only: one
        /// line in the folder list file, which every PC and every storage then reads. It is
        /// refused away from a PC and while the folder list is not reachable, so a
        /// falsely empty list is never published. The name must be new, and a folder
        /// inside an existing one is never added.
        /// </summary>
        public FolderAddResult AddFolder(string absolutePath, string displayName, bool isOwner)
            => AddFolderCore(absolutePath, displayName, isOwner, null);

        /// <summary>
        /// A folder that several storages only, or the owner's own computer only,
        /// should keep: its line names those computers as its targets and is
        /// written only once all of them exist, so nothing changes on a computer
        /// before that.
        /// </summary>
        public FolderAddResult AddFolder(string absolutePath, string displayName, bool isOwner,
            IReadOnlyCollection<string> targets)
            => AddFolderCore(absolutePath, displayName, isOwner, targets ?? Array.Empty<string>());

        /// <summary>
        /// Targets is null for a plain add and empty or filled for a targeted one. Any non-null
        /// value writes the access lines first.
        /// </summary>
        private FolderAddResult AddFolderCore(string absolutePath, string displayName, bool isOwner,
            IReadOnlyCollection<string> targets)
        {
            string denied = CheckAddFolder(absolutePath, isOwner);
            if (denied != null) return new FolderAddResult(false, denied);
            string name = FloSyncFolders.ValidateName(displayName, out string message);
            if (name == null) return new FolderAddResult(false, message);
            FolderListRead read = ReadListFile();
            // The list is read again after CheckAddFolder and used for the path, the id and the
            // store write.
            string rel = FloSyncFolders.RelativeFromRoot(absolutePath, _site, out string reason, read.Folders);
            if (rel == null) return new FolderAddResult(false, reason);
            var folder = new FloSyncFolder(
                FloSyncFolders.MakeId(name, read.Folders.Concat(read.Removed).Select(f => f.Id)),
                name, rel, _site.ActorLabel, DateTime.UtcNow, null, false, null, "full");
            FolderAddResult result;
            if (targets != null)
            {
                // The access lines are written before the folder line. If they are refused, the
                // list file is left untouched.
                string refused = WriteTargetsFirst(rel, read, targets, isOwner);
                if (refused != null) return new FolderAddResult(false, refused);
            }
            // The last argument is true when no good list has been seen yet.
            result = _folderStore.Add(folder, isOwner, !_keeper.HasGoodList);
            if (result.Ok)
            {
                FloSyncLog.WriteInfo("[FloSync] folder added to the list: " + name + " (" + _site.FolderPathFor(folder) + ")"
                    + (targets == null ? "" : " for " + targets.Count + (targets.Count == 1 ? " computer or storage" : " computers and storages")));
                _history.FolderAdded(result.Folder ?? folder, TargetsText(targets));
                _reconcileNow = true;
                try
                {
                    FolderListRead after = ReadListFile();
                    if (after.Status == FolderListStatus.Ok)
                    {
                        // Refreshes the local copy straight away. A failed read is ignored and the
                        // next poll catches up.
                        _folders = KeepWanted(FloSyncFolders.CompanyFolders(after.Folders));
                        _accessFolders = after.Folders.Concat(after.Removed).ToList();
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Writes one line for the target storages and computers only: the folder is
        /// under all of them and under no other, and the drawn box matches, so a
        /// storage takes it on the cycle before it is on any computer. The line
        /// is written only once all of them exist, so none of them
        /// changes while another one is still missing.
        /// </summary>
        private string WriteTargetsFirst(string rel, FolderListRead current, IReadOnlyCollection<string> targets, bool isOwner)
        {
            IAccessStore store = _access.Store;
            if (store == null || !store.CanWrite) return "Access can only be changed from a PC.";
            // Every target is checked before anything is written. The first invalid one is named
            // in the refusal.
            string bad = targets.FirstOrDefault(t => !AccessTargets.IsValid(t));
            if (bad != null) return "\"" + bad + "\" is not a computer or a storage FloSync knows.";
            AccessRead read = ReadAccess();
            // A missing access file is allowed, since there is nothing to merge with yet. Any
            // other unreadable state refuses the add.
            if (!read.CanAdd && read.Status != AccessStatus.Missing)
                return "The access list could not be read right now, so the folder was not added. Try again in a minute.";
            // The current folders are the folders that exist now plus this
            // one, so its sub-folders are filed under it.
            var folders = current.Folders.Concat(current.Removed).ToList();
            var rows = FloSyncFolders.CompanyFolders(current.Folders);
            // Every computer the server knows of, with its saved rights. A storage
            // that is not written takes the folder too, so one that is not on this
            // list would be a storage that keeps it.
            var keep = new HashSet<string>(targets.Select(AccessTargets.Normalize), StringComparer.Ordinal);
            // Every known computer gets a line, not only the targets. A computer without a line
            // would take the new folder by default.
            var all = KnownTargets(read);
            foreach (string t in keep) all.Add(t);
            IFolderTree tree = null;
            // If the drive tree cannot be opened, tree stays null and Toggle gets no tree.
            try { tree = new DiskFolderTree(_driveRoot ?? FloSyncAccess.RootOf(_site)); } catch { }
            var writes = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            Func<string, bool> serverCopy = ServerPredicate();
            foreach (string id in all)
            {
                var roots = AccessApply.RootsOf(read, id, rows, serverCopy).ToList();
                var list = AccessList.Empty.With(id, roots, folders);
                if (keep.Contains(id))
                { // the target keeps its roots too
                    // A target keeps the roots it already has and gains the new path, unless a
                    // parent root already covers it.
                    if (!FloSyncAccess.IsTicked(list, id, rel)) roots.Add(rel);
                }
                else if (FloSyncAccess.IsTicked(list, id, rel))
                {
                    // A non-target that is already covered through a parent root has the path
                    // toggled off, which can split that root into its siblings.
                    var taken = FloSyncAccess.Toggle(list, id, rel, tree, folders, null);
                    // Any toggle error stops the whole write, so no line is saved for any
                    // computer.
                    if (taken.Error != null) return taken.Error;
                    roots = taken.List.Roots(id).ToList();
                }
                writes[id] = roots;
            }
            // All lines are saved in a single call.
            AccessSaveResult save = SaveAccessAndRecord(store, writes, isOwner, rows, true);
            if (!save.Ok) return save.Message;
            _reconcileNow = true;
            return null;
        }

        /// <summary>
        /// Every computer that is in FloSync's list, kept by the server or remembered
        /// by FloSync, plus the clouds and the ones that already have access. Each one
        /// is taken into account by the storages, so all of them are filled in with the
        /// folders that were there before a new folder is added, before
        /// that folder exists.
        /// </summary>
        private HashSet<string> KnownTargets(AccessRead read)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (FloSyncDeviceEntry e in FloSyncRegistry.ReadAll(_registryFolder, null, DateTime.UtcNow))
                ids.Add(FloSyncAccess.NormalizeDevice(e.DeviceId));
            foreach (string id in _deviceEntries.Keys) ids.Add(FloSyncAccess.NormalizeDevice(id));
            if (!string.IsNullOrEmpty(_myId)) ids.Add(FloSyncAccess.NormalizeDevice(_myId));
            foreach (string id in read.Meta.Keys) ids.Add(id);
            foreach (string cloud in AccessTargets.Clouds) ids.Add(cloud);
            // Invalid ids and phones are dropped, so they never get an access line.
            ids.RemoveWhere(id => !AccessTargets.IsValid(id) || AccessTargets.IsPhone(id));
            return ids;
        }

        /// <summary>
        /// Removes a shared folder for every computer: its company folder disappears
        /// from the list, so every PC deletes its copy, its share is removed, and
        /// its target does not return.
        /// </summary>
        public FolderAddResult RemoveFolderForEveryone(string folderId, bool isOwner)
        {
            if (!isOwner) return new FolderAddResult(false, "Only an admin or the owner can make changes.");
            if (_site.Kind != FloSyncSiteKind.Server) return new FolderAddResult(false, "Folders can only be removed from a PC.");
            if (!SafeHealthy()) return new FolderAddResult(false, FloSyncDriveText.NotAvailable);
            FolderListRead read = ReadListFile();
            if (read.Status != FolderListStatus.Ok)
                return new FolderAddResult(false, "The folder list could not be read right now, so nothing was removed. Try again in a minute.");
            // Device entries are never matched as company folders.
            FloSyncFolder folder = read.Folders.FirstOrDefault(f => f.Id == folderId && !f.IsDeviceEntry);
            if (folder == null)
            {
                // Already removed. Do not claim to have removed it again.
                return new FolderAddResult(false,
                    read.Removed.Any(r => r.Id == folderId)
                        ? "That folder is already being removed for everyone."
                        : "That folder is not in the list.");
            }
            // Metadata only - one line in the list file.
            FolderAddResult result = _folderStore.Remove(folderId, isOwner);
            if (result.Ok)
            {
                FloSyncLog.WriteInfo("[FloSync] folder removed for everyone: " + folder.Name + " (" + folder.RelativePath
                    + "), set from " + Environment.MachineName + ". Every PC deletes its copy, the server moves its copy into its FloDrive Deleted Items, the cloud copies are deleted too.");
                _history.FolderRemovedForEveryone(folder);
                // The folder is removed from everyone, so its ticks on the storages
                // are taken off too. Without this the storages would keep a tick on
                // a folder nobody is shared with - it still shows in the list and
                // FloSync would push it back as long as it exists, and the cloud
                // syncs an unshared folder under its name. Best effort: the removal
                // itself is the answer above.
                IAccessStore store = _access.Store;
                // Clearing the ticks is best effort. A failure is logged and does not change the
                // result.
                if (store != null && store.CanWrite)
                {
                    AccessRead access;
                    // An access file that cannot be read is passed on as Unreadable, and
                    // ClearTicks decides what to do with it.
                    try { access = store.Read(); } catch { access = AccessRead.Unreadable; }
                    FolderAddResult taken = ClearTicks(store, access, folder.RelativePath, isOwner);
                    if (!taken.Ok) LogOnce("the ticks of " + folder.Name + " could not be taken off the computers' lists: " + taken.Message);
                }
                _reconcileNow = true;
            }
            // A failed removal is returned as the store gave it.
            if (!result.Ok) return result;
            // Reported as done, not as something that is about to happen. The removal
            // is one write and the deletion runs on each computer on its own, so
            // the folder is not gone yet at the moment this answers -
            // and the Deleted Items box is where to look to see when it is.
            // result.Folder is the row of the file as it was read, not a row
            // built here from the defaults.
            return result with
            {
                Message = DeletedBoxText.Deleted(folder.Name, DeletedFolders().KeepDays),
            };
        }

        /// <summary>
        /// The one command for Flo Manager's delete button: the same answer the page
        /// gives through Plan, but carried out here, so Flo Manager never needs
        /// to know whether the path is a company folder or somebody's own folder.
        /// A company folder goes through RemoveFolderForEveryone above, because
        /// it has its own share name and description. Everything else goes through
        /// MarkRemoved.
        /// </summary>
        public FolderAddResult DeleteForEveryone(string relativePath, bool isOwner)
        {
            if (!isOwner) return new FolderAddResult(false, "Only an admin or the owner can make changes.");
            if (_site.Kind != FloSyncSiteKind.Server) return new FolderAddResult(false, "Folders can only be deleted from a PC.");
            if (!SafeHealthy()) return new FolderAddResult(false, FloSyncDriveText.NotAvailable);
            IAccessStore store = _access.Store;
            if (store == null || !store.CanWrite) return new FolderAddResult(false, "Access can only be changed from a PC.");
            AccessRead access;
            try { access = store.Read(); } catch { access = AccessRead.Unreadable; }
            // The root always ends in exactly one backslash before share names are appended.
            string root = (_driveRoot ?? FloSyncAccess.RootOf(_site)).TrimEnd('\\') + "\\";
            FloSyncDeletePlan plan = FloSyncDelete.Plan(relativePath, ReadListFile(), access,
                n => ResilioLetGo.IsResilioShare(root + n));
            if (!plan.CanDelete) return new FolderAddResult(false, plan.Refusal);
            // A company folder is handed to RemoveFolderForEveryone, which repeats the permission
            // and health checks.
            if (plan.Kind == FloSyncDeleteKind.RegisteredFolder)
                return RemoveFolderForEveryone(plan.Folder.Id, isOwner);
            FloSyncFolder record = FloSyncDelete.TombstoneFor(plan.Path, _site.ActorLabel);
            FolderAddResult result = _folderStore.MarkRemoved(record, isOwner);
            if (!result.Ok) return result;
            // result.Folder is the row as the file read it afterwards. The row built
            // here is only a fallback for a stored file the reader dropped,
            // or no stored file at all (tests).
            FloSyncFolder stored = result.Folder ?? record;
            _history.DeletedForEveryone(stored);
            _reconcileNow = true;
            // The folder is being removed everywhere, so its share and ticks must
            // go on every storage too.
            FolderAddResult cleared = ClearTicks(store, access, plan.Path, isOwner);
            // The tombstone is already written at this point, so a failure here reports the
            // deletion as under way but not finished.
            if (!cleared.Ok)
                return new FolderAddResult(false,
                    "“" + plan.Name + "” is being deleted from every computer, but it could not be taken off their lists yet: " + cleared.Message);
            FloSyncLog.WriteInfo("[FloSync] folder deleted for everyone: " + plan.Path + ", set from " + Environment.MachineName
                + ". Every PC deletes its copy, the server moves its copy into its FloDrive Deleted Items, the cloud copies are deleted too.");
            return new FolderAddResult(true, DeletedBoxText.Deleted(plan.Name, DeletedFolders().KeepDays), stored);
        }

        /// <summary>
        /// Stops one folder being shared with everybody AND stops it being synced
        /// with anybody, for that folder only: every computer and the server keep
        /// their copy, nothing is deleted, and no other folder is affected. The
        /// stop is written to its own file, so one position is one write instead of
        /// a rewrite of the whole list, and nothing that is already running has to
        /// be restarted for it.
        /// </summary>
        public FolderAddResult StopSyncingForEveryone(string relativePath, bool isOwner)
        {
            if (!isOwner) return new FolderAddResult(false, "Only an admin or the owner can make changes.");
            if (_site.Kind != FloSyncSiteKind.Server) return new FolderAddResult(false, "This can only be changed from a PC.");
            if (!SafeHealthy()) return new FolderAddResult(false, FloSyncDriveText.NotAvailable);
            IAccessStore store = _access.Store;
            if (store == null || !store.CanWrite) return new FolderAddResult(false, "Access can only be changed from a PC.");
            // The same path rules as delete.
            FloSyncDeletePlan plan = PlanDelete(relativePath);
            if (!plan.CanDelete) return new FolderAddResult(false, plan.Refusal);
            // Falls back to the Resilio message when the plan gives no reason of its own.
            if (!plan.CanStopSyncing)
                return new FolderAddResult(false, plan.StopRefusal
                    ?? "This folder was moved from Resilio. To stop syncing it with FloSync, give it back to Resilio from its own row.");
            string stopsFolder = StopsFolder();
            if (stopsFolder == null) return new FolderAddResult(false, "The list of stopped folders is not available on this computer.");
            FloSyncFolder folder = plan.Folder
                ?? new FloSyncFolder(AccessApply.SubId(plan.Path), AccessApply.SubName(plan.Path), plan.Path, "", null, null, false, null, "full");
            DateTime now = DateTime.UtcNow;
            try
            {
                // Read, change the one position, write - nothing else in the file
                // is touched, and another stop made a moment ago stays.
                AccessStops.Apply(stopsFolder, new[] { new FloSyncStop("ALL", plan.Path, now, StopBy()) },
                    Array.Empty<FloSyncStop>(), now, StopStillNeeded);
            }
            catch (Exception ex) { return new FolderAddResult(false, "Could not save it: " + ex.Message); }
            FloSyncLog.WriteInfo("[FloSync] folder stops syncing everywhere (every computer keeps its files): " + folder.Name + " (" + plan.Path + "), set from " + Environment.MachineName + ".");
            _history.StoppedSyncing(folder);
            // The folder is not shared with anybody any more, so its tick on a
            // storage must go too: FloSync would otherwise push it back to every
            // computer as long as it exists.
            AccessRead access;
            try { access = store.Read(); } catch { access = AccessRead.Unreadable; }
            // Only cloud lines are rewritten here. The other computers' lines stay as they are.
            if (access.CanRemove)
            {
                var writes = FloSyncDelete.WithoutPath(access, plan.Path)
                    .Where(kv => AccessTargets.IsCloud(kv.Key))
                    // Only the folder is taken off every storage, nothing
                    // else - every other folder's tick stays.
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                // When no cloud has a tick on the path, nothing is written.
                if (writes.Count > 0)
                {
                    try
                    {
                        var cleared = SaveAccessAndRecord(store, writes, isOwner, AllCompanyFolders(), false);
                        if (!cleared.Ok) LogOnce("the storages' ticks of " + folder.Name + " could not be taken off: " + cleared.Message);
                    }
                    catch (Exception ex) { LogOnce("the storages' ticks of " + folder.Name + " could not be taken off: " + ex.Message); }
                }
            }
            _reconcileNow = true;
            return new FolderAddResult(true, "“" + folder.Name + "” stops syncing everywhere. Every computer and the server keep their files.", folder);
        }

        /// <summary>
        /// The folders-that-stop-syncing file is next to the access file on the
        /// shared drive. Null when there is no such file.
        /// </summary>
        private string StopsFolder()
        {
            string file = _access.StopsFile;
            if (file != null) return Path.GetDirectoryName(file);
            return null;
        }

        /// <summary>
        /// The owner's name saved with a stop: this entry is for folders that are
        /// not shared with anybody, so only the owner reaches it, and the name is
        /// theirs.
        /// </summary>
        private string StopBy() => _site.ActorLabel;

        /// <summary>The folders that stop syncing, for the page.</summary>
        public IReadOnlyList<FloSyncStop> Stops() => _access.Stops();
    }
}
