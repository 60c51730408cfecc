/*
 * Walks a folder tree for files and checks that paths stay under a root. It also maps file lists
 * through completed renames and decides when a new walk is due. EnumerateFiles is a lazy
 * depth-first walk using an explicit stack. It skips the two marker directories, reparse points
 * and any directory the caller rejects, and a directory it cannot list yields nothing.
 * AfterRenames takes a walk's list together with the relative pairs from RenameOwnCopies.
 */
namespace Syderio.Modules.FloSync.Services;

public static partial class FloSyncConflicts
{
    /// <summary>
    /// The same case-insensitive test is used both by the walk and by IsInsideFolder.
    /// </summary>
    private static bool SkipDir(string name)
        => name.Equals(".stfolder", StringComparison.OrdinalIgnoreCase)
           || name.Equals(".stversions", StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<string> EnumerateFiles(string root)
    => EnumerateFiles(root, null);

    public static IEnumerable<string> EnumerateFiles(string root, Func<string, bool>? skipDir)
    {
        // Each entry carries its relative path, so skipDir receives paths like "a\b" without
        // recomputing them from the root.
        var stack = new Stack<(string Path, string Rel)>();
        stack.Push((root, ""));
        while (stack.Count > 0)
        {
            var (dir, rel) = stack.Pop();
            string[] files = [];
            string[] dirs = [];
            // If GetFiles succeeds but GetDirectories throws, that directory's files are still
            // yielded and nothing below it is visited.
            try { files = Directory.GetFiles(dir); dirs = Directory.GetDirectories(dir); }
            catch { }
            foreach (var f in files) yield return f;
            foreach (var d in dirs)
            {
                var n = Path.GetFileName(d);
                if (SkipDir(n)) continue;
                var child = rel.Length == 0 ? n : rel + "\\" + n;
                if (skipDir is not null)
                {
                    bool skip;
                    // A skipDir callback that throws is treated as "do not skip".
                    try { skip = skipDir(child); }
                    catch { skip = false; }
                    if (skip) continue;
                }
                try
                {
                    // Junctions and symbolic links are not descended, which keeps the walk from
                    // looping. If the attributes cannot be read, the directory is skipped.
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { continue; }
                stack.Push((d, child));
            }
        }
    }

    public static bool IsInsideFolder(string root, string fullPath)
    {
        try
        {
            var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            var full = Path.GetFullPath(fullPath);
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return false;
            // Every segment below the root is tested, so "sub\.stversions\x" is rejected. The root
            // itself fails the StartsWith test because it lacks the trailing backslash.
            foreach (var part in full[rootFull.Length..].Split('\\'))
                if (SkipDir(part)) return false;
            return true;
        }
        catch { return false; }
    }

    public static List<string> ConflictCandidates(string root, Func<string, bool>? skipDir = null)
        => EnumerateFiles(root, skipDir)
            .Where(f => Path.GetFileName(f).Contains("conflict", StringComparison.Ordinal))
            .ToList();

    public static List<string> AfterRenames(string root, IEnumerable<string> files,
        IEnumerable<(string OriginalRel, string ClearRel)> renamed, Func<string, bool>? exists = null)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are full paths compared case-insensitively, to match the paths produced by the
        // walk.
        foreach (var (originalRel, clearRel) in renamed) map[rootFull + originalRel] = rootFull + clearRel;
        exists ??= File.Exists;
        var result = new List<string>();
        foreach (var full in files)
        {
            // Files that were not renamed pass through unchanged. Entries whose effective path is
            // gone, or whose exists check throws, are dropped.
            var effective = map.TryGetValue(full, out var to) ? to : full;
            try { if (exists(effective)) result.Add(effective); } catch { }
        }
        return result;
    }

    /// <summary>
    /// With every = 60 s and last = 12:00:00, a walk is not due at 12:00:30 but is due at 12:01:00.
    /// It is also due at 11:59:00, because a clock that moved backwards forces a walk.
    /// </summary>
    public static bool WalkDue(DateTime? lastUtc, DateTime nowUtc, TimeSpan every)
        => lastUtc is null || nowUtc - lastUtc.Value >= every || nowUtc < lastUtc.Value;
}
