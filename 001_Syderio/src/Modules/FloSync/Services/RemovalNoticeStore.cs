using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The notices themselves: one line per share this device stopped.
///
/// A single file under the module's own AppData. Whole-file read, modify,
/// replace under one lock: the set is capped at 50 and only written when
/// somebody stops a share or dismisses a notice.
/// </summary>
public sealed class RemovalNoticeStore
{
    /// <summary>
    /// The shared file's name.
    /// </summary>
    public const string FileName = "access-removal-notices.json";

    private const int MaxKept = 50;

    private readonly string _file;
    private readonly object _lock = new();

    public RemovalNoticeStore(string file)
    {
        _file = file;
    }

    public IReadOnlyList<RemovalNotice> Load()
    {
        lock (_lock) return LoadNoLock();
    }

    private List<RemovalNotice> LoadNoLock()
    {
        var list = new List<RemovalNotice>();
        try
        {
            if (_file is null || !File.Exists(_file)) return list;
            if (JsonNode.Parse(File.ReadAllText(_file)) is not JsonObject o) return list;
            if (o["items"] is not JsonArray items) return list;
            foreach (var i in items.OfType<JsonObject>())
            {
                var id = i["id"]?.GetValue<string>() ?? "";
                // Add and Dismiss match notices by id, so an entry without one is dropped.
                if (id == "") continue;
                var whenUtc = DateTime.TryParse(
                        i["whenUtc"]?.GetValue<string>(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var parsed)
                    ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                    : DateTime.UtcNow;
                list.Add(new RemovalNotice(
                    id,
                    i["name"]?.GetValue<string>() ?? "",
                    i["path"]?.GetValue<string>() ?? "",
                    whenUtc,
                    i["recycled"] is JsonValue rv && rv.TryGetValue<int>(out var rec) ? rec : 0,
                    i["kept"] is JsonValue kv && kv.TryGetValue<int>(out var kep) ? kep : 0,
                    i["keptFolder"]?.GetValue<string>(),
                    i["everyone"] is JsonValue ev && ev.TryGetValue<bool>(out var eo) && eo));
            }
        }
        catch
        {
            // Any failure while reading makes the whole file read as holding no notices.
            list.Clear();
        }
        return list;
    }

    public bool Add(RemovalNotice notice)
    {
        lock (_lock)
        {
            var list = LoadNoLock();
            list.RemoveAll(n => n.Id == notice.Id);
            list.Add(notice);
            while (list.Count > MaxKept) list.RemoveAt(0);
            return SaveNoLock(list);
        }
    }

    public bool Dismiss(string id)
    {
        lock (_lock)
        {
            var list = LoadNoLock();
            // When no notice had this id, nothing is written and the dismissal still counts as
            // done.
            if (list.RemoveAll(n => n.Id == id) == 0) return true;
            return SaveNoLock(list);
        }
    }

    private bool SaveNoLock(List<RemovalNotice> list)
    {
        try
        {
            // Without a file path nothing can be stored, so the save reports failure.
            if (_file is null) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var arr = new JsonArray();
            foreach (var n in list)
            {
                arr.Add(new JsonObject
                {
                    ["id"] = n.Id,
                    ["name"] = n.FolderName,
                    ["path"] = n.RelativePath,
                    ["whenUtc"] = n.WhenUtc.ToUniversalTime().ToString("o"),
                    ["recycled"] = n.Recycled,
                    ["kept"] = n.Kept,
                    ["keptFolder"] = n.KeptFolder,
                    ["everyone"] = n.Everyone,
                });
            }
            var text = new JsonObject { ["version"] = 1, ["items"] = arr }
                .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            // The text goes to a side file first and then replaces the real one. A write that
            // fails part way leaves the previous file as it was.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            File.Move(tmp, _file, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// The folders inside a stopped scope that were cloud placeholders, recorded
/// before the scope is cleaned.
/// </summary>
/// <param name="PlaceholderDirs">Folders that are cloud placeholders right now,
/// most-nested first.</param>
public sealed record StopSurvey(IReadOnlyList<string> PlaceholderDirs)
{
    public static StopSurvey None { get; } = new(Array.Empty<string>());
}

/// <summary>
/// Cleaning out a folder that was shared with somebody and has been stopped:
/// placeholders without data are removed, every file with data is kept, and
/// folders that were only placeholders are removed once empty.
/// </summary>
public static class AccessStopClean
{
    private const int MaxDepth = 64;

    // Only the survey is capped.
    public const int MaxSurvey = 20000; // placeholder dirs remembered per snapshot

    /// <summary>
    /// A file that is a cloud placeholder holding no local data.
    /// </summary>
    public static bool IsWithoutData(string path, FileAttributes a)
    {
        if ((a & FileAttributes.Directory) != 0) return false;
        // Either of these two attribute bits alone marks the file as holding no local data, with
        // no reparse tag check needed.
        if ((a & ((FileAttributes)0x00400000 | (FileAttributes)0x00040000)) != 0) return true;

        // Otherwise all three must hold: the file is offline, is a reparse point, and its tag is a
        // cloud files tag.
        return (a & FileAttributes.Offline) != 0
               && (a & FileAttributes.ReparsePoint) != 0
               && AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(path));
    }

    private static (string rel, string abs, WipeResult refused) Resolve(
        string root, string relativePath, IEnumerable<FloSyncFolder>? list)
    {
        if (string.IsNullOrWhiteSpace(root))
            return (null!, null!, WipeResult.Refuse("no root folder"));
        var rel = FloSyncFolders.NormalizeRelativePath(relativePath, out var why, list?.ToList());
        if (rel is null)
            return (null!, null!, WipeResult.Refuse("the folder path is not one FloSync can share: " + why));
        string rootFull;
        string abs;
        try
        {
            // The trailing backslash makes the prefix test below stop at a folder boundary. Root
            // "C:\a" becomes "C:\a\", so "C:\ab\x" does not count as inside it.
            rootFull = Path.GetFullPath(root.Trim().TrimEnd('\\') + "\\");
            abs = Path.GetFullPath(Path.Combine(rootFull, rel));
        }
        catch (Exception ex)
        {
            return (null!, null!, WipeResult.Refuse("the path is not valid: " + ex.Message));
        }
        // The resolved path must be longer than the root, so the root itself can never be the
        // folder that gets cleaned.
        if (abs.Length <= rootFull.Length
            || !abs.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            return (null!, null!, WipeResult.Refuse("the folder is not strictly inside the root"));
        try
        {
            // Walk the chain under the root and refuse any link on the way;
            // only the folder itself may be a cloud placeholder. Missing is not
            // an error: there is nothing to clean.
            var cur = rootFull.TrimEnd('\\');
            var parts = rel.Split('\\');
            for (var depth = 0; depth < parts.Length; depth++)
            {
                cur += "\\" + parts[depth];
                // This returns a successful result with no absolute path. Run hands it straight
                // back, and Survey turns it into an empty survey.
                if (!Directory.Exists(cur))
                    return (rel, null!, new WipeResult(true, false, "the folder is not on this computer", 0, Array.Empty<string>()));
                // Any reparse point on the way is refused. The one exception is the last part, the
                // folder itself, when it carries a cloud files tag.
                if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0
                    && !(depth == parts.Length - 1 && AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(cur))))
                    return (null!, null!, WipeResult.Refuse("a link lies on the way to the folder: " + cur));
            }
        }
        catch (Exception ex)
        {
            return (null!, null!, WipeResult.Refuse("the folder could not be looked at: " + ex.Message));
        }
        return (rel, abs, null!);
    }

    /// <summary>
    /// Record every folder inside the scope that is a cloud placeholder,
    /// most-nested first.
    /// </summary>
    public static StopSurvey Survey(string root, string relativePath, IEnumerable<FloSyncFolder>? list = null)
    {
        try
        {
            var (rel, abs, refused) = Resolve(root, relativePath, list);
            if (refused is not null || rel is null || abs is null) return StopSurvey.None;
            var dirs = new List<string>();
            SurveyDir(abs, rel, dirs, 0);
            // Deepest first, then by name, so two surveys of the same tree list the same order.
            return new StopSurvey(dirs
                .OrderByDescending(d => d.Count(c => c == '\\'))
                .ThenBy(d => d, StringComparer.OrdinalIgnoreCase)
                .ToList());
        }
        catch
        {
            return StopSurvey.None;
        }
    }

    private static void SurveyDir(string dirFull, string dirRel, List<string> dirs, int depth)
    {
        // Both the depth limit and the survey cap end the walk quietly. A survey can therefore be
        // incomplete without any sign of it.
        if (depth > MaxDepth || dirs.Count >= MaxSurvey) return;
        try
        {
            foreach (var d in new DirectoryInfo(dirFull).EnumerateDirectories())
            {
                if (dirs.Count >= MaxSurvey) return;
                var rel = dirRel + "\\" + d.Name;
                var reparse = (d.Attributes & FileAttributes.ReparsePoint) != 0;
                var own = reparse && AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(d.FullName));
                if (reparse && !own)
                    continue; // a foreign link: below it lies someone else's folder
                // Placeholder folders are recorded and still walked into, because nested
                // placeholders below them count too.
                if (own) dirs.Add(rel);
                SurveyDir(d.FullName, rel, dirs, depth + 1);
            }
        }
        catch
        {
            // An unreadable subtree is skipped.
        }
    }

    /// <summary>
    /// Make the folder ordinary again: removal of the placeholders that hold
    /// no data, and then removal of the surveyed placeholder folders that are
    /// empty now.
    /// </summary>
    public static WipeResult Run(string root, string relativePath, IEnumerable<FloSyncFolder>? list = null, StopSurvey? survey = null)
    {
        var (rel, abs, refused) = Resolve(root, relativePath, list);
        if (refused is not null) return refused;

        var failures = new List<string>();
        var removed = 0;
        CleanDir(abs, rel, failures, ref removed, 0);

        // Deepest first: removing a directory can empty its parent.
        var scope = list?.ToList();
        foreach (var d in (survey ?? StopSurvey.None).PlaceholderDirs
                     .OrderByDescending(x => x.Count(c => c == '\\')))
        {
            // Survey entries are normalized again and must lie strictly inside this scope. A
            // survey taken for another folder removes nothing here.
            var rd = FloSyncFolders.NormalizeRelativePath(d, out _, scope);
            if (rd is null || !FloSyncAccess.StrictlyInside(rel, rd)) continue;
            // The scope prefix is swapped for its absolute path. With rel "Docs", rd "Docs\A\B"
            // and abs "D:\R\Docs", dir becomes "D:\R\Docs\A\B".
            var dir = abs.TrimEnd('\\') + rd.Substring(rel.Length);
            if (!Directory.Exists(dir) || !IsEmpty(dir) || HasLinkBetween(abs, dir)) continue;
            try
            {
                // The delete is not recursive. A folder that has gained any entry since the
                // emptiness check fails here instead of losing its contents.
                Directory.Delete(dir, recursive: false);
                removed++;
            }
            catch (Exception ex)
            {
                failures.Add(rd + ": " + ex.Message);
            }
        }

        var detail = failures.Count > 0
            ? failures.Count + " placeholders could not be removed yet"
            : removed == 0
                ? "nothing to tidy up, every file kept"
                : removed + " placeholders without data removed, every file with data kept";
        // Success means no failures at all. The removed count includes both the files and the
        // folders that were deleted.
        return new WipeResult(failures.Count == 0, false, detail, removed, failures);
    }

    private static bool HasLinkBetween(string top, string path)
    {
        try
        {
            var stop = top.TrimEnd('\\');
            // This walks from the path up toward top, without checking top itself. Every folder
            // between them must be either ordinary or a cloud placeholder.
            for (var cur = path.TrimEnd('\\'); cur != null && cur.Length > stop.Length; cur = Path.GetDirectoryName(cur))
            {
                if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0
                    && !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(cur)))
                    return true;
            }
            return false;
        }
        catch
        {
            return true; // if it cannot be looked at, treat it as a link
        }
    }

    private static void CleanDir(string dirFull, string dirRel, List<string> failures, ref int removed, int depth)
    {
        if (depth > MaxDepth)
        {
            // Too deep is recorded as a failure, so Run does not report success for a tree it did
            // not finish.
            failures.Add(dirRel + ": too deep");
            return;
        }
        var info = new DirectoryInfo(dirFull);
        try
        {
            foreach (var f in info.EnumerateFiles())
            {
                FileAttributes fa;
                // A file whose attributes cannot be read is left in place.
                try { fa = f.Attributes; }
                catch { continue; }
                if (!IsWithoutData(f.FullName, fa)) continue;
                try
                {
                    // A read-only file cannot be deleted outright: drop only the
                    // read-only flag and keep the others.
                    if ((fa & FileAttributes.ReadOnly) != 0)
                    {
                        var rest = fa & (FileAttributes.Hidden | FileAttributes.System
                                        | FileAttributes.Archive | FileAttributes.Temporary
                                        | FileAttributes.NotContentIndexed);
                        // Normal is only valid on its own, so it is used when none of the kept
                        // flags remain.
                        f.Attributes = rest == 0 ? FileAttributes.Normal : rest;
                    }
                    AccessWipe.DeleteFile(f);
                    removed++;
                }
                catch (Exception ex)
                {
                    failures.Add(dirRel + "\\" + f.Name + ": " + ex.Message);
                }
            }
            foreach (var d in info.EnumerateDirectories())
            {
                // A foreign link is never followed.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0
                    && !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(d.FullName)))
                    continue;
                CleanDir(d.FullName, dirRel + "\\" + d.Name, failures, ref removed, depth + 1);
            }
        }
        catch (Exception ex)
        {
            failures.Add(dirRel + ": " + ex.Message);
        }
    }

    private static bool IsEmpty(string dir)
    {
        // An entry count that cannot be taken counts as not empty, so the folder is kept.
        try { return !Directory.EnumerateFileSystemEntries(dir).Any(); }
        catch { return false; } // if it cannot be looked at, leave it
    }
}

