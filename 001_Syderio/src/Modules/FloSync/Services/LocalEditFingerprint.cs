using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A fingerprint of the files of a shared folder on this PC, to tell whether anything has
/// changed since it was taken.
///
/// The fingerprint hashes one row per file: the relative path, the size and the last-written
/// time in UTC ticks. Syncthing's own files, dataless placeholders and foreign reparse points
/// are left out.
/// </summary>
public static class LocalEditFingerprint
{
    /// The most files a fingerprint walks; a folder with more cannot be fingerprinted.
    public const int MaxFiles = 1_000_000;
    /// How deep the walk goes; deeper than this the fingerprint fails rather than spinning
    /// down a folder that loops back on itself.
    private const int MaxDepth = 64;
    /// The recall-on-data-access attribute a Cloud Files placeholder carries.
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// The fingerprint of <c>root\<paramref name="relativePath"/></c> on this PC, or null when
    /// it cannot be read (too deep, too many files, an error): the count and the digest joined
    /// with a colon. A folder that does not exist is <c>"0:"</c>.
    public static string? Of(string root, string relativePath)
    {
        try
        {
            // The trailing backslash makes Combine join under root. GetFullPath then resolves any
            // ".." in relativePath.
            var folder = Path.GetFullPath(Path.Combine(root.TrimEnd('\\') + "\\", relativePath));
            // A missing folder gives "0:" rather than null, so it is told apart from an unreadable
            // folder, and CountOf reads it as 0.
            if (!Directory.Exists(folder)) return "0:";
            var lines = new List<string>();
            if (!CollectLines(folder, "", lines, 0)) return null;
            // Sorting makes the digest independent of the order in which entries are listed. The
            // sort ignores case, as Windows paths do.
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
            // For example, two files give "2:" followed by 64 hex characters.
            return lines.Count + ":" + Convert.ToHexString(hash);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The number of files recorded in a <see cref="Of"/> value, 0 when there is none.</summary>
    public static long CountOf(string? fingerprint) =>
        fingerprint != null && long.TryParse(fingerprint.Split(':')[0], out var n) ? n : 0;

    /// <summary>
    /// The entries Syncthing owns: `.stfolder` is its marker in every shared folder,
    /// `.stversions` its version store, `.stignore` the per-folder ignore file, and
    /// `~syncthing~*` plus `.syncthing.*` its temporary files while a transfer is going.
    /// </summary>
    public static bool IsSyncthingOwn(string name) =>
        name.Equals(".stfolder", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".stversions", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".stignore", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("~syncthing~", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith(".syncthing.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether an attribute set means the file's data may not be on this disk: the offline bit
    /// or the recall-on-data-access bit of a Cloud Files placeholder.
    /// </summary>
    public static bool IsDataless(FileAttributes a) =>
        (a & (FileAttributes.Offline | RecallOnDataAccess)) != 0;

    private static bool CollectLines(string dirFull, string dirRel, List<string> lines, int depth)
    {
        // Depth is 0 at the root, so up to 64 levels of subfolders are walked.
        if (depth > MaxDepth) return false;          // too deep to fingerprint safely
        var dir = new DirectoryInfo(dirFull);
        foreach (var f in dir.EnumerateFiles())
        {
            if (IsSyncthingOwn(f.Name)) continue;
            var attributes = f.Attributes;
            // A placeholder whose data is held elsewhere is left out.
            if (IsDataless(attributes))
                continue;
            // Reparse points without a Cloud Files tag are left out, so links to other places are
            // not read.
            if ((attributes & FileAttributes.ReparsePoint) != 0 && !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(f.FullName)))
                continue;
            // A row looks like "Docs\a.txt|1200|<ticks>", with the path relative to the
            // fingerprinted folder.
            lines.Add((dirRel.Length == 0 ? f.Name : dirRel + "\\" + f.Name)
                + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks);
            // This is checked after the row is added, so exactly MaxFiles files still get a
            // fingerprint and one more fails.
            if (lines.Count > MaxFiles) return false;
        }
        foreach (var d in dir.EnumerateDirectories())
        {
            if (IsSyncthingOwn(d.Name)) continue;
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0
                && !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(d.FullName))) continue;
            if (!CollectLines(d.FullName, dirRel.Length == 0 ? d.Name : dirRel + "\\" + d.Name, lines, depth + 1))
                return false;
        }
        return true;
    }
    /// <summary>
    /// The number of files under <c>root\<paramref name="relativePath"/></c>, leaving out the
    /// files and folders named in <paramref name="keep"/> and foreign reparse points. Stops
    /// counting at <paramref name="cap"/>; 0 when the folder does not exist, -1 on an error.
    /// </summary>
    public static long CountFiles(string root, string relativePath, IReadOnlyList<string>? keep = null, long cap = MaxFiles)
    {
        try
        {
            var folder = Path.GetFullPath(Path.Combine(root.TrimEnd('\\') + "\\", relativePath));
            if (!Directory.Exists(folder)) return 0;
            long n = 0;
            var stack = new Stack<(string Path, string Rel, int Depth)>();
            stack.Push((folder, relativePath, 0));
            while (stack.Count > 0)
            {
                var (dirFull, dirRel, depth) = stack.Pop();
                // Unlike CollectLines, a folder that is too deep is skipped here rather than
                // failing the count. Syncthing's own files and dataless files are counted here.
                if (depth > MaxDepth) continue;
                var dir = new DirectoryInfo(dirFull);
                foreach (var f in dir.EnumerateFiles())
                {
                    // Each path starts with relativePath, so keep entries must too. With
                    // relativePath "A", a file b directly in it is matched as "A\b".
                    if (keep != null && keep.Any(k => string.Equals(k, dirRel + "\\" + f.Name,
                        StringComparison.OrdinalIgnoreCase))) continue;
                    // Counting stops at cap, so a result equal to cap means at least that many
                    // files.
                    if (++n >= cap) return n;
                }
                foreach (var d in dir.EnumerateDirectories())
                {
                    var drel = dirRel + "\\" + d.Name;
                    if (keep != null && keep.Any(k => string.Equals(k, drel, StringComparison.OrdinalIgnoreCase))) continue;
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0
                        && !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(d.FullName))) continue;
                    stack.Push((d.FullName, drel, depth + 1));
                }
            }
            return n;
        }
        catch
        {
            // -1 tells an error apart from an empty or missing folder, which gives 0.
            return -1;
        }
    }
}
