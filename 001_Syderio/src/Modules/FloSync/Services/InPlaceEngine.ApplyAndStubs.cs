/*
 * Carries out one placeholder plan for a synced folder on this PC, and provides the helpers that
 * remove, refresh and create Cloud Files placeholders, announce local deletes to Syncthing and run
 * renames in the background. ExecuteAsync applies the plan's wanted/known decisions first, then
 * reverts hydrated files, scans, deletes, renames and placeholder changes in a fixed order.
 * Several per-pass records are shared: _removeRefused holds retry times, and _passRefusals and
 * _passRemovedOtherWay collect results that LogRemovalSummary empties at the end of the pass.
 * _busy keeps paths with a running rename out of every removal and refresh.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class InPlaceEngine : IDisposable
{
    /// <summary>
    /// Raw attribute bits with no named FileAttributes member. IsStub tests them together with
    /// Offline to tell whether a file still lacks its data.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// Runs one pass over a plan. Each step ORs into changed, so the closing log line is written
    /// once if any step did something. Cancellation is checked inside the longer loops, and a
    /// cancelled pass stops midway.
    /// </summary>
    private async Task ExecuteAsync(InPlacePlan plan, Dictionary<string, GlobalEntry> global,
        DiskWalk walk, CancellationToken ct)
    {
        var changed = false;
        // Held in fields for the rest of this pass.
        _rootPinned = walk.RootPinned;
        _pinnedTop = plan.PinnedTop.ToArray();

        // 1) Decisions.
        var newlyWanted = new List<string>();
        // A path is made wanted only when no move-out or pause holds it back. Its known record is
        // dropped first, and only paths that Want reports as newly added are collected for the
        // explicit scan.
        foreach (var rel in plan.AddWanted)
        {
            if (IsMovingOut(rel))
                continue;
            if (PauseKeepsBack(rel, walk.Entries, global))
                continue;
            RemoveKnown(rel);
            if (Want(rel))
                newlyWanted.Add(rel);
        }
        // A dropped path that still has a global entry is recorded as known with the global size
        // and time, so it is counted as a plain placeholder again.
        foreach (var rel in plan.DropWanted)
        {
            if (Unwant(rel))
                FloSyncLog.WriteInfo(
                    $"[FloSync] placeholders: '{rel}' has no data on this PC any more and is not held.");
            if (global.TryGetValue(rel, out var dropped))
                SetKnown(rel, dropped.Size, dropped.ModifiedUtc);
        }
        foreach (var dir in plan.AddWantedDirs)
            WantDir(dir);
        foreach (var e in plan.AdoptStubs)
            SetKnown(e.Rel, e.Size, e.ModifiedUtc);
        foreach (var dir in plan.AdoptDirs)
            AddKnownDir(dir);
        foreach (var rel in plan.ForgetKnown)
            RemoveKnown(rel);
        foreach (var rel in plan.ForgetKnownDirs)
            RemoveKnownDir(rel);

        // Hydrated files go back to placeholder state, except while a move-out
        // holds them or a pause opened them.
        if (!Ticks)
        {
            // Revert is attempted for each listed path, but TryRevert acts only on files the root
            // still reports as Hydrated. Failures are retried on later passes.
            foreach (var rel in plan.RevertHydrated)
            {
                ct.ThrowIfCancellationRequested();
                if (IsMovingOut(rel) || _pauseOpened.ContainsKey(rel))
                    continue;
                TryRevert(rel);
            }
        }

        // Held mode: a hydrated file goes back to placeholder.
        if (_opt.KeepHeldAsPlaceholders && _keepAll)
        {
            // Covers every hydrated file in the walk, not just the plan's list, as long as held
            // mode and keep-all are both on.
            foreach (var file in walk.Entries.Values.Where(x => !x.IsDirectory && x.Kind == DiskKind.Hydrated))
            {
                ct.ThrowIfCancellationRequested();
                TryRevert(file.Rel);
            }
        }

        // 2) Under KEEP ALL the stubs to remove are removed here.
        if (KeepAllNow)
        {
            // Under keep-all, step 4 is skipped entirely, so this is the only place where
            // plan.RemoveStubs is applied.
            changed |= RemoveStubs(plan.RemoveStubs);
        }

        // Released stubs are removed in every mode.
        changed |= RemoveStubs(plan.ReleaseStubs);

        // Paths settled for a pause or a turn-back are scanned along with the
        // newly wanted ones.
        if (!_pauseOpened.IsEmpty || !_turnedBack.IsEmpty)
        {
            // Settled paths are added to the same list, so they share the one scan request below.
            var retry = await SettleAsync(walk, global, ct).ConfigureAwait(false);
            newlyWanted.AddRange(retry);
        }

        // Apply the ignore list before any placeholder is created.
        if (await ApplyWantedAsync(ct).ConfigureAwait(false) || newlyWanted.Count > 0)
        {
            changed = true;
            // ApplyWantedAsync is evaluated before the count test, so the ignore list is always
            // brought up to date. The scan also runs when only newlyWanted is non-empty.
            await ScanPathsAsync(newlyWanted, ct).ConfigureAwait(false);
        }
        changed |= await PruneWantedAsync(walk, ct).ConfigureAwait(false);
        await RetryFreeingAsync(walk, global, ct).ConfigureAwait(false);

        // 3a) Deletions made on this PC are announced to Syncthing.
        foreach (var rel in plan.DeleteFiles)
        {
            // A delete that returns false leaves its known records untouched and does not count as
            // a change.
            ct.ThrowIfCancellationRequested();
            if (PauseHoldsChange(rel, isDir: false))
                continue;
            changed |= await AnnounceDeleteAsync(rel, false, ct).ConfigureAwait(false);
        }
        foreach (var rel in plan.DeleteDirs)
        {
            ct.ThrowIfCancellationRequested();
            if (PauseHoldsChange(rel, isDir: true))
                continue;
            changed |= await AnnounceDeleteAsync(rel, true, ct).ConfigureAwait(false);
        }

        // 3b) Renames: the data is brought under the new name, the new name is
        // handed over, and once Syncthing holds it the old name is deleted.
        foreach (var (oldRel, newRel) in plan.Renames)
        {
            // The rename is skipped while a pause holds either name.
            if (PauseHoldsChange(oldRel, false) || PauseHoldsChange(newRel, false))
                continue;
            // A rename that failed recently waits for its retry time.
            if (_renameRetryAt.TryGetValue(newRel, out var retryAt) && DateTime.UtcNow < retryAt)
                continue;
            // Counts as a change even when StartRename returns at once because a rename to newRel
            // is already running.
            StartRename(oldRel, newRel);
            changed = true;
        }

        // 3c) Pause step.
        if (IsPaused)
            changed |= await PauseStepAsync(plan, global, walk, ct).ConfigureAwait(false);

        // 4) Cloud Files placeholders for remote files and folders.
        plan.Create.RemoveAll(IsTombstoned);
        // Tombstoned paths are never created or refreshed in this pass.
        plan.Refresh.RemoveAll(IsTombstoned);
        if (!KeepAllNow)
        {
            // A mass removal is applied only when it is seen on two passes in a row.
            if (plan.MassRemoval)
            {
                // Two-pass guard: the first pass flagged as mass removal only sets
                // _massRemovalSeen. Removal happens when the next pass is flagged too. Any pass
                // without the flag clears it, so removal needs the flag on pass N and on pass N+1.
                if (_massRemovalSeen)
                {
                    changed |= RemoveStubs(plan.RemoveStubs);
                    _massRemovalSeen = false;
                }
                else
                {
                    _massRemovalSeen = true;
                }
            }
            else
            {
                _massRemovalSeen = false;
                changed |= RemoveStubs(plan.RemoveStubs);
            }
            // Order matters: refreshes first, then empty folders are removed, then folders are
            // made, and stubs are created last so their parents exist.
            changed |= RefreshStubs(plan.Refresh, walk);
            changed |= RemoveEmptyDirs(plan.RemoveEmptyDirs);
            changed |= MakeDirs(plan.MakeDirs);
            changed |= CreateStubs(plan.Create, global);
        }
        // Runs in every mode, including keep-all.
        MakeFoldersPlaceholders(walk, plan.MakeDirs);
        if (!KeepAllNow)
            StartPinFetches(plan.PinFetch);

        // 5) Files freed in Explorer.
        changed |= await HandleFreedInExplorerAsync(walk, plan, ct).ConfigureAwait(false);

        // 6) A complete walk marks held files that have no record yet.
        if (Ticks && !walk.Incomplete)
            await MarkHeldInSyncAsync(walk, global, ct).ConfigureAwait(false);

        // Empties the refusals and the other-way count gathered by RemoveStubs and RefreshStubs
        // during this pass.
        LogRemovalSummary();

        if (changed)
            FloSyncLog.WriteInfo("[FloSync] placeholders updated.");
    }

    /// <summary>
    /// Returns true only when an apply actually ran and succeeded. Callers treat true as a change.
    /// </summary>
    private async Task<bool> ApplyWantedAsync(CancellationToken ct)
    {
        // Serialized, and skipped when the inputs are unchanged since the last apply.
        await _ignoreGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The key stands for the current inputs. An equal key means nothing changed since the
            // last apply.
            var (done, managed, identity, key) = IgnoreInputs();
            if (key == _appliedKey)
                return false;
            var ok = await StoreIgnore.ApplyAsync(_api, _folderId, _folder, managed, ct,
                _opt.SitePatterns, done, identity).ConfigureAwait(false);
            // The key is stored even when ok is false, so the same inputs are not applied again
            // until they change.
            _appliedKey = key;
            return ok;
        }
        finally { _ignoreGate.Release(); }
    }

    /// <summary>Asks Syncthing to look at paths explicitly, so it does not wait
    /// for its rescan interval before acting on them.</summary>
    private async Task ScanPathsAsync(List<string> rels, CancellationToken ct)
    {
        // An empty list sends no request.
        if (rels.Count == 0)
            return;
        // Only a cancellation of ct itself propagates. Any other failure, including a
        // timeout-driven OperationCanceledException, is logged or, for a hold, ignored.
        try
        {
            // Sized batches: one request with thousands of paths would be too long.
            foreach (var batch in SyncthingApiClient.ScanBatches(rels.Select(InPlaceNames.ToApiPath), 6000))
                await _api.ScanSubsAsync(_folderId, batch, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (SyncthingApiException.SaysHold(ex))
        {
            // The periodic pass scans again.
        }
        catch (Exception ex)
        {
            // A specific scan is cheap lookahead; the periodic rescan covers it.
            FloSyncLog.WriteInfo($"[FloSync] placeholders: the scan request waits ({ex.Message}).");
        }
    }

    /// <summary>
    /// Returns true only when the file was Hydrated and the revert call did not throw. A null _root
    /// yields a null state, which is not Hydrated, so nothing is done.
    /// </summary>
    private bool TryRevert(string rel)
    {
        try
        {
            var abs = Path.Combine(_folder, rel);
            if (_root?.GetState(rel) != PlaceholderState.Hydrated)
                return false;
            CloudFilesInPlace.RevertToNormalFile(abs, 2);
            // Clearing the logged mark means the next failure for this path is logged again.
            _revertLogged.TryRemove(rel, out _);
            return true;
        }
        catch (Exception ex)
        {
            // Best effort: tried again later; logged once per path.
            if (_revertLogged.TryAdd(rel, 0))
                FloSyncLog.WriteInfo(
                    $"[FloSync] placeholders: '{rel}' stays a placeholder with data for now ({ex.Message}); it is tried again.");
            return false;
        }
    }

    /// <summary>
    /// Returns true when at least one placeholder was deleted. Paths that are busy with a rename,
    /// or still inside their refusal wait, are left for a later pass.
    /// </summary>
    private bool RemoveStubs(IEnumerable<string> rels)
    {
        var removed = false;
        // The clock option lets the retry windows be checked against another time source than
        // UtcNow.
        var now = _opt.RemoveClock?.Invoke() ?? DateTime.UtcNow;
        foreach (var rel in rels)
        {
            if (_busy.ContainsKey(rel) || WaitsAfterRefusal(rel, now))
                continue;
            var abs = Path.Combine(_folder, rel);
            try
            {
                // Only a file the root reports as Placeholder, meaning no local data, is deleted.
                // Hydrated or missing files are skipped.
                if (_root?.GetState(rel) != PlaceholderState.Placeholder)
                    continue;
                DeletePlaceholder(abs);
                // Dropping the deleted-here mark changes saved state, so _dirty is set.
                if (_deletedHere.TryRemove(rel, out _))
                    _dirty = true;
                RemoveKnown(rel);
                // A success clears the refusal record, so a later failure starts the backoff at
                // its first wait again.
                _removeRefused.TryRemove(rel, out _);
                removed = true;
            }
            catch (Exception ex)
            {
                NoteRefusal(rel, "remove", ex, now);
            }
        }
        return removed;
    }

    /// <summary>
    /// Refreshes by deleting each placeholder and recreating it from the new global entry. A
    /// read-only flag seen in the walk is noted in _readOnlyAgain, and CreateStubs sets it again on
    /// the new file.
    /// </summary>
    private bool RefreshStubs(IEnumerable<GlobalEntry> list, DiskWalk walk)
    {
        var refreshed = new List<GlobalEntry>();
        var now = _opt.RemoveClock?.Invoke() ?? DateTime.UtcNow;
        foreach (var entry in list)
        {
            if (_busy.ContainsKey(entry.Rel) || WaitsAfterRefusal(entry.Rel, now))
                continue;
            var abs = Path.Combine(_folder, entry.Rel);
            try
            {
                if (_root?.GetState(entry.Rel) != PlaceholderState.Placeholder)
                    continue;
                var wasReadOnly = walk.Entries.TryGetValue(entry.Rel, out var disk) && disk.ReadOnly;
                DeletePlaceholder(abs);
                RemoveKnown(entry.Rel);
                _removeRefused.TryRemove(entry.Rel, out _);
                refreshed.Add(entry);
                if (wasReadOnly)
                    _readOnlyAgain[entry.Rel] = 0;
            }
            catch (Exception ex)
            {
                NoteRefusal(entry.Rel, "refresh", ex, now);
            }
        }
        // Passing null global means missing parent folders are always recreated. The result is
        // true only when something was deleted and CreateStubs made at least one placeholder.
        return refreshed.Count > 0 && CreateStubs(refreshed, null);
    }

    /// <summary>
    /// A snapshot of the paths that currently have a refusal record, whether or not their wait has
    /// passed.
    /// </summary>
    public IReadOnlyCollection<string> RemovalsWaiting => _removeRefused.Keys.ToArray();

    /// <summary>
    /// True while now falls in the window from twice RemoveRetryMax before the retry time up to the
    /// retry time. Example: with a 1 h max and a retry time of 12:00, it waits from 10:00 to 12:00.
    /// A retry time more than twice the max ahead of now is not honoured.
    /// </summary>
    private bool WaitsAfterRefusal(string rel, DateTime now) =>
        _removeRefused.TryGetValue(rel, out var refused)
        && now < refused.Item2
        && now >= refused.Item2 - _opt.RemoveRetryMax - _opt.RemoveRetryMax;

    /// <summary>
    /// Each refusal raises the path's failure count and sets its next retry time. Example: with a
    /// 10 s first wait and a 1 h max, the first refusal waits 10 s, the second 20 s and the third
    /// 40 s.
    /// </summary>
    private void NoteRefusal(string rel, string what, Exception ex, DateTime now)
    {
        var fails = _removeRefused.TryGetValue(rel, out var prior) ? prior.Item1 + 1 : 1;
        _removeRefused[rel] = (fails, now + RemoveRetryWait(fails, _opt.RemoveRetryFirst, _opt.RemoveRetryMax));
        // _passRefusals is a plain list, so it is locked while it is changed and while
        // LogRemovalSummary copies it.
        lock (_passRefusals)
        {
            _passRefusals.Add((rel, what, ex.Message));
        }
    }

    /// <summary>
    /// The wait is first × 2^(fails−1), with the exponent limited to the range 0..29. Example:
    /// first 5 s and fails 4 gives 40 s. A fails value of 0 or less gives first. The product is
    /// compared as a double before the cast, so huge values become max instead of overflowing.
    /// </summary>
    public static TimeSpan RemoveRetryWait(int fails, TimeSpan first, TimeSpan max)
    {
        var ticks = first.Ticks * Math.Pow(2d, Math.Max(0, Math.Min(fails, 30) - 1));
        return ticks >= max.Ticks ? max : TimeSpan.FromTicks((long)ticks);
    }

    /// <summary>
    /// The PlainDelete option replaces the default delete. When the delete fails because the
    /// placeholder's metadata cannot be read, the file is removed another way and counted for the
    /// summary.
    /// </summary>
    private void DeletePlaceholder(string abs)
    {
        try
        {
            Action<string> delete = _opt.PlainDelete ?? DeleteFileClearingReadOnly;
            delete(abs);
        }
        catch (Exception ex) when (PlaceholderDelete.IsMetadataUnreadable(ex))
        {
            PlaceholderDelete.RemoveWithoutMetadata(abs);
            Interlocked.Increment(ref _passRemovedOtherWay);
        }
    }

    private void LogRemovalSummary()
    {
        List<(string Rel, string What, string Why)> refusals;
        lock (_passRefusals)
        {
            // Copied and cleared under the lock, so refusals noted after this point go into the
            // next summary.
            refusals = _passRefusals.ToList();
            _passRefusals.Clear();
        }
        var otherWay = Interlocked.Exchange(ref _passRemovedOtherWay, 0);
        if (otherWay > 0)
            FloSyncLog.WriteInfo(
                $"[FloSync] placeholders: {otherWay} placeholder(s) that Windows could not read were removed another way (no data was on this PC).");
        if (refusals.Count == 0)
            return;
        var first = refusals[0];
        // The wait shown is the first path's remaining time. If its record is gone,
        // RemoveRetryFirst is shown instead.
        var wait = _removeRefused.TryGetValue(first.Rel, out var refused)
            ? refused.Item2 - (_opt.RemoveClock?.Invoke() ?? DateTime.UtcNow)
            : _opt.RemoveRetryFirst;
        // Picks "refreshed" or "removed" when all refusals share one kind, and the combined
        // wording otherwise.
        var verb = refusals.All(x => x.What == first.What)
            ? first.What == "refresh" ? "refreshed" : "removed"
            : "removed or refreshed";
        FloSyncLog.WriteWarn(
            $"[FloSync] placeholders: {refusals.Count} could not be {verb} (first '{first.Rel}': {first.Why}); each is tried again in {FormatWait(wait)} or later, the wait doubles each time.");
    }

    /// <summary>
    /// Hours are shown with one decimal, minutes and seconds are rounded up, and seconds never go
    /// below 1. Examples: 90 s gives "2 minute(s)", and a negative wait gives "1 second(s)".
    /// </summary>
    private static string FormatWait(TimeSpan t)
    {
        if (t.TotalHours >= 1d)
            return $"{t.TotalHours:0.#} hour(s)";
        if (t.TotalMinutes >= 1d)
            return $"{Math.Ceiling(t.TotalMinutes):0} minute(s)";
        return $"{Math.Max(1d, Math.Ceiling(t.TotalSeconds)):0} second(s)";
    }

    /// <summary>
    /// Clears ReadOnly and tries once more only after an access error. A second failure propagates
    /// to the caller.
    /// </summary>
    private static void DeleteFileClearingReadOnly(string abs)
    {
        try
        {
            File.Delete(abs);
        }
        catch (UnauthorizedAccessException)
        {
            File.SetAttributes(abs, File.GetAttributes(abs) & ~FileAttributes.ReadOnly);
            File.Delete(abs);
        }
    }

    /// <summary>
    /// Sorted by backslash count and then by name, so parents are made before their children. An
    /// existing folder is still recorded as known, but only actual creations make the result true.
    /// </summary>
    private bool MakeDirs(IEnumerable<string> rels)
    {
        var made = false;
        foreach (var rel in rels.OrderBy(r => r.Count(c => c == '\\')).ThenBy(r => r, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var abs = Path.Combine(_folder, rel);
                // A file already holding the name is left alone, and no folder record is made for
                // it.
                if (File.Exists(abs))
                    continue;
                if (!Directory.Exists(abs))
                {
                    Directory.CreateDirectory(abs);
                    made = true;
                }
                AddKnownDir(rel);
            }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn($"[FloSync] placeholders: could not make folder '{rel}': {ex.Message}");
            }
        }
        return made;
    }

    private bool RemoveEmptyDirs(IEnumerable<string> rels)
    {
        var removed = false;
        // Longest paths go first, so a child folder is deleted before its parent. A parent emptied
        // that way can then be deleted in the same pass.
        foreach (var rel in rels.OrderByDescending(r => r.Length))
        {
            try
            {
                var abs = Path.Combine(_folder, rel);
                // A folder already gone is only forgotten, and this does not count as a removal.
                if (!Directory.Exists(abs))
                {
                    RemoveKnownDir(rel);
                    continue;
                }
                // A folder with any entry is kept.
                if (Directory.EnumerateFileSystemEntries(abs).Any())
                    continue;
                Directory.Delete(abs);
                if (_deletedHere.TryRemove(rel, out _))
                    _dirty = true;
                RemoveKnownDir(rel);
                if (_wantedDirs.TryRemove(rel, out _))
                    _dirty = true;
                removed = true;
            }
            catch
            {
                // Best effort: tried again on a later pass.
            }
        }
        return removed;
    }

    /// <summary>
    /// Creates placeholders group by group, one group per parent folder. Returns false without a
    /// root or with no entries. A failure in one group is logged, and the next group is still
    /// tried.
    /// </summary>
    private bool CreateStubs(IEnumerable<GlobalEntry> entries, Dictionary<string, GlobalEntry> global)
    {
        if (_root is null)
            return false;
        var list = entries.ToList();
        if (list.Count == 0)
            return false;
        var created = false;
        // The root group (empty key) sorts first. A key like a\b has depth 2, so shallower parents
        // are created before deeper ones.
        var groups = list
            .GroupBy(e => InPlaceNames.ParentOf(e.Rel), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key.Length == 0 ? 0 : g.Key.Count(c => c == '\\') + 1)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            var dir = group.Key.Length == 0 ? _folder : Path.Combine(_folder, group.Key);
            try
            {
                if (!Directory.Exists(dir))
                {
                    // A parent no longer in the global listing is not brought back.
                    if (group.Key.Length > 0 && global is not null && !global.ContainsKey(group.Key))
                        continue;
                    Directory.CreateDirectory(dir);
                    if (group.Key.Length > 0)
                        AddKnownDir(group.Key);
                }
                // Entries are handed to the root in chunks of at most FolderConversionsPerPass per
                // call.
                foreach (var chunk in group.Chunk(FolderConversionsPerPass))
                {
                    var made = new HashSet<string>(
                        _root.CreatePlaceholders(group.Key,
                            chunk.Select(e => new PlaceholderInfo(e.Rel, e.Size, e.ModifiedUtc, false)).ToList()),
                        StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in chunk)
                    {
                        // An entry the root did not create loses its pending read-only mark, so
                        // the mark is not reapplied later.
                        if (!made.Contains(entry.Rel))
                        {
                            _readOnlyAgain.TryRemove(entry.Rel, out _);
                            continue;
                        }
                        SetKnown(entry.Rel, entry.Size, entry.ModifiedUtc);
                        // Marks the new file as changed by this code, which is recorded right
                        // after it is created.
                        NoteSelfTouched(Path.Combine(_folder, entry.Rel));
                        if (_readOnlyAgain.TryRemove(entry.Rel, out _))
                        {
                            try
                            {
                                var abs = Path.Combine(_folder, entry.Rel);
                                File.SetAttributes(abs, File.GetAttributes(abs) | FileAttributes.ReadOnly);
                            }
                            catch
                            {
                                // Best effort.
                            }
                        }
                    }
                    if (made.Count > 0)
                        created = true;
                }
            }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn($"[FloSync] placeholders: could not make placeholders in '{group.Key}': {ex.Message}");
            }
        }
        return created;
    }

    /// <summary>
    /// Returns true once the delete is accepted. Statuses 200 and 409 are logged, and 404 means
    /// nothing to delete but still counts. Any other status, or a request error, returns false and
    /// changes no record.
    /// </summary>
    private async Task<bool> AnnounceDeleteAsync(string rel, bool isDir, CancellationToken ct)
    {
        FloSyncDeleteResponse response;
        try
        {
            response = await _api.FloSyncDeleteAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            FloSyncLog.WriteInfo($"[FloSync] placeholders: the delete of '{rel}' waits ({ex.Message}).");
            return false;
        }
        // Every answer's status is queued in _deleteLog, including those that make the delete
        // wait.
        _deleteLog.Enqueue(rel + " " + response.Status);
        switch (response.Status)
        {
            case 200:
            case 409:
                FloSyncLog.WriteInfo(
                    $"[FloSync] placeholders: '{rel}' was deleted here; the delete is announced ({response.Deleted} entries, {response.Held} held).");
                break;
            case 404:
                break;
            default:
                FloSyncLog.WriteInfo($"[FloSync] placeholders: the delete of '{rel}' waits ({response.Status} {response.Error}).");
                return false;
        }
        // For a folder that was answered 409 or had held entries, Syncthing is asked to rescan it
        // before the records are forgotten. A failed scan makes the delete wait.
        if (isDir && (response.Status == 409 || response.Held > 0))
        {
            try
            {
                await _api.ScanAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                FloSyncLog.WriteInfo($"[FloSync] placeholders: the delete of '{rel}' waits for the scan ({ex.Message}).");
                return false;
            }
        }
        ForgetTree(rel, isDir);
        DeleteAnnounced(rel);
        // A pending record is added only when something was actually deleted.
        if (response.Status != 404)
            AddPending(rel);
        return true;
    }

    /// <summary>
    /// A file loses only its own known record. A folder also loses every known, folder and wanted
    /// record under it, and _dirty is then set.
    /// </summary>
    private void ForgetTree(string rel, bool isDir)
    {
        RemoveKnown(rel);
        if (!isDir)
            return;
        RemoveKnownDir(rel);
        _wantedDirs.TryRemove(rel, out _);
        // The matching keys are copied to a list first, so the dictionary is not changed while it
        // is being enumerated.
        foreach (var key in _known.Keys.Where(k => InPlaceNames.IsUnder(k, rel)).ToList())
            RemoveKnown(key);
        foreach (var key in _knownDirs.Keys.Where(k => InPlaceNames.IsUnder(k, rel)).ToList())
            RemoveKnownDir(key);
        foreach (var key in _wantedDirs.Keys.Where(k => InPlaceNames.IsUnder(k, rel)).ToList())
            _wantedDirs.TryRemove(key, out _);
        _dirty = true;
    }

    /// <summary>
    /// Runs one rename in the background. The entry keyed by newRel means only one rename per
    /// target runs at a time. Both names are marked busy, so removal and refresh skip them until
    /// the rename ends.
    /// </summary>
    private void StartRename(string oldRel, string newRel)
    {
        var done = new TaskCompletionSource();
        if (!_renames.TryAdd(newRel, done.Task))
            return;
        BusyAdd(oldRel);
        BusyAdd(newRel);
        // Uses the engine's lifetime token, so the rename is not tied to the pass that started it.
        var ct = _lifeCts.Token;
        _ = Task.Run(async () =>
        {
            var ok = false;
            try
            {
                ok = await RenameAsync(oldRel, newRel, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutting down.
            }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn($"[FloSync] placeholders: rename '{oldRel}' to '{newRel}' failed: {ex.Message}");
            }
            finally
            {
                BusyRemove(oldRel);
                BusyRemove(newRel);
                // A failure, including a time-limit cancellation caught above, blocks this target
                // for 30 s. A success clears any earlier block.
                if (!ok)
                    _renameRetryAt[newRel] = DateTime.UtcNow.AddSeconds(30);
                else
                    _renameRetryAt.TryRemove(newRel, out _);
                _renames.TryRemove(newRel, out _);
                done.TrySetResult();
                // Completes the task and pokes the engine so the result is seen by the next pass.
                Poke();
            }
        });
    }

    /// <summary>
    /// Returns true only after each of its three steps succeeds. The linked source cancels every
    /// step once RenameWait has elapsed, and StartRename then treats that like any other failure.
    /// </summary>
    private async Task<bool> RenameAsync(string oldRel, string newRel, CancellationToken ct)
    {
        var abs = Path.Combine(_folder, newRel);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_opt.RenameWait);
        var lt = limit.Token;

        // First the data is brought under the new name.
        if (IsStub(newRel) && !await ReadOnceAsync(abs, lt).ConfigureAwait(false))
        {
            FloSyncLog.WriteWarn(
                $"[FloSync] placeholders: the data of '{oldRel}' could not be fetched for the rename to '{newRel}'; it is tried again.");
            return false;
        }
        // Polls every 100 ms for up to 30 s until the file exists, has data and is not Partial.
        if (!await WaitForAsync(
                () => File.Exists(abs) && !IsStub(newRel) && _root.GetState(newRel) != PlaceholderState.Partial,
                TimeSpan.FromSeconds(30), lt, 100).ConfigureAwait(false))
        {
            FloSyncLog.WriteWarn($"[FloSync] placeholders: '{newRel}' did not fill; the rename is tried again.");
            return false;
        }

        // Then the new name is handed over to Syncthing.
        RemoveKnown(newRel);
        if (!Ticks)
            TryRevert(newRel);
        Want(newRel);
        await ApplyWantedAsync(lt).ConfigureAwait(false);
        await _api.ScanAsync(_folderId, InPlaceNames.ToApiPath(newRel), lt).ConfigureAwait(false);
        var size = new FileInfo(abs).Length;
        // Polls every 300 ms for up to 60 s until Syncthing's local record shows the same size as
        // the file on disk.
        if (!await WaitForAsync(() => IsHeldBySyncthingAsync(newRel, size, lt),
                TimeSpan.FromSeconds(60), lt, 300).ConfigureAwait(false))
        {
            FloSyncLog.WriteWarn(
                $"[FloSync] placeholders: Syncthing has not taken '{newRel}' yet; the delete of '{oldRel}' waits.");
            return false;
        }

        // Once Syncthing holds the new name, the old one is deleted.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var response = await _api.FloSyncDeleteAsync(_folderId, InPlaceNames.ToApiPath(oldRel), lt).ConfigureAwait(false);
            _deleteLog.Enqueue(oldRel + " " + response.Status);
            if (response.Status is 200 or 404 or 409)
            {
                RemoveKnown(oldRel);
                if (response.Status != 404)
                    AddPending(oldRel);
                FloSyncLog.WriteInfo($"[FloSync] placeholders: '{oldRel}' renamed to '{newRel}'.");
                return true;
            }
            await Task.Delay(500 * (attempt + 1), lt).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// True when the file exists and has the Offline bit or either recall bit. Any error reading
    /// the attributes counts as not a stub.
    /// </summary>
    private bool IsStub(string rel)
    {
        try
        {
            var abs = Path.Combine(_folder, rel);
            return File.Exists(abs)
                && (File.GetAttributes(abs) & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Requires a "local" object that is not deleted, ignored or invalid, and whose size equals the
    /// given size. A missing size reads as −1 and never matches.
    /// </summary>
    private async Task<bool> IsHeldBySyncthingAsync(string rel, long size, CancellationToken ct)
    {
        var info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
        if (info?["local"] is not JsonObject local)
            return false;
        if ((local["deleted"]?.GetValue<bool>() ?? false)
            || (local["ignored"]?.GetValue<bool>() ?? false)
            || (local["invalid"]?.GetValue<bool>() ?? false))
            return false;
        return (local["size"]?.GetValue<long>() ?? -1L) == size;
    }
}
