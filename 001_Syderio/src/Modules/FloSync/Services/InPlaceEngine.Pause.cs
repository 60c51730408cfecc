/*
 * Handles the pause mode of in-place placeholder syncing, plus folder repair and background pin
 * fetches. The pause end time is held as ticks in _pauseUntilTicks, read and written with
 * Volatile, and IsPaused trims it by PauseEdge. While paused, each pass calls PauseStepAsync:
 * files opened during the pause are recorded by PauseKeepsBack and NoteOpened, wanted files are
 * checked against Syncthing through LookAtHeldAsync, and files newer elsewhere are turned back to
 * online-only by TurnBackAsync. After the pause, SettleAsync and AgeOutTurnedBack drop settled
 * records and want again the files opened during the pause. Changes set _dirty, and
 * LoadPauseRecords and SavePauseRecords carry the records across saves.
 */
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class InPlaceEngine : IDisposable
{
    /// Makes the orphaned folders again where they are missing, wants them,
    /// and drops the known placeholders under them whose files are gone.
    /// Returns how many folders were created.
    public int RepairOrphans()
    {
        // Counts only folders that are actually created; a folder that already exists is still
        // wanted and cleaned of stale entries, but it is not counted.
        int repaired = 0;

        // Loops over a snapshot copy, so the loop never enumerates the live collection while other
        // code changes it.
        foreach (var dir in _orphanFolders.ToList())
        {
            // Each folder has its own try, so a failure on one folder logs a warning and the loop
            // goes on to the next folder.
            try
            {
                var disk = Path.Combine(_folder, dir);
                if (!Directory.Exists(disk))
                {
                    Directory.CreateDirectory(disk);
                    repaired++;
                }
                // WantDir is called whether or not the folder had to be created.
                WantDir(dir);

                // ToList fixes the selection first because RemoveKnown changes _known inside the
                // loop. Example: for dir "a", a known "a/x.txt" with no file on disk is removed,
                // while "a/y.txt" that still exists is kept.
                foreach (var stale in _known.Keys
                    .Where(k => InPlaceNames.IsUnder(k, dir)
                        && !File.Exists(Path.Combine(_folder, k)))
                    .ToList())
                {
                    RemoveKnown(stale);
                }

                FloSyncLog.WriteInfo(
                    $"[FloSync] placeholders: Repair made the folder '{dir}' again, so the files kept under it show again.");
            }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn(
                    $"[FloSync] placeholders: Repair could not make the folder '{dir}' again: {ex.Message}");
            }
        }
        // A single Poke follows all folders, even when none was repaired or the list was empty.
        Poke();

        return repaired;
    }

    /// When syncing is paused, until then; null when not paused.
    public DateTime? PauseUntilUtc
    {
        get
        {
            // A stored 0 means not paused; any other value comes back as a UTC DateTime.
            var ticks = Volatile.Read(ref _pauseUntilTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
        set
        {
            // DateTime.SpecifyKind only relabels the kind and does not convert the time, so a
            // local time passed in is taken as UTC unchanged.
            var ticks = value.HasValue
                ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc).Ticks
                : 0L;
            // Setting the same value again returns early, so no flag changes and no Poke happens.
            if (Volatile.Read(ref _pauseUntilTicks) == ticks)
            {
                return;
            }
            // The old state is read before the write so that the change from paused to not paused
            // can be detected below.
            var wasPaused = IsPaused;
            Volatile.Write(ref _pauseUntilTicks, ticks);
            // IsPaused now reads the new ticks, so a value already past, or within PauseEdge of
            // now, does not count as a new pause.
            if (IsPaused && !_pauseKeepCatchUp)
            {
                // A new pause keeps everything until a pass tells otherwise.
                _pauseKeepCatchUp = true;
                _dirty = true;
            }
            if (wasPaused && !IsPaused)
            {
                // The pause just ended: the time that turned-back files get
                // to wait for Syncthing starts now.
                _resumedSeenUtc = DateTime.UtcNow;
            }
            // This also runs when the pause is cleared or set to a time that has already ended.
            if (!IsPaused)
            {
                // The next pause asks for the paused stream again.
                _pauseStreamRefused = false;
            }
            Poke();
        }
    }

    /// True while the pause window, shortened by PauseEdge, still runs.
    public bool IsPaused
    {
        get
        {
            var ticks = Volatile.Read(ref _pauseUntilTicks);
            // The window ends PauseEdge before the stored time. Example: with a PauseEdge of 30
            // seconds and a pause until 12:00:00 UTC, IsPaused turns false at 11:59:30.
            return ticks != 0 && DateTime.UtcNow.Ticks < ticks - PauseEdge.Ticks;
        }
    }

    /// Syncing is paused, or files turned back during the pause are still
    /// waiting.
    private bool PauseShape => IsPaused || !_turnedBack.IsEmpty;

    /// What is waiting for syncing to carry on, as of the last pass.
    public (int Files, long Bytes) WaitingToSend => IsPaused
        ? (Volatile.Read(ref _waitFiles), Interlocked.Read(ref _waitBytes))
        : (0, 0);

    /// Files opened while syncing was paused that are still recorded.
    public IReadOnlyCollection<string> OpenedWhilePaused => _pauseOpened.Keys.ToArray();

    /// Files turned back to online-only while syncing was paused.
    public IReadOnlyCollection<string> TurnedBack => _turnedBack.Keys.ToArray();

    /// Pause records or retries that have not been settled yet.
    private bool PauseWorkWaiting =>
        !_pauseOpened.IsEmpty || !_turnedBack.IsEmpty
            || !_pauseOpenRetry.IsEmpty;

    /// The pause is over but its records are not settled yet.
    public bool PauseWorkLeft => !IsPaused && PauseWorkWaiting;

    /// Whether everything is being fetched because of a pause.
    public bool PauseKeepCatchUp => _pauseKeepCatchUp;

    /// Releases the turned-back names once they have waited longer than
    /// TurnedBackMaxAge after the pause ended.
    private void AgeOutTurnedBack()
    {
        // MinValue means no resume time has been recorded, so nothing can be aged yet.
        if (IsPaused || _turnedBack.IsEmpty || _resumedSeenUtc == DateTime.MinValue)
        {
            return;
        }
        // The wait must be strictly longer than TurnedBackMaxAge; at exactly the limit the names
        // stay.
        if (DateTime.UtcNow - _resumedSeenUtc <= TurnedBackMaxAge)
        {
            return;
        }
        var count = _turnedBack.Count;
        // All names are released together because they share the single resume time. The log
        // markers are cleared as well, so a later turn-back of the same name logs again.
        _turnedBack.Clear();
        _turnBackLogged.Clear();
        _dirty = true;
        FloSyncLog.WriteWarn(
            $"[FloSync] placeholders: {count} name(s) turned back while syncing was paused still waited for Syncthing an hour after the pause; "
            + "they are released now, so keep-all, pins and changes made here go on as usual.");
    }

    /// Ends the pause catch-up once the pause is over.
    internal void EndPauseKeepCatchUp()
    {
        // Does nothing during a pause, so the catch-up flag set by a new pause stays until it
        // ends.
        if (_pauseKeepCatchUp && !IsPaused)
        {
            _pauseKeepCatchUp = false;
            _dirty = true;
        }
    }

    /// Ends the pause catch-up once the pause is over and everything is
    /// kept anyway.
    private void NotePauseKeepCatchUp()
    {
        // Same as EndPauseKeepCatchUp, but it also requires _keepsEverything.
        if (_pauseKeepCatchUp && !IsPaused && _keepsEverything)
        {
            _pauseKeepCatchUp = false;
            _dirty = true;
        }
    }

    /// <summary>
    /// Null lists count as empty. Null entries and paths that OnDemandStateStore.IsUsablePath
    /// rejects are skipped. Keys are normalized, so two saved entries that normalize to the same
    /// path leave only the later one.
    /// </summary>
    private void LoadPauseRecords(InPlaceSavedState st)
    {
        foreach (var o in st.PauseOpened ?? new List<SavedPauseOpened>())
        {
            if (o != null && OnDemandStateStore.IsUsablePath(o.Path))
            {
                _pauseOpened[InPlaceNames.Normalize(o.Path)] = o;
            }
        }
        foreach (var t in st.TurnedBack ?? new List<SavedTurnedBack>())
        {
            if (t != null && OnDemandStateStore.IsUsablePath(t.Path))
            {
                _turnedBack[InPlaceNames.Normalize(t.Path)] = t;
            }
        }
        // A saved false or null leaves the current flag as it is; loading never clears it.
        if (st.PauseKeepCatchUp == true)
        {
            _pauseKeepCatchUp = true;
        }
    }

    private void SavePauseRecords(InPlaceSavedState st)
    {
        // Empty records are saved as null, and lists are sorted by path ignoring case, so the
        // saved order does not depend on dictionary order.
        st.PauseOpened = _pauseOpened.IsEmpty ? null
            : _pauseOpened.Values.OrderBy(o => o.Path, StringComparer.OrdinalIgnoreCase).ToList();
        st.TurnedBack = _turnedBack.IsEmpty ? null
            : _turnedBack.Values.OrderBy(t => t.Path, StringComparer.OrdinalIgnoreCase).ToList();
        // False is saved as null, which LoadPauseRecords reads as "leave unset".
        st.PauseKeepCatchUp = _pauseKeepCatchUp ? true : null;
    }

    /// Whether syncing should keep this file as it is for now: it was seen
    /// opened while syncing was paused, or it is found on disk during the
    /// pause (or is turned back) and gets recorded now.
    private bool PauseKeepsBack(
        string rel,
        IReadOnlyDictionary<string, DiskEntry>? disk,
        IReadOnlyDictionary<string, GlobalEntry>? global)
    {
        // Quick exit: when not paused and nothing is recorded, nothing can be held back.
        if (!IsPaused && _pauseOpened.IsEmpty && _turnedBack.IsEmpty)
        {
            return false;
        }
        // A file already recorded as opened stays held, during and after the pause, until
        // SettleAsync drops the record.
        if (_pauseOpened.ContainsKey(rel))
        {
            return true;
        }
        // After the pause, only turned-back files go on to be checked and recorded; all other
        // files are not held.
        if (!IsPaused && !_turnedBack.ContainsKey(rel))
        {
            return false;
        }

        // Not in the walk: read the file from disk.
        DiskEntry? current = null;
        // The walk entry is used when there is one; otherwise the file is read directly. An entry
        // built from FileInfo is taken as Hydrated with no pin. Any read error leaves current
        // null, so the file is not held.
        if (disk != null && disk.TryGetValue(rel, out var found))
        {
            current = found;
        }
        else
        {
            try
            {
                var info = new FileInfo(Path.Combine(_folder, rel));
                if (info.Exists)
                {
                    current = new DiskEntry(rel, false, info.Length, info.LastWriteTimeUtc,
                        DiskKind.Hydrated, false, PinState.None, false);
                }
            }
            catch
            {
            }
        }

        // Folders, stubs, partial files and other kinds are never held.
        if (current is null || current.IsDirectory
            || current.Kind is DiskKind.Stub or DiskKind.Partial or DiskKind.Other)
        {
            return false;
        }
        // An entry built from FileInfo is always Hydrated and passes this test. Only walk entries
        // of another kind that are neither known nor turned back are rejected here.
        if (!(current.Kind == DiskKind.Hydrated || _known.ContainsKey(rel) || _turnedBack.ContainsKey(rel)))
        {
            return false;
        }
        // Once the file is recorded, later calls return true at the early _pauseOpened check
        // without reading the disk.
        NoteOpened(rel, current, global);
        return true;
    }

    /// Records a file that was opened while syncing was paused, with its
    /// size and time and whether that was the version Syncthing offers.
    private void NoteOpened(string rel, DiskEntry d, IReadOnlyDictionary<string, GlobalEntry>? global)
    {
        // The first record wins: a file already recorded keeps its original size, time and
        // FromGlobal flag.
        if (_pauseOpened.ContainsKey(rel))
        {
            return;
        }
        global ??= _lastGlobal;
        // FromGlobal is true only when the global entry is a file with the same size and a time
        // that SameTime accepts. Example: disk 1000 bytes, global 1000 bytes with a matching time
        // gives true; global 1200 bytes gives false.
        var fromGlobal = global != null &&
            global.TryGetValue(rel, out var g) && !g.IsDirectory
            && g.Size == d.Length && InPlaceNames.SameTime(g.ModifiedUtc, d.ModifiedUtc);
        _pauseOpened[rel] = new SavedPauseOpened
        {
            Path = rel,
            Size = d.Length,
            ModUtc = d.ModifiedUtc,
            FromGlobal = fromGlobal,
            Utc = DateTime.UtcNow
        };
        _dirty = true;
        FloSyncLog.WriteInfo(
            $"[FloSync] placeholders: '{rel}' was opened while syncing is paused; it becomes a held file when the pause ends.");
    }

    /// A pass while syncing is paused: turns files changed on another
    /// computer back to online-only, and counts what waits for the pause to
    /// end. Returns whether anything was changed.
    private async Task<bool> PauseStepAsync(
        InPlacePlan plan,
        IReadOnlyDictionary<string, GlobalEntry> global,
        DiskWalk walk,
        CancellationToken ct)
    {
        // Runs only during a pause and on a complete walk; otherwise the waiting counts from the
        // last pass stay as they are.
        if (!IsPaused || walk.Incomplete)
        {
            return false;
        }
        var changed = false;
        // Each planned file delete, folder delete or rename counts as one waiting file with no
        // bytes.
        var files = plan.DeleteFiles.Count + plan.DeleteDirs.Count + plan.Renames.Count;
        long bytes = 0;
        // Collects the names handed to TurnBackAsync in this pass; retry entries not in this set
        // are dropped at the end.
        var nowSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var opened in _pauseOpened.ToList())
        {
            ct.ThrowIfCancellationRequested();
            var rel = opened.Key;
            // An opened file that is missing from the walk keeps its record for a later pass.
            if (!walk.Entries.TryGetValue(rel, out var d) || d.IsDirectory)
            {
                continue;
            }
            // A stub is already online-only, so its opened record is dropped.
            if (d.Kind == DiskKind.Stub)
            {
                _pauseOpened.TryRemove(rel, out _);
                _dirty = true;
                continue;
            }
            if (d.Kind is DiskKind.Partial or DiskKind.Other)
            {
                continue;
            }
            // asOpened means the disk file still has the size and time recorded when it was
            // opened.
            var asOpened = d.Length == opened.Value.Size
                && InPlaceNames.SameTime(d.ModifiedUtc, opened.Value.ModUtc);
            global.TryGetValue(rel, out var g);
            var matchesGlobal = g != null && !g.IsDirectory && g.Size == d.Length
                && InPlaceNames.SameTime(g.ModifiedUtc, d.ModifiedUtc);
            // Example: opened at 1000 bytes matching global, still 1000 bytes, and global now 1200
            // bytes gives a turn-back. If the disk file grew to 1100 bytes instead, it counts as
            // one waiting file of 1100 bytes.
            if (asOpened && opened.Value.FromGlobal && g != null && !g.IsDirectory && !matchesGlobal)
            {
                // Opened without a change, and another computer has a newer one.
                nowSeen.Add(rel);
                // The record is removed only when the turn-back succeeds; after a failure it stays
                // and is tried again on the next pass.
                if (await TurnBackAsync(rel, d, false, ct).ConfigureAwait(false))
                {
                    _pauseOpened.TryRemove(rel, out _);
                    _dirty = true;
                    changed = true;
                }
            }
            else if (!matchesGlobal)
            {
                files++;
                bytes += d.Length;
            }
        }

        // At most 200 Syncthing lookups per pass; cached verdicts do not count toward the cap.
        var asked = 0;
        // Sorting ignoring case makes the per-pass cap reach the same files first on every pass.
        foreach (var rel in _wanted.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (!walk.Entries.TryGetValue(rel, out var d) || d.IsDirectory
                || d.Kind is DiskKind.Stub or DiskKind.Partial or DiskKind.Other)
            {
                continue;
            }
            // Skips paths inside unlisted parts of the walk and paths that are busy or being
            // freed.
            if (InPlaceNames.IsUnderAny(rel, walk.Unlisted) || _busy.ContainsKey(rel) || _freeing.ContainsKey(rel))
            {
                continue;
            }
            // A wanted file with no global file entry counts as waiting to send.
            if (!global.TryGetValue(rel, out var g) || g.IsDirectory)
            {
                files++;
                bytes += d.Length;
                continue;
            }
            // When the file matches global there is nothing to do, and any cached verdict is
            // dropped.
            if (g.Size == d.Length && InPlaceNames.SameTime(g.ModifiedUtc, d.ModifiedUtc))
            {
                _pauseLooks.TryRemove(rel, out _);
                continue;
            }

            PauseVerdict verdict;
            // A cached verdict is reused only while the disk and global sizes and times are
            // unchanged. NewerElsewhere is never reused, so a failed turn-back asks Syncthing
            // again.
            if (_pauseLooks.TryGetValue(rel, out var look)
                && look.Size == d.Length && InPlaceNames.SameTime(look.Mod, d.ModifiedUtc)
                && look.GSize == g.Size && InPlaceNames.SameTime(look.GMod, g.ModifiedUtc)
                && look.Verdict != PauseVerdict.NewerElsewhere)
            {
                verdict = look.Verdict;
            }
            else
            {
                // Beyond the cap the file is skipped without being counted, and Poke asks for
                // another pass to reach it.
                if (asked >= 200)
                {
                    Poke();
                    continue;
                }
                asked++;
                verdict = await LookAtHeldAsync(rel, d, ct).ConfigureAwait(false);
                _pauseLooks[rel] = new PauseLook(d.Length, d.ModifiedUtc, g.Size, g.ModifiedUtc, verdict);
            }

            // PauseVerdict.Other matches no case: the file is neither counted nor turned back.
            switch (verdict)
            {
                case PauseVerdict.UserChanged:
                    files++;
                    bytes += d.Length;
                    break;
                case PauseVerdict.NewerElsewhere:
                    nowSeen.Add(rel);
                    if (await TurnBackAsync(rel, d, true, ct).ConfigureAwait(false))
                    {
                        _pauseLooks.TryRemove(rel, out _);
                        changed = true;
                    }
                    break;
            }
        }

        // Drops retry entries for files not handed to TurnBackAsync in this pass, for example
        // files that now match global.
        foreach (var rel in _pauseOpenRetry.Keys)
        {
            if (!nowSeen.Contains(rel))
            {
                _pauseOpenRetry.TryRemove(rel, out _);
            }
        }

        // These values are what WaitingToSend reports; it reports zero while not paused.
        Volatile.Write(ref _waitFiles, files);
        Interlocked.Exchange(ref _waitBytes, bytes);

        var held = plan.DeleteFiles.Count + plan.DeleteDirs.Count + plan.Renames.Count;
        // The line depends only on planned changes and is logged only when its text changes, so a
        // steady count logs once. An empty line resets it without logging.
        var line = held > 0 ? $"{held} delete(s) or rename(s) made here wait until the pause ends." : "";
        if (line != _lastPauseLine)
        {
            _lastPauseLine = line;
            if (line.Length > 0)
            {
                FloSyncLog.WriteInfo("[FloSync] placeholders: " + line);
            }
        }
        // State is saved only when a file was actually turned back.
        if (changed)
        {
            SaveState();
        }
        return changed;
    }

    /// Asks Syncthing how a held file compares: changed here, newer on
    /// another computer, or anything else.
    private async Task<PauseVerdict> LookAtHeldAsync(string rel, DiskEntry d, CancellationToken ct)
    {
        JsonObject? info;
        try
        {
            // Cancellation by the caller's token is rethrown; any other failure, including
            // cancellation from another source, gives Other.
            info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return PauseVerdict.Other;
        }

        var local = NoRecord(info?["local"] as JsonObject);
        var remote = info?["global"] as JsonObject;
        // No usable local record, or one that is deleted, ignored or invalid, is treated as
        // changed here.
        if (local == null || IsTrue(local, "deleted") || IsTrue(local, "ignored") || IsTrue(local, "invalid"))
        {
            return PauseVerdict.UserChanged;
        }
        // A missing size becomes -1, which never equals a real length, and a missing modified time
        // also makes sameAsDisk false. Either way the file counts as changed here.
        var sameAsDisk = (local["size"]?.GetValue<long>() ?? -1L) == d.Length
            && local["modified"]?.GetValue<string>() is { } modified
            && InPlaceNames.SameTime(InPlaceNames.ParseTime(modified), d.ModifiedUtc);
        if (!sameAsDisk)
        {
            return PauseVerdict.UserChanged;
        }
        // A missing, deleted or invalid global record gives Other, so the file is kept as it is.
        if (remote == null || IsTrue(remote, "deleted") || IsTrue(remote, "invalid"))
        {
            return PauseVerdict.Other;
        }
        // NewerElsewhere is returned only when PauseVersions.Dominates says the global version is
        // ahead of the local one.
        return PauseVersions.Dominates(remote["version"] as JsonArray, local["version"] as JsonArray)
            ? PauseVerdict.NewerElsewhere
            : PauseVerdict.Other;
    }

    /// The local record, or null when it has neither a name nor a sequence.
    private static JsonObject? NoRecord(JsonObject? lo)
    {
        // A record with an empty or missing name and a zero or missing sequence counts as no
        // record.
        if (lo != null
            && (!string.IsNullOrEmpty(lo["name"]?.GetValue<string>())
                || (lo["sequence"]?.GetValue<long>() ?? 0L) != 0L))
        {
            return lo;
        }
        return null;
    }

    private static bool IsTrue(JsonObject o, string key)
    {
        // Only a JSON boolean true counts; a missing key, another value type or false gives false.
        return o[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
    }

    /// Turns a held file back to online-only once the paused stream for the
    /// newer version works and the file is unchanged and not open.
    private async Task<bool> TurnBackAsync(string rel, DiskEntry d, bool wasWanted, CancellationToken ct)
    {
        // Leaves the file as it is when this engine is working on it, when it is moving out, or
        // once the paused stream has been refused.
        if (_busy.ContainsKey(rel) || _freeing.ContainsKey(rel) || IsMovingOut(rel) || _pauseStreamRefused)
        {
            return false;
        }
        var abs = Path.Combine(_folder, rel);
        if (!FreeOfPrograms(abs))
        {
            // TryAdd makes the message appear only once while the name stays in the retry set.
            if (_pauseOpenRetry.TryAdd(rel, 0))
            {
                FloSyncLog.WriteInfo(
                    $"[FloSync] placeholders: '{rel}' changed on another computer; it is open in a program, so it becomes online-only after it is closed.");
            }
            return false;
        }

        // Marks the path busy for the whole operation; the finally removes the mark on every exit,
        // including exceptions.
        BusyAdd(rel);
        try
        {
            // A wanted file is unwanted and the change applied first. Every failure path below
            // wants it again and applies that.
            if (wasWanted)
            {
                Unwant(rel);
                SaveState();
                await ApplyWantedAsync(ct).ConfigureAwait(false);
            }
            var ok = await PausedStreamWorksAsync(rel, ct).ConfigureAwait(false);
            var now = new FileInfo(abs);
            // After the stream check, the file must still have the size and time from the walk;
            // otherwise it is not turned back.
            ok = ok && now.Exists && now.Length == d.Length
                && InPlaceNames.SameTime(now.LastWriteTimeUtc, d.ModifiedUtc);
            if (ok)
            {
                try
                {
                    try
                    {
                        // A pin of 1 is cleared to 0 before the placeholder is made. Errors
                        // reading or setting the pin are ignored, and the placeholder is made
                        // anyway.
                        if (CloudFilesInSync.Read(abs).Pin == 1)
                        {
                            CloudFilesInSync.SetPin(abs, 0, false, out _);
                        }
                    }
                    catch
                    {
                    }
                    MakePlaceholderWithoutData(rel, abs, d.Length, d.ModifiedUtc);
                }
                catch (Exception ex)
                {
                    // A failure keeps the file as it is and adds it to the retry set, logging
                    // once.
                    ok = false;
                    if (_pauseOpenRetry.TryAdd(rel, 0))
                    {
                        FloSyncLog.WriteInfo(
                            $"[FloSync] placeholders: '{rel}' could not become online-only yet ({ex.Message}); it is tried again.");
                    }
                }
            }
            if (!ok)
            {
                if (wasWanted)
                {
                    Want(rel);
                    SaveState();
                    await ApplyWantedAsync(ct).ConfigureAwait(false);
                }
                return false;
            }

            // On success the retry entry is dropped, and the known size and time are read from
            // disk after the conversion.
            _pauseOpenRetry.TryRemove(rel, out _);
            var after = new FileInfo(abs);
            SetKnown(rel, after.Length, after.LastWriteTimeUtc);
            NoteTurnedBack(rel);
            // Logged once per name until AgeOutTurnedBack or SettleAsync clears the marker.
            if (_turnBackLogged.TryAdd(rel, 0))
            {
                FloSyncLog.WriteInfo(
                    $"[FloSync] placeholders: '{rel}' changed on another computer while syncing is paused; it is online-only again, so opening it gets the newest version.");
            }
            Poke();
            return true;
        }
        finally
        {
            BusyRemove(rel);
        }
    }

    private void NoteTurnedBack(string rel)
    {
        // Overwrites any earlier record, so Utc is the time of the latest turn-back.
        _turnedBack[rel] = new SavedTurnedBack { Path = rel, Utc = DateTime.UtcNow };
        _dirty = true;
    }

    /// Whether the file can be opened with no sharing, so no program holds it.
    private static bool FreeOfPrograms(string abs)
    {
        try
        {
            // FileShare.None makes the open fail while any other handle shares the file. A missing
            // file or any other error also returns false.
            using (new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    private bool PausedRelease => IsPaused;

    /// Whether this computer's FloSync engine accepts a stream of the global
    /// version while paused. After a refusal nothing more is asked.
    private async Task<bool> PausedStreamWorksAsync(string rel, CancellationToken ct)
    {
        if (_pauseStreamRefused)
        {
            return false;
        }
        // The size comes from the last global listing; with no global file entry there, no stream
        // is asked for.
        var size = _lastGlobal != null && _lastGlobal.TryGetValue(rel, out var g) && !g.IsDirectory
            ? g.Size
            : -1L;
        if (size < 0)
        {
            return false;
        }
        try
        {
            // The response is disposed on every exit. Status 200 means the stream works. Status
            // 409 sets _pauseStreamRefused, which the PauseUntilUtc setter clears once not paused.
            // Other statuses return false.
            using var response = await _api.OpenFloSyncStreamAsync(
                _folderId, InPlaceNames.ToApiPath(rel), size, 0L, _opt.OpenTimeout, ct).ConfigureAwait(false);
            if (response.Status == 200)
            {
                return true;
            }
            if (response.Status == 409)
            {
                _pauseStreamRefused = true;
                FloSyncLog.WriteInfo(
                    "[FloSync] placeholders: this computer's FloSync engine cannot fetch a newer version of a file it holds while paused (update needed); such files keep the version on this computer until the pause ends.");
            }
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// After the pause: drops the settled records and holds the files that
    /// were opened while paused. Returns the files that were held now.
    private async Task<List<string>> SettleAsync(
        DiskWalk walk,
        IReadOnlyDictionary<string, GlobalEntry> global,
        CancellationToken ct)
    {
        var promoted = new List<string>();
        // && binds tighter than ||, so this returns when paused, or when both record sets are
        // empty.
        if (IsPaused || _turnedBack.IsEmpty && _pauseOpened.IsEmpty)
        {
            return promoted;
        }
        // Records a resume time when the PauseUntilUtc setter has not recorded one.
        if (_resumedSeenUtc == DateTime.MinValue)
        {
            _resumedSeenUtc = DateTime.UtcNow;
        }
        // Aging runs before the walk check, so it runs even on an incomplete walk.
        AgeOutTurnedBack();
        if (walk.Incomplete)
        {
            return promoted;
        }

        // asked is shared by both loops, so one call makes at most 50 Syncthing lookups. Reaching
        // the cap sets more, which leads to a Poke at the end.
        var asked = 0;
        var more = false;
        foreach (var kv in _turnedBack.ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (asked >= 50)
            {
                more = true;
                break;
            }
            asked++;
            var (local, _, ok) = await RecordOfAsync(kv.Key, ct).ConfigureAwait(false);
            // A turned-back name is released once Syncthing has no usable local record, or one
            // that is ignored, invalid or deleted. A failed request keeps the name.
            if (ok && (local == null || IsTrue(local, "ignored") || IsTrue(local, "invalid") || IsTrue(local, "deleted")))
            {
                _turnedBack.TryRemove(kv.Key, out _);
                _turnBackLogged.TryRemove(kv.Key, out _);
                _dirty = true;
            }
        }

        foreach (var kv in _pauseOpened.ToList())
        {
            ct.ThrowIfCancellationRequested();
            var rel = kv.Key;
            // A file that was also turned back waits until its turned-back record is gone.
            if (_turnedBack.ContainsKey(rel))
            {
                continue;
            }
            // A missing file, a folder or a stub no longer needs holding, so its record is dropped
            // without a lookup.
            if (!walk.Entries.TryGetValue(rel, out var d) || d.IsDirectory || d.Kind == DiskKind.Stub)
            {
                _pauseOpened.TryRemove(rel, out _);
                _dirty = true;
                continue;
            }
            // Partial, other and busy files are skipped without using a lookup.
            if (d.Kind is DiskKind.Partial or DiskKind.Other || _busy.ContainsKey(rel))
            {
                continue;
            }
            if (asked >= 50)
            {
                more = true;
                break;
            }
            asked++;
            var (local, remote, ok) = await RecordOfAsync(rel, ct).ConfigureAwait(false);
            if (!ok)
            {
                continue;
            }
            var gone = local == null || IsTrue(local, "ignored") || IsTrue(local, "invalid") || IsTrue(local, "deleted");
            // Example: a gone record whose local and global versions differ is kept on passes
            // until more than PromoteAfterAtMost has passed since resume; then it is promoted.
            // With no local record, gone and settled are both true.
            var settled = local == null || remote == null
                || local["version"]?.ToJsonString() == remote["version"]?.ToJsonString()
                || DateTime.UtcNow - _resumedSeenUtc > PromoteAfterAtMost;
            if (gone && settled)
            {
                _pauseOpened.TryRemove(rel, out _);
                // A path that is moving out loses its record but is not otherwise touched.
                if (!IsMovingOut(rel))
                {
                    RemoveKnown(rel);
                    if (!Ticks)
                    {
                        TryRevert(rel);
                    }
                    // Only paths for which Want returns true are reported as promoted.
                    if (Want(rel))
                    {
                        promoted.Add(rel);
                    }
                    _dirty = true;
                }
            }
        }

        // Another pass is asked for while records remain or the lookup cap cut the work short.
        if (more || !_turnedBack.IsEmpty || !_pauseOpened.IsEmpty)
        {
            Poke();
        }
        if (_turnedBack.IsEmpty && _pauseOpened.IsEmpty)
        {
            // Once all records are settled, the resume time is reset, so the next pause starts
            // fresh.
            _resumedSeenUtc = DateTime.MinValue;
        }
        if (promoted.Count > 0)
        {
            FloSyncLog.WriteInfo(
                $"[FloSync] placeholders: {promoted.Count} file(s) opened while syncing was paused are held now.");
        }
        return promoted;
    }

    /// Syncthing's local and global records of a file; Ok is false when the
    /// request failed.
    private async Task<(JsonObject? Local, JsonObject? Global, bool Ok)> RecordOfAsync(string rel, CancellationToken ct)
    {
        try
        {
            // Cancellation by the caller's token is rethrown; any other failure returns Ok false
            // with no records.
            var info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
            return (NoRecord(info?["local"] as JsonObject), info?["global"] as JsonObject, true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return (null, null, false);
        }
    }

    /// Whether a change made here to this path waits because of the pause.
    private bool PauseHoldsChange(string rel, bool isDir)
    {
        // During a pause every change waits. Afterwards only a turned-back path waits, and for a
        // folder, the change also waits when any turned-back path lies under it.
        if (IsPaused)
        {
            return true;
        }
        if (_turnedBack.IsEmpty)
        {
            return false;
        }
        if (_turnedBack.ContainsKey(rel))
        {
            return true;
        }
        return isDir && _turnedBack.Keys.Any(k => InPlaceNames.IsUnder(k, rel));
    }

    /// Starts background fetches of files to keep on this computer, one per
    /// path at a time; a failed path is not tried again for a minute.
    private void StartPinFetches(IEnumerable<string> rels)
    {
        foreach (var rel in rels)
        {
            // Skips work once disposed and paths that are busy or still within their one-minute
            // retry delay.
            if (_disposed || _busy.ContainsKey(rel))
            {
                continue;
            }
            if (_pinFetchRetryAt.TryGetValue(rel, out var retryAt) && DateTime.UtcNow < retryAt)
            {
                continue;
            }
            // TryAdd keeps a single fetch per path; a path already being fetched is skipped.
            if (!_pinFetching.TryAdd(rel, 0))
            {
                continue;
            }

            // The task is not awaited; every exception is handled inside it. _pinGate limits how
            // many fetches run at once.
            _ = Task.Run(async () =>
            {
                var ct = _lifeCts.Token;
                var got = false;
                try
                {
                    await _pinGate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        got = await KeepOnThisPcAsync(rel, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        _pinGate.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    FloSyncLog.WriteInfo($"[FloSync] placeholders: '{rel}' could not be filled yet ({ex.Message}).");
                }
                finally
                {
                    // A fetch that returns false, throws or is cancelled gets the one-minute
                    // delay; success clears it. Either way the fetching mark is removed and Poke
                    // asks for a new pass.
                    if (!got)
                    {
                        _pinFetchRetryAt[rel] = DateTime.UtcNow.AddMinutes(1);
                    }
                    else
                    {
                        _pinFetchRetryAt.TryRemove(rel, out _);
                    }
                    _pinFetching.TryRemove(rel, out _);
                    Poke();
                }
            });
        }
    }
}
