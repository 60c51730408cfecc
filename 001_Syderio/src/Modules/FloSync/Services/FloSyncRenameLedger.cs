using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Remembers which cloud files FloSync has already renamed, and to what, for a while.
/// </summary>
/// <remarks>
/// <para>A rename made in a synced cloud folder reaches every computer. It can come
/// back as a new copy with the same content and the old name. Left alone, that is an
/// endless loop. Each rename is therefore recorded here, together with the hash of
/// its content.</para>
/// <para>A copy in the same folder that carries a recorded name (raw or original) and
/// hashes to the same content is the rename coming back. It is deleted, and nothing
/// is lost, because a copy of that file already exists. Anything else is left to be
/// renamed and recorded again.</para>
/// </remarks>
public sealed class FloSyncRenameLedger
{
    /// <summary>Entries kept at most. A long run would otherwise grow without bound.</summary>
    public const int MaxEntries = 5000;

    /// <summary>How long an entry is remembered.</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(60);

    /// <summary>The ledger file inside the data folder.</summary>
    public const string FileName = "flosync-rename-ledger.json";

    /// <summary>
    /// Path of the ledger file. Its folder is created on the first save if it does not exist.
    /// </summary>
    private readonly string _file;
    /// <summary>
    /// Null until the first Load. After that the in-memory list is used and the file is never read
    /// again, so changes other processes make to the file are not seen.
    /// </summary>
    private List<RenameLedgerEntry>? _entries;
    /// <summary>
    /// The clock can be swapped out so that ageing can be tested without waiting 60 days.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Every read and write of the cached list happens under this lock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>The shared instance, for code that is not handed one.</summary>
    public static FloSyncRenameLedger? Current { get; set; }

    public FloSyncRenameLedger(string file, Func<DateTime>? now = null)
    {
        _file = file;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>Snapshot of what is remembered.</summary>
    public IReadOnlyList<RenameLedgerEntry> Entries { get { lock (_lock) return Load().ToList(); } }

    private List<RenameLedgerEntry> Load()
    {
        if (_entries is not null) return _entries;
        try
        {
            _entries = File.Exists(_file)
                ? JsonSerializer.Deserialize<List<RenameLedgerEntry>>(File.ReadAllText(_file), DeleteEverywhereStore.Json) ?? []
                : [];
        }
        // A missing or unreadable ledger must degrade to "remember nothing",
        // never to a crash on the path that decides whether to rename.
        catch { _entries = []; }
        return _entries;
    }

    private void Save()
    {
        try
        {
            var list = Load();
            var cutoff = _now();
            // Ageing uses the injected clock. An entry recorded 61 days before now is dropped, and
            // one recorded 59 days before is kept.
            list.RemoveAll(e => cutoff - e.Utc > KeepFor);
            // Entries are only ever appended, so the front holds the oldest. With 5003 entries,
            // the first 3 are removed.
            if (list.Count > MaxEntries) list.RemoveRange(0, list.Count - MaxEntries);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to a temp file and then moving it over the ledger means a crash mid-write
            // leaves the previous ledger whole.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, DeleteEverywhereStore.Json), new System.Text.UTF8Encoding(false));
            File.Move(tmp, _file, overwrite: true);
        }
        // Losing the ledger for one pass costs a possible repeat rename at worst; it
        // must never cost the sync the run that was doing the renaming.
        catch (Exception ex) { FloSyncLog.WriteWarn($"[FloSync] the rename ledger could not be written: {ex.Message}"); }
    }

    /// <summary>Was <paramref name="rawName"/> (or <paramref name="originalName"/>) in this
    /// folder, carrying this content, already renamed by us?</summary>
    public bool SeenBefore(string folder, string rawName, string originalName, string sha256)
    {
        // Every comparison ignores case, as Windows file names do. A match needs the folder and
        // the hash, plus either of the two names.
        lock (_lock)
            // A hash that did not match is not remembered as seen: content that
            // genuinely changed gets a fresh rename.
            return Load().Any(e =>
                string.Equals(e.Folder, folder, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Sha256, sha256, StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(e.OldName, rawName, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(e.OriginalName, originalName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Record a completed rename so its return can be recognised.</summary>
    public void Record(string folder, string rawName, string originalName, string newName, string sha256)
    {
        lock (_lock)
        {
            // The folder is stored as a full path without a trailing backslash. This is the same
            // form CheckBeforeRename builds, so SeenBefore can compare them directly. Save runs
            // inside the lock, so pruning and writing see the same list.
            Load().Add(new(Path.GetFullPath(folder).TrimEnd('\\'), rawName, originalName, newName, sha256, _now()));
            Save();
        }
    }

    /// <summary>
    /// Decide the fate of an existing cloud copy about to be renamed.
    /// </summary>
    /// <returns>
    /// The content hash, or <c>null</c> when the candidate is missing, has no data on
    /// disk, or cannot be read right now. <paramref name="dropped"/> is set when the
    /// copy matched a recorded rename with the same content and was deleted.
    /// </returns>
    /// <remarks>
    /// A file whose data is not on disk is never read here, so hashing never causes a
    /// download.
    /// </remarks>
    public static string? CheckBeforeRename(FloSyncRenameLedger? ledger, string candidate, string originalName, out bool dropped, Action<string>? log = null)
    {
        dropped = false;
        try
        {
            var info = new FileInfo(candidate);
            // A file whose data is not on disk is skipped before any read, because reading it
            // would start a download.
            if (!info.Exists || CloudFilesInPlace.IsDataNotOnDisk(info.Attributes)) return null;
            var hash = TombstonePass.Sha256Of(candidate);
            // With no ledger the hash is still returned, so the caller can pass it to AfterRename
            // later.
            if (hash is null || ledger is null) return hash;
            // Built the same way as the folder key in Record, otherwise no entry could ever match.
            var folderKey = Path.GetFullPath(info.DirectoryName!).TrimEnd('\\');
            if (!ledger.SeenBefore(folderKey, info.Name, originalName, hash)) return hash;
            // A read-only copy is left alone.
            if ((info.Attributes & FileAttributes.ReadOnly) != 0) return hash;
            // Reached only when folder, content and a name all match a recorded rename and the
            // copy is not read-only.
            File.Delete(candidate);
            dropped = true;
            log?.Invoke($"[FloSync] a copy that was already renamed once came back with the same content and was deleted (nothing lost): {candidate}");
            return hash;
        }
        // Someone holds the copy. Not an error: this run merely cannot decide yet.
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Record the rename the step just made, so the next cloud pass can
    /// recognise and drop its return.</summary>
    public static void AfterRename(FloSyncRenameLedger? ledger, string from, string to, string originalName, string sha256)
    {
        // A null hash means the candidate was never hashed, so there is nothing to match a
        // returning copy against.
        if (ledger is null || sha256 is null) return;
        try
        {
            ledger.Record(
                Path.GetDirectoryName(from)!,
                Path.GetFileName(from), originalName, Path.GetFileName(to), sha256);
        }
        catch { /* the ledger is an optimisation; the rename itself already happened */ }
    }
}
