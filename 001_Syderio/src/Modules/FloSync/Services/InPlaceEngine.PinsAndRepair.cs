using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Keeps a synced folder in place under Explorer's "Files On-Demand": files that should be on this
/// device are real, everything else is an online-only placeholder, and Explorer's pin and free-up
/// toggles are read back and handed to Syncthing. Nothing is moved anywhere; a missing Syncthing
/// file simply shows as online-only in Explorer.
/// </summary>
public sealed partial class InPlaceEngine
{
    // placeholder state flags (CF_PLACEHOLDER_STATE_*) as reported for an item on disk
    private const uint StatePlaceholder = 0x1;
    private const uint StateInSync = 0x8;
    private const uint StatePartiallyOnDisk = 0x20;

    /// <summary>
    /// Folders pinned past the disk's usable space, see <see cref="_refusedPins"/>; consecutive
    /// passes may return a fresh instance, so to see whether one appeared or went away compare
    /// contents, not the reference.
    /// </summary>
    public IReadOnlyList<RefusedPin> RefusedPins => _refusedPins;

    /// <summary>
    /// How much room a keep-pinned folder materializing is allowed to leave free, so the disk
    /// does not run full: five percent of the drive, at least two gigabytes.
    /// </summary>
    public static long PinMargin(long totalBytes) =>
        Math.Max(2L * 1024 * 1024 * 1024, totalBytes / 20);

    /// <summary>
    /// Bytes that would still have to come down for everything under <paramref name="pinned"/>
    /// (the whole folder when empty) to be on this device: files that are not here as a normal or
    /// fully downloaded file.
    /// </summary>
    public static long MissingBytes(string pinned, IReadOnlyDictionary<string, GlobalEntry> global, IReadOnlyDictionary<string, DiskEntry> disk)
    {
        long missing = 0;
        foreach (var g in global.Values)
        {
            if (g.IsDirectory || g.Orphan) continue;
            if (pinned.Length > 0 && !InPlaceNames.IsUnder(g.Rel, pinned)) continue;
            var local = disk.TryGetValue(g.Rel, out var d) && !d.IsDirectory &&
                        (d.Kind == DiskKind.Normal || d.Kind == DiskKind.Hydrated);
            if (!local) missing += Math.Max(0L, g.Size);
        }
        return missing;
    }

    /// <summary>
    /// The folders marked "Always keep on this device" whose missing content does not fit on the
    /// drive with <see cref="PinMargin"/> left over; each is reported once and listed in
    /// <see cref="RefusedPins"/>.
    /// </summary>
    private HashSet<string> RefusePinsThatDoNotFit(IReadOnlyDictionary<string, GlobalEntry> global, DiskWalk walk)
    {
        var refused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var refusedPins = new List<RefusedPin>();
        var tops = InPlacePins.PinnedTop(walk.Entries.Values,
            r => InPlaceNames.IsSiteIgnored(r, _opt.SitePatterns) || InPlaceNames.IsInternal(r));
        if (walk.RootPinned) tops.Insert(0, "");
        if (tops.Count > 0)
        {
            (long Free, long Total) space;
            try { space = _opt.DiskSpace?.Invoke() ?? DriveSpace(_folder); }
            catch { space = (long.MaxValue, long.MaxValue); } // unknown space: nothing is refused
            var room = space.Free - PinMargin(space.Total);
            foreach (var top in tops)
            {
                var missing = MissingBytes(top, global, walk.Entries);
                if (missing <= room) continue;
                refused.Add(top);
                refusedPins.Add(new RefusedPin(top, missing, Math.Max(0L, space.Free)));
                ProblemOnce($"'{(top.Length == 0 ? "." : top)}' is set to \"Always keep on this device\", but {FormatBytes(missing)} would have to come down " +
                            $"and the drive has {FormatBytes(space.Free)} free (a margin of {FormatBytes(PinMargin(space.Total))} is kept): its files stay online-only.");
            }
        }
        _refusedPins = refusedPins;
        return refused;
    }

