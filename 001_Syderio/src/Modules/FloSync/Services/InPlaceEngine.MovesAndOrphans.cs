using System.Text.Json.Nodes;
using System.Collections.Concurrent;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class InPlaceEngine : IDisposable
{
    /// <summary>Turns the folder placeholders under this folder back into ordinary folders, deepest first, within the time budget.</summary>
    private int RevertFolderPlaceholders(TimeSpan budget)
    {
        if (!_opt.NotifyMoves || !Directory.Exists(_folder)) return 0;
        var until = DateTime.UtcNow + budget;
        var placeholders = new List<(string Full, int Depth)>();
        // Depth-first walk; each entry carries its relative path so internal names can be skipped,
        // and its depth so deeper placeholders can be reverted first.
        var pending = new Stack<(string Full, string Rel, int Depth)>();
        pending.Push((_folder, "", 0));
        // The walk stops when the budget runs out, so on a large tree only the folders reached in
        // time are collected and reverted.
        while (pending.Count > 0 && DateTime.UtcNow < until)
        {
            var (full, rel, depth) = pending.Pop();
            List<DirectoryInfo> children;
            try { children = new DirectoryInfo(full).EnumerateDirectories().ToList(); }
            catch { continue; }
            foreach (var child in children)
            {
                var childRel = rel.Length == 0 ? child.Name : rel + "\\" + child.Name;
                if (InPlaceNames.IsInternal(childRel)) continue;
                var isReparse = (child.Attributes & FileAttributes.ReparsePoint) != 0;
                // Reparse points are entered only when ShouldEnter allows it; otherwise neither
                // the folder nor anything under it is collected.
                if (isReparse && !InPlaceFolders.ShouldEnter(child)) continue;
                if (isReparse) placeholders.Add((child.FullName, depth + 1));
                pending.Push((child.FullName, childRel, depth + 1));
            }
        }

        var reverted = 0;
        // Deepest first, so a child placeholder is reverted before the folder that holds it.
        foreach (var (path, _) in placeholders.OrderByDescending(p => p.Depth))
        {
            // The same deadline covers both the walk and the reverts; remaining placeholders stay
            // as they are.
            if (DateTime.UtcNow >= until) break;
            try { if (CloudFilesInSync.RevertFolder(path, out _)) reverted++; }
            catch { }
        }
        if (reverted > 0)
            FloSyncLog.WriteInfo($"[FloSync] placeholders: {reverted} folder(s) are ordinary folders again while FloSync is stopped.");
        return reverted;
    }

    public string FolderId => _folderId;
    public SyncthingApiClient Api => _api;
    public IReadOnlyDictionary<string, GlobalEntry>? LastGlobal => _lastGlobal;
    public IReadOnlyList<HeldName> Held => _held;
    public IReadOnlyList<ForeignStub> Foreign => _foreign;
    public IReadOnlyList<SavedFollow> Follows =>
        _follows.Values.OrderBy(f => f.NewPath, StringComparer.OrdinalIgnoreCase).ToList();

    private void NoteGlobal(IReadOnlyDictionary<string, GlobalEntry> global) => _lastGlobal = global;

    private void NoteForeign(IEnumerable<string> noCopyBehind, IReadOnlyDictionary<string, DiskEntry> disk)
    {
        var found = new List<ForeignStub>();
        foreach (var rel in noCopyBehind)
        {
            if (!disk.TryGetValue(rel, out var d)) continue;
            var identity = SafeIdentityOf(rel);
            if (!string.IsNullOrEmpty(identity))
                found.Add(new ForeignStub(rel, InPlaceNames.Normalize(identity), d.Length, d.ModifiedUtc));
        }
        _foreign = found;
    }

    private string? SafeIdentityOf(string rel)
    {
        try { return _root?.GetIdentity(rel); }
        catch { return null; }
    }

    private void NoteHeld(IEnumerable<string> heldFiles, IEnumerable<string> heldDirs)
    {
        var held = new List<HeldName>();
        foreach (var rel in heldFiles)
            if (_known.TryGetValue(rel, out var k)) held.Add(new HeldName(rel, k.Size, k.ModifiedUtc));
        foreach (var dir in heldDirs)
            foreach (var kv in _known.Where(kv => InPlaceNames.IsUnder(kv.Key, dir)))
                held.Add(new HeldName(kv.Key, kv.Value.Size, kv.Value.ModifiedUtc));
        _held = held.DistinctBy(h => h.Rel, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Ends the hold on a name : unless it is back in its place on this PC, its delete is announced.</summary>
    public bool ReleaseHeld(string rel, string? why)
    {
        rel = InPlaceNames.Normalize(rel);
        // Returns false when the name is neither held nor recorded as moved out, so a stale
        // release does nothing.
        if (!_held.Any(h => string.Equals(h.Rel, rel, StringComparison.OrdinalIgnoreCase)) && !_movedOut.ContainsKey(rel)) return false;
        _held = _held.Where(h => !string.Equals(h.Rel, rel, StringComparison.OrdinalIgnoreCase)).ToList();
        _movedOut.TryRemove(rel, out _);
        var full = Path.Combine(_folder, rel);

        // If the name exists again on disk, its pending delete is dropped rather than announced,
        // and false tells the caller no delete happened.
        if (File.Exists(full) || Directory.Exists(full))
        {
            _deletedHere.TryRemove(rel, out _);
            FloSyncLog.WriteInfo($"[FloSync] placeholders: '{rel}' is back in its place on this PC; its hold ends and nothing is deleted.");
            SaveSoon();
            Poke();
            return false;
        }
        // The delete is always recorded as a file here, even when the released name was a folder.
        _deletedHere[rel] = new SavedDeleteHere { Path = rel, IsDir = false, Utc = DateTime.UtcNow };
        FloSyncLog.WriteInfo($"[FloSync] placeholders: '{rel}' is released ({why}); its delete is announced now.");
        SaveSoon();
        Poke();
        return true;
    }

    /// <summary>Records that a file came in from another folder under a new name, so it is followed.</summary>
    public void StartFollow(string newRel, string fromFolder, string oldRel, bool wasOnlineOnly)
    {
        _follows[InPlaceNames.Normalize(newRel)] = new SavedFollow
        {
            NewPath = InPlaceNames.Normalize(newRel), FromFolder = fromFolder,
            OldPath = InPlaceNames.Normalize(oldRel), WasOnlineOnly = wasOnlineOnly, SinceUtc = DateTime.UtcNow,
        };
        SaveSoon();
    }

    public void EndFollow(string newRel)
    {
        if (_follows.TryRemove(InPlaceNames.Normalize(newRel), out _)) SaveSoon();
    }

    /// <summary>Marks a followed file as released.</summary>
    public void MarkFollowReleased(string newRel)
    {
        if (_follows.TryGetValue(InPlaceNames.Normalize(newRel), out var f) && !f.Released)
        {
            f.Released = true;
            SaveSoon();
        }
    }

    /// <summary>Reads the file once, waiting no longer than the rename wait, so its data is on this PC.</summary>
    public async Task<bool> FetchDataAsync(string rel, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source adds the rename wait on top of the caller's token; a timeout returns
        // false while the caller's own cancel still throws.
        limit.CancelAfter(_opt.RenameWait);
        try { return await ReadOnceAsync(Path.Combine(_folder, rel), limit.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Whether one of the free-up holders still has the file : its global entry is not deleted and
    /// a holder is among the devices that have it.
    /// </summary>
    public async Task<bool> KeptByAHolderAsync(string rel, CancellationToken ct)
    {
        IReadOnlyCollection<string> holders;
        try { holders = _opt.FreeUpHolders?.Invoke() ?? Array.Empty<string>(); }
        catch { return false; }
        // With no holders configured nothing can keep the file, so the API is not asked.
        if (holders.Count == 0) return false;

        JsonObject? info;
        try { info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
        if (info?["global"] is not JsonObject g) return false;
        if (g["deleted"]?.GetValue<bool>() ?? false) return false;
        if (info["availability"] is not JsonArray devices) return false;
        foreach (var node in devices)
        {
            // Availability entries are read either as objects with an "id" or as bare strings.
            var id = (node as JsonObject)?["id"]?.GetValue<string>() ?? node?.GetValue<string>();
            if (id is not null && holders.Contains(id, StringComparer.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Where a missing file can be fetched from : another Syncthing API, its folder id and the file's path in that folder.</summary>
    public Func<string, long, (SyncthingApiClient Api, string FolderId, string Identity)?>? ForeignSource { get; set; }

    private void LoadFollows(InPlaceSavedState st)
    {
        foreach (var f in st.Follows) _follows[InPlaceNames.Normalize(f.NewPath)] = f;
    }

    private void SaveFollows(InPlaceSavedState st)
    {
        st.Follows = _follows.Values.OrderBy(f => f.NewPath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Everything this PC sent out from under the name, with the place it went to, for the report.</summary>
    public IReadOnlyList<(string Rel, string Target)> MovedOut =>
        _movedOut.Select(kv => (kv.Key, kv.Value.Target))
                 .OrderBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>How many vanished names the last pass held back instead of deleting, because they were moved out.</summary>
    public int VanishedNotDeletedHere { get; private set; }

    /// <summary>This folder's root with the drive and the colon dropped : what a path inside it looks like, however the letter is written.</summary>
    private string RootWithoutDrive =>
        _folder.Length > 2 && _folder[1] == ':' ? _folder[2..].TrimEnd('\\') : _folder.TrimEnd('\\');

    /// <summary>
    /// A placeholder in this folder is being renamed : into the recycle bin or within the folder it
    /// counts as deleted here, out of the folder as moved out.
    /// </summary>
    private void OnRenaming(string identity, string target, bool isDir, bool targetInScope)
    {
        Notices.Enqueue("rename " + identity + " -> " + target);
        // The notice is queued before this check, so even an empty identity is logged.
        if (identity.Length == 0) return;
        var from = InPlaceNames.Normalize(identity);
        var to = target.Replace('/', '\\');

        // A rename into any recycle bin counts as a delete here, even for a folder.
        if (to.IndexOf("\\$Recycle.Bin\\", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _deletedHere[from] = new SavedDeleteHere { Path = from, IsDir = isDir, Utc = DateTime.UtcNow };
        }
        else if (!to.StartsWith(RootWithoutDrive + "\\", StringComparison.OrdinalIgnoreCase))
        {
            if (isDir) RecordFolderMovedOut(from, to);
            else _movedOut[from] = new SavedMove { Path = from, Target = to, IsDir = false, Utc = DateTime.UtcNow, WasOnlineOnly = _known.ContainsKey(from) };
            FloSyncLog.WriteInfo($"[FloSync] placeholders: '{from}' is moved out of this folder to '{to}'. Its delete is not announced here.");
        }
        else
        {
            _deletedHere[from] = new SavedDeleteHere { Path = from, IsDir = isDir, Utc = DateTime.UtcNow };
        }
        SaveSoon();
    }

    /// <summary>
    /// Records every known placeholder under a folder that was moved out, one by one, with its place
    /// under the folder's target.
    /// </summary>
    private void RecordFolderMovedOut(string rel, string target)
    {
        var at = DateTime.UtcNow;
        foreach (var path in _known.Keys)
        {
            if (!InPlaceNames.IsUnder(path, rel)) continue;
            // The target keeps the part below the moved folder: rel "a" to "D:\x" makes "a\b.txt"
            // go to "D:\x\b.txt".
            _movedOut[path] = new SavedMove { Path = path, Target = target + path[rel.Length..], IsDir = false, Utc = at, WasOnlineOnly = true };
        }
    }

    /// <summary>
    /// Writes out the known placeholders under each folder recorded as moved out, and drops the
    /// folder's own record once there are any.
    /// </summary>
    private void ExpandFolderRecords()
    {
        foreach (var kv in _movedOut.ToList())
        {
            if (!kv.Value.IsDir) continue;
            RecordFolderMovedOut(kv.Key, kv.Value.Target);
            // The folder record stays until at least one known placeholder lies under it, so a
            // folder moved before its contents were known is not lost.
            if (_known.Keys.Any(k => InPlaceNames.IsUnder(k, kv.Key)))
            {
                _movedOut.TryRemove(kv.Key, out _);
                _dirty = true;
            }
        }
    }

    /// <summary>
    /// A placeholder is being read from outside this folder : it went there, so it is recorded as
    /// moved out to that place.
    /// </summary>
    private void OnFetching(string identity, string where)
    {
        if (identity.Length == 0 || where.Length == 0) return;
        var to = where.Replace('/', '\\');
        // This notice is capped by the queue size, while the one below for a read outside is
        // always queued.
        if (Notices.Count < FolderConversionsPerPass) Notices.Enqueue("read " + identity + " at " + to);
        // A read from inside this folder is ordinary and records nothing.
        if (to.StartsWith(RootWithoutDrive + "\\", StringComparison.OrdinalIgnoreCase)) return;
        var name = InPlaceNames.Normalize(identity);
        // A repeat read at the same place is ignored so state is not saved again for nothing.
        if (_movedOut.TryGetValue(name, out var existing) && string.Equals(existing.Target, to, StringComparison.OrdinalIgnoreCase)) return;
        _movedOut[name] = new SavedMove { Path = name, Target = to, IsDir = false, Utc = DateTime.UtcNow };
        Notices.Enqueue("read outside " + identity + " at " + to);
        SaveSoon();
    }

    private void OnDeleting(string identity, bool isDir)
    {
        Notices.Enqueue("delete " + identity + (isDir ? " (folder)" : ""));
        if (identity.Length == 0) return;
        var rel = InPlaceNames.Normalize(identity);
        _deletedHere[rel] = new SavedDeleteHere { Path = rel, IsDir = isDir, Utc = DateTime.UtcNow };
        SaveSoon();
    }

    private void SaveSoon()
    {
        _dirty = true;
        // Saving runs in the background and errors are swallowed; _dirty stays set so a later save
        // can still write the change.
        _ = Task.Run(() => { try { SaveState(); } catch { } });
    }

    public bool MovedOutWasOnlineOnly(string rel)
        => _movedOut.TryGetValue(InPlaceNames.Normalize(rel), out var m) && m.WasOnlineOnly;

    /// <summary>Whether this path, or a folder above it, is recorded as moved out of this folder.</summary>
    private bool IsMovingOut(string rel)
    {
        rel = InPlaceNames.Normalize(rel);
        return Covers(_movedOut, rel, m => m.IsDir);
    }

    private static bool Covers<T>(ConcurrentDictionary<string, T> map, string rel, Func<T, bool> isDir)
    {
        // Checking IsEmpty first skips the scan on the common path with nothing recorded.
        if (map.IsEmpty) return false;
        if (map.ContainsKey(rel)) return true;
        foreach (var kv in map)
            if (isDir(kv.Value) && InPlaceNames.IsUnder(rel, kv.Key)) return true;
        return false;
    }

    private void HoldBackMovedOut(InPlacePlan plan)
    {
        // With move notices off, vanished orphans are just forgotten instead of deleted or held.
        if (!_opt.NotifyMoves)
        {
            plan.ForgetKnown.AddRange(plan.OrphanVanished);
            return;
        }
        // Folder records are expanded first so the checks below see each moved file by name.
        ExpandFolderRecords();

        var global = _lastGlobal;
        // Vanished orphans join the deletes once, so they pass through the same hold check as
        // ordinary deletes.
        foreach (var rel in plan.OrphanVanished)
            if (!plan.DeleteFiles.Contains(rel, StringComparer.OrdinalIgnoreCase))
                plan.DeleteFiles.Add(rel);

        var heldFiles = plan.DeleteFiles.Where(rel => InPlaceNames.IsMovingOut(rel, global, _movedOut, _follows)).ToList();
        var heldDirs = plan.DeleteDirs.Where(rel => InPlaceNames.IsDirMovingOut(rel, _movedOut, _follows)).ToList();
        plan.DeleteFiles.RemoveAll(rel => heldFiles.Contains(rel, StringComparer.OrdinalIgnoreCase));
        plan.DeleteDirs.RemoveAll(rel => heldDirs.Contains(rel, StringComparer.OrdinalIgnoreCase));
        NoteHeld(heldFiles, heldDirs);
        // The count covers held folders and files as given, not the files under those folders.
        VanishedNotDeletedHere = heldFiles.Count + heldDirs.Count;
    }

    private void DeleteAnnounced(string rel)
    {
        if (_deletedHere.TryRemove(rel, out _)) _dirty = true;
        // Announcing a folder's delete also clears pending deletes for every name under it.
        foreach (var k in _deletedHere.Keys.Where(k => InPlaceNames.IsUnder(k, rel)).ToList())
        {
            if (_deletedHere.TryRemove(k, out _)) _dirty = true;
        }
    }

    private void ForgetMovedBack(IReadOnlyDictionary<string, DiskEntry> disk)
    {
        var now = DateTime.UtcNow;
        foreach (var kv in _movedOut.ToList())
        {
            // A record younger than the grace period is kept even if the name is on disk, so a
            // move in progress is not mistaken for a move back.
            if (now - kv.Value.Utc < _opt.MovedBackGrace) continue;
            if (!disk.ContainsKey(kv.Key)) continue;
            if (_movedOut.TryRemove(kv.Key, out _))
            {
                _dirty = true;
                FloSyncLog.WriteInfo($"[FloSync] placeholders: '{kv.Key}' is back in its place on this PC; it is no longer held as moved out.");
            }
        }
    }

    private void LoadMoveRecords(InPlaceSavedState st)
    {
        LoadFollows(st);
        foreach (var m in st.MovedOut) _movedOut[InPlaceNames.Normalize(m.Path)] = m;
        foreach (var d in st.DeletedHere) _deletedHere[InPlaceNames.Normalize(d.Path)] = d;
    }

    private void SaveMoveRecords(InPlaceSavedState st)
    {
        SaveFollows(st);
        st.MovedOut = _movedOut.Values.OrderBy(m => m.Path, StringComparer.OrdinalIgnoreCase).ToList();
        st.DeletedHere = _deletedHere.Values.OrderBy(d => d.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public int OrphanFiles => _orphanFiles;
    public IReadOnlyList<string> OrphanFolders => _orphanFolders;
    public IReadOnlyList<string> UnknownFolders => _unknownTops;

    /// <summary>Since when passes have been failing without a single success, or null while they succeed.</summary>
    public DateTime? NotSyncingSinceUtc => _failingSinceUtc;

    /// <summary>How many placeholders the last pass found with no file behind them here.</summary>
    public int NoCopyBehindFiles => _noCopyBehind;

    private void NoteNoCopyBehind(IReadOnlyCollection<string> rels)
    {
        _noCopyBehind = rels.Count;
        if (rels.Count > 0)
            ProblemOnce($"{rels.Count} placeholder(s) were made for another path and have no file behind them here (first '{rels.First()}'); they are kept as they are.");
    }

    private void NotePassFailed()
    {
        // Keeps the time of the first failure; later failures do not move it.
        _failingSinceUtc ??= DateTime.UtcNow;
    }

    private void NotePassDone()
    {
        _failingSinceUtc = null;
    }

    /// <summary>
    /// Browsing Syncthing's global listing at once fails for the whole request when it contains a
    /// file whose folder is not there ("could not find child"). Then the top level is read and each
    /// folder under it is browsed on its own; every folder that cannot be listed is reported as unknown.
    /// </summary>
    private async Task<Dictionary<string, GlobalEntry>?> BrowseGlobalSafeAsync(HashSet<string> unknown, CancellationToken ct)
    {
        try
        {
            var whole = await _api.BrowseGlobalAsync(_folderId, prefix: null, levels: -1, ct).ConfigureAwait(false);
            return whole is null ? null : NoteOrphans(InPlaceNames.ParseGlobal(whole), unknown);
        }
        catch (SyncthingApiException ex) when (IsOrphanBrowseError(ex))
        {
            var orphanTop = OrphanTopOf(ex.Body);
            if (orphanTop is not null) unknown.Add(orphanTop);
        }

        // Reached only after the full browse threw the orphan error; levels 0 lists just the top
        // level, so one broken folder cannot fail the rest.
        var top = await _api.BrowseGlobalAsync(_folderId, prefix: null, levels: 0, ct).ConfigureAwait(false);
        if (top is null) return null;
        var global = InPlaceNames.ParseGlobal(top);
        var dirs = global.Values.Where(g => g.IsDirectory).Select(g => g.Rel).ToList();
        foreach (var dir in dirs)
        {
            try
            {
                var one = await _api.BrowseGlobalAsync(_folderId, InPlaceNames.ToApiPath(dir), levels: -1, ct).ConfigureAwait(false);
                if (one is null) { unknown.Add(dir); continue; }
                foreach (var kv in InPlaceNames.ParseGlobal(one))
                    global[dir + "\\" + kv.Key] = kv.Value with { Rel = dir + "\\" + kv.Key };
            }
            catch (SyncthingApiException ex) when (IsOrphanBrowseError(ex))
            {
                // An orphan error inside one top folder marks only that folder unknown; any other
                // failure still propagates to the caller.
                unknown.Add(dir);
            }
        }
        return NoteOrphans(global, unknown);
    }

    internal static string? OrphanTopOf(string? body)
    {
        // Takes the first path segment of the quoted path, so "a/b/c.txt" in the body gives "a"; a
        // body without that pattern gives null and nothing is added to unknown.
        var m = System.Text.RegularExpressions.Regex.Match(body ?? "", "for path '([^']+)'");
        if (!m.Success) return null;
        var parts = m.Groups[1].Value.Replace('/', Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
        // A quoted path that starts with a separator yields an empty first part, which is treated
        // as no usable top.
        return parts[0].Length == 0 ? null : parts[0];
    }

    /// <summary>
    /// Both conditions must hold: a matching status alone is not enough, the body must also carry
    /// the "could not find child" text before the browse is retried folder by folder.
    /// </summary>
    internal static bool IsOrphanBrowseError(SyncthingApiException ex)
        => ex.StatusCode == (System.Net.HttpStatusCode?)FolderConversionsPerPass
            && (ex.Body ?? "").Contains("could not find child", StringComparison.OrdinalIgnoreCase);

    private Dictionary<string, GlobalEntry> NoteOrphans(Dictionary<string, GlobalEntry> global, HashSet<string> unknown)
    {
        var orphanDirs = global.Values.Where(g => g.Orphan && g.IsDirectory).Select(g => g.Rel).ToList();
        _orphanFiles = global.Values.Count(g => g.Orphan && !g.IsDirectory);
        // Unknown folders not already in the listing count as leftover roots too, so a folder that
        // could not be browsed still shows up in the report.
        orphanDirs.AddRange(unknown.Where(u => !global.ContainsKey(u)));
        // Only the roots, so each leftover folder is listed once instead of every folder under it.
        _orphanFolders = orphanDirs
            .Where(d => !orphanDirs.Any(o => InPlaceNames.IsUnder(d, o)))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
        _unknownTops = unknown.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
        if (_orphanFiles > 0 || unknown.Count > 0)
            ProblemOnce($"{_orphanFiles} file(s) are under a folder that was deleted elsewhere and {unknown.Count} folder(s) could not be listed; they are kept as they are until Repair.");
        return global;
    }
}
