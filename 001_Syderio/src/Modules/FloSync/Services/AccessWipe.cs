/*
 * Empties one folder below a root while sparing listed subpaths, after refusing bad paths, bad
 * keep entries, links on the way to the folder and a kept-files folder that overlaps it. Run
 * checks everything first, then builds one Ctx and hands the tree to Dir. Dir recurses through the
 * tree. It deletes dataless placeholders and bookkeeping files outright, moves ordinary files into
 * a dated kept-files folder, and collects held files and fully clearable subfolders. RecycleBatch
 * sends those to the Recycle Bin in batches, falls back to RecycleDir and RecycleFile one item at
 * a time, and moves refused files to the kept folder. Counts, failures and refusal messages gather
 * in Ctx and become the WipeResult.
 */
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

public static class AccessWipe
{
    /// <summary>
    /// Dir records a "too deep" failure for any folder whose depth exceeds this. The wiped folder
    /// is depth 0, so at most 65 nested levels are processed.
    /// </summary>
    private const int MaxDepth = 64;
    /// <summary>
    /// Serves as both the largest number of paths per RecycleMany call and the step at which
    /// Ctx.Left reports progress.
    /// </summary>
    private const int BatchSize = 200;

    /// <summary>
    /// Every refusal returns before anything on disk changes. A folder that is not present returns
    /// success with zero removed, so having nothing to do is not a failure. Keep entries are
    /// root-relative paths normalized like relativePath.
    /// </summary>
    public static WipeResult Run(
        string root, string relativePath, IReadOnlyList<string> keep,
        IEnumerable<FloSyncFolder> list = null, bool ownSyncRoot = false,
        Action<int> progress = null, WipeSafety safety = null)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return WipeResult.Refuse("no root folder");
        }

        // The list is materialized once so each NormalizeRelativePath call below sees the same
        // snapshot rather than enumerating the caller's sequence again.
        var now = list != null ? list.ToList() : null;
        var rel = FloSyncFolders.NormalizeRelativePath(relativePath, out var path, now);
        if (rel == null)
        {
            return WipeResult.Refuse("the folder path is not one FloSync can share: " + path);
        }

        string rootFull, dirFull;
        try
        {
            // Forcing exactly one trailing backslash makes the StartsWith test below compare whole
            // components. Root "C:\Data" becomes "C:\Data\", which "C:\Data2\x" does not start
            // with.
            rootFull = Path.GetFullPath(root.Trim().TrimEnd('\\') + "\\");
            dirFull = Path.GetFullPath(Path.Combine(rootFull, rel));
        }
        catch (Exception ex)
        {
            return WipeResult.Refuse("the path is not valid: " + ex.Message);
        }
        // The length test rejects a folder that resolves to the root itself, so the root can never
        // be wiped.
        if (dirFull.Length <= rootFull.Length ||
            !dirFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            return WipeResult.Refuse("the folder is not strictly inside the root");
        }
        // Path.Combine returns rel alone when rel is rooted, while plain concatenation does not,
        // so a mismatch here means rel does not stay a simple relative path under the root.
        if (!string.Equals(dirFull.TrimEnd('\\'), Path.GetFullPath(rootFull + rel).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase))
        {
            return WipeResult.Refuse("the folder path does not resolve to itself");
        }

        var keeps = new List<string>();
        // A null keep list means keep nothing. A single bad entry refuses the whole wipe instead
        // of being skipped.
        foreach (var k in keep ?? Array.Empty<string>())
        {
            var np = FloSyncFolders.NormalizeRelativePath(k, out var reason, now);
            if (np == null || !FloSyncAccess.StrictlyInside(rel, np))
            {
                return WipeResult.Refuse("a folder to keep is not inside the folder: " + k);
            }
            keeps.Add(np);
        }

        try
        {
            // Checks each component from the root down. For rel "A\B" it checks root\A, then
            // root\A\B. A link anywhere refuses, except on the last component when ownSyncRoot is
            // set and its tag passes IsCloudFilesTag.
            var walked = rootFull.TrimEnd('\\');
            var comps = rel.Split('\\');
            for (var i = 0; i < comps.Length; i++)
            {
                walked += "\\" + comps[i];
                if (!Directory.Exists(walked))
                {
                    return new WipeResult(true, false, "the folder is not on this computer", 0,
                        Array.Empty<string>());
                }
                if ((File.GetAttributes(walked) & FileAttributes.ReparsePoint) != 0 &&
                    !(i == comps.Length - 1 && ownSyncRoot &&
                      IsCloudFilesTag(ReparseTagOf(walked))))
                {
                    return WipeResult.Refuse("a link lies on the way to the folder: " + walked);
                }
            }
        }
        catch (Exception ex)
        {
            return WipeResult.Refuse("the folder could not be looked at: " + ex.Message);
        }

        string keptRoot;
        try
        {
            // Trimmed so the prefix tests below can append their own separator.
            keptRoot = Path.GetFullPath(safety?.KeptRoot ?? KeptFiles.DefaultRoot(rootFull)).TrimEnd('\\');
        }
        catch (Exception ex)
        {
            return WipeResult.Refuse("the kept files folder is not a valid path: " + ex.Message);
        }
        var dirTrim = dirFull.TrimEnd('\\');
        // Three cases are refused: same folder, kept folder inside the wiped one, and wiped folder
        // inside the kept one. Appending "\" keeps "C:\Data\Music" from matching
        // "C:\Data\MusicOld". Without these tests, kept files would be moved into the tree being
        // wiped.
        if (keptRoot.Equals(dirTrim, StringComparison.OrdinalIgnoreCase) ||
            keptRoot.StartsWith(dirTrim + "\\", StringComparison.OrdinalIgnoreCase) ||
            dirTrim.StartsWith(keptRoot + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return WipeResult.Refuse("the kept files folder must lie outside the folder");
        }
        if (HasLinkOnTheWay(keptRoot, rootFull))
        {
            return WipeResult.Refuse("a link lies on the way to the kept files folder: " + keptRoot);
        }

        // The day folder is fixed once per run, so every file kept by one wipe lands under the
        // same dated folder.
        var ctx = new Ctx(rootFull, safety?.Held, safety?.Recycler,
            KeptFiles.DayFolder(keptRoot, safety?.Now ?? DateTime.Now), progress);
        // With top set, Dir never removes the folder itself, and its return value is not needed
        // because every problem is already in ctx.Failures.
        Dir(dirFull, rel, keeps, ctx, 0, ownSyncRoot, top: true);
        if (keeps.Count == 0)
        {
            // A non-recursive removal, so it only succeeds if the walk left the folder empty.
            // Otherwise it adds a failure.
            TryRemoveDir(dirFull, ctx.Failures);
        }

        var failures = ctx.Failures;
        var summary = failures.Count == 0
            ? "removed " + ctx.Gone + " files (" + ctx.Recycled + " to the Recycle Bin, " +
              ctx.Kept + " kept" + (ctx.Kept > 0 ? " in " + ctx.DayFolder : "") + ", " +
              ctx.Dropped + " placeholders without data dropped)"
            : failures.Count + " items could not be removed yet";
        // Success means no failures. Gone also counts bookkeeping files and removed links, so it
        // can exceed Recycled + Kept + Dropped.
        return new WipeResult(failures.Count == 0, false, summary, ctx.Gone, failures)
        {
            FilesRecycled = ctx.Recycled,
            FilesKept = ctx.Kept,
            PlaceholdersDropped = ctx.Dropped,
            KeptFolder = ctx.Kept > 0 ? ctx.DayFolder : null,
            RecycleRefusals = ctx.Refusals.ToList()
        };
    }

    // A kept file must not be moved under a link: the move would land somewhere else with a
    // relative path that points at the real folder. Every existing component below the root must
    // therefore be an ordinary directory, whoever owns it.
    private static bool HasLinkOnTheWay(string path, string rootFull)
    {
        try
        {
            // Stops at the root when the path lies under it, otherwise at the drive root.
            // Components at or above the stop are not checked.
            var stop = path.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
                ? rootFull.TrimEnd('\\')
                : (Path.GetPathRoot(path) ?? "").TrimEnd('\\');
            // Walks upward by GetDirectoryName. For "C:\Data\.kept\x" under root "C:\Data\" it
            // checks x, then .kept, then stops. Components that do not exist yet are skipped,
            // because CreateDirectory will make them plain folders.
            for (var p = path.TrimEnd('\\'); !string.IsNullOrEmpty(p) && p.Length > stop.Length;
                 p = Path.GetDirectoryName(p))
            {
                if ((File.Exists(p) || Directory.Exists(p)) &&
                    (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            // Any error counts as a link, so the caller refuses rather than guessing.
            return true;
        }
    }

    // After the scan folders are gone, remove from the syncing folder up every now-empty folder the
    // relative path passed through. Clean path only: no wildcards, never the folder itself, always
    // under the root.
    public static int RemoveEmptyParents(string root, string relativePath)
    {
        // The result counts the folders removed. Any unexpected exception ends the walk quietly
        // with the count so far.
        var removed = 0;
        try
        {
            string rootFull;
            try
            {
                rootFull = Path.GetFullPath(root.Trim().TrimEnd('\\') + "\\");
            }
            catch
            {
                return 0;
            }
            var rel = FloSyncAccess.CanonPath(relativePath);
            // An empty, "." or ".." component, as in "A\\B", stops the walk before anything is
            // removed.
            if (rel.Split('\\').Any(x => x is "" or "." or ".."))
            {
                return 0;
            }
            // Starts at the parent, so for "A\B\C" it tries "A\B" and then "A", and ends when
            // ParentOf yields an empty path.
            var path = FloSyncAccess.ParentOf(rel);
            while (path.Length > 0)
            {
                string full;
                try
                {
                    full = Path.GetFullPath(rootFull + path);
                }
                catch
                {
                    return removed;
                }
                // Stops once a candidate would be the root or outside it.
                if (full.Length <= rootFull.Length ||
                    !full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    return removed;
                }
                // A parent that is not present is skipped, and the walk continues upward.
                if (Directory.Exists(full))
                {
                    // The first link or non-empty folder ends the walk, because every higher
                    // parent then still contains it.
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0 ||
                        Directory.EnumerateFileSystemEntries(full).Any())
                    {
                        return removed;
                    }
                    Directory.Delete(full, false);
                    removed++;
                }
                path = FloSyncAccess.ParentOf(path);
            }
        }
        catch
        {
        }
        return removed;
    }

    /// <summary>
    /// Four bits are masked out before comparing, so 0x9000301A &amp; 0xFFFF0FFF gives 0x9000001A
    /// and matches. A tag of 0, as ReparseTagOf returns on failure, never matches.
    /// </summary>
    public static bool IsCloudFilesTag(uint tag)
    {
        return (tag & 0xFFFF0FFFu) == 0x9000001Au;
    }

    /// <summary>
    /// For a reparse point, the find data's dwReserved0 field carries the reparse tag. The result
    /// is 0 when the entry is not found, is not a reparse point, or any call throws.
    /// </summary>
    public static uint ReparseTagOf(string path)
    {
        var handle = IntPtr.Zero;
        try
        {
            handle = CloudFilesNative.FindFirstFileW(CloudFilesNative.LongPath(path.TrimEnd('\\')),
                out var data);
            // Both a zero handle and -1, the invalid handle value, mean the lookup failed.
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            {
                return 0;
            }
            return (data.dwFileAttributes & CloudFilesNative.FileAttributeReparsePoint) != 0
                ? data.dwReserved0 : 0;
        }
        catch
        {
            return 0;
        }
        finally
        {
            // Only a handle that FindFirstFileW actually opened is closed.
            if (handle != IntPtr.Zero && handle != new IntPtr(-1))
            {
                CloudFilesNative.FindClose(handle);
            }
        }
    }

    // Syncthing's own files inside a folder: the ignore list and its temporary files.
    private static bool IsSyncthingBookkeeping(string name)
    {
        // Matches the ignore file by exact name and the temporary files by prefix, all without
        // regard to case.
        return name.Equals(".stignore", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("~syncthing~", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(".syncthing.", StringComparison.OrdinalIgnoreCase);
    }

    // False means "something under this folder stays, or could not be removed, so do not remove
    // this folder itself and do not go looking for parents".
    private static bool Dir(string dirFull, string dirRel, IReadOnlyList<string> keeps, Ctx ctx,
        int depth, bool ownSyncRoot, bool top, bool bookkeeping = false)
    {
        // Only the top call sets FolderRel, so held-file lookups further down use paths relative
        // to the wiped folder.
        if (top)
        {
            ctx.FolderRel = dirRel;
        }
        if (depth > MaxDepth)
        {
            ctx.Failures.Add(dirRel + ": too deep");
            return false;
        }

        var info = new DirectoryInfo(dirFull);
        // A keep somewhere below this folder means the folder must survive, so it can be neither
        // recycled whole nor removed.
        var hasKeep = keeps.Any(k => FloSyncAccess.StrictlyInside(dirRel, k));
        // allClear means the caller may recycle this whole folder as one entry. The top folder and
        // bookkeeping folders never qualify.
        var allClear = !top && !hasKeep && !bookkeeping;
        var files = new List<FileInfo>();
        var subs = new List<DirectoryInfo>();

        try
        {
            // A folder that is itself a reparse point is never handed up to be recycled as a
            // whole.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                allClear = false;
            }
            foreach (var f in info.EnumerateFiles())
            {
                var full = dirRel + "\\" + f.Name;
                // A file named exactly by a keep entry stays put, and its folder can no longer be
                // cleared.
                if (keeps.Any(k => string.Equals(k, full, StringComparison.OrdinalIgnoreCase)))
                {
                    allClear = false;
                    continue;
                }
                try
                {
                    // Placeholders without data have no local content, so they are deleted rather
                    // than recycled or kept, and counted as Dropped.
                    if (LocalEditFingerprint.IsDataless(f.Attributes))
                    {
                        ClearReadOnly(f);
                        DeleteFile(f);
                        ctx.Dropped++;
                        ctx.Left();
                        continue;
                    }
                    // Everything under a bookkeeping folder is deleted outright, like the
                    // bookkeeping files themselves.
                    if (bookkeeping || IsSyncthingBookkeeping(f.Name))
                    {
                        ClearReadOnly(f);
                        DeleteFile(f);
                        ctx.Left();
                        continue;
                    }
                    // With FolderRel "Music" and full "Music\a\b.mp3", fileRel is "a\b.mp3". This
                    // is the form the held lookup is given.
                    var fileRel = full.Length > ctx.FolderRel.Length
                        ? full.Substring(ctx.FolderRel.Length + 1) : f.Name;
                    // A held file goes to the Recycle Bin; any other file is moved into the kept
                    // files folder.
                    if (ctx.Recycler != null && ctx.Held != null && ctx.Held.IsHeld(fileRel, f.Length, f.LastWriteTimeUtc))
                    {
                        // Held files are recycled after the loop. They do not make the folder
                        // unclearable, so a clearable folder holds only held files by the time its
                        // caller recycles it.
                        files.Add(f);
                        continue;
                    }
                    // A file whose move fails stays on disk, so its folder cannot be recycled or
                    // removed.
                    if (!Keep(f, full, ctx))
                    {
                        allClear = false;
                    }
                }
                catch (Exception ex)
                {
                    ctx.Failures.Add(full + ": " + ex.Message);
                    allClear = false;
                }
            }
            foreach (var d in info.EnumerateDirectories())
            {
                var full = dirRel + "\\" + d.Name;
                if (keeps.Any(k => string.Equals(k, full, StringComparison.OrdinalIgnoreCase)))
                {
                    allClear = false;
                    continue;
                }
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // A link is never followed: only the link itself is removed, never what it
                    // points at, unless it is the folder's own Cloud Files link.
                    if (!ownSyncRoot || !IsCloudFilesTag(ReparseTagOf(d.FullName)))
                    {
                        try
                        {
                            // A non-recursive delete of a link removes only the link entry. It
                            // counts in Gone but in no named counter.
                            Directory.Delete(d.FullName, false);
                            ctx.Left();
                        }
                        catch (Exception ex)
                        {
                            ctx.Failures.Add(full + ": " + ex.Message);
                            allClear = false;
                        }
                        continue;
                    }
                }
                // Entering ".stfolder" turns on bookkeeping for it and for everything below it.
                if (Dir(d.FullName, full, keeps, ctx, depth + 1, ownSyncRoot, top: false,
                        bookkeeping: bookkeeping || d.Name.Equals(".stfolder", StringComparison.OrdinalIgnoreCase)))
                {
                    // A clearable subfolder is not touched yet. RecycleBatch at this level, or at
                    // an ancestor, recycles it whole.
                    subs.Add(d);
                }
                else
                {
                    allClear = false;
                }
            }
        }
        catch (Exception ex)
        {
            ctx.Failures.Add(dirRel + ": " + ex.Message);
            allClear = false;
        }

        // Returning true hands this folder, with its held files still inside, up to the caller to
        // recycle in one entry.
        if (allClear)
        {
            return true;
        }
        RecycleBatch(subs, files, dirRel, ctx);
        // The folder is removed only if the recycling emptied it. Otherwise the failure is
        // recorded, and false still stops any ancestor from recycling or removing it.
        if (!top && !hasKeep)
        {
            TryRemoveDir(dirFull, ctx.Failures);
        }
        return false;
    }

    /// <summary>
    /// Drops ReadOnly but keeps the other listed flags, so Hidden|ReadOnly becomes Hidden. Normal
    /// is used only when nothing remains, because it cannot be combined with other flags.
    /// </summary>
    private static void ClearReadOnly(FileInfo f)
    {
        var attrs = f.Attributes;
        if ((attrs & FileAttributes.ReadOnly) == 0)
        {
            return;
        }
        const FileAttributes keepMask = FileAttributes.Hidden | FileAttributes.System |
                                        FileAttributes.Archive | FileAttributes.Temporary |
                                        FileAttributes.NotContentIndexed;
        var keep = attrs & keepMask;
        f.Attributes = keep == 0 ? FileAttributes.Normal : keep;
    }

    // The kept copy goes under the day folder at its path relative to the root. The move never
    // overwrites a file that is already there.
    private static bool Keep(FileInfo f, string relFromRoot, Ctx ctx)
    {
        try
        {
            // KeptFiles.Destination builds the target under the day folder from the root-relative
            // path.
            var dest = KeptFiles.Destination(ctx.DayFolder, relFromRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // When a file already exists at the destination the move throws, and the failure is
            // recorded, so the original file stays where it was.
            File.Move(f.FullName, dest, overwrite: false);
            ctx.Kept++;
            ctx.Left();
            return true;
        }
        catch (Exception ex)
        {
            ctx.Failures.Add(relFromRoot + ": it could not be moved into the kept files folder (" +
                             ex.Message + ")");
            return false;
        }
    }

    // Folders are sent to the Recycle Bin in batches, then files. Whatever is still there afterwards
    // is recycled one by one, and a file the Recycle Bin refuses is moved into the kept files folder.
    private static void RecycleBatch(
        List<DirectoryInfo> dirs, List<FileInfo> files, string dirRel, Ctx ctx)
    {
        // Collects subfolders that contain at least one file, with their file counts and total
        // bytes.
        var serious = new List<(DirectoryInfo Dir, int Files, long Bytes)>();
        foreach (var sub in dirs)
        {
            try
            {
                var n = 0;
                long bytes = 0;
                // The counting pass also clears read-only flags so the Recycle Bin can take the
                // folder whole.
                foreach (var f in sub.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    n++;
                    bytes += f.Length;
                    ClearReadOnly(f);
                }
                if (n == 0)
                {
                    // Plain removal, no Recycle Bin: these folders have nothing inside them.
                    TryRemoveEmptyTree(sub.FullName, ctx.Failures);
                    continue;
                }
                serious.Add((sub, n, bytes));
            }
            catch (Exception ex)
            {
                ctx.Failures.Add(dirRel + "\\" + sub.Name + ": " + ex.Message);
            }
        }

        // Sends up to 200 folders per RecycleMany call, so 450 folders take calls of 200, 200 and
        // 50. Success is judged afterwards by whether each path is gone, not by the call itself.
        foreach (var batch in serious.Chunk(BatchSize))
        {
            TryMany(batch.Select(x => x.Dir.FullName).ToList(),
                batch.Sum(x => x.Bytes), ctx);
            foreach (var (sub, n, _) in batch)
            {
                // A folder that is now gone counts all of its files as recycled.
                if (!Directory.Exists(sub.FullName))
                {
                    ctx.Recycled += n;
                    ctx.Left(n);
                    continue;
                }
                RecycleDir(sub, dirRel + "\\" + sub.Name, ctx);
            }
        }

        foreach (var batch in files.Chunk(BatchSize))
        {
            var serial = new List<FileInfo>();
            foreach (var f in batch)
            {
                try
                {
                    // Refresh skips files that have vanished since the walk, so they are not
                    // counted.
                    f.Refresh();
                    if (!f.Exists)
                    {
                        continue;
                    }
                    ClearReadOnly(f);
                    serial.Add(f);
                }
                catch (Exception ex)
                {
                    ctx.Failures.Add(dirRel + "\\" + f.Name + ": " + ex.Message);
                }
            }
            TryMany(serial.Select(f => f.FullName).ToList(), serial.Sum(f => f.Length), ctx);
            foreach (var f in serial)
            {
                if (!File.Exists(f.FullName))
                {
                    ctx.Recycled++;
                    ctx.Left();
                    continue;
                }
                RecycleFile(f, dirRel + "\\" + f.Name, ctx);
            }
        }
    }

    /// <summary>
    /// Errors are swallowed because callers check each path's existence afterwards and retry
    /// survivors one at a time.
    /// </summary>
    private static void TryMany(List<string> paths, long bytes, Ctx ctx)
    {
        if (paths.Count == 0)
        {
            return;
        }
        try
        {
            ctx.Recycler.RecycleMany(paths, bytes);
        }
        catch
        {
        }
    }

    private static void RecycleFile(FileInfo f, string relFromRoot, Ctx ctx)
    {
        string refused;
        try
        {
            f.Refresh();
            if (!f.Exists)
            {
                return;
            }
            ClearReadOnly(f);
            // A null result means the Recycle Bin accepted the file. Any string is the refusal
            // message.
            refused = ctx.Recycler.Recycle(f.FullName, f.Length);
        }
        catch (Exception ex)
        {
            // A thrown exception is treated like a refusal, so the file still goes to the kept
            // folder.
            refused = ex.Message;
        }
        if (refused == null)
        {
            ctx.Recycled++;
            ctx.Left();
            return;
        }
        // Refusals is a set, so the same message appears only once in the result however many
        // files it hit.
        ctx.Refusals.Add(refused);
        Keep(f, relFromRoot, ctx);
    }

    // A whole folder takes one Recycle Bin entry. When the Recycle Bin refuses it, its subfolders
    // and files are tried one at a time.
    private static void RecycleDir(DirectoryInfo d, string relFromRoot, Ctx ctx)
    {
        try
        {
            int count = 0;
            long bytes = 0;
            // The first pass counts the files and bytes for the whole subtree. An empty subtree is
            // removed directly.
            foreach (var f in d.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                count++;
                bytes += f.Length;
            }
            if (count == 0)
            {
                TryRemoveEmptyTree(d.FullName, ctx.Failures);
                return;
            }
            foreach (var f in d.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                // A read-only file turns the whole folder move away with an access error; clearing
                // it lets the folder go in one entry instead of `count` of them.
                ClearReadOnly(f);
            }
            var refused = ctx.Recycler.Recycle(d.FullName, bytes);
            if (refused == null)
            {
                // Accepted as one entry, the folder counts every file inside it as recycled.
                ctx.Recycled += count;
                ctx.Left(count);
                return;
            }
            ctx.Refusals.Add(refused);
        }
        catch (Exception ex)
        {
            ctx.Refusals.Add(ex.Message);
        }
        // The fallback recurses, so each subfolder again tries to go whole before its files are
        // tried singly. The folder is then removed if that emptied it.
        try
        {
            foreach (var sub in d.EnumerateDirectories())
            {
                RecycleDir(sub, relFromRoot + "\\" + sub.Name, ctx);
            }
            foreach (var f in d.EnumerateFiles())
            {
                RecycleFile(f, relFromRoot + "\\" + f.Name, ctx);
            }
        }
        catch (Exception ex)
        {
            ctx.Failures.Add(relFromRoot + ": " + ex.Message);
        }
        TryRemoveDir(d.FullName, ctx.Failures);
    }

    /// <summary>
    /// Removes the deepest folders first, because non-recursive deletion needs each folder empty. A
    /// failure is recorded and the parent is still tried.
    /// </summary>
    private static void TryRemoveEmptyTree(string path, List<string> failures)
    {
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(path))
            {
                TryRemoveEmptyTree(sub, failures);
            }
        }
        catch (Exception ex)
        {
            failures.Add(path + ": " + ex.Message);
        }
        TryRemoveDir(path, failures);
    }

    /// <summary>
    /// Rethrows the original error unless the file is a placeholder without data. If the
    /// placeholder removal also fails, the IOException carries both messages, with the first error
    /// as its inner exception.
    /// </summary>
    internal static void DeleteFile(FileInfo f)
    {
        try
        {
            f.Delete();
        }
        catch (Exception ex)
        {
            // A placeholder without data that Delete refuses is removed as a placeholder instead.
            if (!PlaceholderDelete.IsFileWithoutData(f.FullName))
            {
                throw;
            }
            try
            {
                PlaceholderDelete.RemoveWithoutMetadata(f.FullName);
            }
            catch (Exception inner)
            {
                throw new IOException(ex.Message + " (removing it as a placeholder: " + inner.Message + ")", ex);
            }
        }
    }

    /// <summary>
    /// A folder that is not present is no failure. The read-only flag is cleared first, and
    /// deletion is non-recursive, so a folder that still has content is recorded as a failure
    /// instead of being emptied.
    /// </summary>
    private static void TryRemoveDir(string path, List<string> failures)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            var attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(path, recursive: false);
        }
        catch (Exception ex)
        {
            failures.Add(path + ": " + ex.Message);
        }
    }

    // State of one wipe: what it removed, where kept files go, and the progress callback, which is
    // called once every BatchSize items.
    private sealed class Ctx
    {
        public readonly string RootFull;
        public readonly HeldManifest Held;
        public readonly IRecycler Recycler;
        public readonly string DayFolder;
        public readonly Action<int> Progress;
        /// <summary>
        /// Counts every item removed by any route, including links and bookkeeping files that have
        /// no counter of their own.
        /// </summary>
        public int Gone;
        public int Recycled;
        public int Kept;
        public int Dropped;
        /// <summary>
        /// Empty until the top Dir call sets it.
        /// </summary>
        public string FolderRel = "";
        public readonly List<string> Failures = new();
        public readonly HashSet<string> Refusals = new(StringComparer.Ordinal);

        public Ctx(string rootFull, HeldManifest held, IRecycler recycler, string dayFolder,
            Action<int> progress)
        {
            RootFull = rootFull;
            Held = held;
            Recycler = recycler;
            DayFolder = dayFolder;
            Progress = progress;
        }

        /// <summary>
        /// Progress fires whenever Gone crosses a multiple of BatchSize. Going from 190 by 15 to
        /// 205 calls Progress(205), since 190/200 is 0 and 205/200 is 1. A single jump from 0 to
        /// 450 fires only once.
        /// </summary>
        public void Left(int n = 1)
        {
            var before = Gone;
            Gone += n;
            if (Progress != null && Gone / BatchSize != before / BatchSize)
            {
                // Exceptions from the callback are swallowed, so progress reporting cannot stop a
                // wipe part-way.
                try
                {
                    Progress(Gone);
                }
                catch
                {
                }
            }
        }
    }
}
