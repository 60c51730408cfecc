namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Whether a folder found while walking the tree is walked into: a cloud-files
/// placeholder folder is, other reparse points and links are not.
/// </summary>
public static class InPlaceFolders
{
    public static bool ShouldEnter(uint reparseTag, Func<bool?> isLink)
    {
        // Any reparse tag decides on its own, so a cloud-files placeholder is entered even if it
        // also reads as a link.
        if (reparseTag != 0)
            return AccessWipe.IsCloudFilesTag(reparseTag);   // of the reparse points, only cloud-files ones are entered
        bool? link;
        // A throwing check is treated like an unreadable link and the folder is not entered.
        try { link = isLink(); } catch { link = null; }  // the link could not be read, so whether it is one is unknown
        return link == false && link != null;            // unknown is not no
    }

    public static bool ShouldEnter(FileSystemInfo folder) =>
        ShouldEnter(AccessWipe.ReparseTagOf(folder.FullName), () => { try { return folder.LinkTarget != null; } catch { return null; } });
}
