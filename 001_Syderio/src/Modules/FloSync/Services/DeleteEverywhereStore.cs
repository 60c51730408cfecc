using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What a computer found of a path deleted everywhere and kept, because it was changed after the deletion.</summary>
public sealed record TombstoneKept(string DrivePath, string Machine, string Text, DateTime KeptUtc);

/// <summary>What is at a deleted path on this computer now.</summary>
public sealed record TombstoneLocal(bool Exists, bool IsFolder, bool Placeholder, long Size, DateTime ModifiedUtc, bool EmptyFolder);

/// <summary>What is done with a path that was deleted everywhere and is found again on this computer.</summary>
public static class TombstoneJudge
{
    /// <summary>Write times within this count as the same.</summary>
    public static readonly TimeSpan SameTimeSlack = TimeSpan.FromSeconds(2);

    private static bool SameIdentity(FloSyncTombstone t, TombstoneLocal l) =>
        t.Size >= 0 && t.Size == l.Size && (t.ModifiedUtc - l.ModifiedUtc).Duration() <= SameTimeSlack;

    /// <summary>
    /// An empty folder goes; a placeholder of the deleted version goes; a file with the deleted
    /// content goes again; anything changed after the deletion is kept. The content is hashed only
    /// when it decides.
    /// </summary>
    public static TombstoneAction Judge(FloSyncTombstone t, TombstoneLocal local, Func<string?> hash)
    {
        if (!local.Exists) return TombstoneAction.None;
        if (t.IsFolder) return local.IsFolder && local.EmptyFolder ? TombstoneAction.RemoveEmptyFolder : TombstoneAction.None;
        if (local.IsFolder) return TombstoneAction.None;
        if (local.Placeholder) return SameIdentity(t, local) ? TombstoneAction.RemovePlaceholder : TombstoneAction.KeepChanged;
        if (!string.IsNullOrEmpty(t.Sha256))
            return string.Equals(hash(), t.Sha256, StringComparison.OrdinalIgnoreCase) ? TombstoneAction.DeleteFile : TombstoneAction.KeepChanged;
        return SameIdentity(t, local) ? TombstoneAction.DeleteFile : TombstoneAction.KeepChanged;
    }

    public static string KeptText(string machine) => "kept on " + machine + " because it was changed after it was deleted everywhere";
}

/// <summary>The tombstones this process knows, for the placeholder engine's question "was this deleted everywhere".</summary>
public static class FloSyncTombstoneRegistry
{
    private static volatile IReadOnlyList<FloSyncTombstone> _list = Array.Empty<FloSyncTombstone>();

    public static void Set(IReadOnlyList<FloSyncTombstone> list) => _list = list ?? Array.Empty<FloSyncTombstone>();

    /// <summary>True when a file of this folder and path was deleted everywhere in this very version.</summary>
    public static bool Matches(string folderId, string rel, long size, DateTime modifiedUtc)
    {
        var path = FloSyncAccess.CanonPath(rel);
        return _list.Any(t => !t.IsFolder && t.FolderId == folderId
            && string.Equals(FloSyncAccess.CanonPath(t.Path), path, StringComparison.OrdinalIgnoreCase)
            && t.Size == size && (t.ModifiedUtc - modifiedUtc).Duration() <= TombstoneJudge.SameTimeSlack);
    }
}

/// <summary>Where a "delete everywhere" of paths on the drive may go, and how much it takes.</summary>
public static class DeleteEverywherePlanner
{
    /// <summary>The company folder that holds a drive path, with the path inside it, or null and why.</summary>
    public static FloSyncFolder? FolderOf(string drivePath, IReadOnlyList<FloSyncFolder>? folders, out string rel, out string why)
    {
        rel = "";
        why = "";
        var path = FloSyncAccess.CanonPath(drivePath);
        if (path.Length == 0) { why = "Nothing was chosen"; return null; }
        var holder = (folders ?? Array.Empty<FloSyncFolder>()).Where(f => !f.IsDeviceEntry && !f.Removed)
            .Where(f => FloSyncAccess.StrictlyInside(f.RelativePath, path))
            .OrderByDescending(f => FloSyncAccess.CanonPath(f.RelativePath).Length).FirstOrDefault();
        if (holder is null)
        {
            why = (folders ?? Array.Empty<FloSyncFolder>()).Any(f => FloSyncAccess.Covers(path, f.RelativePath))
                ? "“" + path + "” is a shared folder or holds one: use “Delete for everyone” on it"
                : "“" + path + "” is not inside a shared folder";
            return null;
        }
        rel = path[(FloSyncAccess.CanonPath(holder.RelativePath).Length + 1)..];
        return holder;
    }

