namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The checks that have to pass before a folder is used as a cloud copy.
/// </summary>
public static class CloudCopyGuards
{
    /// <summary>
    /// Attribute bits not named in FileAttributes; HoldsNoData tests them with Offline to spot
    /// paths whose data is fetched on access.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>What to write in the status when the marker is missing.</summary>
    public const string MarkerMissingText = "the folder marker (.stfolder) is missing";

    /// <summary>What to write in the status when the cloud copy could not be checked.</summary>
    public const string CloudNotCheckedText = "the cloud copy could not be checked";

    /// <summary>Why a folder must not be used as the source of an upload, or null when it can be.</summary>
    /// <param name="cloudFiles">The number of files of the cloud copy, or null when it could not be checked.</param>
    public static string? RefusalReason(bool folderAllowed, bool markerPresent, long localFiles, long? cloudFiles)
    {
        if (!folderAllowed)
        {
            return "the folder is not the FloSync folder";
        }

        if (!markerPresent)
        {
            return MarkerMissingText;
        }

        // An unchecked count blocks the upload exactly like a non-empty cloud copy would.
        if (cloudFiles is null)
        {
            // Never assume that there is nothing in the cloud copy: the upload replaces the destination.
            return CloudNotCheckedText;
        }

        // An empty local folder with files in the cloud is refused, since uploading it would
        // delete the cloud copy; both empty is allowed.
        if (localFiles == 0 && cloudFiles > 0)
        {
            return $"the local folder has no files but the cloud copy has {cloudFiles} (refusing to empty the cloud copy)";
        }

        return null;
    }

    /// <summary>Whether the folder is on a site and is really the FloSync folder of that site.</summary>
    public static bool FolderAllowed(string? path, FloSyncSite? site) =>
        FloSyncPathGuard.IsAllowedFolderPath(path, site);

    /// <summary>
    /// Whether the folder is known and is really the FloSync folder of that site.
    /// </summary>
    public static bool FolderAllowed(string? path, FloSyncSite? site, IEnumerable<FloSyncFolder>? folders) =>
        FloSyncPathGuard.IsAllowedFolderPath(path, site, folders);

    /// <summary>Whether the folder marker is there.</summary>
    public static bool MarkerPresent(string folder)
    {
        try
        {
            // The marker is a directory, so a file named .stfolder does not count.
            return Directory.Exists(Path.Combine(folder, ".stfolder"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Whether this PC has to start an upload now. Only the PC that uploaded for the site last may
    /// upload again.
    /// </summary>
    public static bool RunIsDue(
        bool isUploaderHere,
        bool healthy,
        bool folderIdle,
        bool running,
        DateTime lastAttemptUtc,
        DateTime nowUtc,
        TimeSpan interval) =>
        isUploaderHere && healthy && folderIdle && !running && nowUtc - lastAttemptUtc >= interval;

    /// <summary>Whether a path of the folder is excluded by the ignore file.</summary>
    public static bool IsExcluded(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        // The last segment; for a path without '/' LastIndexOf gives -1 and the whole path is the
        // name.
        var name = normalized[(normalized.LastIndexOf('/') + 1)..];

        if (normalized.StartsWith(".stfolder/", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(".stversions/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(normalized, ".stignore", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.StartsWith("~$", StringComparison.Ordinal))
        {
            return true;
        }

        if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (normalized.Split('/').Any(segment =>
                string.Equals(segment, "_gsdata_", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // SkipLast(1) only excludes paths inside a .sync directory, not a file named .sync itself.
        if (normalized.Split('/').SkipLast(1).Any(segment =>
                string.Equals(segment, ".sync", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (name.EndsWith(".!sync", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The paths that are not regular files or directories: junctions, symbolic links and
    /// directories without their data (for example files offered on demand by OneDrive).
    /// Null when more than <paramref name="limit"/> such paths are found.
    /// </summary>
    public static List<string>? FindRealLinks(string folder, int limit = 1000)
    {
        var found = new List<string>();
        var pending = new Stack<DirectoryInfo>();

        try
        {
            pending.Push(new DirectoryInfo(folder));
        }
        catch
        {
            return found;
        }

        while (pending.Count > 0)
        {
            DirectoryInfo directory;
            List<FileSystemInfo> entries;
            try
            {
                // Pop is inside the try only to share the catch; an unreadable directory is
                // skipped and its contents go unreported.
                directory = pending.Pop();
                entries = directory.EnumerateFileSystemInfos().ToList();
            }
            catch
            {
                continue;
            }

            foreach (var entry in entries)
            {
                var relative = Path.GetRelativePath(folder, entry.FullName).Replace('\\', '/');

                // Only the top-level .stfolder and .stversions are skipped, since relative is
                // compared to the bare name.
                if (entry is DirectoryInfo &&
                    (relative.Equals(".stfolder", StringComparison.OrdinalIgnoreCase) ||
                     relative.Equals(".stversions", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                bool unsafePath;
                try
                {
                    unsafePath = ReparseLinks.IsRealLink(entry) || HoldsNoData(entry.Attributes);
                }
                catch
                {
                    // Unknown means unusable: never treat a path that cannot be read as a regular file.
                    unsafePath = true;
                }

                if (unsafePath)
                {
                    found.Add(relative);
                    // Stops once the limit is passed, so null means more than limit paths, never
                    // exactly limit.
                    if (found.Count > limit)
                    {
                        return null;
                    }

                    continue;
                }

                // Links and dataless directories are not descended into, so a link cannot lead the
                // walk outside the folder or loop.
                if (entry is DirectoryInfo sub)
                {
                    pending.Push(sub);
                }
            }
        }

        return found;
    }

    /// <summary>Whether a path does not hold its data locally.</summary>
    public static bool HoldsNoData(FileAttributes attributes) =>
        (attributes & FileAttributes.Offline) != 0 ||
        (attributes & RecallOnOpen) != 0 ||
        (attributes & RecallOnDataAccess) != 0;

    /// <summary>The files of the folder that will travel, directories excluded.</summary>
    public static long CountUploadableFiles(string folder)
    {
        long count = 0;
        var pending = new Stack<string>();
        pending.Push(folder);

        while (pending.Count > 0)
        {
            string current;
            IEnumerable<string> directories;
            IEnumerable<string> files;
            try
            {
                current = pending.Pop();
                directories = Directory.EnumerateDirectories(current).ToList();
                files = Directory.EnumerateFiles(current).ToList();
            }
            catch
            {
                continue;
            }

            foreach (var directory in directories)
            {
                var relative = Path.GetRelativePath(folder, directory).Replace('\\', '/');
                // Skipped directories are never entered, so their files are neither counted nor
                // checked by IsExcluded.
                if (!relative.Equals(".stfolder", StringComparison.OrdinalIgnoreCase) &&
                    !relative.Equals(".stversions", StringComparison.OrdinalIgnoreCase))
                {
                    pending.Push(directory);
                }
            }

            foreach (var file in files)
            {
                // Uses the same rules as the ignore file so the count matches what the upload
                // sends; unreadable directories add nothing.
                if (!IsExcluded(Path.GetRelativePath(folder, file)))
                {
                    count++;
                }
            }
        }

        return count;
    }
}
