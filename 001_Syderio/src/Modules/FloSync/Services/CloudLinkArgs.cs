namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The rclone arguments for the links inside a folder the cloud copy holds whole: every junction
/// or symbolic link below it is left out by its path, so a run never walks through a link into
/// another place and never copies that place up as if it were the folder's own.
/// </summary>
public static class CloudLinkArgs
{
    /// <summary>At most this many links are named; the walk stops there.</summary>
    public const int MaxLinks = 500;

    public static IReadOnlyList<string> For(string localFolder, CloudProvider provider, string cloudFolderName)
    {
        var args = new List<string>();
        if (!Directory.Exists(localFolder)) return args;
        var root = Path.GetFullPath(localFolder).TrimEnd('\\', '/');
        var stack = new Stack<string>();
        stack.Push(root);
        var found = 0;
        while (stack.Count > 0 && found < MaxLinks)
        {
            IEnumerable<string> dirs;
            try { dirs = Directory.EnumerateDirectories(stack.Pop()).ToList(); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var dir in dirs)
            {
                if (FloSyncJunction.IsLink(dir))
                {
                    // rclone filters use forward slashes from the root of the transfer.
                    var rel = dir[(root.Length + 1)..].Replace('\\', '/');
                    args.Add("--exclude");
                    args.Add("/" + rel + "/**");
                    if (++found >= MaxLinks) break;
                    continue;
                }
                stack.Push(dir);
            }
        }
        return args;
    }
}
