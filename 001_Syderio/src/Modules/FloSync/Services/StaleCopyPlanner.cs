using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

/// One kept file: RelativePath under the root, Why=reason.
public sealed record StaleKeptItem(string RelativePath, StaleKeepReason Why);

/// One file the plan intends to clear, with the size and last write it had
/// when it was planned.
public sealed record StaleClearItem(string RelativePath, string FullPath, long Size, DateTime ModifiedUtc);

/// Everything the planner found, so it can be shown in the log -- the user never
/// sees individual paths any more.
public sealed record StaleCopyPlan(IReadOnlyList<StaleClearItem> Clear, IReadOnlyList<StaleKeptItem> Keep);

/// Decides what may be removed from the synced folder once a device has handed
/// its files to the takeover servers.
///
/// The rule is deliberately the opposite of a mirror: only a file the server also
/// holds -- read from the same receive folder the uploader wrote -- and that is
/// unchanged since is cleared. A file the server does not hold is never touched;
/// on a device with many folders that last part would delete some other folder's
/// data, which is the bug this replaces.
///
/// Plain .NET so it can be tested against synthetic transfers.
///
/// If the cloud becomes unreachable during the window, the previously synced
/// server-files.flosync protects the known server-held originals; anything the
/// server never held remains OnlyHere and therefore untouched.
public static class StaleCopyPlanner
{
    /// Folder names that belong to the sync application itself or to versioning,
    /// and must never be treated as user data -- and never walked into.
    public static bool IsServiceFolder(string name)
        => name == ".sync" || name == ".stfolder" || name == ".stversions"
           || string.Equals(name, "_gsdata_", StringComparison.OrdinalIgnoreCase);

    /// Placeholder attributes (offline / reparse / recall): the cloud-sync
    /// client this product takes over from leaves these on files it has let go.
    public static bool MaybePlaceholder(FileAttributes a)
        => (a & (FileAttributes.Offline | FileAttributes.ReparsePoint | (FileAttributes)0x00040000
                 | (FileAttributes)0x00400000)) != 0;

