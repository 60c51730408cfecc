using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Syderio.Modules.FloSync.Services.InPlaceSchedule;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// The engine's background half: the watcher, the pass loop, everything that waits, and
    /// what the pass keeps about itself (every list that lives between passes).
    /// </summary>
    public sealed partial class InPlaceEngine
    {
		        // ------------------------------------------------------------------ connecting

		        public void Connect()
        {
            // Connecting twice is a no-op; the first root stays in place and the folder guard is
            // not decided again.
            if (_root != null) return;
            if (_opt.PathAllowed != null && !_opt.PathAllowed.Invoke(_folder))
                throw new InvalidOperationException("the folder is not allowed for placeholders: " + _folder);
            if (!Directory.Exists(_folder)) throw new DirectoryNotFoundException(_folder);
            // Registration comes before Connect, since the root is connected only after the folder
            // is set up as a sync root when the options ask for it.
            if (_opt.RegisterSyncRoot)
                CloudFilesRoot.Register(_folder, _opt.ProviderName, _opt.ProviderId, "1.0", _folderId);
            _root = CloudFilesRoot.Connect(_folder, Source, _opt.FetchTimeout, _opt.NotifyMoves);
            // The rename, delete and fetch callbacks are wired only when move notifications were
            // asked for at connect time.
            if (_opt.NotifyMoves)
            {
                _root.Renaming = OnRenaming;
                _root.Deleting = OnDeleting;
                _root.Fetching = OnFetching;
            }
            DecideFolderGuard();
        }

		        // ------------------------------------------------------------------ watching

		        public void StartLoop()
        {
            // Only one loop runs per engine; a second start returns without making another
            // watcher.
            if (_loop != null) return;
            if (_root == null) throw new InvalidOperationException("call Connect first");
            // The loop's token is linked to the engine's lifetime, so stopping either one ends the
            // loop.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(_lifeCts.Token);
            var ct = _loopCts.Token;

            _watcher = new FileSystemWatcher(_folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 64 * 1024,
            };
            FileSystemEventHandler onDisk = (_, e) =>
            {
                // Internal service files and .tmp names under the folder never start a pass.
                if (IsNoise(e.FullPath)) return;
                // OUR OWN write into a placeholder comes back as exactly this event. The events
                // from such a write arrive within a short quiet window after it, so this does not
                // wait for exact equality of times: such an event is noted as a quiet change
                // instead of starting a pass.
                if ((e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed)
                    && IsSelfTouched(e.FullPath, DateTime.UtcNow))
                {
                    _quietChange = true;
                    return;
                }
                Poke();
            };
            _watcher.Changed += onDisk;
            _watcher.Created += onDisk;
            _watcher.Deleted += onDisk;
            // A rename is checked only by its new path, so a rename out of an internal name still
            // counts.
            _watcher.Renamed += (_, e) => { if (!IsNoise(e.FullPath)) Poke(); };
            // A lost event cannot be replayed, so any watcher error asks for a full pass instead.
            _watcher.Error += (_, _) => Poke();
            _watcher.EnableRaisingEvents = true;

            _loop = Task.Run(() => LoopAsync(ct));
        }

		        /// <summary>
		        /// A rewrite of a placeholder, for a while: its path and any path under it (a folder's
		        /// contents are not each written individually). Kept as an overlay, NOT by writing the
		        /// placeholder's identity again: re-describing a file with data would put its bytes
		        /// away as if they stopped being wanted.
		        /// </summary>
		        public void NoteSelfTouched(string fullPath)
        {
            try
            {
                // Paths are compared after the same normalisation in both places, so a trailing
                // backslash on a folder path still matches.
                var full = Path.GetFullPath(fullPath).TrimEnd('\\');
                var now = DateTime.UtcNow;
                // A second note on the same path pushes its deadline out; it does not add an
                // entry.
                _selfTouched[full] = now + _opt.SelfTouchQuiet;
                // The expired entries are swept only past 20000 entries, so the map stays bounded
                // without paying for a scan on every write.
                if (_selfTouched.Count > 20000)
                    foreach (var kv in _selfTouched)
                        if (kv.Value < now) _selfTouched.TryRemove(kv.Key, out _);
            }
            catch { }
        }

		        /// <summary>
		        /// A path counts only while its deadline has not passed. An expired entry is
		        /// removed on its first read, and any error means "not ours", so the event still
		        /// starts a pass.
		        /// </summary>
		        public bool IsSelfTouched(string fullPath, DateTime nowUtc)
        {
            try
            {
                var full = Path.GetFullPath(fullPath).TrimEnd('\\');
                if (!_selfTouched.TryGetValue(full, out var until)) return false;
                if (nowUtc <= until) return true;
                _selfTouched.TryRemove(full, out _);
                return false;
            }
            catch { return false; }
        }

		        // ------------------------------------------------------------------ the loop

		        private bool TimedWorkWaiting() => !_pendingDeletes.IsEmpty || !_freeing.IsEmpty || !_freePending.IsEmpty || !_inSyncWait.IsEmpty
          || !_renameRetryAt.IsEmpty || !_renames.IsEmpty || !_pinFetchRetryAt.IsEmpty || !_pinFetching.IsEmpty
          || !_removeRefused.IsEmpty || !_busy.IsEmpty || _remadeAfterLoss.Count > 0 || RemakeOnHold
          || PauseWorkWaiting;

		        private bool IsNoise(string fullPath)
        {
            try
            {
                // A path outside the folder is never noise. The folder's own root, with an empty
                // relative name, is never noise either.
                if (!fullPath.StartsWith(_folder, StringComparison.OrdinalIgnoreCase)) return false;
                var rel = InPlaceNames.Normalize(fullPath[_folder.Length..]);
                return rel.Length != 0 && (InPlaceNames.IsInternal(rel) || rel.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

		        /// <summary>A filesystem change may matter: pass soon (the FILES waiting rule).</summary>
		        public void Poke()
        {
            // The disk flag is set before the kick is released, so the loop sees it when it reads
            // the flags after waking.
            _diskKick = true;
            Kick();
        }

		        /// <summary>
		        /// One of this folder's files changed, said by the host from what Syncthing reported:
		        /// Syncthing has now RECORDED that change, and every guard that held a pull back to keep
		        /// this computer's files reads the records.
		        /// </summary>
		        public void PokeSyncthing()
        {
            // This flag alone lets the wait before the pass end early on a disk change. It does
            // not make the pass longer.
            _syncthingKick = true;
            Kick();
        }

		        private void Kick()
        {
            // The semaphore holds at most one pending kick, so many pokes in a row collapse into
            // one wake-up.
            try { if (_kick.CurrentCount == 0) _kick.Release(); }
            catch (SemaphoreFullException) { } // already kicked
            catch (ObjectDisposedException) { }
        }

		        /// <summary>
		        /// Passes run back to back until the token is cancelled. A failed pass is logged
		        /// and the loop keeps going.
		        /// </summary>
		        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await ReconcileAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // An exception here is reported here, never thrown out of the loop, so the
                    // attempt still counts as the pass it was.
                    NotePassFailed();
                    // Only a message that differs from the previous one is logged, so a pass
                    // failing the same way every tick logs once.
                    ProblemOnce("pass failed: " + ex.Message);
                }
                try
                {
                    // Wait for a kick; without one, a tick only leads to a pass when the idle
                    // schedule says a pass is due.
                    bool kicked;
                    // With idle skipping on, a tick that is not kicked keeps waiting until a pass
                    // is due: when timed work is waiting, a quiet change was seen, the last pass
                    // did not complete, or the idle interval has passed.
                    do { kicked = await _kick.WaitAsync(_opt.ReconcileInterval, ct).ConfigureAwait(false); }
                    while (!kicked && UsesIdleSkip(_opt.ReconcileInterval, _opt.IdleFullPassEvery)
                        && !IdlePassDue(
                            _lastPassComplete, TimedWorkWaiting(), _quietChange,
                            DateTime.UtcNow - _lastPassEndUtc, _opt.IdleFullPassEvery));
                    if (!kicked) continue; // the quiet tick, when nothing kicked
                    // What this kick carried is what decides which lines it needs, recorded BEFORE
                    // the wait below: a kick that arrives during the wait is the same JOB, so it
                    // leaves these flags alone rather than adding a line of its own.
                    var onlySyncthing = _syncthingKick && !_diskKick;
                    _syncthingKick = false;
                    _diskKick = false;
                    // The delay depends on the cause and on the time since the last pass and its
                    // length, which spaces passes apart.
                    var delay = DelayBeforePass(onlySyncthing, DateTime.UtcNow - _lastPassEndUtc,
                        _lastPassDuration, _opt.Debounce, _opt.MinEventPassGap, _opt.MinDiskPassGap);
                    var until = DateTime.UtcNow + delay;
                    while (DateTime.UtcNow < until && (!onlySyncthing || !_diskKick))
                    {
                        // A wait started by Syncthing alone ends early when a disk change arrives;
                        // one started by a disk change holds throughout. The step is short.
                        await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(100, Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds))), ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }

		        private void ProblemOnce(string msg)
        {
            // Repeats are dropped by comparing with the last message only, so two problems that
            // alternate are both logged each time.
            if (msg == _lastProblem) return;
            _lastProblem = msg;
            // A warning, not the default: this line reports a pass that cannot finish, which the
            // log presents in red; a pass that aborts is exactly what a person must be SHOWN.
            FloSyncLog.WriteWarn("[FloSync] placeholders: " + msg);
        }

		        private bool HealthOk()
        {
            // With no health check configured, the folder counts as healthy; a health check that
            // throws counts as unhealthy.
            try { return _opt.Healthy?.Invoke() ?? true; }
            catch { return false; }
        }

		        // ------------------------------------------------------------------ saved state

		        private void LoadSavedState()
        {
            if (_opt.StatePath == null) return;
            var loaded = InPlaceStateStore.Load(_opt.StatePath);
            // A corrupt file still yields a usable state in loaded.State. Only the warning depends
            // on the status.
            if (loaded.Status == StateLoadStatus.Corrupt)
            {
                FloSyncLog.WriteWarn("[FloSync] the saved placeholder state was unreadable"
                    + (loaded.CorruptCopy != null ? " and was kept as " + loaded.CorruptCopy : "")
                    + "; starting from the files on disk (every file with data is held).");
            }
            var s = loaded.State;
            foreach (var p in s.Wanted) _wanted[p] = 0;
            foreach (var p in s.WantedDirs) _wantedDirs[p] = 0;
            foreach (var p in s.KnownDirs) _knownDirs[p] = 0;
            foreach (var p in s.Freeing) _freeing[p] = 0;
            // Saved timestamps come back as Unspecified and are marked UTC, so comparisons with
            // UtcNow are not shifted by the local offset.
            foreach (var k in s.Known) _known[InPlaceNames.Normalize(k.Path)] = new KnownPlaceholder(k.Size, DateTime.SpecifyKind(k.ModUtc, DateTimeKind.Utc));
            // Pending delete paths are normalised like known paths, so the lookups made during a
            // pass match them.
            foreach (var q in s.PendingDeletes) _pendingDeletes[InPlaceNames.Normalize(q.Path)] = DateTime.SpecifyKind(q.SinceUtc, DateTimeKind.Utc);
            LoadMoveRecords(s);
            LoadPauseRecords(s); // the local hold and the machine's last known answer (v11.0.87)
        }

		        // A save can run at the end of one pass and at Stop at the same time; serializing
		        // them also keeps the dirty flag from being cleared by a save that did not write.
		        private void SaveState()
        {
            lock (_saveLock) SaveStateLocked();
        }

		        private void SaveStateLocked()
        {
            // Nothing is written when no state path is set or nothing changed since the last good
            // save.
            if (_opt.StatePath == null || !_dirty) return;
            var s = new InPlaceSavedState
            {
                Wanted = _wanted.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
                WantedDirs = _wantedDirs.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
                KnownDirs = _knownDirs.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
                Freeing = _freeing.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
                Known = _known.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(k => new SavedKnown { Path = k.Key, Size = k.Value.Size, ModUtc = k.Value.ModifiedUtc }).ToList(),
                PendingDeletes = _pendingDeletes.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(k => new SavedPending { Path = k.Key, SinceUtc = k.Value }).ToList(),
            };
            SaveMoveRecords(s);
            SavePauseRecords(s); // the local hold and the machine's last known answer (v11.0.87)
            // Cleared BEFORE the write, and raised again when it fails: a change that arrives
            // while the file is being written is then saved by the next pass rather than
            // dropped, and nothing here is rewriting the file when nothing changed.
            _dirty = false;
            if (!InPlaceStateStore.Save(s, _opt.StatePath))
            {
                _dirty = true;
                FloSyncLog.WriteWarn("[FloSync] the placeholder state could not be saved (will retry).");
            }
        }

		        // ------------------------------------------------------------------ bookkeeping

		        private bool Want(string rel)
        {
            // Only a real change marks the state dirty, so repeated wants do not trigger a save.
            var added = _wanted.TryAdd(rel, 0);
            if (added) _dirty = true;
            return added;
        }

		        private bool Unwant(string rel)
        {
            var removed = _wanted.TryRemove(rel, out _);
            if (removed) _dirty = true;
            return removed;
        }

		        private void WantDir(string rel) { if (_wantedDirs.TryAdd(rel, 0)) _dirty = true; }

		        private void SetKnown(string rel, long size, DateTime mod)
        {
            _known[rel] = new KnownPlaceholder(size, mod);
            _dirty = true;
        }

		        private void RemoveKnown(string rel) { if (_known.TryRemove(rel, out _)) _dirty = true; }

		        private void AddKnownDir(string rel) { if (_knownDirs.TryAdd(rel, 0)) _dirty = true; }

		        private void RemoveKnownDir(string rel) { if (_knownDirs.TryRemove(rel, out _)) _dirty = true; }

		        /// <summary>
		        /// Adding a pending delete always restarts its clock at now, even when one was
		        /// already pending.
		        /// </summary>
		        private void AddPending(string rel) { _pendingDeletes[rel] = DateTime.UtcNow; _dirty = true; }

		        private void RemovePending(string rel) { if (_pendingDeletes.TryRemove(rel, out _)) _dirty = true; }

		        private void SetFreeing(string rel) { if (_freeing.TryAdd(rel, 0)) _dirty = true; }

		        private void ClearFreeing(string rel) { if (_freeing.TryRemove(rel, out _)) _dirty = true; }

		        /// <summary>
		        /// The count is per path: each add is matched by one BusyRemove, and the path stays
		        /// busy until its count reaches zero.
		        /// </summary>
		        private void BusyAdd(string rel) => _busy.AddOrUpdate(rel, 1, (_, n) => n + 1);

		        // Atomic, so an operation that WON the path is never subtracted from by one that LOST:
		        // the count for a path that was just taken over must go up by the winner, not be the
		        // loser's write.
		        private void BusyRemove(string rel)
        {
            while (_busy.TryGetValue(rel, out var n))
            {
                // At count 1 the entry is removed only if it still holds that count; if another
                // thread raced, the loop reads again and retries.
                if (n <= 1) { if (_busy.TryRemove(new KeyValuePair<string, int>(rel, n))) return; continue; }
                if (_busy.TryUpdate(rel, n - 1, n)) return;
            }
        }

		        // ------------------------------------------------------------------ disk walk

		        // Offline, recall-on-open and recall-on-data-access: the marks an unhydrated placeholder carries.
		        private const FileAttributes StubAttributeBits = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

		        /// <summary>
		        /// Every name on disk that is not the engine's own. An unreadable folder marks the
		        /// walk incomplete: the pass that used it must not delete anything.
		        /// </summary>
		        private DiskWalk WalkDisk(bool useRoot)
        {
            var walk = new DiskWalk();

            // One folder's LISTING can throw, and only that folder's view is then degraded, not
            // the whole pass's.
            void Visit(string dirAbs, string dirRel)
            {
                List<FileSystemInfo> items;
                try { items = new DirectoryInfo(dirAbs).EnumerateFileSystemInfos().ToList(); }
                catch (Exception ex)
                {
                    // One unlistable folder makes the whole walk incomplete, which strips every
                    // delete from that pass.
                    walk.Incomplete = true;
                    walk.Unlisted.Add(dirRel);
                    FloSyncLog.WriteWarn($"[FloSync] placeholders: cannot list '{dirRel}': {ex.Message}");
                    return;
                }
                foreach (var item in items)
                {
                    // Relative names use a backslash separator and an empty root, matching the
                    // keys used by the saved state.
                    var rel = dirRel.Length == 0 ? item.Name : dirRel + "\\" + item.Name;
                    if (InPlaceNames.IsInternal(rel)) continue; // the folder's own service files
                    var a = item.Attributes;
                    var isDir = (a & FileAttributes.Directory) != 0;
                    var reparse = (a & FileAttributes.ReparsePoint) != 0;
                    var ro = (a & FileAttributes.ReadOnly) != 0;
                    if (isDir)
                    {
                        // A reparse directory is entered only where InPlaceFolders allows it; one
                        // that is not entered is recorded by name with the kind Other.
                        var enter = !reparse || InPlaceFolders.ShouldEnter(item);
                        var dk = enter ? DiskKind.Normal : DiskKind.Other;
                        // The in-sync mark is read only for reparse folders that are entered, and
                        // only when ticks are on.
                        var ticked = Ticks && enter && reparse && InSyncFlags(item.FullName);
                        walk.Entries[rel] = new DiskEntry(rel, true, 0, item.LastWriteTimeUtc, dk, ro, InPlacePins.FromAttributes(a), ticked);
                        // A reparse FOLDER is never a plain directory: its Normal kind would slip
                        // into handling that presumes plain directories.
                        if (enter && !reparse) walk.PlainDirs.Add(rel);
                        if (enter) Visit(item.FullName, rel);
                        else walk.Unlisted.Add(rel); // present but not entered (a dead junction): it is not "absent"
                    }
                    else
                    {
                        DiskKind kind;
                        var ticked = false;
                        // Any stub attribute bit outranks the reparse check: such a file is a stub
                        // whatever the root reports.
                        if ((a & StubAttributeBits) != 0) kind = DiskKind.Stub;
                        // With ticks on and the root connected, a reparse file's kind also reports
                        // its in-sync mark.
                        else if (reparse && Ticks && useRoot && _root != null)
                            kind = ClassifyReparseWithSync(item.FullName, out ticked);
                        else if (reparse) kind = ClassifyReparse(rel, useRoot);
                        else kind = DiskKind.Normal;
                        // The length can fail to read; the file is then recorded with size 0
                        // instead of aborting the walk.
                        long len = 0; try { len = ((FileInfo)item).Length; } catch { }
                        walk.Entries[rel] = new DiskEntry(rel, false, len, item.LastWriteTimeUtc, kind, ro, InPlacePins.FromAttributes(a), ticked);
                    }
                }
            }
            Visit(_folder, "");
            // A root whose attributes cannot be read is treated as not pinned.
            try { walk.RootPinned = InPlacePins.FromAttributes(new DirectoryInfo(_folder).Attributes) == PinState.Pinned; }
            catch { }
            return walk;
        }

		        /// <summary>An unhydrated placeholder is a stub; one that carries data is hydrated.</summary>
		        private DiskKind ClassifyReparse(string rel, bool useRoot)
        {
            // When the walk does not use the root, any reparse file counts as hydrated.
            if (!useRoot || _root == null) return DiskKind.Hydrated; // counting-only path: any reparse counts as present
            try
            {
                // A state that cannot be read, or is unknown, becomes Other, which the rebuild
                // skips.
                return _root.GetState(rel) switch
                {
                    PlaceholderState.Hydrated => DiskKind.Hydrated,
                    PlaceholderState.Partial => DiskKind.Partial,
                    PlaceholderState.Placeholder => DiskKind.Stub,
                    _ => DiskKind.Other,
                };
            }
            catch { return DiskKind.Other; }
        }

		        /// <summary>
		        /// Starting over without the saved file: pinning decides from the files on disk, so
		        /// every name present is current. A stub is NOT made wanted: a stub exists only
		        /// because no pass needed its bytes since it was made.
		        /// </summary>
		        private void RebuildWantedFromDisk()
        {
            // When the folder is missing, nothing is rebuilt and the wanted set stays empty.
            if (!Directory.Exists(_folder)) return;
            var walk = WalkDisk(false);
            _rootPinned = walk.RootPinned;
            // Remember the pinned top-level items as found on disk.
            _pinnedTop = PauseShape ? Array.Empty<string>() : InPlacePins.PinnedTop(walk.Entries.Values, r => InPlaceNames.IsSiteIgnored(r, _opt.SitePatterns)).ToArray();
            foreach (var e in walk.Entries.Values)
            {
                if (e.IsDirectory || e.Kind == DiskKind.Stub || e.Kind == DiskKind.Other || e.Kind == DiskKind.Partial) continue;
                if (InPlaceNames.IsSiteIgnored(e.Rel, _opt.SitePatterns)) continue;
                if (_freeing.ContainsKey(e.Rel)) continue; // mid-free: a leftover stub is not a wanted file
                // A newly wanted file loses its known record, so the next pass treats it from the
                // disk and not from old metadata.
                if (Want(e.Rel)) RemoveKnown(e.Rel);
            }
        }
    }
}