/// <summary>
/// One of this device's own shares that was stopped for a companion.
/// </summary>
/// <param name="Target">The companion it goes to, or the literal "ALL"
/// meaning every companion there is.</param>
/// <param name="Path">The path of the stopped share.</param>
/// <param name="Utc">When it was stopped.</param>
/// <param name="By">A label for who stopped it.</param>
public sealed record FloSyncStop(string Target, string Path, DateTime Utc, string By)
{
    /// <summary>
    /// Only the exact, case-sensitive "ALL" means every companion.
    /// </summary>
    public bool IsForEveryone => string.Equals(Target, "ALL", StringComparison.Ordinal);

    /// <summary>
    /// The stored target is compared against the normalized id, so different spellings of one
    /// device match.
    /// </summary>
    public bool AppliesTo(string? targetId)
        => IsForEveryone
           || string.Equals(Target, FloSyncAccess.NormalizeDevice(targetId), StringComparison.Ordinal);
}

/// <summary>
/// What came back from the stop list: the stops themselves, and how the
/// read of them went.
/// </summary>
public sealed record FloSyncStopsRead(IReadOnlyList<FloSyncStop> Stops, StopsStatus Status)
{
    /// <summary>
    /// None means the stop list is missing, while Unreadable means it could not be read. Both carry
    /// no stops, so callers can only tell them apart by the status.
    /// </summary>
    public static FloSyncStopsRead None { get; } = new(Array.Empty<FloSyncStop>(), StopsStatus.Missing);

    public static FloSyncStopsRead Unreadable { get; } = new(Array.Empty<FloSyncStop>(), StopsStatus.Unreadable);
}
