/*
 * Applies one folder's deletion records to the local disk in a single bounded pass. RunAsync sorts
 * the records and checks each path against the folder root. It reads the local state through Look
 * and lets TombstoneJudge pick an action, handing it a deferred SHA-256 from HashOf. Each removal
 * is followed by the injected scan or delete announcement. Two per-instance dictionaries outlive
 * the pass: a hash cache keyed by path, size and timestamp, and a set of paths already logged so
 * repeated passes do not repeat messages.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Ergebnis eines Durchlaufs.</summary>
public sealed record TombstonePassResult(
    int PlaceholdersRemoved, int FilesDeleted, int FoldersRemoved, List<TombstoneKept> Kept);

/// <summary>
/// Setzt Löschungen um: Platzhalter entfernen und die Löschung melden;
/// ein zurückgekehrtes, unverändertes Original erneut löschen; leere Ordner entfernen;
/// ein geändertes Original behalten und vermerken.
/// Jeder Pfad wird geprüft, ob er im Abgleichordner liegt.
/// </summary>
public sealed class TombstonePass
{
    /// <summary>Entfernt den Platzhalter. Standard: PlaceholderDelete.RemoveWithoutMetadata.</summary>
    public System.Action<string>? RemovePlaceholder { get; init; }

    /// <summary>Prüft, ob die Datei ein Platzhalter ist. Standard: PlaceholderDelete.IsFileWithoutData.</summary>
    public System.Func<string, bool>? IsPlaceholder { get; init; }

    /// <summary>(globalAlive, announce, scan) — die Gegenstellen sind injizierbar.</summary>
    private readonly System.Func<string, string, CancellationToken, Task<bool?>> _globalAlive;
    /// <summary>
    /// Called only after a placeholder was removed, and only when the global check answered true.
    /// </summary>
    private readonly System.Func<string, string, CancellationToken, Task> _announceDelete;
    /// <summary>
    /// Called with the relative path after a file or empty folder was removed locally.
    /// </summary>
    private readonly System.Func<string, string, CancellationToken, Task> _scan;

    /// <summary>
    /// Caps removals per pass; kept, skipped and failed entries do not count toward it.
    /// </summary>
    public int MaxActions { get; init; } = 500;

    public TombstonePass(
        System.Func<string, string, CancellationToken, Task<bool?>> globalAlive,
        System.Func<string, string, CancellationToken, Task> announceDelete,
        System.Func<string, string, CancellationToken, Task> scan)
    {
        _globalAlive = globalAlive;
        _announceDelete = announceDelete;
        _scan = scan;
    }

    /// <summary>Ein Durchlauf über die Löscheinträge dieses Ordners.</summary>
    public async Task<TombstonePassResult> RunAsync(
        FloSyncFolder entry, string folderPath, IReadOnlyList<FloSyncTombstone> tombstones,
        string machine, CancellationToken ct)
    {
        // Only removals increment actions, so with the default of 500 the loop stops after the
        // 500th removal.
        int removed = 0, deleted = 0, folders = 0, actions = 0;
        var kept = new List<TombstoneKept>();
        // Erst Dateien, dann Ordner; tiefere Pfade zuerst.
        var order = tombstones.Where(t => t.FolderId == entry.Id)
                              .OrderBy(t => t.IsFolder ? 1 : 0)
                              .ThenByDescending(t => t.Path.Length)
                              .ToList();
        // The sort puts files before folders and longer paths first, so "a\b\c.txt" is handled
        // before folder "a\b", which may then be empty when its turn comes.
        foreach (var t in order)
        {
            if (actions >= MaxActions) break;
            ct.ThrowIfCancellationRequested();
            var rel = FloSyncAccess.CanonPath(t.Path);
            // Skips an empty path, which would point at the folder root itself, and any path with
            // a "." or ".." segment.
            if (rel.Length == 0 || rel.Split('\\').Any(s => s is "." or ".."))
                continue;
            var abs = Path.Combine(folderPath, rel);
            // A second guard after combining: if rel were rooted, Path.Combine would return rel
            // unchanged and point outside the folder.
            if (!FloSyncConflicts.IsInsideFolder(folderPath, abs))
                continue; // Pfad entkommt dem Ordner
            var local = Look(abs);
            // The hash is passed as a delegate, so the file is read only if Judge calls it.
            TombstoneAction action = TombstoneJudge.Judge(t, local, () => HashOf(abs, local.Size, local.ModifiedUtc));
            try
            {
                switch (action)
                {
                    case TombstoneAction.RemovePlaceholder:
                        (RemovePlaceholder ?? (p => PlaceholderDelete.RemoveWithoutMetadata(p)))(abs);
                        removed++; actions++;
                        // A false or null answer (null when the query failed) removes the
                        // placeholder without announcing anything.
                        if ((await SafeAlive(entry.Id, rel, ct).ConfigureAwait(false)) == true)
                            await _announceDelete(entry.Id, rel, ct).ConfigureAwait(false);
                        FloSyncLog.WriteInfo($"[FloSync] deleted everywhere: the placeholder of {entry.Name}\\{rel} was removed.");
                        break;
                    case TombstoneAction.DeleteFile:
                        // Read-only files are left in place without counting, scanning or logging;
                        // the continue moves on to the next record.
                        if ((File.GetAttributes(abs) & FileAttributes.ReadOnly) != 0)
                            continue; // schreibgeschützt — behalten
                        File.Delete(abs);
                        deleted++; actions++;
                        await _scan(entry.Id, rel, ct).ConfigureAwait(false);
                        FloSyncLog.WriteInfo($"[FloSync] deleted everywhere: {entry.Name}\\{rel} came back with the same content and was deleted again.");
                        break;
                    case TombstoneAction.RemoveEmptyFolder:
                        // Without the recursive flag this throws on a non-empty folder, and the
                        // catch below logs it as waiting.
                        Directory.Delete(abs); // nie mit Inhalt
                        folders++; actions++;
                        await _scan(entry.Id, rel, ct).ConfigureAwait(false);
                        break;
                    case TombstoneAction.KeepChanged:
                        // Only this case fills the result's Kept list, stamped with the current
                        // UTC time.
                        kept.Add(new TombstoneKept(t.DrivePath, machine, TombstoneJudge.KeptText(machine), DateTime.UtcNow));
                        // Logged once per path per instance, even though the entry is re-added to
                        // Kept on every pass.
                        if (_logged.TryAdd(abs, 0))
                            FloSyncLog.WriteInfo($"[FloSync] deleted everywhere: {entry.Name}\\{rel} was {TombstoneJudge.KeptText(machine)}.");
                        break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Any other failure leaves the record for a later pass; the "err|" prefix keeps
                // the error log-once key separate from the kept one.
                if (_logged.TryAdd("err|" + abs, 0))
                    FloSyncLog.WriteInfo($"[FloSync] deleted everywhere: {entry.Name}\\{rel} waits ({ex.Message}).");
            }
        }
        return new TombstonePassResult(removed, deleted, folders, kept);
    }

    /// <summary>Fragt, ob der Pfad global noch existiert; bei einem Fehler null.</summary>
    private async Task<bool?> SafeAlive(string folderId, string rel, CancellationToken ct)
    {
        // Exceptions from the injected query become null, except cancellation that was requested
        // through ct.
        try { return await _globalAlive(folderId, rel, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>Lokaler Zustand des Pfads; scheitert der direkte Zugriff, über die Aufzählung des Elternordners.</summary>
    private TombstoneLocal Look(string abs)
    {
        try
        {
            // A missing file or folder lands in the two not-found handlers below and is reported
            // as absent.
            var attrs = File.GetAttributes(abs);
            if ((attrs & FileAttributes.Directory) != 0)
            {
                bool empty;
                // If the folder cannot be listed, it counts as not empty, so it is never treated
                // as removable.
                try { empty = !Directory.EnumerateFileSystemEntries(abs).Any(); }
                catch { empty = false; }
                return new TombstoneLocal(true, true, false, 0, Directory.GetLastWriteTimeUtc(abs), empty);
            }
            var fi = new FileInfo(abs);
            var ph = IsPlaceholder?.Invoke(abs) ?? PlaceholderDelete.IsFileWithoutData(abs);
            return new TombstoneLocal(true, false, ph, fi.Length, fi.LastWriteTimeUtc, false);
        }
        catch (FileNotFoundException) { return new TombstoneLocal(false, false, false, 0, default, false); }
        catch (DirectoryNotFoundException) { return new TombstoneLocal(false, false, false, 0, default, false); }
        catch
        {
            // direkter Zugriff gescheitert: über die Aufzählung des Elternordners nachsehen
            try
            {
                // Reached for other errors such as denied access; the parent listing can still
                // yield name, size, time and attributes.
                var fi = new DirectoryInfo(Path.GetDirectoryName(abs)!).EnumerateFiles(Path.GetFileName(abs)).FirstOrDefault();
                if (fi is null) return new TombstoneLocal(false, false, false, 0, default, false);
                // With no IsPlaceholder override, the placeholder test here uses the listed
                // attributes instead of opening the file.
                var ph = IsPlaceholder?.Invoke(abs) ?? CloudFilesInPlace.IsDataNotOnDisk(fi.Attributes);
                return new TombstoneLocal(true, false, ph, fi.Length, fi.LastWriteTimeUtc, false);
            }
            catch { return new TombstoneLocal(false, false, false, 0, default, false); }
        }
    }

    /// <summary>
    /// A changed size or write time gives a new key, so the file is re-hashed after it changes.
    /// </summary>
    private readonly ConcurrentDictionary<(string Path, long Size, long Mtime), string> _hashes = new();
    /// <summary>
    /// Case-insensitive, matching the lower-cased paths used for the hash keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _logged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>SHA-256 der Datei, nach Pfad, Größe und Zeitstempel zwischengemerkt; bei einem Fehler null.</summary>
    private string? HashOf(string abs, long size, DateTime mtime)
    {
        // The path is lower-cased so that spellings differing only in case share one cache entry.
        var key = (abs.ToLowerInvariant(), size, mtime.Ticks);
        if (_hashes.TryGetValue(key, out var hit)) return hit;
        try
        {
            // The sharing flags let other processes keep writing to or deleting the file while it
            // is hashed.
            using var fs = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            var h = Convert.ToHexString(SHA256.HashData(fs));
            // Once more than 20000 entries are stored, the whole cache is dropped rather than
            // trimmed.
            if (_hashes.Count > 20000) _hashes.Clear(); // Deckel für den Zwischenspeicher
            _hashes[key] = h;
            return h;
        }
        catch { return null; }
    }

    // SHA-256 einer Datei als Hex; null bei einem Fehler.
    public static string? Sha256Of(string file)
    {
        // Same hashing as HashOf but static and uncached, for callers outside a pass.
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            return Convert.ToHexString(SHA256.HashData(fs));
        }
        catch { return null; }
    }
}
