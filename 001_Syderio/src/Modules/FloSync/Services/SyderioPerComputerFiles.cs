/*
 * Recognises the names and paths of files that belong to a single computer: sync-conflict copies,
 * takeover status files, and names that contain a device ID. SyderioDataLocations uses
 * IsPerComputerControlPath to skip such files when it checks a manifest.
 */
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

public static class SyderioPerComputerFiles
{
    private static readonly Regex ConflictCopy = new(@"\.sync-conflict-\d{8}-\d{6}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches eight groups of seven base32 characters joined by hyphens, with no further such
    /// character on either side; names are upper-cased first, and each match must also pass
    /// FloSyncRegistry.IsValidDeviceId.
    /// </summary>
    private static readonly Regex DeviceIdInName = new(@"(?<![A-Z2-7])[A-Z2-7]{7}(-[A-Z2-7]{7}){7}(?![A-Z2-7])", RegexOptions.CultureInvariant);

    public static bool IsConflictCopyName(string name) =>
        !string.IsNullOrEmpty(name) && ConflictCopy.IsMatch(name);

    public static bool IsPerComputerName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;

        if (IsConflictCopyName(name)) return true;

        if (TakeoverStatusFiles.IsPerComputerFileName(name)) return true;

        return HoldsDeviceId(name);
    }

    public static bool HoldsDeviceId(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (Match m in DeviceIdInName.Matches(name.ToUpperInvariant()))
            if (FloSyncRegistry.IsValidDeviceId(m.Value)) return true;
        return false;
    }

    /// <summary>
    /// Besides takeover status paths, only files at least one level inside Control count; for
    /// example, "Control\x.sync-conflict-11112222-333444.txt" qualifies, while a file named
    /// "Control" alone does not.
    /// </summary>
    public static bool IsPerComputerControlPath(string? systemRelative)
    {
        if (TakeoverStatusFiles.IsPerComputerFilePath(systemRelative)) return true;

        var rel = SyderioSystemLayout.CleanRelative(systemRelative);
        if (string.IsNullOrEmpty(rel)) return false;
        var segs = rel.Split('\\');
        if (segs.Length < 2) return false;
        if (!string.Equals(segs[0], "Control", StringComparison.OrdinalIgnoreCase)) return false;
        return IsPerComputerName(segs[segs.Length - 1]);
    }
}
