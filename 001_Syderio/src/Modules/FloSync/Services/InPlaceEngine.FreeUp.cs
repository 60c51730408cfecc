using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class InPlaceEngine : IDisposable
{
    // ---- lifecycle

    /// <summary>Reads one byte of a file on another thread, and stops waiting when ct is cancelled.</summary>
    private static async Task<bool> ReadOnceAsync(string abs, CancellationToken ct)
    {
        // The read runs with CancellationToken.None. A cancel only stops the wait (below), never
        // the open or read that makes Windows hydrate the file.
        Task<bool> read = Task.Run(() =>
        {
            using FileStream input = new FileStream(abs, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            byte[] one = new byte[1];
            // Reading one byte is enough to trigger hydration. An empty file returns without
            // throwing because throwOnEndOfStream is false.
            input.ReadAtLeast(one, 1, throwOnEndOfStream: false);
            return true;
        }, CancellationToken.None);
        try
        {
            // WaitAsync stops waiting when the cancel is used, while the read itself may still be
            // running in the background.
            return await read.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Asks until the answer is "yes" or the wait has lasted too long, polling every
    /// pollMs milliseconds. A check that throws counts as "no".</summary>
    private static Task<bool> WaitForAsync(Func<bool> check, TimeSpan limit, CancellationToken ct, int pollMs = 100)
        => WaitForAsync(() => Task.FromResult(check()), limit, ct, pollMs);
    private static async Task<bool> WaitForAsync(Func<Task<bool>> check, TimeSpan limit, CancellationToken ct, int pollMs = 100)
    {
        // The check always runs at least once, even with a zero limit. The last check can happen
        // up to one poll after the deadline.
        DateTime until = DateTime.UtcNow + limit;
        while (true)
        {
            bool ok = false;
            try { ok = await check().ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
            if (ok) return true;
            if (DateTime.UtcNow >= until) return false;
            // Task.Delay throws when ct is cancelled, so a cancel ends the loop even while check
            // keeps returning false.
            await Task.Delay(pollMs, ct).ConfigureAwait(false);
        }
    }

    // ---- hydration provider

    internal async Task<Stream?> OpenStreamAsync(string relativePath, long offset, long length, CancellationToken ct)
    {
        string rel;
        try { rel = InPlaceNames.Normalize(CloudFilesRoot.NormalizeRelative(relativePath, allowEmpty: false)); }
        catch (ArgumentException) { return null; }

        // An adopted file is not known to the local Syncthing, so its data comes from the PC
        // that has it.
        if (_adopt.TryGetValue(rel, out var src))
        {
            return OpenAdoptStream(rel, src, offset, length);
        }

        // The busy mark is set before the request. Ownership passes to the TrackingStream only
        // when handedOver becomes true.
        BusyAdd(rel);
        bool handedOver = false;
        try
        {
            Interlocked.Increment(ref _streamRequests);
            _streamLog.Enqueue(rel);
            var listener = _api;
            var folderId = _folderId;
            var serve = rel;
            // A file that the last pass did not see in the global list may belong to another
            // office: ForeignSource can name the Syncthing that serves it instead.
            if (ForeignSource is not null && _lastGlobal is { } gl && !gl.ContainsKey(rel))
            {
                _known.TryGetValue(rel, out KnownPlaceholder? freeHere);
                // A size of -1 tells ForeignSource that no size is known for this path.
                var from = ForeignSource(rel, freeHere?.Size ?? -1L);
                if (from is not null) { listener = from.Value.Api; folderId = from.Value.FolderId; serve = from.Value.Identity; }
            }
            // A length of 0 or less asks for everything from offset to the end.
            FloSyncStreamResponse resp = await listener.OpenFloSyncStreamAsync(
                folderId, InPlaceNames.ToApiPath(serve), offset, length <= 0 ? (long?)null : length,
                _opt.OpenTimeout, ct).ConfigureAwait(false);

            // Both 404 and 409 also trigger Poke so the placeholder is rechecked. Other failures
            // only log.
            if (resp.Status != 200)
            {
                FloSyncLog.WriteWarn($"[FloSync] placeholders: no data for '{rel}' ({resp.Status} {resp.Error}).");
                // The data is not here or the file has changed: the next pass looks at the
                // placeholder again.
                if (resp.Status == 404 || resp.Status == 409) Poke();
                resp.Dispose();
                return null;
            }

            _known.TryGetValue(rel, out KnownPlaceholder? placeholder);
            // The file changed since the placeholder was made: the placeholder's size is then
            // wrong and Windows would cut this content to that size; asking again gets the new one.
            if (placeholder is not null && resp.FileSize >= 0 && resp.FileSize != placeholder.Size)
            {
                FloSyncLog.WriteWarn($"[FloSync] placeholders: '{rel}' changed since the placeholder was made (placeholder {placeholder.Size}, now {resp.FileSize}); try again in a moment.");
                Poke();
                resp.Dispose();
                return null;
            }
            // A short reply (the body cut off) is answered with an error, not with padding:
            // the rest would be invented. The read fails instead and is tried again.
            if (length > 0 && resp.ContentLength >= 0 && resp.ContentLength < length)
            {
                FloSyncLog.WriteWarn($"[FloSync] placeholders: the stream for '{rel}' is shorter than asked ({resp.ContentLength} of {length}).");
                resp.Dispose();
                return null;
            }
            // A total of -1 means the size is unknown. The check in OnStreamEnded then never
            // passes, so such a file is never promoted.
            long total = resp.FileSize >= 0 ? resp.FileSize : placeholder?.Size ?? -1;
            handedOver = true;
            return new TrackingStream(resp,
                counted => Interlocked.Add(ref _streamedBytes, counted),
                delivered => OnStreamEnded(rel, offset, delivered, total));
        }
        catch (OperationCanceledException)
        {
            FloSyncLog.WriteWarn($"[FloSync] placeholders: '{rel}' did not arrive in time (no PC that has it reachable?).");
            return null;
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn($"[FloSync] placeholders: could not fetch '{rel}': {ex.Message}");
            return null;
        }
        finally
        {
            // On success the reply holds the busy mark until its end (OnStreamEnded); it is
            // dropped here only if nothing was handed over.
            if (!handedOver) BusyRemove(rel);
        }
    }

    /// <summary>
    /// Promotion needs offset plus delivered bytes to reach the total. For example, offset 1000
    /// with 3096 delivered of 4096 promotes, because the tail was read last. Offset 0 with 2048 of
    /// 4096 does not.
    /// </summary>
    private void OnStreamEnded(string rel, long offset, long delivered, long total)
    {
        BusyRemove(rel);
        Poke();
        // Each open stream holds its own busy mark. If another reader of the same file is still
        // active, the mark remains after this one is removed, and only the last reader to finish
        // may promote the file.
        if (_busy.ContainsKey(rel)) return;
        // The whole file has been read: it is made an ordinary local file again in the background.
        if (total >= 0 && offset + delivered >= total && !_disposed)
            _ = Task.Run(() => PromoteAfterStreamAsync(rel));
    }

    /// <summary>Gives a freshly hydrated file back to Windows as an ordinary file. Waits up to ten
    /// seconds for it to show as hydrated; if the file is gone, busy, moving or held back by a
    /// pause, nothing is done here.</summary>
    private async Task PromoteAfterStreamAsync(string rel)
    {
        try
        {
            // _lifeCts is cancelled in Dispose, which ends this background task quietly.
            var ct = _lifeCts.Token;
            string abs = Path.Combine(_folder, rel);
            // Polling every 40 ms for up to ten seconds. A false result, a missing file or a new
            // reader all leave the file for the next pass.
            if (!await WaitForAsync(() => _root is not null
                                          && _root.GetState(rel) == PlaceholderState.Hydrated,
                        TimeSpan.FromSeconds(10), ct, 40).ConfigureAwait(false)
                || !File.Exists(abs)
                || _busy.ContainsKey(rel))
            {
                return;
            }
            // Moved or renamed while the data was coming in: the task that moved it takes care of it.
            if (IsMovingOut(rel)) return;
            // A file is not put back as an ordinary file while the pause holds it back.
            if (PauseKeepsBack(rel, null, null)) return;
            RemoveKnown(rel);
            if (!Ticks) TryRevert(rel);
            // It is wanted from now on, so it stays on this PC.
            Want(rel);
            await ApplyWantedAsync(ct).ConfigureAwait(false);
            // Syncthing rescans the file in case it changed while it was streamed.
            await _api.ScanAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            FloSyncLog.WriteInfo($"[FloSync] placeholders: '{rel}' is taken by the next pass ({ex.Message}).");
        }
    }

    // ---- free up space

    public async Task<InPlaceFreeUpResult> FreeUpSpaceAsync(string relativePath, CancellationToken ct)
    {
        if (_root is null) throw new InvalidOperationException("call Start first");
        string rel;
        try { rel = InPlaceNames.Normalize(CloudFilesRoot.NormalizeRelative(relativePath, allowEmpty: false)); }
        catch (ArgumentException ex) { return InPlaceFreeUpResult.No(ex.Message); }
        string abs = Path.Combine(_folder, rel);
        FreeUpCheck check = await CheckFreeUpAsync(rel, abs, ct).ConfigureAwait(false);
        if (check.Refusal is not null) return check.Refusal;
        long size = check.Size;
        DateTime mtime = check.ModUtc;

        // The busy mark keeps OpenStreamAsync callers and CheckFreeUpAsync from treating this file
        // as free while it is being turned into a placeholder.
        BusyAdd(rel);
        try
        {
            // The order matters. The file is marked as freeing and unwanted, and the state is
            // saved before Syncthing is told. A stop at any point after this leaves an entry that
            // RetryFreeingAsync picks up.
            SetFreeing(rel);
            Unwant(rel);
            SaveState();
            await ApplyWantedAsync(ct).ConfigureAwait(false);
            // Syncthing has to let go of the local copy first (it shows as ignored); while
            // streaming is paused that is not waited for.
            bool released = await WaitForAsync(async () =>
            {
                var local = (await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false))?["local"] as JsonObject;
                // While streaming is paused, a local copy that is not ignored still counts as
                // released, because the result is PausedRelease itself. Otherwise only "ignored"
                // or no local record at all ends the wait.
                if (local is not null && !(local["ignored"]?.GetValue<bool>() ?? false)) return PausedRelease;
                return true;
            }, _opt.FreeUpWait, ct, 250).ConfigureAwait(false);
            if (!released)
            {
                await UndoFreeAsync(rel, ct).ConfigureAwait(false);
                return InPlaceFreeUpResult.No("Syncthing did not release the file in time.");
            }
            if (PausedRelease && !await PausedStreamWorksAsync(rel, ct).ConfigureAwait(false))
            {
                await UndoFreeAsync(rel, ct).ConfigureAwait(false);
                return InPlaceFreeUpResult.Later("Free up space waits until the pause ends.");
            }
            var now = new FileInfo(abs);
            // The file must still match the size and time taken by CheckFreeUpAsync. Any write
            // since then undoes the free-up instead of discarding the new data.
            if (!now.Exists || now.Length != size || !InPlaceNames.SameTime(now.LastWriteTimeUtc, mtime))
            {
                await UndoFreeAsync(rel, ct).ConfigureAwait(false);
                return InPlaceFreeUpResult.No("The file changed while it was being freed up.");
            }
            if (UnderPinnedFolder(rel))
            {
                await UndoFreeAsync(rel, ct).ConfigureAwait(false);
                return InPlaceFreeUpResult.No(KeptOnDeviceText);
            }
            try
            {
                MakePlaceholderWithoutData(rel, abs, size, mtime);
            }
            catch (Exception ex)
            {
                if (UnderPinnedFolder(rel))
                {
                    await UndoFreeAsync(rel, ct).ConfigureAwait(false);
                    return InPlaceFreeUpResult.No(KeptOnDeviceText);
                }
                // The file stays marked as being freed, so a later pass tries it again.
                FloSyncLog.WriteInfo($"[FloSync] placeholders: '{rel}' could not be freed up yet ({ex.Message}); it is tried again.");
                // The freeing mark is deliberately kept here, unlike the other exits, so the next
                // pass retries this file.
                return InPlaceFreeUpResult.No("The file is open in a program. Close it and try again.");
            }
            ClearFreeing(rel);
            var after = new FileInfo(abs);
            SetKnown(rel, after.Length, after.LastWriteTimeUtc);
            if (PausedRelease) NoteTurnedBack(rel);
            SaveState();
            return InPlaceFreeUpResult.Done;
        }
        finally
        {
            BusyRemove(rel);
        }
    }

    internal bool UnderPinnedFolder(string rel)
    {
        // A file inside a folder that is always kept on this device stays. Each folder from the
        // file's own up to the sync folder is checked by its attributes.
        try
        {
            // The trailing separator is trimmed so the length comparison and the check for a
            // separator after the prefix line up. For example, "C:\Sync\" becomes "C:\Sync", and
            // "C:\Sync\a" passes while "C:\Syncer" does not.
            string folder = Path.GetFullPath(_folder).TrimEnd('\\');
            for (string? dir = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(folder, rel)));
                 dir is not null && (dir.Equals(folder, StringComparison.OrdinalIgnoreCase)
                                     || (dir.Length > folder.Length
                                         && dir.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                                         && (dir.Length == folder.Length || dir[folder.Length] == '\\') ));
                 dir = Path.GetDirectoryName(dir))
            {
                if (InPlacePins.FromAttributes(File.GetAttributes(dir)) == PinState.Pinned) return true;
                // The sync folder itself is the last directory checked. The loop never walks above
                // it.
                if (dir.Length == folder.Length) break;
            }
        }
        catch { }
        // Any error while reading attributes counts as not pinned.
        return false;
    }

    private async Task<FreeUpCheck> CheckFreeUpAsync(string rel, string abs, CancellationToken ct)
    {
        if (_root is null) throw new InvalidOperationException("call Start first");
        if (!File.Exists(abs))
            return new FreeUpCheck(InPlaceFreeUpResult.No("The file is not on this PC."), 0, default);
        if (_root.GetState(rel) == PlaceholderState.Placeholder)
            return new FreeUpCheck(InPlaceFreeUpResult.No("The file is already online only."), 0, default);
        if (_busy.ContainsKey(rel))
            return new FreeUpCheck(InPlaceFreeUpResult.No("The file is being fetched right now."), 0, default);
        if (_freeing.ContainsKey(rel))
            return new FreeUpCheck(InPlaceFreeUpResult.No("The file is already being freed up."), 0, default);
        if (UnderPinnedFolder(rel))
            return new FreeUpCheck(InPlaceFreeUpResult.No(KeptOnDeviceText), 0, default);

        JsonObject? info;
        try
        {
            info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return new FreeUpCheck(InPlaceFreeUpResult.Later("Syncthing did not answer (" + ex.Message + ")."), 0, default);
        }
        var local = info?["local"] as JsonObject;
        var global = info?["global"] as JsonObject;
        if (local is null || global is null)
            return new FreeUpCheck(InPlaceFreeUpResult.Later("Syncthing does not know this file yet."), 0, default);
        if ((local["deleted"]?.GetValue<bool>() ?? false) || (local["ignored"]?.GetValue<bool>() ?? false)
            || (local["invalid"]?.GetValue<bool>() ?? false) || (global["deleted"]?.GetValue<bool>() ?? false))
            return new FreeUpCheck(InPlaceFreeUpResult.No("The file is not held by this PC."), 0, default);
        // The version vectors are compared by their JSON text, so any difference in text,
        // including order, counts as unsynced.
        if (local["version"]?.ToJsonString() != global["version"]?.ToJsonString())
            return new FreeUpCheck(InPlaceFreeUpResult.Later("The file has changes that are not synced yet."), 0, default);

        // Copies that are only in a temporary file do not count as holding the version, and
        // entries without an id are dropped.
        var holders = (info?["availability"] as JsonArray)?.OfType<JsonObject>()
            .Where(f => f["fromTemporary"]?.GetValue<bool>() != true)
            .Select(f => f["id"]?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList() ?? new();
        // When the options name the PCs that keep every file, one of them must have this
        // version; otherwise any other PC that has it will do.
        IReadOnlyCollection<string>? keepers = null;
        // A provider that throws yields an empty list, not null. No holder can match it, so the
        // file waits (Later) rather than falling back to "any PC will do".
        try { keepers = _opt.FreeUpHolders?.Invoke(); }
        catch { keepers = new List<string>(); }

        // With keepers null, any holder counts. With keepers set, even an empty set, a holder must
        // be one of them, compared without case.
        if (!(keepers is null
                ? holders.Count > 0
                : holders.Any(id => keepers.Contains(id, StringComparer.OrdinalIgnoreCase))))
            return new FreeUpCheck(InPlaceFreeUpResult.Later(keepers is null
                ? "No other PC has this file yet, so it cannot be freed up."
                : "No PC that keeps every file is connected with this version yet, so it cannot be freed up."), 0, default);

        var fi = new FileInfo(abs);
        long size = fi.Length;
        DateTime mtime = fi.LastWriteTimeUtc;
        if ((local["size"]?.GetValue<long>() ?? -1L) != size)
            return new FreeUpCheck(InPlaceFreeUpResult.Later("The file has changes that are not synced yet."), 0, default);
        if (PausedRelease && !SameAsLocalRecord(local, size, mtime))
            return new FreeUpCheck(InPlaceFreeUpResult.Later("The file has changes that are not synced yet."), 0, default);
        return new FreeUpCheck(null, size, mtime);
    }

    /// <summary>Whether Syncthing's local record has this size and modification time.</summary>
    private static bool SameAsLocalRecord(JsonObject lo, long size, DateTime mtime)
    {
        if ((lo["size"]?.GetValue<long>() ?? -1) != size) return false;
        try
        {
            string? iso = lo["modified"]?.GetValue<string>();
            return iso is not null && InPlaceNames.SameTime(InPlaceNames.ParseTime(iso), mtime);
        }
        catch { return false; }
    }

    public async Task<(int Freed, int Refused, string? FirstReason)> FreeUpFolderAsync(string relativeFolder, CancellationToken ct)
    {
        // An empty folder path means the whole sync folder. The keys are copied to a list because
        // FreeUpSpaceAsync changes _wanted while the loop runs.
        string rel = InPlaceNames.Normalize(relativeFolder);
        int freed = 0, refused = 0;
        string? first = null;
        foreach (string k in _wanted.Keys.Where(k => rel.Length == 0 || InPlaceNames.IsUnder(k, rel))
                                          .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList())
        {
            var r = await FreeUpSpaceAsync(k, ct).ConfigureAwait(false);
            if (r.Ok) freed++; else { refused++; first ??= r.Reason; }
        }
        return (freed, refused, first);
    }

    private void MakePlaceholderWithoutData(string rel, string abs, long size, DateTime modUtc)
    {
        const int PinUnspecified = 0, PinPinned = 1;
        if (_root is null) throw new InvalidOperationException("not started");
        NoteSelfTouched(abs);
        // The file is still a regular one: converting it makes it a placeholder without data.
        if (_root.GetState(rel) == PlaceholderState.NotPlaceholder)
        {
            // A plain file is converted and dehydrated in one step, with up to three dehydrate
            // attempts.
            CloudFilesInPlace.ConvertToPlaceholder(abs, rel, dehydrate: true, attempts: 3);
            return;
        }
        if (!Ticks)
        {
            _root.Dehydrate(rel);
            return;
        }
        // Already a placeholder: a pin is given up first, then it is dehydrated only if the
        // file is still the same.
        if (CloudFilesInSync.Read(abs).Pin == PinPinned)
        {
            // A pinned placeholder is unpinned first. Otherwise dehydrating it would conflict with
            // the pin.
            CloudFilesInSync.SetPin(abs, PinUnspecified, recurse: false, out _);
        }
        // Dehydration happens only if the size and time still match. A Changed outcome becomes an
        // IOException, so callers keep or undo the free-up rather than lose new data.
        var result = CloudFilesInSync.UpdateHeldIfUnchanged(abs, rel, size, modUtc, dehydrate: true, out var hr);
        if (result == CloudFilesInSync.Outcome.Done)
        {
            return;
        }
        if (result == CloudFilesInSync.Outcome.Changed)
            throw new IOException("the file changed");
        throw new CloudFilesException("CfUpdatePlaceholder (free up)", hr);
    }

    private async Task UndoFreeAsync(string rel, CancellationToken ct)
    {
        Want(rel);
        ClearFreeing(rel);
        SaveState();
        // Failing to reapply the wishes is ignored here. The saved state is applied again by a
        // later pass.
        try { await ApplyWantedAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
    }

    /// <summary>
    /// Goes on with files whose free-up was started earlier and is not done yet, one try for each
    /// per pass; a file that fails or still waits is left for the next pass.
    /// </summary>
    private async Task RetryFreeingAsync(DiskWalk walk, Dictionary<string, GlobalEntry> global, CancellationToken ct)
    {
        // The keys are snapshotted because entries are cleared while iterating.
        var freeing = _freeing.Keys.ToList();
        foreach (string rel in freeing)
        {
            ct.ThrowIfCancellationRequested();
            if (_busy.ContainsKey(rel)) continue;                     // being fetched right now
            // A new wish for this file takes over.
            if (_wanted.ContainsKey(rel)) { ClearFreeing(rel); continue; }
            if (InPlaceNames.IsUnderAny(rel, walk.Unlisted)) continue; // the listing is not trusted just now
            if (!walk.Entries.TryGetValue(rel, out DiskEntry? ours))
            {
                ClearFreeing(rel);                                    // already gone: nothing left to do there
                continue;
            }
            // A file that is already a stub on disk only needs its record brought up to date.
            if (ours.Kind == DiskKind.Stub) { ClearFreeing(rel); SetKnown(rel, ours.Length, ours.ModifiedUtc); continue; }
            try
            {
                // A folder above it is now always kept on this device: the free-up is undone.
                if (UnderPinnedFolder(rel)) { await UndoFreeAsync(rel, ct).ConfigureAwait(false); continue; }
                // The disk entry must match the global size and time. A missing global entry also
                // undoes the free-up.
                if (!global.TryGetValue(rel, out GlobalEntry? g) || ours.Length != g.Size
                    || !InPlaceNames.SameTime(ours.ModifiedUtc, g.ModifiedUtc))
                {
                    await UndoFreeAsync(rel, ct).ConfigureAwait(false); continue;   // something changed under it: new wish
                }
                JsonObject? info1 = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
                var lo1 = info1?["local"] as JsonObject;
                // Outside a pause, a local record that is not ignored means Syncthing still holds
                // the file, so the file is skipped this pass and nothing is undone.
                if (lo1 is not null && lo1["ignored"]?.GetValue<bool>() != true && !PausedRelease) continue;   // not released yet
                // While streaming is paused, the local copy must still match Syncthing's record,
                // or the free-up is undone.
                if (PausedRelease && lo1 is not null && lo1["ignored"]?.GetValue<bool>() != true)
                {
                    if (!SameAsLocalRecord(lo1, ours.Length, ours.ModifiedUtc))
                    { await UndoFreeAsync(rel, ct).ConfigureAwait(false); continue; }
                }
                if (PausedRelease && lo1 is not null && lo1["ignored"]?.GetValue<bool>() != true && !await PausedStreamWorksAsync(rel, ct).ConfigureAwait(false)) continue;
                MakePlaceholderWithoutData(rel, Path.Combine(_folder, rel), ours.Length, ours.ModifiedUtc);
                ClearFreeing(rel);
                if (PausedRelease) NoteTurnedBack(rel);
                var fi1f = new FileInfo(Path.Combine(_folder, rel));
                SetKnown(rel, fi1f.Length, fi1f.LastWriteTimeUtc);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                FloSyncLog.WriteInfo($"[FloSync] placeholders: '{rel}' is still not freed up ({ex.Message}).");
            }
        }
    }

    // ---- fetch from Explorer ("Double click")

    /// <summary>
    /// Gets a file onto this PC once by reading from its placeholder, which makes Windows hydrate
    /// it; gives up after FetchTimeout plus ten seconds. A file that is not a placeholder is left
    /// as it is.
    /// </summary>
    public async Task<bool> KeepOnThisPcAsync(string relativePath, CancellationToken ct)
    {
        if (_root is null) throw new InvalidOperationException("call Start first");
        string rel = InPlaceNames.Normalize(CloudFilesRoot.NormalizeRelative(relativePath, allowEmpty: false));
        string abs = Path.Combine(_folder, rel);
        if (!File.Exists(abs)) return false;
        // Already a real file: nothing to fetch.
        if (!IsStub(rel)) return true;
        using var _pressCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _pressCts.CancelAfter(_opt.FetchTimeout + TimeSpan.FromSeconds(10));
        // A cancel caused only by the timeout becomes false. A cancel from the caller's ct is
        // rethrown.
        try { return await ReadOnceAsync(abs, _pressCts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    // ---- stop / dispose

    public void Dispose()
    {
        // Dispose runs only once. Every step below is guarded on its own, so one failure does not
        // skip the rest.
        if (_disposed) return;
        _disposed = true;
        try { _lifeCts.Cancel(); } catch { }
        try { _loopCts?.Cancel(); } catch { }
        try { if (_watcher is not null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); } } catch { }
        // The loop and the rename tasks are given time to finish before folders are reverted and
        // the root is disposed under them.
        try { _loop?.Wait(TimeSpan.FromSeconds(10)); } catch { }
        try { Task.WaitAll(_renames.Values.ToArray(), TimeSpan.FromSeconds(5)); } catch { }
        // Folders made into placeholders are turned back before the root is let go, unless the
        // folder is a sync root that Explorer knows, where they stay.
        try { if (_root is not null && !_folderGuard) RevertFolderPlaceholders(TimeSpan.FromSeconds(15)); } catch { }
        try { _root?.Dispose(); } catch { }
        // The state is marked dirty so this final save always writes.
        try { _dirty = true; SaveState(); } catch { }
        try { _loopCts?.Dispose(); } catch { }
    }

    // ---- stats

    /// <summary>How many folders have been made into placeholders since start.</summary>
    public long FolderPlaceholdersMade => Interlocked.Read(ref _folderPlaceholdersMade);

    /// <summary>True while folders in the sync folder are made into placeholders (see
    /// DecideFolderGuard).</summary>
    public bool FolderGuard => _folderGuard;

    /// <summary>
    /// Folders are made into placeholders only when moves are followed and the setting allows it;
    /// without a setting, only when Explorer knows the folder as a sync root.
    /// </summary>
    private void DecideFolderGuard()
    {
        bool known = false;
        try { known = SyncRootShell.ExplorerKnows(_folder); }
        catch { }
        // Folder placeholders need move notification. An unset option falls back to whether
        // Explorer knows the folder as a sync root, and an error in that check counts as not
        // known.
        _folderGuard = _opt.NotifyMoves && _opt.FoldersAsPlaceholders.GetValueOrDefault(known);
        if (_opt.NotifyMoves && !_folderGuard)
            FloSyncLog.WriteInfo("[FloSync] placeholders: " + _folder + " is not known to Explorer as a sync root, so its folders stay ordinary folders (a Delete in Explorer must always work there). A folder moved out of it is followed as before.");
    }

    private int MakeFoldersPlaceholders(DiskWalk walk, IEnumerable<string> madeNow)
    {
        // Only while the guard allows it (see _folderGuard), not on an incomplete walk and not
        // while every file is kept on this device.
        if (!_folderGuard || _root is null || walk.Incomplete || KeepAllNow) return 0;
        // The plain folders on disk, plus the ones made in this pass.
        var candidates = new HashSet<string>(walk.PlainDirs, StringComparer.OrdinalIgnoreCase);
        foreach (var m in madeNow) candidates.Add(InPlaceNames.Normalize(m));
        int n = 0;
        bool more = false;
        string? firstFailure = null;
        int failed = 0;
        var convertedPaths = new List<string>();
        // Folders are ordered by depth, so a parent is converted before its children. For example,
        // "a" comes before "a\b".
        foreach (string rel in candidates.OrderBy(r => r.Count(c => c == '\\')).ThenBy(r => r, StringComparer.OrdinalIgnoreCase))
        {
            if (rel.Length == 0 || InPlaceNames.IsInternal(rel) || InPlaceNames.IsSiteIgnored(rel, _opt.SitePatterns)
                || walk.Unlisted.Any(u => string.Equals(u, rel, StringComparison.OrdinalIgnoreCase) || InPlaceNames.IsUnder(rel, u)))
                continue;
            // Bounded per pass; the rest are done by the next pass.
            if (n >= FolderConversionsPerPass) { more = true; break; }
            string abs = Path.Combine(_folder, rel);
            try
            {
                if (!Directory.Exists(abs)) continue;
                // Links and junctions are skipped, so the conversion never reaches outside the
                // sync folder.
                if ((File.GetAttributes(abs) & FileAttributes.ReparsePoint) != 0) continue;   // a link is not followed inside a sync root
                CloudFilesInSync.ConvertFolder(abs, rel, markInSync: false);
                NoteSelfTouched(abs);
                convertedPaths.Add(abs);
                n++;
                _folderConvertLogged.TryRemove(rel, out _);
            }
            catch (Exception ex)
            {
                failed++;
                // A failure is logged only the first time for each folder. A later success removes
                // the entry so a new failure is logged again.
                if (_folderConvertLogged.TryAdd(rel, 0))
                    firstFailure ??= $"'{rel}' ({ex.Message})";
            }
        }
        if (n > 0) Interlocked.Add(ref _folderPlaceholdersMade, n);
        if (firstFailure is not null)
            FloSyncLog.WriteInfo($"[FloSync] placeholders: {failed} folder(s) could not be made ready for moves yet (first {firstFailure}). They are tried again. Nothing in them is changed.");
        if (convertedPaths.Count > 0)
            // Explorer is told about the folders that changed.
            SyncRootShell.NotifyItems(convertedPaths, 200);
        // More folders than one pass allows: the next pass is asked for at once.
        if (more) Poke();
        return n;
    }
}
