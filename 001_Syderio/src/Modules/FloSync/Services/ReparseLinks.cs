
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Whether a tree item is a real junction or symlink rather than a cloud files placeholder.
/// </summary>
public static class ReparseLinks
{
    /// <summary>The test itself, so it can be exercised with plain numbers.</summary>
    public static bool IsRealLink(FileAttributes attributes, uint reparseTag)
        => (attributes & FileAttributes.ReparsePoint) != 0
           && !AccessWipe.IsCloudFilesTag(reparseTag);

    public static bool IsRealLink(FileSystemInfo item)
    {
        var attrs = item.Attributes;
        // The tag is read only for reparse points; 0 is passed otherwise, and the attribute check
        // has already decided the result in that case.
        return IsRealLink(attrs, (attrs & FileAttributes.ReparsePoint) != 0
            ? AccessWipe.ReparseTagOf(item.FullName) : 0);
    }

    /// <summary>True for a junction or a symlink, false for anything else.</summary>
    public static bool IsRealLink(string path)
    {
        // Unlike the FileSystemInfo overload, this one throws when the path does not exist.
        var attributes = File.GetAttributes(path);

        return IsRealLink(attributes, (attributes & FileAttributes.ReparsePoint) != 0
            ? AccessWipe.ReparseTagOf(path) : 0);
    }
}
