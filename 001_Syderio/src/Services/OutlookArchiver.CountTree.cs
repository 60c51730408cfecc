using System.Runtime.InteropServices;

namespace Syderio.Services;

/// <summary>
/// Archives Microsoft Outlook inbox items into the firm SQLite database.
/// </summary>
public partial class OutlookArchiver : IDisposable
{
    /// <summary>
    /// Counts every item in <paramref name="folder"/> and, recursively,
    /// in any subfolder that would actually be archived (i.e. passes
    /// ShouldArchiveSubfolder and wasn't already handled as an explicit
    /// selection). Only Items.Count is read — no item is ever
    /// downloaded, parsed, or modified here.
    /// </summary>
    private static int CountEligibleFolderTree(dynamic folder, HashSet<string> explicitPaths)
    {
        int total = 0;
        dynamic? items = null;
        dynamic? subFolders = null;
        try
        {
            items = folder.Items;
            total += (int)items.Count;
            subFolders = folder.Folders;
            int subCount = (int)subFolders.Count;
            // Outlook COM collections are 1-based, so the loop runs from 1 to Count inclusive;
            // starting at 0 would fail.
            for (int i = 1; i <= subCount; i++)
            {
                dynamic? sub = null;
                try
                {
                    sub = subFolders.Item(i);
                    string subName = (string)sub.Name;
                    string subPath = (string)sub.FolderPath;
                    // A subfolder whose normalized path is already an explicit selection is
                    // skipped here, so its items are counted once, not twice.
                    if (ShouldArchiveSubfolder(subName)
                        && !explicitPaths.Contains(NormalizeOutlookPath(subPath)))
                    {
                        total += CountEligibleFolderTree(sub, explicitPaths);
                    }
                }
                finally
                {
                    // Each subfolder's COM reference is released right after its subtree is
                    // counted, even when reading Name or FolderPath throws.
                    if (sub != null && Marshal.IsComObject(sub)) Marshal.ReleaseComObject(sub);
                }
            }
            return total;
        }
        finally
        {
            // Folders and Items are released in the outer finally, so a failed Count still frees
            // whatever was obtained.
            if (subFolders != null && Marshal.IsComObject(subFolders)) Marshal.ReleaseComObject(subFolders);
            if (items != null && Marshal.IsComObject(items)) Marshal.ReleaseComObject(items);
        }
    }
}
