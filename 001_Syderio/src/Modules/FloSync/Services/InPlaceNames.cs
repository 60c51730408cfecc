using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Paths inside the synchronized folder, kept in Windows form: backslashes only,
/// no leading separators, at most one in a row.
/// </summary>
public static class InPlaceNames
{
    public static string Normalize(string rel)
    {
        if (string.IsNullOrEmpty(rel)) return "";
        // Empty and "." segments are dropped; ".." is kept as it is.
        var parts = rel.Split('\\', '/').Where(p => p.Length > 0 && p != ".");
        return string.Join("\\", parts);
    }

    // The form Syncthing's API uses: forward slashes.
    public static string ToApiPath(string rel) => rel.Replace('\\', '/');

    /// <summary>The folder one level up, or <c>""</c> for an item directly under the root folder.</summary>
    public static string ParentOf(string rel)
    {
        int i = rel.LastIndexOf('\\');
        // Example: "a\b\c" gives "a\b"; "c" gives "".
        return i < 0 ? "" : rel[..i];
    }

    /// <summary>True for everything strictly below <paramref name="dir"/> (no trailing separator, "" = root).</summary>
    public static bool IsUnder(string rel, string dir) =>
        rel.Length > dir.Length && (dir.Length == 0 || (rel.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && rel[dir.Length] == '\\'));

    /// <summary>True when <paramref name="rel"/> is inside a folder any of <paramref name="dirs"/> names. Each ancestor folder is looked up whole, since a folder sharing a prefix with a listed one is a different folder.</summary>
    public static bool IsUnderAny(string rel, IReadOnlySet<string>? dirs)
    {
        // An empty rel is the root itself, which is inside nothing.
        if (dirs is null || dirs.Count == 0 || string.IsNullOrEmpty(rel)) return false;
        if (dirs.Contains("")) return true;  // the root folder, so everything below it is in it
        // Only cuts at a separator are tried, so "ab\x" never matches a listed "a"; i > 0 skips a
        // cut that would give "".
        for (int i = rel.LastIndexOf('\\'); i > 0; i = rel.LastIndexOf('\\', i - 1))
            if (dirs.Contains(rel[..i])) return true;
        return false;
    }

    /// <summary>
    /// A file that vanished here is on its way out rather than deleted when it, or a folder above
    /// it, is recorded as moved out of this folder, or when it came in under this name from another
    /// folder and the server still lists it here while that follow is not released yet.
    /// </summary>
    public static bool IsMovingOut(string rel, IReadOnlyDictionary<string, GlobalEntry>? global,
        IReadOnlyDictionary<string, SavedMove> movedOut, IReadOnlyDictionary<string, SavedFollow> follows)
    {
        if (movedOut.ContainsKey(rel)) return true;
        foreach (var kv in movedOut)
            if (kv.Value.IsDir && IsUnder(rel, kv.Key)) return true;
        return follows.TryGetValue(rel, out var f) && !f.Released && global != null && global.ContainsKey(rel);
    }

    /// <summary>
    /// A folder that vanished here is on its way out when it, a folder above it or anything under
    /// it is recorded as moved out, or a file under it is still being followed in.
    /// </summary>
    public static bool IsDirMovingOut(string rel, IReadOnlyDictionary<string, SavedMove> movedOut,
        IReadOnlyDictionary<string, SavedFollow> follows)
    {
        foreach (var kv in movedOut)
            if (string.Equals(kv.Key, rel, StringComparison.OrdinalIgnoreCase) || IsUnder(kv.Key, rel)
                || (kv.Value.IsDir && IsUnder(rel, kv.Key))) return true;
        return follows.Any(kv => !kv.Value.Released && IsUnder(kv.Key, rel));
    }

