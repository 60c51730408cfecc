using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Syderio.Services.OwnerSetup
{
    /// <summary>One folder as a listing gives it: its name and full path.</summary>
    public sealed record DirEntry(string Name, string FullPath);

    /// <summary>The real file system, folders only, hidden and system folders and links left out.</summary>
    public sealed class FileSystemDirectoryReader : IDirectoryReader
    {
        public IReadOnlyList<DirEntry> ListFolders(string path) =>
            new DirectoryInfo(path).EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new DirEntry(d.Name, d.FullName))
                .ToList();
    }

    /// <summary>
    /// Reads the folder tree under a chosen folder, level by level, names only: no file is
    /// opened. A very big tree is cut off at <paramref name="maxDepth"/> levels or
    /// <paramref name="maxFolders"/> folders and marked truncated; a folder that cannot be read
    /// is counted and passed over.
    /// </summary>
    public static class FolderScanner
    {
        public const int DefaultMaxDepth = 4;
        public const int DefaultMaxFolders = 5000;

        public static ScanTree Scan(string root, IDirectoryReader? reader = null,
            int maxDepth = DefaultMaxDepth, int maxFolders = DefaultMaxFolders, CancellationToken ct = default)
        {
            reader ??= new FileSystemDirectoryReader();
            var tree = new ScanTree(root);
            var queue = new Queue<(string Path, ScanNode? Parent, int Depth)>();
            queue.Enqueue((root, null, 0));
            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var (path, parent, depth) = queue.Dequeue();
                IReadOnlyList<DirEntry> folders;
                try
                {
                    folders = reader.ListFolders(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // The chosen folder itself must be readable; anything below is counted.
                    if (parent is null) throw;
                    tree.Unreadable++;
                    continue;
                }
                if (folders.Count > 0 && depth >= maxDepth)
                {
                    tree.Truncated = true;
                    tree.TruncatedReason = $"only the top {maxDepth} levels were looked at";
                    continue;
                }
                foreach (DirEntry folder in folders)
                {
                    if (tree.FolderCount >= maxFolders)
                    {
                        tree.Truncated = true;
                        tree.TruncatedReason = $"only the first {maxFolders} folders were looked at";
                        return tree;
                    }
                    ScanNode node = tree.Add(folder.Name, folder.FullPath, parent);
                    queue.Enqueue((folder.FullPath, node, depth + 1));
                }
            }
            return tree;
        }
    }
}
