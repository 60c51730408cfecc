/*
 * Chooses where per-provider cloud versions live inside a synced folder's .stversions tree and
 * checks a configured location against that rule. DefaultRoot builds the standard path, Refusal
 * returns a readable reason to reject a root or null to accept it, and TouchFolder resets file
 * modification times under such a root. Path segments are split on both slash kinds and compared
 * case-insensitively.
 */
namespace Syderio.Modules.FloSync.Services;

public static class CloudVersions
{
    public const string StversionsName = ".stversions";
    public const string SubFolderName = "flosync-cloud";
    public const string ForbiddenSegment = ".flosync";

    /// <summary>
    /// For the synced folder "D:\Share\", this gives "D:\Share\.stversions\flosync-cloud\" followed
    /// by the provider key.
    /// </summary>
    public static string DefaultRoot(string syncedFolder, CloudProvider provider) =>
        Path.Combine(syncedFolder.TrimEnd('\\', '/'), StversionsName, SubFolderName, CloudProviderInfo.Key(provider));

    private static bool HasSegment(string path, string segment) =>
        path.Split('\\', '/').Any(s => string.Equals(s, segment, StringComparison.OrdinalIgnoreCase));

    public static bool IsUnderStversions(string path) => !string.IsNullOrWhiteSpace(path) && HasSegment(path, StversionsName);

    public static string? Refusal(string syncedFolder, string root)
    {
        if (string.IsNullOrWhiteSpace(syncedFolder) || string.IsNullOrWhiteSpace(root)) return "the cloud versions folder is not set";
        // The ".." check runs on the raw string because GetFullPath would resolve such parts
        // before the prefix test.
        if (HasSegment(root, "..")) return "the cloud versions folder contains a '..' part";
        string synced, folder;
        try
        {
            synced = Path.GetFullPath(syncedFolder).TrimEnd('\\');
            folder = Path.GetFullPath(root).TrimEnd('\\');
        }
        catch { return "the cloud versions folder is not a valid path"; }

        string stversions = synced + @"\" + StversionsName + @"\";
        // Because of the trailing separator, the root must lie strictly inside .stversions; the
        // .stversions folder itself is refused.
        if (!folder.StartsWith(stversions, StringComparison.OrdinalIgnoreCase))
            return "the cloud versions folder is not inside the .stversions folder of the synced folder";
        // Only the part below the synced folder is searched, so a .flosync segment above the
        // synced folder does not count.
        if (HasSegment(folder[(synced.Length + 1)..], ForbiddenSegment))
            return "the cloud versions folder would be inside a .flosync folder";
        return null;
    }

    public static int TouchFolder(string folder, DateTime nowUtc)
    {
        int touched = 0;
        try
        {
            // Folders without a .stversions segment in their path, or that do not exist, are left
            // untouched and report 0.
            if (!IsUnderStversions(folder) || !Directory.Exists(folder)) return 0;
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true,
            };
            foreach (string f in Directory.EnumerateFiles(folder, "*", options))
            {
                // A file that cannot be updated is skipped and left out of the returned count.
                try { File.SetLastWriteTimeUtc(f, nowUtc); touched++; }
                catch { }
            }
        }
        catch { }
        return touched;
    }
}
