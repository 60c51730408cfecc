using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One remembered path.</summary>
public sealed class SavedRec
{
    public string Path { get; set; } = "";
    public long GlobalSize { get; set; }
    public DateTime GlobalModUtc { get; set; }
    public long ViewSize { get; set; }
    public DateTime ViewModUtc { get; set; }
    public bool Kept { get; set; }

    /// <summary>Whether the path was ever seen with data in the folder being remembered.</summary>
    public bool EverGlobal { get; set; }
}

/// <summary>A file seen missing from the other folder whose delete was not carried out yet.</summary>
public sealed class SavedPending
{
    public string Path { get; set; } = "";

    /// <summary>When the file was first seen missing, UTC.</summary>
    public DateTime SinceUtc { get; set; }
}

/// <summary>
/// What the remembrance folder held when a pass started. The engine works from this
/// copy, so a write while the pass is running cannot be both restored and overwritten.
/// </summary>
public sealed class OnDemandSavedState
{
    public string? MigrationId { get; set; }
    public int Version { get; set; } = 1;
    public List<string> Wanted { get; set; } = new();
    public List<string> Dirs { get; set; } = new();

    /// <summary>
    /// The folders the user has marked to keep on this PC, seen from either side. A folder
    /// is a prefix, so one entry covers everything beneath it; the engine lets the other
    /// side in and takes nothing back out of it. Added later than the rest, and older
    /// remembrances simply say there are none.
    /// </summary>
    public List<string> WantedDirs { get; set; } = new();

    /// <summary>
    /// The deletes already carried out that were still waiting out their days. A pass
    /// remembers and forgets only every few days, so keeping these from one pass to the
    /// next lets the wait finish instead of starting over each time.
    /// </summary>
    public List<SavedPending> PendingDeletes { get; set; } = new();

    public List<SavedRec> Recs { get; set; } = new();
}

/// <summary>What reading the remembrance said.</summary>
public enum StateLoadStatus
{
    /// <summary>There was nothing to read: the folder does not exist yet, or held no remembrance.</summary>
    Missing,
    /// <summary>The remembrance was there and was read.</summary>
    Ok,
    /// <summary>
    /// There was a remembrance but it could not be read. The engine must not act as if it
    /// were empty, and must not write one back over it.
    /// </summary>
    Corrupt,
}

/// <summary>What was read, and what was there to read it from.</summary>
public sealed record StateLoadResult(
    OnDemandSavedState State, StateLoadStatus Status, string? CorruptCopy);

/// <summary>
/// Keeps what this module knows about the two folders on disk, next to the rest of its
/// files. It is kept apart from any single pass so that, if a pass is interrupted before it
/// finishes (power lost, a crash), the next one still knows where things were, rather than
/// starting again from nothing.
/// </summary>
public static class OnDemandStateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public const string FileName = "state.json";

    /// <summary>The folder the state is kept in, next to the rest of the module's files.</summary>
    public static string DefaultFolder => System.IO.Path.Combine(FloSyncStateRoot.Folder, "ondemand");

    /// <summary>The state file in the default folder.</summary>
    public static string DefaultPath => System.IO.Path.Combine(DefaultFolder, FileName);

    public static StateLoadResult Load(string path)
    {
        try
        {
            // A missing file is an ordinary first run, so nothing is set aside.
            if (!File.Exists(path)) return new(new OnDemandSavedState(), StateLoadStatus.Missing, null);
            var s = JsonSerializer.Deserialize<OnDemandSavedState>(File.ReadAllText(path));
            // Any version other than 1, or a missing core list, counts as unreadable rather than
            // empty. WantedDirs and PendingDeletes are not checked because older remembrances lack
            // them.
            if (s is null || s.Version != 1 || s.Wanted is null || s.Dirs is null || s.Recs is null)
                return Corrupt(path);
            // Each list keeps only relative paths that stay under the base folder. Entries
            // differing only in case are merged, as Windows treats such names as one.
            s.Wanted = s.Wanted.Where(IsUsablePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            s.WantedDirs = (s.WantedDirs ?? new()).Where(IsUsablePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // PendingDeletes and Recs are filtered but not de-duplicated, so two entries for one
            // path both survive the load.
            s.PendingDeletes = (s.PendingDeletes ?? new()).Where(p => p is not null && IsUsablePath(p.Path)).ToList();
            s.Dirs = s.Dirs.Where(IsUsablePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            s.Recs = s.Recs.Where(r => r is not null && IsUsablePath(r.Path)).ToList();
            return new(s, StateLoadStatus.Ok, null);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or FormatException)
        {
            // Only content that parses badly or has wrong types is set aside. Read failures below
            // leave the file in place, since it may be fine.
            return Corrupt(path);
        }
        catch (IOException)
        {
            // Could not read it, perhaps another process has it open: it is there but unreadable,
            // so it must not be written over. Nothing is set aside.
            return new(new OnDemandSavedState(), StateLoadStatus.Corrupt, null);
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied is treated like a locked file: the pass runs from an empty copy
            // reported as Corrupt, and nothing is set aside.
            return new(new OnDemandSavedState(), StateLoadStatus.Corrupt, null);
        }
    }

    /// <summary>
    /// Sets the unreadable remembrance aside rather than starting over on top of it. The pass
    /// that found it unreadable still runs, from an empty copy, but it cannot write one back
    /// and throw this one away.
    /// </summary>
    private static StateLoadResult Corrupt(string path)
    {
        string? copy = null;
        try
        {
            // The suffix is a 14-digit UTC stamp to the second. A second set-aside in the same
            // second finds the name taken, the move throws, and the file stays where it is.
            copy = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Move(path, copy, false);
        }
        catch { copy = null; }
        // CorruptCopy is null when the move failed, but the status is still Corrupt, so the caller
        // still must not write over it.
        return new(new OnDemandSavedState(), StateLoadStatus.Corrupt, copy);
    }

    // Paths must be ordinary relative ones: a rooted or parent-escaping path would later be
    // combined with a base directory and could act outside it.
    internal static bool IsUsablePath(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return false;
        // A colon rules out drive paths and alternate data streams. A leading slash rules out
        // rooted and UNC paths.
        if (p.Contains(':') || p[0] == '\\' || p[0] == '/') return false;
        // Only a whole ".." segment is refused, so a name such as "a..b" is kept.
        foreach (var seg in p.Split('\\', '/')) if (seg == "..") return false;
        return true;
    }

    /// <summary>
    /// Writes it atomically (a temporary file, then a move), so a crash while saving cannot
    /// leave a half-written file: the remembrance is either the old one or the new one.
    /// Reports whether the write worked. A pass that cannot remember acts on what it was
    /// about to and nothing further; it must not carry on as if it had remembered.
    /// </summary>
    public static bool Save(OnDemandSavedState state, string path)
    {
        string? tmp = null;
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // A random 8-hex-character suffix keeps two saves running at once from sharing one
            // temporary file.
            tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
            // Replacing in a single move is what makes the save all-or-nothing.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch
        {
            // A failed cleanup is ignored so the caller still gets false rather than an exception.
            try { if (tmp is not null && File.Exists(tmp)) File.Delete(tmp); } catch { }
            return false;
        }
    }
}