    /// <summary>How many files and bytes the paths hold on this computer's drive.</summary>
    public static (long Files, long Bytes) Measure(string root, IReadOnlyList<string> drivePaths)
    {
        long files = 0, bytes = 0;
        foreach (var p in drivePaths.Select(FloSyncAccess.CanonPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var full = Path.Combine(root, p);
            try
            {
                if (File.Exists(full)) { files++; bytes += new FileInfo(full).Length; continue; }
                if (!Directory.Exists(full)) continue;
                foreach (var f in FloSyncConflicts.EnumerateFiles(full))
                {
                    files++;
                    try { bytes += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
        }
        return (files, bytes);
    }

    /// <summary>The question asked before a "delete everywhere".</summary>
    public static string Question(int paths, long files, long bytes, int keepDays) =>
        "Delete " + (paths == 1 ? "this item" : paths.ToString("N0", CultureInfo.InvariantCulture) + " items") + " ("
        + files.ToString("N0", CultureInfo.InvariantCulture) + (files == 1 ? " file, " : " files, ") + FolderMover.Size(bytes)
        + ") on every computer, the server and the clouds? The server keeps them in FloDrive Deleted Items for "
        + keepDays.ToString(CultureInfo.InvariantCulture) + " days.";
}

/// <summary>
/// The shared files of "delete everywhere" beside the folder list: the requests and their results
/// (<c>delete-everywhere\ID.request.json</c> and <c>ID.result.json</c>), the fingerprints taken for
/// each request, the company's tombstones (<c>tombstones.json</c>), and each computer's report of
/// what it kept.
/// </summary>
public static class DeleteEverywhereStore
{
    public const string FolderName = "delete-everywhere";
    public const string TombstoneFileName = "tombstones.json";

    public static JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private static readonly object WriteLock = new();

    private static string Dir(string sharedFolder) => Path.Combine(sharedFolder, FolderName);

    private static string RequestFile(string shared, string id) => Path.Combine(Dir(shared), id + ".request.json");
    public static string ResultFile(string shared, string id) => Path.Combine(Dir(shared), id + ".result.json");
    private static string FingerprintFile(string shared, string id) => Path.Combine(Dir(shared), id + ".fingerprints.json");
    public static string TombstoneFile(string shared) => Path.Combine(shared, TombstoneFileName);

    private static string ReportFile(string shared, string machine, string user) =>
        Path.Combine(Dir(shared), "kept-" + FloSyncRegistry.OwnFileName(machine, user));

    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Json), new UTF8Encoding(false));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;

    /// <summary>Writes a new request; null when it is standing, otherwise why not.</summary>
    public static string? WriteRequest(string? sharedFolder, DeleteEverywhereRequest request)
    {
        if (string.IsNullOrEmpty(sharedFolder)) return "The company's FloSync folder is not available.";
        try
        {
            lock (WriteLock) Write(RequestFile(sharedFolder, request.Id), request);
            return null;
        }
        catch (Exception ex) { return "The request could not be written: " + ex.Message; }
    }

    public static void WriteResult(string sharedFolder, DeleteEverywhereResult result)
    {
        lock (WriteLock) Write(ResultFile(sharedFolder, result.Id), result);
    }

    /// <summary>Every request that reads, oldest first, with its result when there is one.</summary>
    public static IReadOnlyList<(DeleteEverywhereRequest Request, DeleteEverywhereResult? Result)> ReadAll(string? sharedFolder)
    {
        var all = new List<(DeleteEverywhereRequest, DeleteEverywhereResult?)>();
        if (string.IsNullOrEmpty(sharedFolder) || !Directory.Exists(Dir(sharedFolder))) return all;
        foreach (var file in Directory.EnumerateFiles(Dir(sharedFolder), "*.request.json"))
        {
            try
            {
                var req = Read<DeleteEverywhereRequest>(file);
                if (req is null || FloSyncFolders.ValidateId(req.Id) != null) continue;
                DeleteEverywhereResult? res = null;
                try { res = Read<DeleteEverywhereResult>(ResultFile(sharedFolder, req.Id)); } catch { }
                all.Add((req with { Paths = req.Paths ?? new List<string>() }, res));
            }
            catch { }
        }
        return all.OrderBy(x => x.Item1.RequestedUtc).ToList();
    }

    /// <summary>The fingerprints stored for a request, or null when none are.</summary>
    public static List<FloSyncTombstone>? ReadFingerprints(string sharedFolder, string id) =>
        Read<List<FloSyncTombstone>>(FingerprintFile(sharedFolder, id));

    public static void WriteFingerprints(string sharedFolder, string id, List<FloSyncTombstone> fingerprints)
    {
        lock (WriteLock) Write(FingerprintFile(sharedFolder, id), fingerprints);
    }

    /// <summary>The company's tombstones: none for no file, null when the file cannot be read.</summary>
    public static List<FloSyncTombstone>? ReadTombstones(string? sharedFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(sharedFolder)) return null;
            var file = TombstoneFile(sharedFolder);
            if (!File.Exists(file)) return new List<FloSyncTombstone>();
            return JsonSerializer.Deserialize<TombstoneList>(File.ReadAllText(file), Json)?.Tombstones ?? null;
        }
        catch { return null; }
    }

    private sealed class TombstoneList
    {
        public DateTime WrittenUtc { get; set; }
        public List<FloSyncTombstone> Tombstones { get; set; } = new();
    }

    public static void WriteTombstones(string sharedFolder, List<FloSyncTombstone> tombstones, DateTime nowUtc)
    {
        lock (WriteLock) Write(TombstoneFile(sharedFolder), new TombstoneList { WrittenUtc = nowUtc, Tombstones = tombstones });
    }

    /// <summary>This computer's report of what it kept; an empty report removes the file.</summary>
    public static void WriteReport(string sharedFolder, string machine, string user, List<TombstoneKept> kept)
    {
        var file = ReportFile(sharedFolder, machine, user);
        lock (WriteLock)
        {
            if (kept.Count == 0) { if (File.Exists(file)) File.Delete(file); return; }
            Write(file, kept);
        }
    }

    /// <summary>What every computer reports it kept.</summary>
    public static IReadOnlyList<TombstoneKept> ReadReports(string? sharedFolder)
    {
        var all = new List<TombstoneKept>();
        if (string.IsNullOrEmpty(sharedFolder) || !Directory.Exists(Dir(sharedFolder))) return all;
        foreach (var file in Directory.EnumerateFiles(Dir(sharedFolder), "kept-*.json"))
        {
            try { all.AddRange(Read<List<TombstoneKept>>(file) ?? new List<TombstoneKept>()); }
            catch { }
        }
        return all;
    }
}
