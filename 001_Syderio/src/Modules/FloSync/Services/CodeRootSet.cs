namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The code folders of a bring-in: each folder that holds a project marker (a solution, a project
/// file, package.json and the like) is a code root, and everything below it belongs to it.
/// </summary>
public sealed class CodeRootSet
{
    private readonly HashSet<string> _roots;

    private CodeRootSet(HashSet<string> roots) => _roots = roots;

    public int Count => _roots.Count;

    /// <summary>A file name that marks its folder as a code root.</summary>
    public static bool IsMarker(string fileName) => FloSyncSkipList.IsCodeMarker(fileName);

    /// <summary>The code roots from the relative paths of the marker files found: each marker's folder.</summary>
    public static CodeRootSet FromMarkers(IEnumerable<string> markerPaths)
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in markerPaths)
        {
            var rel = m.Replace('/', '\\').Trim('\\');
            var i = rel.LastIndexOf('\\');
            roots.Add(i < 0 ? "" : rel[..i]);
        }
        return new CodeRootSet(roots);
    }

    /// <summary>
    /// Whether a path belongs to a code folder: lies below a code root, or, with
    /// <paramref name="rootItself"/>, is a code root itself.
    /// </summary>
    public bool Contains(string relativePath, bool rootItself)
    {
        var rel = relativePath.Replace('/', '\\').Trim('\\');
        if (rootItself && _roots.Contains(rel)) return true;
        foreach (var root in _roots)
        {
            if (root.Length == 0) { if (rel.Length > 0) return true; continue; }
            if (rel.Length > root.Length && rel.StartsWith(root, StringComparison.OrdinalIgnoreCase) && rel[root.Length] == '\\')
                return true;
        }
        return false;
    }
}
