using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// 1.28.6 - following a folder someone else moved. Each pass reconciles what the
/// follow records say with what is actually on disk and on the server, then finishes every
/// follow that has reached its end (the file arrived, or the new place is on the server).
/// Kept or handed over - never forgotten while its state is unknown.
/// </summary>
public sealed class FloSyncMoveFollower
{
    private readonly Func<IReadOnlyList<InPlaceEngine>> _engines;
    private readonly Func<string, IReadOnlyList<string>> _recycled;
    public FloSyncMoveFollower(Func<IReadOnlyList<InPlaceEngine>> engines,
        Func<string, IReadOnlyList<string>>? recycled = null)
    { _engines = engines; _recycled = recycled ?? RecycleBinRecords.Read; }

    private static string WithoutDrive(string path) =>
        (path.Length > 2 && path[1] == ':' ? path[2..] : path).TrimEnd('\\');

    private static string DriveOf(string path) =>
        path.Length <= 2 || path[1] != ':' ? "" : path[..2];

    /// <summary>
    /// 1.32.1 - which engine is allowed to COPY this file in for this folder, and from where.
    /// It is some other folder that holds this exact file ({identity, size}) or has moved it
    /// out, OR - when none does - that the server still sees as a file carrying the SAME name
    /// while nothing of that name is left on disk there. There must be only ONE such source;
    /// with none, or with two, nothing is offered.
    /// </summary>
    public (SyncthingApiClient api, string folderId, string identity)? ForeignSourceFor(
        InPlaceEngine target, string identity, long size)
    {
        var found = new List<(InPlaceEngine from, string rel)>();
        foreach (var e in _engines())
        {
            if (ReferenceEquals(e, target)) continue;
            // What THIS folder holds - or handed over - with exactly that name and size.
            if (!(e.Held.Any(x => string.Equals(x.Rel, identity, StringComparison.OrdinalIgnoreCase)
                                  && (size < 0 || x.Size == size))
                  || e.MovedOut.Any(m => string.Equals(m.Rel, identity, StringComparison.OrdinalIgnoreCase))))
                continue;
            found.Add((e, identity));
        }
        // 1.32.3 - ...nothing of it here or recorded against it, but the server reports a file
        // carrying that name (its size matches when one is given).
        if (found.Count == 0)
            foreach (var e in _engines())
            {
                if (ReferenceEquals(e, target)) continue;
                // LastGlobal is replaced wholesale each pass, but the reference is mutable, so
                // it is captured once.
                var global = e.LastGlobal;
                // A directory of that name is never a source; with a size given it must match
                // exactly, and a negative size accepts any size.
                if (global != null && global.TryGetValue(identity, out var g) && !g.IsDirectory)
                    if (size >= 0 && g.Size != size) continue;
                    // 1.32.4 - only where what it names is gone from disk.
                    else if (File.Exists(Path.Combine(e.Folder, identity))
                        || Directory.Exists(Path.Combine(e.Folder, identity))) continue;
                    else found.Add((e, identity));
            }
        // Zero or several candidates give null, so a copy is never made from a guess between
        // folders.
        return found.Count == 1
            ? (found[0].from.Api, found[0].from.FolderId, found[0].rel)
            : null;
    }

    /// <summary>
    /// 1.32.4 - the one other folder the foreign files here belong to: it still holds one of
    /// them under that identity, or the server has it there as an orphan. With none, or with
    /// more than one, there is no answer.
    /// </summary>
    public InPlaceEngine? CopyFolderFor(InPlaceEngine target)
    {
        if (target.Foreign.Count == 0) return null;
        var owners = new HashSet<InPlaceEngine>();
        foreach (var f in target.Foreign)
            foreach (var e in _engines())
            {
                if (ReferenceEquals(e, target)) continue;
                if (e.Held.Any(h => string.Equals(h.Rel, f.Identity, StringComparison.OrdinalIgnoreCase))
                    || (e.LastGlobal != null && e.LastGlobal.TryGetValue(f.Identity, out var g) && g.Orphan))
                    owners.Add(e);
            }
        // Owners are gathered over all foreign files, so files pointing at two different folders
        // give no single answer.
        return owners.Count == 1 ? owners.First() : null;
    }

