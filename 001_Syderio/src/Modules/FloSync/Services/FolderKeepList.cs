namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The folders inside a shared folder that every PC keeps on the drive (K10/K18): paths relative
/// to the shared folder, each once.
/// </summary>
public sealed class FolderKeepList : IReadOnlyList<string>
{
    public const int MaxPaths = 200;

    private readonly List<string> _paths;

    private FolderKeepList(List<string> paths) => _paths = paths;

    /// <summary>A path inside the folder, made canonical, or null when it cannot be kept.</summary>
    public static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains(':') || path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        var canon = FloSyncAccess.CanonPath(path);
        if (canon.Length == 0 || canon.Length > FloSyncFolders.MaxPathLength) return null;
        foreach (var part in canon.Split('\\'))
            if (FloSyncFolders.ValidateName(part, out _) != part) return null;
        return canon;
    }

    /// <summary>The list, or null with the reason in <paramref name="problem"/> when a path cannot be kept.</summary>
    public static FolderKeepList? Check(IEnumerable<string> paths, out string problem)
    {
        problem = "";
        var list = new List<string>();
        foreach (var p in paths ?? Array.Empty<string>())
        {
            var n = NormalizePath(p);
            if (n == null) { problem = $"\"{p}\" cannot be kept on every PC."; return null; }
            if (!list.Contains(n, StringComparer.OrdinalIgnoreCase)) list.Add(n);
        }
        if (list.Count > MaxPaths) { problem = $"That is more than {MaxPaths} folders."; return null; }
        return new FolderKeepList(list);
    }

    public string this[int index] => _paths[index];
    public int Count => _paths.Count;
    public IEnumerator<string> GetEnumerator() => _paths.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
