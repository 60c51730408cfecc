namespace Syderio.Modules.FloSync.Services;

/// <summary>What a folder inside the drive holds — what the Files tab shows.
/// Entries the runner uses, that other software puts around files, stay out.</summary>
public sealed record FloSyncFileListingResult(
        IReadOnlyList<FloSyncFileEntry> Entries, int More, string? Problem = null)
{
    /// <summary>A listing that could not be made, with the reason.</summary>
    public static FloSyncFileListingResult Failed(string why)
        => new([], 0, why);
}

/// <summary>Lists a folder of the drive, for the Files tab.</summary>
public static class FloSyncFileListing
{
    /// <summary>A drive holds as many files as you like; the tab shows the
    /// first 500. A file manager need not page its columns, it rebuilds them — 
    /// and more than that slows the window for a list nobody reads.</summary>
    public const int MaxEntries = 500;

    /// <summary>A file that is not on this PC — OneDrive's or iCloud's, left
    /// online only — recalls from the provider when read; FloSync never reads
    /// contents here, so a listing must not recall them.</summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    /// <summary>
    /// Either recall attribute, like Offline, makes a file count as online only.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>One folder, relative to the drive (Windows form) — "" is the
    /// drive root. A path that climbs out of the drive is refused; so is a
    /// folder that is not there (yet).</summary>
    public static FloSyncFileListingResult List(string root, string relativePath, int max = MaxEntries)
    {
        var rel = FloSyncAccess.CanonPath(relativePath ?? "");
        // After canonicalizing, any "." or ".." segment is refused, so the folder cannot climb out
        // of the drive; an empty path splits to one empty part and passes as the root.
        if (rel.Split('\\').Any(p => p == ".." || p == "."))
            return FloSyncFileListingResult.Failed("Not a folder of the drive.");
        string folder;
        try { folder = rel.Length == 0 ? root : Path.Combine(root, rel); }
        catch (Exception e) { return FloSyncFileListingResult.Failed(e.Message); }
        try
        {
            var dir = new DirectoryInfo(folder);
            if (!dir.Exists) return FloSyncFileListingResult.Failed("The folder is not on this PC.");
            var folders = new List<FloSyncFileEntry>();
            var files = new List<FloSyncFileEntry>();
            // AttributesToSkip is None so hidden and system items still arrive and EntryOf alone
            // decides on them; IgnoreInaccessible drops items the user may not read instead of
            // failing the whole listing.
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.None,
                ReturnSpecialDirectories = false,
            };
            foreach (var fsi in dir.EnumerateFileSystemInfos("*", options))
            {
                var entry = EntryOf(fsi);
                if (entry is null) continue;
                (entry.IsFolder ? folders : files).Add(entry);
            }
            // Folders come before files, so the cap below cuts files first; each group sorts by
            // name without case, in the user's culture.
            var all = folders.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Concat(files.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                .ToList();
            // The count of entries past the cap, for the tab to report: 620 entries with max 500
            // gives More = 120; under the cap it is 0 and the full list is returned.
            var more = Math.Max(0, all.Count - max);
            return new FloSyncFileListingResult(
                more > 0 ? all.Take(max).ToList() : all, more);
        }
        catch (Exception e) { return FloSyncFileListingResult.Failed(e.Message); }
    }

    /// <summary>What one item of a drive's folder is for this tab — or none.</summary>
    public static FloSyncFileEntry? EntryOf(FileSystemInfo fsi)
    {
        var name = fsi.Name;
        if (IsLeftOut(name)) return null;
        FileAttributes attr;
        // Reading attributes can throw when the item vanished or is locked mid-listing; such an
        // item is dropped.
        try { attr = fsi.Attributes; } catch { return null; }
        if ((attr & (FileAttributes.Hidden | FileAttributes.System)) != 0) return null;
        // Symbolic links and junctions are left out, never followed, so a listing stays inside the
        // drive's own items.
        try { if (fsi.LinkTarget is not null) return null; } catch { return null; }
        var isFolder = (attr & FileAttributes.Directory) != 0;
        // Folders are never flagged; only a file carrying any of the three online-only attributes
        // is.
        var cloudOnly = !isFolder && (attr & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
        // Length comes from directory metadata, so reading it does not recall an online-only file;
        // folders report 0.
        var size = !isFolder && fsi is FileInfo f ? SafeLength(f) : 0L;
        DateTime modified;
        // DateTime.MinValue marks an unreadable date, which DateText shows as blank.
        try { modified = fsi.LastWriteTimeUtc; } catch { modified = DateTime.MinValue; }
        return new FloSyncFileEntry(name, isFolder, size, modified, cloudOnly);
    }

    /// <summary>True for what other software puts around files, to hold its
    /// own place: hidden dotfiles, Syncthing's bookkeeping and its versions,
    /// Office's ~$locks, desktop.ini, Thumbs.db, the recycle bin, and the
    /// ".stignore". Not a security filter — just a listing that speaks for the
    /// drive only.</summary>
    public static bool IsLeftOut(string name)
        => string.IsNullOrEmpty(name)
           || name.StartsWith('.')
           || name.StartsWith("~$", StringComparison.Ordinal)
           || name.StartsWith("~syncthing~", StringComparison.OrdinalIgnoreCase)
           || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
           || name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase)
           || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
           || name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)
           || name.Equals("_gsdata_", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".rsl", StringComparison.OrdinalIgnoreCase)
           || name.EndsWith(".!sync", StringComparison.OrdinalIgnoreCase);

    private static long SafeLength(FileInfo f)
    { try { return f.Length; } catch { return 0; } }

    /// <summary>An item's size as a person reads it — bytes, then KB/MB/GB
    /// (1024-based, as Windows shows them).</summary>
    public static string SizeText(long bytes)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Below 1024 the exact count is shown: 1023 gives "1,023 bytes".
        if (bytes < 1024) return bytes.ToString("N0", inv) + (bytes == 1 ? " byte" : " bytes");
        double kb = bytes / 1024.0;
        // Rounds up, so a nonempty file never shows "0 KB": 1025 bytes gives "2 KB".
        if (kb < 1024) return Math.Ceiling(kb).ToString("N0", inv) + " KB";
        double mb = kb / 1024.0;
        // One decimal only under 10 MB: 5.5 MB shows "5.5 MB", 12.3 MB shows "12 MB".
        if (mb < 1024) return mb.ToString(mb < 10 ? "0.0" : "N0", inv) + " MB";
        return (mb / 1024.0).ToString("0.0", inv) + " GB";
    }

    /// <summary>An item's last-saved date, as a person reads it — in this PC's
    /// own zone; blank when the date is nowhere near a date.</summary>
    public static string DateText(DateTime utc)
        => utc <= DateTime.MinValue.AddDays(1) ? ""
            : utc.ToLocalTime().ToString("d MMM yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A folder's bare count, for the tally.</summary>
    public static string FileCountText(long files)
        => files <= 0 ? ""
            : files.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
              + (files == 1 ? " file" : " files");
}
