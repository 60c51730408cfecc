using System.Globalization;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reads the file listings the last RsClone run wrote to a log folder (<c>*.path1.lst</c> =
/// what the LOCAL folder contained, <c>*.path2.lst</c> = what the CLOUD folder contained). These
/// listings are plain text, one entry per line: <c>- SIZE DATE TIME "PATH"</c>, or
/// <c>d 0 DATE TIME "PATH"</c> for a directory. Read-only except <see cref="DropPaths"/>.
/// </summary>
public static class CloudListings
{
    // Paths are quoted; Unquote undoes the backslash escapes \n, \t and \uXXXX.
    private static readonly Regex Line = new(
        @"^(?<flag>[-d])\s+(?<size>-?\d+)\s+\S+\s+\S+\s+\S+\s+""(?<path>.*)""\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The newest local listing (the last run's <c>path1.lst</c>), or null.
    /// </summary>
    public static string? LocalListing(string workdir)
    {
        try
        {
            if (!Directory.Exists(workdir))
                return null;
            // The newest file by last-write time stands for the last run; an empty folder gives
            // null.
            return Directory.EnumerateFiles(workdir, "*.path1.lst")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every FILE path (directories excluded) a listing contains, with paths unescaped; null when the
    /// listing is missing or unreadable, or a line does not parse.
    /// </summary>
    public static List<string>? Files(string listingFile)
    {
        try
        {
            var files = new List<string>();
            foreach (var line in File.ReadLines(listingFile))
            {
                // Blank lines and # comment lines are skipped; any other line that does not parse
                // rejects the whole listing, so a partial list is never returned.
                var clean = line.TrimEnd('\r');
                if (clean.Length == 0 || clean.StartsWith('#'))
                    continue;
                var m = Line.Match(clean);
                if (!m.Success)
                    return null;
                // Only "-" entries are files; "d" directory entries parse but are left out.
                if (m.Groups["flag"].Value == "-")
                    files.Add(Unquote(m.Groups["path"].Value));
            }
            return files;
        }
        catch
        {
            return null;
        }
    }

    private static string Unquote(string s)
    {
        // Escape-free paths skip the builder and come back unchanged.
        if (s.IndexOf('\\') < 0)
            return s;
        var b = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A trailing lone backslash is kept literally.
            if (c != '\\' || i + 1 >= s.Length)
            {
                b.Append(c);
                continue;
            }
            var e = s[++i];
            switch (e)
            {
                case 'n': b.Append('\n'); break;
                case 't': b.Append('\t'); break;
                case 'u' when i + 4 < s.Length &&
                    int.TryParse(s.AsSpan(i + 1, 4), NumberStyles.HexNumber, null, out var code):
                    b.Append((char)code);
                    // Skips the four hex digits already consumed.
                    i += 4;
                    break;
                default: b.Append(e); break;               // \\ \" and anything unknown: literal
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// How many files of the last run's LOCAL listing no longer exist under
    /// <paramref name="localFolder"/>; null for a missing or unparseable listing.
    /// </summary>
    public static int? LocalDeletesSince(string workdir, string localFolder) =>
        LocalDeletedPaths(workdir, localFolder)?.Count;

    /// <summary>
    /// The <c>*.path1.lst</c> paths of every file that no longer exists (or cannot be checked) under
    /// <paramref name="localFolder"/>; null for a missing or unparseable listing.
    /// </summary>
    public static List<string>? LocalDeletedPaths(string workdir, string localFolder)
    {
        var list = LocalListing(workdir);
        if (list is null)
            return null;
        var files = Files(list);
        if (files is null)
            return null;

        var missing = new List<string>();
        foreach (var rel in files)
        {
            try
            {
                // Listing paths use '/', and they are turned into '\' before the existence check.
                var path = Path.Combine(localFolder, rel.Replace('/', '\\'));
                if (!File.Exists(path))
                    missing.Add(rel);
            }
            catch
            {
                // A path that cannot be checked counts as deleted, so the count leans high rather
                // than low.
                missing.Add(rel);
            }
        }
        return missing;
    }

    /// <summary>
    /// The newest cloud listing (the last run's <c>path2.lst</c>), or null.
    /// </summary>
    public static string? CloudListing(string workdir)
    {
        try
        {
            if (!Directory.Exists(workdir))
                return null;
            return Directory.EnumerateFiles(workdir, "*.path2.lst")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The number of files (directories excluded) the cloud folder held during the last run; null when
    /// there is no readable listing.
    /// </summary>
    public static int? CloudFilesAtLastRun(string workdir)
    {
        var list = CloudListing(workdir);
        // Null both when no listing exists and when it fails to parse.
        return list is null ? null : Files(list)?.Count;
    }

    /// <summary>
    /// Removes the entries for the given paths (and everything below them) from every <c>*.lst*</c>
    /// file in <paramref name="workdir"/>. Each file is read fully, filtered, and swapped atomically;
    /// unchanged or unreadable files are left alone. Returns the number of removed entries.
    /// </summary>
    public static int DropPaths(string workdir, IEnumerable<string> relativePaths)
    {
        // Inputs are normalised to '/' without edge slashes; empty entries such as "/" are
        // dropped, so they never match every path.
        var wanted = relativePaths
            .Select(p => p.Replace('\\', '/').Trim('/'))
            .Where(p => p.Length > 0)
            .ToList();
        if (wanted.Count == 0 || !Directory.Exists(workdir))
            return 0;

        int removed = 0;
        // "*.lst*" also picks up files with more after .lst, such as backups.
        foreach (var list in Directory.EnumerateFiles(workdir, "*.lst*"))
        {
            try
            {
                var old = File.ReadAllLines(list);
                var kept = new List<string>(old.Length);
                foreach (var line in old)
                {
                    // Comments and lines that do not parse are always kept unchanged.
                    var m = Line.Match(line);
                    if (m.Success)
                    {
                        var p = Unquote(m.Groups["path"].Value);
                        // The "/" suffix keeps "a/b" from also removing "a/bc"; matching ignores
                        // case.
                        if (wanted.Any(d => string.Equals(p, d, StringComparison.OrdinalIgnoreCase) ||
                            p.StartsWith(d + "/", StringComparison.OrdinalIgnoreCase)))
                        {
                            removed++;
                            continue;
                        }
                    }
                    kept.Add(line);
                }
                // Files with nothing removed are not rewritten, so their write times stay the same
                // and the newest-listing choice is not disturbed.
                if (kept.Count == old.Length)
                    continue;
                var tmp = list + ".flosync-tmp";
                // UTF-8 without a BOM, so the first line still starts with its flag and keeps
                // parsing.
                File.WriteAllLines(tmp, kept, new System.Text.UTF8Encoding(false));
                File.Move(tmp, list, overwrite: true);
            }
            catch
            {
                // A failed file is skipped, but entries already counted for it stay in the total
                // even though that file was not rewritten.
                continue;
            }
        }
        return removed;
    }
}