    /// <summary>
    /// Syncthing's own bookkeeping in the synchronized folder: ".stfolder",
    /// ".stversions", and the ".stignore" file at the root. These are never copied
    /// up, placed, counted, or given a placeholder.
    /// </summary>
    public static bool IsInternal(string rel)
    {
        // Only the first segment is checked, so anything under .stfolder or .stversions is
        // internal at any depth.
        var top = rel;
        int i = rel.IndexOf('\\');
        if (i >= 0) top = rel[..i];
        return top.Equals(".stfolder",   StringComparison.OrdinalIgnoreCase)
            || top.Equals(".stversions", StringComparison.OrdinalIgnoreCase)
            // the ignore file only at the root; one inside a subfolder is ordinary data
            || (i < 0 && top.Equals(".stignore", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a path matches one of the site's ignore patterns. Only whole-name
    /// patterns are handled: negations, patterns made only of stars, and patterns
    /// with an empty segment are skipped. A pattern starting with / matches from the
    /// root only; others match at any depth, and a matched folder covers everything
    /// below it.
    /// </summary>
    public static bool IsSiteIgnored(string rel, IReadOnlyList<string> patterns)
    {
        var parts = rel.Split('\\', '/');
        foreach (var raw in patterns)
        {
            if (string.IsNullOrEmpty(raw) || raw[0] == '!') continue;
            if (raw.Trim('/').All(c => c == '*')) continue;  // only stars and slashes: not a whole-name pattern
            // A lone "/" is not anchored; it then trims to one empty segment and is skipped.
            var anchored = raw.Length > 1 && raw[0] == '/';
            var segs = (anchored ? raw[1..] : raw).Trim('/').Split('/');
            if (segs.Length == 0 || segs.Any(s => s.Length == 0)) continue;  // an extra / somewhere in the middle: a line like that is not one whole-name match
            // An unanchored pattern is tried at every depth where all its segments still fit; a
            // match on a leading folder covers its contents.
            var from = anchored ? 0 : parts.Length - segs.Length;  // anchored patterns are tried at the root only
            for (var start = 0; start <= from; start++)
            {
                bool hit = true;
                for (int j = 0; j < segs.Length && hit; j++)
                    hit = start + j < parts.Length && MatchesName(parts[start + j], segs[j]);
                if (hit) return true;
            }
        }
        return false;
    }

    /// <summary>Case-insensitive match of one name against one pattern segment: * matches any run of characters, ? any one, and | makes the next character literal.</summary>
    private static bool MatchesName(string name, string pattern)
    {
        // Iterative matching with backtracking to the last star rather than recursion,
        // so a pattern with many stars cannot run away.
        int n = 0, p = 0, star = -1, mark = 0;
        // On a mismatch the last star takes one more character and matching resumes just after it.
        while (n < name.Length)
        {
            if (p < pattern.Length)
            {
                char c = pattern[p];
                if (c == '*') { star = p++; mark = n; continue; }
                // A trailing | with nothing after it is matched as a literal |.
                bool esc = c == '|' && p + 1 < pattern.Length;
                char l = esc ? pattern[p + 1] : c;
                if ((!esc && c == '?') || char.ToUpperInvariant(l) == char.ToUpperInvariant(name[n]))
                { p += esc ? 2 : 1; n++; continue; }
            }
            if (star < 0) return false;
            p = star + 1; n = ++mark;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        // Trailing stars match empty, so "a*" matches "a".
        return p == pattern.Length;
    }

    /// <summary>Whether two modification times agree to within 10 ms.</summary>
    public static bool SameTime(DateTime a, DateTime b) =>
        (a - b).Duration() <= TimeSpan.FromMilliseconds(10);

    /// <summary>Every file and folder Syncthing knows for a folder, keyed by relative path.</summary>
    public static Dictionary<string, GlobalEntry> ParseGlobal(JsonArray tree)
    {
        // Case-insensitive keys: names differing only by case map to one entry, the last one seen.
        var map = new Dictionary<string, GlobalEntry>(StringComparer.OrdinalIgnoreCase);
        Flatten(tree, "", map);
        return map;
    }

    private static void Flatten(JsonArray nodes, string parent, Dictionary<string, GlobalEntry> into)
    {
        foreach (var node in nodes.OfType<JsonObject>())
        {
            var name = node["name"]?.GetValue<string>();
            if (string.IsNullOrEmpty(name)) continue;
            var type = node["type"]?.GetValue<string>() ?? "";
            var rel = parent.Length == 0 ? name : parent + "\\" + name;
            // Matched by suffix, so type names with any prefix before DIRECTORY or FILE are
            // recognised.
            bool dir = type.EndsWith("DIRECTORY", StringComparison.Ordinal);
            bool file = dir || type.EndsWith("FILE", StringComparison.Ordinal);  // links and devices are not files
            if (file)
            {
                long size = 0;
                // A size or flag of the wrong JSON type reads as 0 or false rather than dropping
                // the entry.
                try { size = node["size"]?.GetValue<long>() ?? 0; } catch { }
                var mod = ParseTime(node["modTime"]?.GetValue<string>());
                bool orphan = false;
                try { orphan = node["flosyncOrphan"]?.GetValue<bool>() ?? false; } catch { }
                into[rel] = new GlobalEntry(rel, dir ? 0 : size, mod, dir, orphan);
                // Only folders are descended into; children under any other node are ignored.
                if (dir && node["children"] is JsonArray kids) Flatten(kids, rel, into);
            }
        }
    }

    public static DateTime ParseTime(string? s)
    {
        // A time that does not parse gives the epoch, which is never a real
        // modification time.
        return !string.IsNullOrEmpty(s) &&
               DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None, out var t)
            ? t.UtcDateTime : DateTime.UnixEpoch;
    }
}

/// <summary>
/// Size is always 0 for folders.
/// </summary>
public sealed record GlobalEntry(string Rel, long Size, DateTime ModifiedUtc, bool IsDirectory, bool Orphan = false);
