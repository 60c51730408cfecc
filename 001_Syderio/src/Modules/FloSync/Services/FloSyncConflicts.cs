using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One Syncthing conflict copy found under a folder: its path relative to the folder,
/// the clear name it has or gets, the plain name of the file it stands for, and the key
/// that groups copies of the same file.
/// </summary>
public sealed record FloSyncConflictCopy(
    string RelPath,
    string ClearName,
    string OriginalName,
    string Key,
    string FolderId = "",
    string FolderName = "");

/// <summary>Syncthing conflict copies: detecting, naming, renaming our own.</summary>
public static class FloSyncConflicts
{
    /// <summary>
    /// A clear name, for example
    /// Plan (conflict copy, main file has edit from Office-PC, 7 May 14.32).txt
    /// (" (2)" before the extension if the name has to be made unique.)
    /// </summary>
    public const string ClearMarker = " (conflict copy, main file has edit from ";

    /// <summary>The editor's name when no known device matches the copy's ID.</summary>
    public const string FallbackWho = "another PC";

    // "{base}.sync-conflict-YYYYMMDD-HHMMSS-XXXXXXX(.ext)" where {ext} is the
    // last extension of the original name, if it had one.
    // The ID is the first seven Base32 characters of the writing device's ID.
    private static readonly Regex Raw = new(
        @"^(?<base>.+)\.sync-conflict-(?<d>\d{8})-(?<t>\d{6})-(?<id>[A-Z2-7]{7})(?<ext>\.[^.]*)?$",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    // Ours once renamed: "{base} (conflict copy, main file has edit from X, 7 May 14.32)"
    // then optionally " (n)" if it had to be made unique, then ".{ext}".
    private static readonly Regex Clear = new(
        @"^(?<base>.+) \(conflict copy, main file has edit from (?<who>.+), (?<stamp>\d{1,2} [A-Za-z]{3} \d{2}\.\d{2})\)(?: \(\d+\))?(?<ext>\.[^.]*)?$",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses a raw conflict name like
    /// "Plan.sync-conflict-20260507-143200-Q7IKLMN.txt" into:
    ///   base     = "Plan"
    ///   ext      = ".txt"
    ///   Time     = 2026-05-07 14:32:00
    ///   ShortId  = "Q7IKLMN"
    /// Returns null for anything that is not a conflict copy.
    /// </summary>
    public static FloSyncConflictName? TryParse(string fileName)
    {
        // Null or empty is refused before the regex, which throws on null.
        if (string.IsNullOrEmpty(fileName)) return null;
        var m = Raw.Match(fileName);
        if (!m.Success) return null;
        // Digits the pattern accepts can still be no date, such as month 13. TryParseExact rejects
        // them, so such a name is not a conflict copy. The two groups join as "20260507" +
        // "143200".
        if (!DateTime.TryParseExact(m.Groups["d"].Value + m.Groups["t"].Value,
            "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return null;
        // A name with nothing after the ID gives an empty Ext.
        return new FloSyncConflictName(
            m.Groups["base"].Value,
            m.Groups["ext"].Success ? m.Groups["ext"].Value : "",
            t,
            m.Groups["id"].Value);
    }

    /// <summary>Already renamed, including the " (n)" for a name that had to be made unique.</summary>
    public static bool IsClearName(string fileName) =>
        !string.IsNullOrEmpty(fileName) && Clear.IsMatch(fileName);

    /// <summary>Time part of a name, day month (weekdays are left out) and HH.mm.</summary>
    private static string Stamp(DateTime t) =>
        t.ToString("d MMM HH'.'mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A name made safe for any Windows folder: invalid characters become spaces,
    /// spaces collapsed, trimmed, no dot at the end, and a maximum length. Used for
    /// base names and for device names (which can be anything one person called their PC).
    /// </summary>
    public static string SanitizePart(string s, int maxLength = 40)
    {
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        // Characters below a space are replaced as well as those on the platform's invalid list.
        foreach (var ch in s)
            sb.Append(Array.IndexOf(bad, ch) >= 0 || ch < ' ' ? ' ' : ch);
        // Trailing dots are cut after trimming, since Windows drops them from names: "Office PC."
        // becomes "Office PC".
        var r = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
        // The text is cut to maxLength and trimmed again. The result may be empty, which callers
        // check.
        if (r.Length > maxLength) r = r[..maxLength].TrimEnd();
        return r;
    }

    /// <summary>
    /// The name of the device whose ID starts with <paramref name="shortId"/>, made safe
    /// for a file name; <see cref="FallbackWho"/> when no listed device matches.
    /// </summary>
    public static string WhoFor(string shortId, IEnumerable<FloSyncDeviceView>? devices)
    {
        // An empty shortId would prefix-match every device, so it goes straight to the fallback.
        if (devices is not null && shortId.Length > 0)
        {
            foreach (var d in devices)
            {
                if (string.IsNullOrWhiteSpace(d.Name) || string.IsNullOrEmpty(d.DeviceId)) continue;
                // The first listed device whose ID starts with the seven characters wins, ignoring
                // case.
                if (!d.DeviceId.StartsWith(shortId, StringComparison.OrdinalIgnoreCase)) continue;
                var name = SanitizePart(d.Name, 40);
                // A device name that sanitizes to nothing moves the search on to the next matching
                // device.
                if (name.Length > 0) return name;
            }
        }
        return FallbackWho;
    }

    /// <summary>
    /// Builds the clear name for a conflict copy. The device name is looked up
    /// from the device list (the copy's ID says which PC wrote it); a PC with no
    /// entry gives name "another PC".
    /// Not yet unique on its own; MakeUnique adds " (2)" if a file already has that name.
    /// </summary>
    public static string BuildClearName(FloSyncConflictName c, IEnumerable<FloSyncDeviceView>? devices)
    {
        var who = WhoFor(c.ShortId, devices);

        // The extension goes back on as it was, unless it holds a character
        // Windows does not allow in a file name.
        var ext = c.Ext.Length > 0 && c.Ext.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            ? c.Ext
            : "";
        // The base is cut to 150 characters. An empty result becomes "File", so the Clear
        // pattern's base still has something to match.
        var core = SanitizePart(c.BaseName, 150);
        if (core.Length == 0) core = "File";
        // The stamp must keep the shape the Clear pattern expects: day, three-letter invariant
        // month, then HH.mm, as in "7 May 14.32". Otherwise IsClearName, KeyOf and ExtensionOf
        // stop recognizing renamed copies.
        return core + ClearMarker + who + ", " + Stamp(c.Time) + ")" + ext;
    }

    /// <summary>
    /// Returns `name` unchanged if free; otherwise "name (2).ext", "name (3).ext"
    /// until one is free, and a random suffix if none up to 999 is.
    /// </summary>
    public static string MakeUnique(string name, Func<string, bool> exists)
    {
        // A free name comes back unchanged. For a busy name, exists may be asked up to 999 times.
        if (!exists(name)) return name;
        // ExtensionOf reads the extension through Clear because a clear name without one ends in
        // its stamp. For "Plan (conflict copy, main file has edit from X, 7 May 14.32)",
        // Path.GetExtension would give ".32)", and " (2)" would land inside the stamp.
        var ext = ExtensionOf(name);
        var core = name[..^ext.Length];
        for (var n = 2; n < 1000; n++)
        {
            var candidate = core + " (" + n + ")" + ext;
            if (!exists(candidate)) return candidate;
        }
        // After 998 taken candidates, a six-character hex suffix is used, and it is not checked
        // against exists.
        return core + " (" + Guid.NewGuid().ToString("N")[..6] + ")" + ext;
    }

    /// <summary>
    /// The extension (".txt") of a name that is either a raw conflict name or an
    /// already-clear name (which carries its ordinary extension after the
    /// " (conflict copy, main file has edit from.., stamp)").
    /// </summary>
    private static string ExtensionOf(string name)
    {
        var clear = Clear.Match(name);
        if (clear.Success)
            return clear.Groups["ext"].Success ? clear.Groups["ext"].Value : "";
        return Path.GetExtension(name);
    }

    /// <summary>
    /// Whether a short ID is this PC's: prefix match because the
    /// short ID in a filename is just the first 7 characters of the full ID.
    /// Only our own copies may be renamed; others belong to their own Syncthing.
    /// </summary>
    public static bool IsOwnCopy(string ownDeviceId, string shortId) =>
        !string.IsNullOrEmpty(ownDeviceId)
        && shortId.Length > 0
        && ownDeviceId.StartsWith(shortId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key that ties copies of the same file together: folder, plain name and the
    /// minute stamp, in lower case, so copies that fell inside the same minute share a key.
    /// Null for a name that is not a conflict copy.
    /// </summary>
    public static string? KeyOf(string? relPath)
    {
        if (string.IsNullOrEmpty(relPath)) return null;
        // Both separators are accepted and a trailing one is dropped. The name then splits at the
        // last "\" into a folder that keeps its "\" and a file name.
        var rel = relPath.Replace('/', '\\').TrimEnd('\\');
        var cut = rel.LastIndexOf('\\');
        var folder = cut >= 0 ? rel[..(cut + 1)] : "";
        var name = cut >= 0 ? rel[(cut + 1)..] : rel;

        // The raw form is tried before Clear. The clear branch joins base and extension back
        // together with the stamp text as written, so both branches give the same shape of key.
        // For example, "Sub\Plan (conflict copy, main file has edit from X, 7 May 14.32).txt"
        // gives "sub\plan.txt|7 may 14.32".
        var raw = TryParse(name);
        if (raw is not null)
            return (folder + raw.OriginalFileName + "|" + Stamp(raw.Time)).ToLowerInvariant();

        var clear = Clear.Match(name);
        if (clear.Success)
            return (folder + clear.Groups["base"].Value
                + (clear.Groups["ext"].Success ? clear.Groups["ext"].Value : "")
                + "|" + clear.Groups["stamp"].Value).ToLowerInvariant();

        return null;
    }

    /// <summary>The plain name a raw or an already-clear copy stands for.</summary>
    public static string? OriginalNameOf(string? relPath)
    {
        if (string.IsNullOrEmpty(relPath)) return null;
        var name = Path.GetFileName(relPath.Replace('/', '\\').TrimEnd('\\'));
        var raw = TryParse(name);
        if (raw is not null) return raw.OriginalFileName;
        var clear = Clear.Match(name);
        return clear.Success
            ? clear.Groups["base"].Value
              + (clear.Groups["ext"].Success ? clear.Groups["ext"].Value : "")
            : null;
    }

    /// <summary>
    /// The clear name of a conflict copy: built for a raw one, the name itself for one
    /// already renamed. Null if it is not a conflict copy at all.
    /// </summary>
    public static string? ClearNameOf(string? relPath, IEnumerable<FloSyncDeviceView>? devices)
    {
        if (string.IsNullOrEmpty(relPath)) return null;
        // A clear name is returned as found, with any " (n)", and is not rebuilt from the device
        // list.
        var name = Path.GetFileName(relPath.Replace('/', '\\').TrimEnd('\\'));
        var raw = TryParse(name);
        if (raw is not null) return BuildClearName(raw, devices);
        return IsClearName(name) ? name : null;
    }

    // Syncthing's own folders inside a synced folder (.stfolder is the folder's marker,
    // .stversions holds versioned copies), skipped wherever they turn up.
    private static bool SkipDir(string name) =>
        name.Equals(".stfolder", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".stversions", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every file under <paramref name="root"/>, at any depth. By hand so that one
    /// unreadable folder is skipped instead of ending the walk, and so that .stfolder,
    /// .stversions and links out of the folder are left out.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(string root) =>
        EnumerateFiles(root, null);

    /// <summary>
    /// As above. <paramref name="skipDir"/> is asked about each folder by its path relative
    /// to the root, with "\" separators; a true answer leaves that folder out.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(string root, Func<string, bool>? skipDir)
    {
        // relative directory paths pushed as we walk so we can pass along the rel alongside files
        var stack = new Stack<(string path, string rel)>();
        // An explicit stack walks depth first with no recursion. A folder's files come out before
        // any of its subfolders, and subfolders are visited in reverse of their listing order.
        stack.Push((root, ""));
        while (stack.Count > 0)
        {
            var (dir, rel) = stack.Pop();
            var files = Array.Empty<string>();
            var dirs = Array.Empty<string>();
            // GetFiles runs first. A folder whose subfolders cannot be listed still yields its
            // files. A folder whose files cannot be listed yields nothing and is not descended
            // into.
            try { files = Directory.GetFiles(dir); dirs = Directory.GetDirectories(dir); }
            catch { /* one folder unreadable is skipped */ }
            foreach (var f in files) yield return f;
            foreach (var d in dirs)
            {
                var name = Path.GetFileName(d);
                if (SkipDir(name)) continue;
                // Relative paths always use "\", whatever separator d holds.
                var sub = rel.Length == 0 ? name : rel + "\\" + name;
                if (skipDir is not null)
                {
                    bool drop;
                    // A skipDir that throws keeps the folder.
                    try { drop = skipDir(sub); } catch { drop = false; }
                    if (drop) continue;
                }
                try
                {
                    // A reparse point is a junction, a symlink or a drive mapped into a folder:
                    // never followed, or the walk would climb out of the folder and list, or,
                    // on a rename pass, rename, files on another drive.
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { continue; }
                stack.Push((d, sub));
            }
        }
    }

    /// <summary>
    /// Whether a path, fully resolved, lies under the folder (root + "\") and not inside
    /// .stfolder or .stversions. Any error counts as outside.
    /// </summary>
    public static bool IsInsideFolder(string root, string fullPath)
    {
        try
        {
            // The added "\" keeps a sibling such as "Q:\FloSync Test2" from passing as inside
            // "Q:\FloSync Test". GetFullPath resolves "..", so "root\..\x" is judged by where it
            // lands.
            var full = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            var path = Path.GetFullPath(fullPath);
            if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase)) return false;
            // Every segment below the root is checked, so "sub\.stversions\a.txt" counts as
            // outside too.
            foreach (var part in path[full.Length..].Split('\\'))
                if (SkipDir(part)) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The files under <paramref name="root"/> whose name even contains "conflict":
    /// the candidates a conflict walk looks at.
    /// </summary>
    public static List<string> ConflictCandidates(string root,
        Func<string, bool>? skipDir = null) =>
        EnumerateFiles(root, skipDir).Where(f =>
            Path.GetFileName(f).Contains("conflict", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// The candidate list with a pass's renames applied (old relative path -> new relative
    /// path), leaving out whatever no longer exists afterwards.
    /// <paramref name="exists"/> decides whether a path still exists (File.Exists when null).
    /// </summary>
    public static List<string> AfterRenames(
        string root, IEnumerable<string> files,
        IEnumerable<(string oldRel, string newRel)> renamed, Func<string, bool>? exists = null)
    {
        var full = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are the root plus the old relative path, so files must be full paths in that same
        // form to be matched. A later pair for the same old path wins.
        foreach (var (oldRel, newRel) in renamed) map[full + oldRel] = full + newRel;
        exists ??= File.Exists;
        var outFiles = new List<string>();
        foreach (var p in files)
        {
            var now = map.TryGetValue(p, out var n) ? n : p;
            try { if (exists(now)) outFiles.Add(now); }
            catch { /* a name the check rejects counts as gone */ }
        }
        return outFiles;
    }

    /// <summary>
    /// Whether a conflict list walk is due: the very first one (null), then once the last one is at
    /// least <paramref name="every"/> old, or once the clock has stepped backwards past the last
    /// one, in which case every gap measures wrong, so the walk runs rather than waits it out.
    /// </summary>
    public static bool WalkDue(DateTime? lastUtc, DateTime nowUtc, TimeSpan every) =>
        lastUtc is null || nowUtc - lastUtc.Value >= every || nowUtc < lastUtc.Value;

    /// <summary>
    /// The conflict copies under <paramref name="root"/> that can have a clear name: raw ones
    /// get their name built from the device names, ones renamed already are one.
    /// Nothing is changed, this only lists.
    /// </summary>
    public static List<FloSyncConflictCopy> Scan(string root,
        IEnumerable<FloSyncDeviceView>? devices, int max = 200) =>
        Scan(root, EnumerateFiles(root), devices, max);

    /// <summary>
    /// As above, over a list of files already walked; <paramref name="files"/> is taken to
    /// stand for the files under <paramref name="root"/>. At most <paramref name="max"/>
    /// copies are listed.
    /// </summary>
    public static List<FloSyncConflictCopy> Scan(string root, IEnumerable<string> files,
        IEnumerable<FloSyncDeviceView>? devices, int max = 200)
    {
        var list = new List<FloSyncConflictCopy>();
        // The devices are listed once because WhoFor walks them again for every copy.
        var devs = devices?.ToList();
        var full = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        foreach (var path in files)
        {
            var name = Path.GetFileName(path);
            // The key and the rest are all about the file name, so screen on the name first: a
            // name without "conflict" in it cannot be a conflict copy either way.
            if (!name.Contains("conflict", StringComparison.Ordinal)) continue;
            // A path not under the root is listed under its bare file name.
            var rel = path.StartsWith(full, StringComparison.OrdinalIgnoreCase) ? path[full.Length..] : name;
            var key = KeyOf(rel);
            var clear = ClearNameOf(rel, devs);
            var who = OriginalNameOf(rel);
            if (key is null || clear is null || who is null) continue;
            list.Add(new FloSyncConflictCopy(rel, clear, who, key));
            if (list.Count >= max) break;
        }
        return list;
    }

    /// <summary>
    /// Renames conflict copies in the folder that came from THIS PC's Syncthing into
    /// their clear names, in place. Returns (old rel path, new rel path) pairs.
    /// Safe to call repeatedly: a renamed copy no longer parses as a raw one.
    /// </summary>
    public static List<(string oldRel, string newRel)> RenameOwnCopies(string root,
        string ownDeviceId,
        IEnumerable<FloSyncDeviceView> devices,
        Func<bool> allowed, DateTime nowUtc,
        Action<string>? log = null,
        FloSyncRenameLedger? ledger = null) =>
        string.IsNullOrEmpty(ownDeviceId) || !allowed()
            ? new List<(string, string)>()
            : RenameOwnCopies(root, EnumerateFiles(root).ToList(), ownDeviceId, devices,
                allowed, nowUtc, log, ledger);

    /// <summary>
    /// As above, over the list of <paramref name="files"/> a pass walked a moment before.
    /// Only this PC's own copies inside the folder are renamed, only once they have been
    /// quiet for ten seconds and nothing else holds them open, and with the ledger told
    /// before and after each rename.
    /// </summary>
    public static List<(string oldRel, string newRel)> RenameOwnCopies(string root,
        IEnumerable<string> files,
        string ownDeviceId, IEnumerable<FloSyncDeviceView> devices,
        Func<bool> allowed, DateTime nowUtc,
        Action<string>? log = null,
        FloSyncRenameLedger? ledger = null)
    {
        var renamed = new List<(string oldRel, string newRel)>();
        // allowed is asked once per pass, not before each file.
        if (string.IsNullOrEmpty(ownDeviceId) || !allowed()) return renamed;
        var devs = devices.ToList();

        var aRoot = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        // The list is copied first, so a lazily walked enumeration is never read while files in it
        // are being renamed.
        foreach (var path in files.ToList())
        {
            var parsed = TryParse(Path.GetFileName(path));
            // A clear name never parses as raw, so a later pass leaves it alone. Copies from other
            // devices are listed but never renamed here.
            if (parsed is null || !IsOwnCopy(ownDeviceId, parsed.ShortId)) continue;
            if (!IsInsideFolder(root, path)) continue;
            try
            {
                // Written less than ten seconds ago: it may still be arriving, a later pass
                // picks it up.
                if (nowUtc - File.GetLastWriteTimeUtc(path) < TimeSpan.FromSeconds(10)) continue;
                var dir = Path.GetDirectoryName(path)!;
                // Taken names are checked both as files and as folders, since File.Move cannot
                // land on either.
                var target = Path.Combine(dir,
                    MakeUnique(BuildClearName(parsed, devs),
                        name => File.Exists(Path.Combine(dir, name)) || Directory.Exists(Path.Combine(dir, name))));
                // The built target is checked against the folder again before the copy is opened.
                if (!IsInsideFolder(root, target)) continue;

                // A copy another process still holds open fails here and is left for later.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }

                // FloSyncDuplicateCopies may deal with the copy itself; then there is
                // nothing left to rename.
                if (FloSyncDuplicateCopies.TryDrop(path, parsed.OriginalFileName, log) is not null)
                    continue;
                // CheckBeforeRename runs before the move. When undone comes back true the copy is
                // left as it is, and the key it returns goes to AfterRename with the final target.
                var ledgerKey = FloSyncRenameLedger.CheckBeforeRename(
                    ledger ?? FloSyncRenameLedger.Current, path, parsed.OriginalFileName,
                    out var undone, log);
                if (undone) continue;

                // Without overwrite, a target that appeared after MakeUnique makes File.Move throw
                // IOException, which the catch below turns into a skip.
                File.Move(path, target);
                // Both paths passed IsInsideFolder, so cutting off the root's length leaves paths
                // relative to it, as AfterRenames expects.
                renamed.Add((path[aRoot.Length..], target[aRoot.Length..]));
                log?.Invoke("[FloSync] conflict copy renamed: " + path[aRoot.Length..] + " -> " + target[aRoot.Length..]);
                FloSyncRenameLedger.AfterRename(
                    ledger ?? FloSyncRenameLedger.Current, path, target,
                    parsed.OriginalFileName, ledgerKey);
            }
            catch (IOException) { /* renamed, removed or in use; next pass sees it */ }
            catch (UnauthorizedAccessException) { /* no access; skipped */ }
        }
        return renamed;
    }
}