    /// <summary>
    /// 1.32.4 - one pass over every folder; returns a line for each thing it did.
    /// </summary>
    public async Task<IReadOnlyList<string>> RunOnceAsync(CancellationToken ct)
    {
        var log = new List<string>();
        // The same list is used through the whole pass, so every step sees the same set of folders
        // even if the source changes meanwhile.
        var engines = _engines(); // 1.32.28 - captured once
        // 1.30.13 - a held file is sitting in the Recycle Bin: someone deleted it there, so it
        // is released.
        foreach (var e in engines)
            if (e.Held.Count > 0)
            {
                IReadOnlyList<string> recycled;
                // The bin is read once per drive root; a failing read is taken as an empty bin, so
                // that folder's held files simply stay held this pass.
                try { recycled = _recycled(DriveOf(e.Folder) + "\\"); }
                catch { recycled = Array.Empty<string>(); }
                if (recycled.Count > 0)
                {
                    var folderInBin = e.Folder.TrimEnd('\\') + "\\";
                    // 1.32.20 - "in the bin" by NAME: the file itself, or a folder above it.
                    foreach (var h in e.Held)
                    {
                        var full = folderInBin + h.Rel;
                        // A bin entry matches the file itself or any folder above it; the trailing
                        // backslash keeps "a\b" from matching "a\bc.txt".
                        if (recycled.Any(b => string.Equals(b, full, StringComparison.OrdinalIgnoreCase)
                                || full.StartsWith(b.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                            if (e.ReleaseHeld(h.Rel, "it is in the Recycle Bin"))
                                log.Add($"deleted (bin) {e.FolderId}:{h.Rel}");
                    }
                }
            }
        foreach (var from in engines)
            foreach (var (rel, target) in from.MovedOut)
            {
                // The first other folder whose path, drive left off, contains the target is taken
                // as the destination.
                var to = engines.FirstOrDefault(e => !ReferenceEquals(e, from) && target.StartsWith(
                    WithoutDrive(e.Folder) + "\\", StringComparison.OrdinalIgnoreCase));
                if (to != null)
                {
                    // The target has no drive letter, so the folder's driveless length plus one
                    // for the backslash gives the path inside it.
                    var relHere = target[(WithoutDrive(to.Folder).Length + 1)..];
                    if (await to.KeptByAHolderAsync(relHere, ct).ConfigureAwait(false))
                    {
                        // Read before the release, because releasing may drop the moved-out record
                        // that carries this flag.
                        bool was = from.MovedOutWasOnlineOnly(rel);
                        bool released = from.ReleaseHeld(rel,
                            $"it is on the server at its new place {to.FolderId}\\{relHere}");
                        log.Add($"{(released ? "released " : "back in place, kept ")}{from.FolderId}:{rel}");
                        if (released && was)
                        {   // 1.28.21 - the file was online-only before the move, so the new
                            // place is followed until it can be freed up again.
                            to.StartFollow(relHere, from.FolderId, rel, wasOnlineOnly: true);
                            // The new place is already on the server here, so the follow starts as
                            // released and only the free-up step remains.
                            to.MarkFollowReleased(relHere);
                        }
                    }
                    // Handled or not, a move into a known folder never falls through to the
                    // outside checks below.
                    continue;
                }
                // Still under a folder handled here: nothing to do for it yet.
                if (engines.Any(e => target.StartsWith(
                        WithoutDrive(e.Folder) + "\\", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // 1.32.15 - not under any other folder we handle: it went somewhere outside.
                // Once it is there as an ORDINARY file, nothing is left of the move and the
                // name is this folder's to use.
                var dest = DriveOf(from.Folder) + target;
                if (!File.Exists(dest)) continue;
                switch (PlaceholderKind(dest))
                {
                    case 0: // in the cloud
                        if (await ReadOnceAsync(dest, ct).ConfigureAwait(false)) // one byte pulls it in
                            log.Add($"fetched outside {dest}");
                        break;
                    case 1: // kept placeholder
                        try
                        {
                            CloudFilesInPlace.RevertToNormalFile(dest);
                            log.Add($"made ordinary {dest}");
                        }
                        catch (Exception e)
                        { log.Add($"could not make ordinary yet ({e.Message}) {dest}"); }
                        break;
                    default:
                        // Only an ordinary file ends the move; the other cases wait for a later
                        // pass to see it ordinary.
                        log.Add($"{(from.ReleaseHeld(rel,
                                $"it is an ordinary file at its new place {dest}") ? "released " : "back in place, kept ")}{from.FolderId}:{rel} (moved out to {dest})");
                        break;
                }
            }
        foreach (var to in engines)
            foreach (var f in to.Foreign)
                // Only what was not asked for: a follow that already said the same is the
                // record of it, and starting it again is what used to double up into ".2 ~"
                // copies.
                if (!to.Follows.Any(x => string.Equals(x.NewPath, f.Rel, StringComparison.OrdinalIgnoreCase)))
                {
                    // Every other folder, but only one holder.
                    var held = engines
                        .Where(e => !ReferenceEquals(e, to))
                        .SelectMany(e => e.Held
                            .Where(x => string.Equals(x.Rel, f.Identity, StringComparison.OrdinalIgnoreCase)
                                     && x.Size == f.Size && InPlaceNames.SameTime(x.ModifiedUtc, f.ModifiedUtc))
                            .Select(h => (engine: e, h)))
                        .ToList();
                    // 1.28.26 - the path is the record where it is clear: "this file, identical,
                    // by name and stamp and size, held under exactly one name" is unambiguous.
                    if (held.Count != 1)
                    {
                        if (held.Count > 1)
                            log.Add($"ambiguous, kept {to.FolderId}:{f.Rel}");
                        continue;
                    }
                    to.StartFollow(f.Rel, held[0].engine.FolderId, held[0].h.Rel, wasOnlineOnly: true);
                    log.Add($"following {held[0].engine.FolderId}:{held[0].h.Rel} -> {to.FolderId}:{f.Rel}");
                }

        foreach (var to in engines)
            foreach (var f in to.Follows)
            {
                var from = engines.FirstOrDefault(e => e.FolderId == f.FromFolder);
                // Still a foreign file here: its data has to come in first.
                if (to.Foreign.Any(x => string.Equals(x.Rel, f.NewPath, StringComparison.OrdinalIgnoreCase)))
                {
                    // Nothing else is done for this follow until its data has arrived; the fetch
                    // is retried each pass.
                    if (await to.FetchDataAsync(f.NewPath, ct).ConfigureAwait(false))
                        log.Add($"fetched {to.FolderId}:{f.NewPath}");
                    continue;
                }

                if (!f.Released)
                {
                    // 1.28.21 - the server has to be counting the file at its new place before
                    // the old one is handed over.
                    if (!await to.KeptByAHolderAsync(f.NewPath, ct).ConfigureAwait(false))
                        continue;
                    // The follow is marked released even when the old folder is gone or keeps the
                    // file, so the release is not tried again.
                    if (from?.ReleaseHeld(f.OldPath,
                            $"it is on the server at its new place {to.FolderId}\\{f.NewPath}") ?? false)
                        log.Add($"released {f.FromFolder}:{f.OldPath}");
                    to.MarkFollowReleased(f.NewPath);
                }

                if (f.WasOnlineOnly)
                {
                    // 1.33.0 - it was online-only before the move, so it is made so again.
                    var freed = await to.FreeUpSpaceAsync(f.NewPath, ct).ConfigureAwait(false);
                    // A refusal that may pass keeps the follow for the next pass; a final refusal
                    // is logged and the follow ends anyway.
                    if (!freed.Ok && freed.Retry)
                    {
                        log.Add($"free up waits ({freed.Reason}) {to.FolderId}:{f.NewPath}");
                        continue;
                    }
                    log.Add($"{(freed.Ok ? "freed " : $"kept ({freed.Reason}) ")}{to.FolderId}:{f.NewPath}");
                }
                // Reached only when the file is here, released and, if needed, freed, so the
                // follow has nothing left to do.
                to.EndFollow(f.NewPath);
            }

        // Release what a folder is still holding once the same file is on the server at its new
        // place. 1.30.29 - each folder is judged from its last snapshot of the server.
        var releaseSides = engines
            .SelectMany(e => e.Held
                .Where(h => !e.MovedOut.Any(m => string.Equals(m.Rel, h.Rel, StringComparison.OrdinalIgnoreCase))
                         && !engines.Any(o => o.Follows.Any(x => x.FromFolder == e.FolderId
                                && string.Equals(x.OldPath, h.Rel, StringComparison.OrdinalIgnoreCase))))
                .Select(h => (target: e, h)))
            .ToList();
        if (releaseSides.Count > 0)
        {
            // One snapshot of every folder the server reported, and only the names some held
            // file still carries are put in it.
            var folders = engines
                .Where(e => e.LastGlobal != null)
                .Select(e => (e.FolderId, e.LastGlobal!))
                .ToList();
            // Only names still held are collected, which keeps the grouping small however many
            // files the server lists.
            var copies = FloSyncMoveFollower.CopiesByName(folders,
                releaseSides.Select(l => FileName(l.h.Rel)));
            foreach (var (target, h) in releaseSides)
            {
                var global = target.LastGlobal;
                var copy = FindMovedCopy(h, target.FolderId, copies,
                    d => global != null && global.TryGetValue(d, out var ge)
                         && ge.IsDirectory && !ge.Orphan);
                if (copy is null) continue;
                // A match alone is not enough: the server must also count the copy as kept by a
                // holder before anything is released.
                if (await engines.First(e => e.FolderId == copy.Value.folderId)
                    .KeptByAHolderAsync(copy.Value.rel, ct).ConfigureAwait(false))
                {
                    if (target.ReleaseHeld(h.Rel,
                            $"the server has the same file at {copy.Value.folderId}\\{copy.Value.rel}"))
                        log.Add($"released (same file found) {target.FolderId}:{h.Rel}");
                }
            }
        }
        return log;
    }

    private static string FileName(string rel)
    {
        int slash = rel.LastIndexOf('\\');
        return slash < 0 ? rel : rel[(slash + 1)..];
    }

    /// <summary>
    /// Every file (not folder, not orphan) the given server snapshots count, grouped by its
    /// file name - only for the names asked for.
    /// </summary>
    public static Dictionary<string, List<(string folderId, GlobalEntry entry)>> CopiesByName(
        IEnumerable<(string folderId, IReadOnlyDictionary<string, GlobalEntry> global)> folders,
        IEnumerable<string> names)
    {
        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, List<(string folderId, GlobalEntry entry)>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var (folderId, global) in folders)
            foreach (var e in global.Values)
            {
                if (e.IsDirectory || e.Orphan) continue;
                var name = FileName(e.Rel);
                if (!wanted.Contains(name)) continue;
                if (!byName.TryGetValue(name, out var list))
                    byName[name] = list = new List<(string folderId, GlobalEntry entry)>();
                list.Add((folderId, e));
            }
        return byName;
    }

    /// <summary>
    /// 1.32.5 - the server may know ONLY a folder's NEW name while a file is still held under
    /// the old one. What counts is the file and its place - and it is the same place exactly
    /// when the old name and the new one hang under the same name two places up
    /// ("old\child.txt" and "new\child.txt" are one tree behind one folder), and the old
    /// folder is gone from the server.
    /// </summary>
    public static (string folderId, string rel)? FindMovedCopy(
        HeldName held, string heldFolderId,
        IReadOnlyDictionary<string, List<(string folderId, GlobalEntry entry)>> byName,
        Func<string, bool> oldDirLive)
    {
        if (!byName.TryGetValue(FileName(held.Rel), out var hits)) return null;
        var heldParts = held.Rel.Split('\\');
        // A file at the folder root has no parent to compare, so it is never matched this way.
        if (heldParts.Length < 2) return null;

        int best = 0;
        var matches = new List<(string folderId, string rel)>();
        foreach (var (folderId, e) in hits)
        {
            // The held file's own entry on the server is not a moved copy of itself.
            if (folderId == heldFolderId &&
                string.Equals(e.Rel, held.Rel, StringComparison.OrdinalIgnoreCase)) continue;
            if (e.Size != held.Size || !InPlaceNames.SameTime(e.ModifiedUtc, held.ModifiedUtc))
                continue;
            var parts = e.Rel.Split('\\');
            int depth = 0;
            while (depth < parts.Length && depth < heldParts.Length &&
                   string.Equals(parts[^(1 + depth)], heldParts[^(1 + depth)],
                       StringComparison.OrdinalIgnoreCase)) depth++;
            // One shared name is only the file name; two or more means a parent folder matches
            // too. For "a\b\c.txt" and "x\b\c.txt" depth is 2.
            if (depth < 2) continue; // not two names deep: could be a different move
            // Away means the OLD name is gone. If the server still has that folder, the
            // rename did not go through.
            if (oldDirLive(string.Join("\\", heldParts, 0, heldParts.Length - depth + 1))) continue;
            // Only the copies sharing the deepest tail with ours count.
            if (depth > best) { best = depth; matches.Clear(); }
            if (depth == best) matches.Add((folderId, e.Rel));
        }
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>1.28.21 - what kind of cloud file the OS reports for this path: 0 - its data
    /// is in the cloud, 1 - a kept placeholder, 2 - an ordinary file.</summary>
    private static int PlaceholderKind(string abs)
    {
        var a = File.GetAttributes(abs);
        // Any of the three recall or offline bits means the data is not local, so it is checked
        // before the reparse bit.
        if ((a & (FileAttributes)0x00441000) != 0) return 0;     // OFFLINE | RECALL_ON_OPEN | RECALL_ON_DATA_ACCESS
        // A reparse point without those bits is a placeholder with local data; no reparse point
        // means an ordinary file.
        return (a & FileAttributes.ReparsePoint) == 0 ? 2 : 1;   // not kept: ordinary | kept
    }

    private static async Task<bool> ReadOnceAsync(string abs, CancellationToken ct)
    {
        try
        {
            // Reading makes the cloud file fetch itself; one byte is enough to start it.
            return await Task.Run(() =>
            {
                using var fs = new FileStream(abs, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var one = new byte[1];
                // End of stream is not an error here: an empty file still counts as read.
                fs.ReadAtLeast(one, 1, throwOnEndOfStream: false);
                return true;
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }
}