    /// `root` is the synced folder. `server` is what that device really sent, from
    /// the folder's own receive directory -- both the same comparison the
    /// transfer used.
    public static StaleCopyPlan Plan(string root, ServerFileList server,
        IReadOnlyCollection<string>? skipFolders = null)
    {
        // Every file met ends up in exactly one of these two lists; a skipped folder adds nothing
        // to either.
        var clear = new List<StaleClearItem>();
        var keep = new List<StaleKeptItem>();
        // The trailing backslash stops a sibling folder sharing the prefix from counting as inside
        // the root.
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        // Version folders are a SEPARATE folder in Syncthing (one level up), but be
        // defensive: if one ever shared this root, clearing it would silently remove
        // the only previous version before the window is up.
        var skip = new HashSet<string>(
            (skipFolders ?? Array.Empty<string>()).Select(s => Path.GetFullPath(s).TrimEnd('\\')),
            StringComparer.OrdinalIgnoreCase);

        // A path outside the root falls back to its bare name, so it can never match a nested
        // server path.
        string Rel(string full) => full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
            ? full.Substring(rootFull.Length) : Path.GetFileName(full);

        var stack = new Stack<string>();
        // Entries pushed here are full paths without a trailing separator, the same form used in
        // the skip set.
        stack.Push(Path.GetFullPath(root).TrimEnd('\\'));
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            FileSystemInfo[] entries;
            try { entries = new DirectoryInfo(dir).GetFileSystemInfos(); }
            catch { keep.Add(new StaleKeptItem(Rel(dir) + "\\", StaleKeepReason.Unreadable)); continue; }

            foreach (var e in entries)
            {
                if (e is DirectoryInfo sub)
                {
                    // A service folder, a skipped folder, a link, and anything
                    // holding its own .stfolder marker (a separately synced folder
                    // wherever the user put it) are all walked around, never done to.
                    if (IsServiceFolder(sub.Name) || skip.Contains(sub.FullName.TrimEnd('\\'))) continue;
                    // A directory reparse point is never walked, so nothing it points to can be
                    // planned for removal.
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
                    { keep.Add(new StaleKeptItem(Rel(sub.FullName) + "\\", StaleKeepReason.Link)); continue; }
                    // A folder holding its own .stfolder marker is a separately
                    // synced folder, wherever the user put it -- it is not ours to
                    // clear. Checked here so it is walked around, not into.
                    bool ownFolder;
                    try { ownFolder = Directory.Exists(Path.Combine(sub.FullName, ".stfolder"))
                                    || File.Exists(Path.Combine(sub.FullName, ".stfolder")); }
                    catch { ownFolder = true; }
                    if (ownFolder) continue;
                    stack.Push(sub.FullName);
                    continue;
                }

                if (e is not FileInfo f) continue;
                var rel = Rel(f.FullName);
                try
                {
                    // Placeholders are checked first, so an offline file is never read or cleared
                    // even when the server holds it.
                    if (MaybePlaceholder(f.Attributes)) { keep.Add(new StaleKeptItem(rel, StaleKeepReason.Placeholder)); continue; }
                    // A receive-folder "holder" marker is not user data and not in
                    // the server's own list (the uploader reads the from-* folder,
                    // never its own holder): left in place, it pins its original
                    // forever. "X.rsls" means "our copy of X is held"; it is
                    // cleared once the server holds X.
                    if (rel.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase)
                        && rel.Length > 5)
                    {
                        // Strips ".rsls" (five characters); the Length > 5 test keeps a file named
                        // only ".rsls" out of this branch.
                        var origRel = rel.Substring(0, rel.Length - 5);
                        if (server.Files.ContainsKey(origRel))
                        {
                            clear.Add(new StaleClearItem(rel, f.FullName, f.Length, f.LastWriteTimeUtc));
                            continue;
                        }
                    }

                    // The lookup is case-insensitive because the server list's dictionary uses
                    // OrdinalIgnoreCase.
                    if (!server.Files.TryGetValue(rel, out var held))
                    { keep.Add(new StaleKeptItem(rel, StaleKeepReason.OnlyHere)); continue; }

                    // Same size and last write -- not a rehash. A device's whole
                    // library was read for hours on every calm restart, and the
                    // transfer's own resume check is size-and-date for exactly this
                    // reason. A file rewritten in place keeps a new last write and
                    // so stays as Differs.
                    if (TakeoverStaleCopies.SameVersion(f.Length, f.LastWriteTimeUtc, held))
                        clear.Add(new StaleClearItem(rel, f.FullName, f.Length, f.LastWriteTimeUtc));
                    else
                        keep.Add(new StaleKeptItem(rel, StaleKeepReason.Differs));
                }
                catch { keep.Add(new StaleKeptItem(rel, StaleKeepReason.Unreadable)); }
            }
        }

        // Sorted so logs are stable from run to run.
        return new StaleCopyPlan(clear.OrderBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase).ToList(),
                                 keep.OrderBy(k => k.RelativePath, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Deletes directories left empty under root and returns how many were removed; it skips the
    /// same folders Plan skips.
    /// </summary>
    public static int RemoveEmptyFolders(string root, IReadOnlyCollection<string>? skipFolders = null)
    {
        var skip = new HashSet<string>(
            (skipFolders ?? Array.Empty<string>()).Select(s => Path.GetFullPath(s).TrimEnd('\\')),
            StringComparer.OrdinalIgnoreCase);
        // Only ever plain directories, one pass, deepest first -- never ".sync",
        // never a link whose target lives elsewhere.
        var dirs = new List<string>();
        var stack = new Stack<string>();
        stack.Push(Path.GetFullPath(root).TrimEnd('\\'));
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { continue; }
            foreach (var s in subs)
            {
                try
                {
                    if (IsServiceFolder(Path.GetFileName(s)) || skip.Contains(s.TrimEnd('\\'))) continue;
                    // Links are neither deleted nor walked, so nothing outside the root is
                    // touched.
                    if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0) continue;
                    if (Directory.Exists(Path.Combine(s, ".stfolder"))) continue;
                }
                catch { continue; }
                dirs.Add(s);
                stack.Push(s);
            }
        }
        var removed = 0;
        // Longest path first puts children before parents, so a parent emptied by this pass is
        // also removed in the same pass.
        foreach (var d in dirs.OrderByDescending(x => x.Length))
        {
            try
            {
                // Non-recursive delete, and only after a fresh empty check, so a file that appears
                // meanwhile makes the delete fail and the folder stays.
                if (!Directory.EnumerateFileSystemEntries(d).Any()) { Directory.Delete(d, false); removed++; }
            }
            catch { /* a member may have just gone, or be locked -- next pass */ }
        }
        return removed;
    }
}
