namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What the cloud sync needs to know about files on demand: the store it would copy, and whether
/// every file of it is kept on this PC (only then may it be copied).
/// </summary>
public sealed record OnDemandCloudInfo(string StorePath, bool KeepsEverything);

/// <summary>
/// One sync root as Explorer is told about it: its registration id, folder, shown name, provider
/// and version.
/// </summary>
public sealed record SyncRootShellInfo(string Id, string RootPath, string DisplayName, Guid ProviderId, string Version);

/// <summary>The files already in an on-demand store, which start out wanted so none becomes a bare placeholder.</summary>
public static class OnDemandSeed
{
    /// <summary>
    /// Relative paths of the files in the store, at most <paramref name="max"/>, leaving out
    /// Syncthing's own entries and what the site's patterns ignore; links are not followed.
    /// </summary>
    public static List<string> Build(string storeFolder, IReadOnlyList<string> sitePatterns, int max)
    {
        var found = new List<string>();
        if (!Directory.Exists(storeFolder)) return found;
        var root = Path.GetFullPath(storeFolder).TrimEnd('\\', '/');
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0 && found.Count < max)
        {
            IEnumerable<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos().ToList(); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var info in entries)
            {
                var rel = InPlaceNames.Normalize(info.FullName[(root.Length + 1)..]);
                if (InPlaceNames.IsInternal(rel) || InPlaceNames.IsSiteIgnored(rel, sitePatterns)) continue;
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if ((info.Attributes & FileAttributes.Directory) != 0)
                {
                    stack.Push(info.FullName);
                    continue;
                }
                found.Add(rel);
                if (found.Count >= max) break;
            }
        }
        return found;
    }
}
