using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Takes a removed folder off this PC by moving it whole into the server's FloDrive Deleted Items rather than
/// deleting anything. Without a way to move it there, the folder stays where it is.
/// </summary>
public static class AccessRecycle
{
    public const string NoBoxText = "the server's FloDrive Deleted Items is not set up, so the folder stays where it is and nothing was deleted";

    /// <param name="mover">Moves the folder at the given full path away; null when it did, otherwise why it did not.</param>
    public static WipeResult Run(string root, string relativePath, IEnumerable<FloSyncFolder>? list, bool ownSyncRoot = false, Func<string, string?>? mover = null)
    {
        if (string.IsNullOrWhiteSpace(root)) return WipeResult.Refuse("no root folder");
        var folders = list?.ToList();
        var relative = FloSyncFolders.NormalizeRelativePath(relativePath, out var why, folders);
        if (relative is null) return WipeResult.Refuse("the folder path is not one FloSync can share: " + why);

        string rootFull, folderFull;
        try
        {
            // The trailing separator keeps the prefix test below from matching a sibling. Root
            // "C:\Sync" must not accept "C:\Sync2\a".
            rootFull = Path.GetFullPath(root.Trim().TrimEnd('\\') + "\\");
            folderFull = Path.GetFullPath(Path.Combine(rootFull, relative));
        }
        catch (Exception ex)
        {
            return WipeResult.Refuse("the path is not valid: " + ex.Message);
        }
        // Equal length means the folder is the root itself, which is never moved.
        if (folderFull.Length <= rootFull.Length || !folderFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            return WipeResult.Refuse("the folder is not strictly inside the root");

        try
        {
            // Every step from the root down is checked, so a link higher up cannot redirect the
            // move outside the root.
            var path = rootFull.TrimEnd('\\');
            var parts = relative.Split('\\');
            for (var i = 0; i < parts.Length; i++)
            {
                path = path + "\\" + parts[i];
                // A missing folder is reported like a finished removal rather than refused, since
                // there is nothing left to take away.
                if (!Directory.Exists(path))
                    return new WipeResult(true, false, "the folder is not on this computer", 0, Array.Empty<string>());
                // Only the folder itself may be a link, and only as the Cloud Files placeholder of our own sync root.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
                    && (!(i == parts.Length - 1 && ownSyncRoot) || !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(path))))
                    return WipeResult.Refuse("a link lies on the way to the folder: " + path);
            }
        }
        catch (Exception ex)
        {
            return WipeResult.Refuse("the folder could not be looked at: " + ex.Message);
        }

        // Without a mover nothing is touched. The reason is still recorded against the folder for
        // the report.
        if (mover is null)
            return new WipeResult(false, false, NoBoxText, 0, new[] { relative + ": " + NoBoxText });

        string? failure;
        try
        {
            // A throwing mover is treated like one that returned a reason, so the folder stays put
            // either way.
            failure = mover(folderFull.TrimEnd('\\'));
        }
        catch (Exception ex)
        {
            failure = ex.Message;
        }
        if (failure is not null)
            return new WipeResult(false, false, "it could not be moved into the server's FloDrive Deleted Items (" + failure + "), it stays where it is", 0, new[] { relative + ": " + failure });
        return new WipeResult(true, false, "moved into the server's FloDrive Deleted Items", 0, Array.Empty<string>());
    }
}
