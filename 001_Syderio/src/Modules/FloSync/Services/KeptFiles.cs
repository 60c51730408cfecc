using System.Globalization;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where an unmatched file goes when a folder is removed, instead of being deleted outright.
///
/// <para>The root is <c>.FloSync kept files</c> under the sync root, with a dated sub folder inside it.
/// A name that says what it means is easier to report than an opaque one.</para>
/// </summary>
public static class KeptFiles
{
    /// <summary>The root, as the user is shown it</summary>
    public const string FolderName = ".FloSync kept files";

    /// <summary>The kept root under the given sync root.</summary>
    public static string DefaultRoot(string root) => Path.Combine(Path.GetFullPath(root.Trim().TrimEnd('\\') + "\\"), FolderName);

    /// <summary>
    /// One folder per day the keeping happened, so the user can delete a whole day at once.
    ///
    /// <para>Takes the time, not reads it, so the boundary at midnight is the caller's argument
    /// and not a race against the clock in here.</para>
    /// </summary>
    public static string DayFolder(string keptRoot, DateTime nowLocal) => Path.Combine(keptRoot, nowLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// Path collisions append <c>" (kept 2)"</c>, never overwrite, so a later removal never replaces
    /// an earlier one's files.
    /// </summary>
    public static string Destination(string dayFolder, string relFromRoot)
    {
        // No collision is the common case and keeps the original name.
        var path = Path.Combine(dayFolder, relFromRoot);
        // An existing folder of the same name also counts as taken, so a file never lands on a
        // folder.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path);
        // The number goes before the extension, so "report.txt" becomes "report (kept 2).txt" and
        // still opens as before.
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Starts at 2 because the unsuffixed name is the first copy. The loop ends at the first
        // free name, trying 2, 3 and so on.
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(directory, stem + " (kept " + n.ToString(CultureInfo.InvariantCulture) + ")" + extension);
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