    /// <summary>Treats the refused folders and everything pinned inside them as not pinned for this walk.</summary>
    private static void DropPinsThatDoNotFit(DiskWalk walk, HashSet<string> refused)
    {
        if (refused.Count == 0) return;
        if (refused.Contains("")) walk.RootPinned = false;
        var folders = refused.Where(r => r.Length > 0).ToList();
        if (folders.Count == 0) return;
        foreach (var e in walk.Entries.Values.ToList())
        {
            if (e.Pin == PinState.Pinned &&
                folders.Any(p => string.Equals(e.Rel, p, StringComparison.OrdinalIgnoreCase) || InPlaceNames.IsUnder(e.Rel, p)))
                walk.Entries[e.Rel] = e with { Pin = PinState.None };
        }
    }

    private static (long Free, long Total) DriveSpace(string folder)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
        return (drive.AvailableFreeSpace, drive.TotalSize);
    }

    internal static string FormatBytes(long b)
    {
        if (b >= 1024L * 1024 * 1024) return (b / (1024d * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        if (b >= 1024L * 1024) return (b / (1024d * 1024)).ToString("0", CultureInfo.InvariantCulture) + " MB";
        return (b / 1024d).ToString("0", CultureInfo.InvariantCulture) + " KB";
    }

    /// <summary>
    /// Problems repairing placeholders: items that are restored now and things that are only being
    /// waited out, so the nightly check can say how many and for what reason.
    /// </summary>
    public IReadOnlyList<(string Path, int Attempts, string Reason)> RepairProblems => _repair.Problems;

    /// <summary>
    /// Called when a job is repaired by hand: the failure waits are restarted, and the next pass
    /// looks at every placeholder again.
    /// </summary>
    public void RequestRepairAll()
    {
        _repair.ResetWaits();
        _repairAll = true;
        if (_orphanFolders.Count > 0) RepairOrphans();
        Poke();
    }

    /// <summary>
    /// Reads the placeholder's identity and returns the stored relative path, or null when the
    /// identity is not ours or cannot be read. A placeholder whose metadata Windows cannot read is
    /// remembered for repair.
    /// </summary>
    private string? IdentityNotingBroken(string rel)
    {
        try
        {
            var id = _root!.TryGetIdentity(rel, out var path);
            if (id == PlaceholderIdentityRead.MetadataUnreadable) _brokenSeen[rel] = 0;
            return id == PlaceholderIdentityRead.Ok ? path : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// True if <paramref name="g"/> should not be downloaded again because the user deleted it on this
    /// device. A test can pass its own check through the options; otherwise
    /// <see cref="FloSyncTombstoneRegistry"/> is asked.
    /// </summary>
    private bool IsTombstoned(GlobalEntry g) =>
        !g.IsDirectory &&
        (_opt.Tombstoned ?? FloSyncTombstoneRegistry.Matches)(_folderId, g.Rel, g.Size, g.ModifiedUtc);

    /// <summary>
    /// Makes broken stubs into stubs Windows can open again. A stub with no usable name carries no
    /// memory of which path it was and is left where it is.
    /// </summary>
    private void RepairBroken(DiskWalk walk, Dictionary<string, GlobalEntry> global)
    {
        if (_root is null || walk.Incomplete || KeepAllNow) return;

        // sweep the folder for files Windows can no longer open: a limited number at a longer
        // interval, or all of them when a repair of everything was asked for
        var now = DateTime.UtcNow;
        var all = _repairAll;
        if (all || (_opt.RepairProbePerPass > 0 && now - _lastProbeUtc >= _opt.RepairProbeEvery))
        {
            _lastProbeUtc = now;
            _repairAll = false;
            var stubs = walk.Entries.Values
                .Where(e => !e.IsDirectory && e.Kind == DiskKind.Stub && !_busy.ContainsKey(e.Rel))
                .Select(e => e.Rel).OrderBy(r => r, StringComparer.OrdinalIgnoreCase).ToList();
            var take = all ? stubs.Count : Math.Min(stubs.Count, _opt.RepairProbePerPass);
            var start = stubs.Count == 0 ? 0 : _probeCursor % stubs.Count;
            foreach (var rel in stubs.Skip(start).Concat(stubs.Take(start)).Take(take))
            {
                try
                {
                    if ((_opt.ProbeIdentity?.Invoke(rel) ?? _root.TryGetIdentity(rel, out _)) == PlaceholderIdentityRead.MetadataUnreadable)
                        _brokenSeen[rel] = 0;
                }
                catch { }
            }
            // leave the ones already looked at to the end, so a pass is not always the same items
            _probeCursor += take;
        }

        if (_brokenSeen.IsEmpty) return;

        var remade = 0;
        var removed = 0;
        var failed = 0;

        foreach (var rel in _brokenSeen.Keys.ToList())
        {
            // one being freed up or brought down is worked on that way now; restoring it at the
            // same time would recreate the placeholder
            if (_busy.ContainsKey(rel)) continue;
            var abs = Path.Combine(_folder, rel);
            if (!walk.Entries.TryGetValue(rel, out var e) || e.IsDirectory || e.Kind != DiskKind.Stub)
            {
                _brokenSeen.TryRemove(rel, out _);
                _repair.Forget(rel);
                continue;
            }
            var live = global.TryGetValue(rel, out var g) && !g.IsDirectory &&
                       !IsTombstoned(g) &&  // the user deleted it on this device: the broken placeholder is removed, not remade
                       !InPlaceNames.IsSiteIgnored(rel, _opt.SitePatterns) ? g : null;

            switch (_repair.Repair(rel, now,
                remove: () => (_opt.RemoveBroken ?? (p => PlaceholderDelete.RemoveWithoutMetadata(p)))(abs),
                forgetRecord: () => RemoveKnown(rel),
                liveEntry: () => live is not null,
                remake: () => CreateStubs([live!], global)))
            {
                case PlaceholderRepairOutcome.Remade:
                    remade++;
                    _brokenSeen.TryRemove(rel, out _);
                    break;
                case PlaceholderRepairOutcome.Removed:
                    removed++;
                    _brokenSeen.TryRemove(rel, out _);
                    break;
                case PlaceholderRepairOutcome.Failed:
                    failed++;
                    break;
            }
        }

        if (remade + removed + failed > 0)
            FloSyncLog.WriteInfo("[FloSync] placeholders: " +
                $"{remade + removed} placeholder(s) Windows could not read were repaired ({remade} made again, {removed} removed, no delete was announced)" +
                (failed > 0 ? $"; {failed} could not be repaired yet and wait." : "."));
    }

    /// <summary>
    /// Whether held items are marked in sync for Explorer: only when the options keep held items as
    /// placeholders and the job is not keeping everything.
    /// </summary>
    private bool Ticks => _opt.KeepHeldAsPlaceholders && !_keepAll;

    /// <summary>Files marked in sync since this run: the number the status text shows.</summary>
    public long MarkedInSyncFiles => Interlocked.Read(ref _markedFiles);

    public long MarkedInSyncFolders => Interlocked.Read(ref _markedFolders);

    /// <summary>True when the item at <paramref name="abs"/> is a placeholder marked in sync.</summary>
    private static bool InSyncFlags(string abs)
    {
        // read from the placeholder itself
        var flags = CloudFilesInSync.StateFlagsAt(abs);
        return (flags & StatePlaceholder) != 0 &&
               (flags & StateInSync) != 0;
    }

    private static DiskKind ClassifyReparseWithSync(string abs, out bool inSync)
    {
        inSync = false;
        uint flags;
        try { flags = CloudFilesInSync.StateFlagsAt(abs); } catch { return DiskKind.Other; }
        if ((flags & StatePlaceholder) == 0) return DiskKind.Other;
        if ((flags & StatePartiallyOnDisk) != 0) return DiskKind.Partial;
        inSync = (flags & StateInSync) != 0;
        return DiskKind.Hydrated;
    }

    /// <summary>
    /// Marks the live items held for Syncthing as in sync for Explorer: the files that are on this
    /// device as a whole and the folders whose items are all in sync, so they stop showing with the
    /// blue "syncing" ring. A file is only marked while its size and mtime are as observed; one that
    /// cannot be marked now is looked at again on a later pass. A per-pass count and time budget
    /// spread out what is left. True when something was marked in sync.
    /// </summary>
    private async Task<bool> MarkHeldInSyncAsync(DiskWalk walk, Dictionary<string, GlobalEntry> global, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var budgetEnd = now + TimeSpan.FromSeconds(15);
        var nowInSync = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // files marked in this pass
        var waiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // every live item not in sync
        // the items changed in this pass, announced to the shell at the end
        var touched = new List<string>();
        var checkedNow = 0;
        var more = false;
        // the first item that could not be marked in sync, the rest only in the count
        string? firstProblem = null;
        var problems = 0;

        IReadOnlyCollection<string>? holders;
        try { holders = _opt.FreeUpHolders?.Invoke(); }
        catch { holders = []; }
        // files and folders are sorted out separately, and files first: a folder's mark is only
        // the aggregate of what is already marked in sync inside it.
        foreach (var e in walk.Entries.Values
                     .Where(x => !x.IsDirectory && (x.Kind == DiskKind.Normal || x.Kind == DiskKind.Hydrated || x.Kind == DiskKind.Partial))
                     .OrderBy(x => x.Rel, StringComparer.OrdinalIgnoreCase))
        {
            if (InPlaceNames.IsInternal(e.Rel) || InPlaceNames.IsSiteIgnored(e.Rel, _opt.SitePatterns)) continue;
            // already in sync: nothing left to do for it
            if (e.Kind == DiskKind.Hydrated && e.InSync) { _inSyncWait.TryRemove(e.Rel, out _); continue; }
            waiting.Add(e.Rel); // everything that is not in sync keeps the folder's ring spinning
            // a partial file is still coming down; marking it in sync would leave it half-written
            if (e.Kind == DiskKind.Partial || e.ReadOnly) continue;
            // only files meant to stay on this device that are not being freed up or worked on
            if (!(_wanted.ContainsKey(e.Rel) || _rootPinned || InPlacePins.IsUnderAny(e.Rel, _pinnedTop)) ||
                _freeing.ContainsKey(e.Rel) || _busy.ContainsKey(e.Rel) ||
                !global.TryGetValue(e.Rel, out var g) || g.IsDirectory) continue;
            // only while size and mtime match the global state
            if (g.Size != e.Length || !InPlaceNames.SameTime(g.ModifiedUtc, e.ModifiedUtc)) continue;
            if (_inSyncWait.TryGetValue(e.Rel, out var wait) && now < wait.Until &&
                wait.Length == e.Length && InPlaceNames.SameTime(wait.Modified, e.ModifiedUtc))
                continue;
            if (checkedNow >= Math.Max(1, _opt.InSyncChecksPerPass) || DateTime.UtcNow > budgetEnd)
            {
                more = true; // asked for again on a pass
                continue;
            }
            checkedNow++;

            ct.ThrowIfCancellationRequested();
            if (await WhyNotInSyncAsync(e, holders, ct).ConfigureAwait(false) is not null)
            {
                Wait(e, now); // not in sync yet: asked again after the wait
                continue;
            }

            // a normal file is converted, a held placeholder updated, both only if unchanged
            var abs = Path.Combine(_folder, e.Rel);
            var outcome = e.Kind == DiskKind.Normal
                ? CloudFilesInSync.ConvertFileIfUnchanged(abs, e.Rel, e.Length, e.ModifiedUtc, out var code)
                : CloudFilesInSync.UpdateHeldIfUnchanged(abs, e.Rel, e.Length, e.ModifiedUtc, false, out code);
            switch (outcome)
            {
                case CloudFilesInSync.Outcome.Done:
                    nowInSync.Add(e.Rel);
                    waiting.Remove(e.Rel);
                    touched.Add(abs);
                    NoteSelfTouched(abs); // this conversion changes what the next walk sees here, without that meaning anyone edited it
                    _inSyncWait.TryRemove(e.Rel, out _);
                    _inSyncProblemLogged.TryRemove(e.Rel, out _);
                    Interlocked.Increment(ref _markedFiles);
                    continue;
                case CloudFilesInSync.Outcome.Failed:
                    Wait(e, now, longer: true);
                    problems++;
                    if (_inSyncProblemLogged.TryAdd(e.Rel, 0) && firstProblem is null)
                        firstProblem = $"'{e.Rel}' (0x{code:X8})";
                    continue;
                default: // Busy or changed since just now: the next pass looks at it again
                    Wait(e, now);
                    continue;
            }
        }

        // a folder whose items are all in sync, deepest first
        var folderConverted = 0;
        // folders with an item inside that is not in sync; filled upwards as deeper folders are passed
        var unsettled = new HashSet<string>(waiting.Select(InPlaceNames.ParentOf), StringComparer.OrdinalIgnoreCase);
        foreach (var e in walk.Entries.Values
                     .Where(x => x.IsDirectory && x.Kind == DiskKind.Normal)
                     .OrderByDescending(x => x.Rel.Count(c => c == '\\')).ThenBy(x => x.Rel, StringComparer.OrdinalIgnoreCase))
        {
            if (InPlaceNames.IsInternal(e.Rel) || InPlaceNames.IsSiteIgnored(e.Rel, _opt.SitePatterns)) continue;
            if (e.InSync) continue; // the item is already in sync
            if (unsettled.Contains(e.Rel) || !global.TryGetValue(e.Rel, out var g) || !g.IsDirectory)
            {
                unsettled.Add(InPlaceNames.ParentOf(e.Rel)); // keep the parent's ring spinning
                continue;
            }
            if (folderConverted >= FolderConversionsPerPass || DateTime.UtcNow > budgetEnd)
            {
                unsettled.Add(InPlaceNames.ParentOf(e.Rel)); // keep the parent's ring spinning until the rest is in sync
                more = true;
                continue;
            }
            var abs = Path.Combine(_folder, e.Rel);
            try
            {
                // a folder that is not a placeholder yet is converted; one already under the
                // provider only has its own in-sync mark set
                if ((CloudFilesInSync.StateFlagsAt(abs) & StatePlaceholder) == 0)
                    CloudFilesInSync.ConvertFolder(abs, e.Rel, true);
                else if (!CloudFilesInSync.MarkInSync(abs, out var setErr))
                    throw new CloudFilesException("CfSetInSyncState (folder)", setErr);
                folderConverted++;
                touched.Add(abs);
                NoteSelfTouched(abs);
                Interlocked.Increment(ref _markedFolders);
            }
            catch (Exception ex)
            {
                unsettled.Add(InPlaceNames.ParentOf(e.Rel)); // keep the parent's ring spinning
                problems++;
                if (_inSyncProblemLogged.TryAdd(e.Rel, 0) && firstProblem is null) firstProblem = $"folder '{e.Rel}' ({ex.Message})";
            }
        }

        if (firstProblem is not null)
            FloSyncLog.WriteInfo($"[FloSync] placeholders: {problems} held item(s) could not be marked in sync for Explorer yet (first " +
                                 $"{firstProblem}); they are tried again. Syncing is not affected.");

        // tell Explorer about the changed items so it redraws their state
        if (touched.Count > 0) SyncRootShell.NotifyItems(touched, 200);
        if (more && nowInSync.Count + folderConverted > 0) Poke();
        return nowInSync.Count + folderConverted > 0;
    }

    private void Wait(DiskEntry e, DateTime now, bool longer = false) =>
        // A file that is not marked in sync backs off for noticeably longer when the last one was an
        // actual problem rather than a momentary busy or changed state.
        _inSyncWait[e.Rel] = (now + (longer ? TimeSpan.FromTicks(_opt.InSyncRetry.Ticks * 10) : _opt.InSyncRetry), e.Length, e.ModifiedUtc);

    private async Task<bool> HandleFreedInExplorerAsync(DiskWalk walk, InPlacePlan plan, CancellationToken ct)
    {
        // files the user set to free up in Explorer since the last walk
        var newlyUnpinned = InPlacePins.NewlyUnpinned(walk.Entries.Values, plan.PinnedTop, _unpinnedSeen,
            _pinBaselineDone, r => _busy.ContainsKey(r) || _freeing.ContainsKey(r), out var seen);
        _unpinnedSeen = seen;
        // only a complete walk counts as the baseline
        if (!walk.Incomplete) _pinBaselineDone = true;
        if (KeepAllNow || walk.Incomplete) return false; // nothing is freed up now
        var now = DateTime.UtcNow;
        foreach (var r in newlyUnpinned) _freePending[r] = (now + _opt.FreeUpRetryFor, DateTime.MinValue);

        // those still unpinned, on the device and not under a pinned folder are freed up once their
        // next try is due; the rest drop out
        var due = new List<string>();
        foreach (var kv in _freePending.ToList())
        {
            var rel = kv.Key;
            if (!walk.Entries.TryGetValue(rel, out var e) || e.IsDirectory || e.Pin != PinState.Unpinned
                || (e.Kind != DiskKind.Normal && e.Kind != DiskKind.Hydrated) || InPlacePins.IsUnderAny(rel, plan.PinnedTop)
                || now > kv.Value.Until) { _freePending.TryRemove(rel, out _); continue; }
            if (now >= kv.Value.NextTry) due.Add(rel);
        }
        if (due.Count == 0) return false;

        // handed over in chunks of 200, so each batch stays short
        due.Sort(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        var freed = 0; var waiting = 0; var refused = 0; string? why = null;
        foreach (var chunk in due.Chunk(200))
        {
            ct.ThrowIfCancellationRequested();
            var results = await FreeUpBatchAsync(chunk, ct).ConfigureAwait(false);
            foreach (var (rel, result) in results)
            {
                if (result.Ok)
                {
                    _freePending.TryRemove(rel, out _);
                    freed++;
                    changed = true;
                }
                else if (result.Retry && _freePending.TryGetValue(rel, out var pending))
                {
                    _freePending[rel] = (pending.Until, DateTime.UtcNow + TimeSpan.FromSeconds(30));
                    waiting++;
                    why ??= result.Reason;
                }
                else
                {
                    _freePending.TryRemove(rel, out _);
                    refused++;
                    why ??= result.Reason;
                }
            }
        }

        var line = $"{freed} file(s) freed up in Explorer" + (waiting > 0 ? $", {waiting} waiting" : "")
            + (refused > 0 ? $", {refused} left as they are" : "")
            + (why is not null && freed < due.Count ? " (" + why + ")" : "") + ".";
        // only when the state of things changes, so a file held open for a while does not keep
        // writing the same line
        if (line != _lastFreeLine)
        {
            _lastFreeLine = line;
            FloSyncLog.WriteInfo($"[FloSync] placeholders: {line}");
        }
        return changed;
    }

    /// <summary>
    /// Frees up any number of files. Each is checked first; the eligible ones are then no longer
    /// wanted from Syncthing, and once Syncthing has released a file it is turned into a placeholder
    /// without data. A file that was not released in time or changed meanwhile is wanted again.
    /// Returns the outcome for each file.
    /// </summary>
    internal async Task<Dictionary<string, InPlaceFreeUpResult>> FreeUpBatchAsync(IReadOnlyList<string> rels, CancellationToken ct)
    {
        if (_root is null) throw new InvalidOperationException("call Start first");
        var results = new Dictionary<string, InPlaceFreeUpResult>(StringComparer.OrdinalIgnoreCase);
        var ok = new List<(string Rel, string Abs, long Size, DateTime Mod)>();

        // 1: what is eligible, and the lock that keeps the pass away until it is done
        foreach (var rin in rels)
        {
            ct.ThrowIfCancellationRequested();
            string rel;
            try { rel = InPlaceNames.Normalize(CloudFilesRoot.NormalizeRelative(rin, false)); }
            catch (ArgumentException ex) { results[rin] = InPlaceFreeUpResult.No(ex.Message); continue; }
            var abs = Path.Combine(_folder, rel);
            var check = await CheckFreeUpAsync(rel, abs, ct).ConfigureAwait(false);
            if (check.Refusal is not null) { results[rel] = check.Refusal; continue; }
            ok.Add((rel, abs, check.Size, check.ModUtc));
        }
        if (ok.Count == 0) return results;
        foreach (var (rel, _, _, _) in ok) BusyAdd(rel);
        try
        {
            foreach (var o in ok)
            {
                SetFreeing(o.Rel); // must come before Unwant: the reverse order would let the pass building the wanted list in between re-ask for the file
                Unwant(o.Rel);
            }
            // saved first, so the change is kept even if the file is not freed up until later
            SaveState();
            await ApplyWantedAsync(ct).ConfigureAwait(false);

            // 2: wait until Syncthing has released the files, or the time runs out
            var pending = ok.Select(o => o.Rel).ToList();
            var released = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var until = DateTime.UtcNow + _opt.FreeUpBatchWait;
            while (true)
            {
                foreach (var rel in pending.ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
                        var local = info?["local"] as JsonObject;
                        if (local is null || local["ignored"]?.GetValue<bool>() == true || PausedRelease)
                        {
                            released.Add(rel);
                            pending.Remove(rel);
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch { }
                }
                if (pending.Count == 0 || DateTime.UtcNow >= until) break;
                await Task.Delay(300, ct).ConfigureAwait(false);
            }

            // 3: each released file is checked again and turned into a placeholder; a failure
            // affects only that file
            var undone = false;
            foreach (var (rel, abs, expSize, expMod) in ok)
            {
                if (released.Contains(rel) && PausedRelease && !await PausedStreamWorksAsync(rel, ct).ConfigureAwait(false))
                {
                    // while paused the file could not be brought back later: it stays on this
                    // device and is tried again after the pause
                    Want(rel);
                    ClearFreeing(rel);
                    undone = true;
                    results[rel] = InPlaceFreeUpResult.Later("Free up space waits until the pause ends.");
                    continue;
                }
                if (!released.Contains(rel))
                {
                    // Syncthing did not let go of the file in time: it is wanted again and stays downloaded
                    Want(rel);
                    ClearFreeing(rel);
                    undone = true;
                    results[rel] = InPlaceFreeUpResult.Later("Syncthing did not release the file in time.");
                    continue;
                }
                var fi = new FileInfo(abs);
                if (!fi.Exists || fi.Length != expSize || !InPlaceNames.SameTime(fi.LastWriteTimeUtc, expMod))
                {
                    Want(rel);
                    ClearFreeing(rel);
                    undone = true;
                    results[rel] = InPlaceFreeUpResult.No("The file changed while it was being freed up.");
                    continue;
                }
                try
                {
                    MakePlaceholderWithoutData(rel, abs, expSize, expMod);
                }
                catch (Exception) when (UnderPinnedFolder(rel))
                {
                    // The folder was marked always keep while this batch was waiting for Syncthing;
                    // the file is not freed up
                    Want(rel);
                    ClearFreeing(rel);
                    undone = true;
                    results[rel] = InPlaceFreeUpResult.No(KeptOnDeviceText);
                    continue;
                }
                catch (Exception ex)
                {
                    FloSyncLog.WriteInfo($"[FloSync] placeholders: '{rel}' could not be freed up yet ({ex.Message}); it is tried again.");
                    results[rel] = InPlaceFreeUpResult.No("The file is open in a program. Close it and try again.");
                    continue;
                }
                ClearFreeing(rel);
                var after = new FileInfo(abs);
                SetKnown(rel, after.Length, after.LastWriteTimeUtc);
                if (PausedRelease) NoteTurnedBack(rel);
                results[rel] = InPlaceFreeUpResult.Done;
            }

            SaveState();
            if (undone)
                try { await ApplyWantedAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }

            return results;
        }
        finally
        {
            foreach (var o in ok) BusyRemove(o.Rel);
        }
    }
}
