namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What one walk of the folder on disk saw: every name by its relative path, the plain folders,
/// the folders present but not listed, whether the folder itself is pinned, and whether the walk
/// is whole. A pass that used an incomplete walk deletes nothing.
/// </summary>
public sealed class DiskWalk
{
    public Dictionary<string, DiskEntry> Entries { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> PlainDirs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Unlisted { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool RootPinned { get; set; }
    public bool Incomplete { get; set; }
}

/// <summary>Whether a placeholder may be freed up, or the refusal; with the file's size and last write when it may.</summary>
public sealed record FreeUpCheck(InPlaceFreeUpResult? Refusal, long Size, DateTime ModUtc);

/// <summary>The folders under a root on disk, for splitting a ticked folder into the ones beside it.</summary>
public sealed class DiskFolderTree : IFolderTree
{
    private readonly string _root;

    public DiskFolderTree(string root)
    {
        _root = Path.GetFullPath(root.TrimEnd('\\') + "\\");
    }

    /// <summary>The folders right inside a relative path, as relative paths; hidden internals and links are left out.</summary>
    public IReadOnlyList<string> Children(string relativePath)
    {
        var rel = FloSyncAccess.CanonPath(relativePath);
        var dir = rel.Length == 0 ? _root : Path.Combine(_root, rel);
        var list = new List<string>();
        foreach (var d in Directory.EnumerateDirectories(dir))
        {
            var name = Path.GetFileName(d);
            if (name.Length == 0 || name[0] is '.' or '$') continue;
            try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; }
            catch { continue; }
            list.Add(FloSyncAccess.Join(rel, name));
        }
        return list.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
