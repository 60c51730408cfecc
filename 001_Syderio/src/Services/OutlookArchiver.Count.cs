/*
 * Counts items in an Outlook folder tree found by path, limited to folders whose database mapping
 * is mapped, not ignored and not orphaned; missing input or any exception yields 0.
 */
using System;
using System.Linq;

namespace Syderio.Services
{
    public partial class OutlookArchiver
    {
        public int CountFolderItems(string outlookPath)
        {
            dynamic folder = null;

            try
            {
                if (_outlookApp is null) return 0;
                if (string.IsNullOrWhiteSpace(outlookPath)) return 0;

                dynamic ns = _outlookApp.GetNamespace("MAPI");
                folder = GetFolderByPath(ns, outlookPath);
                if (folder is null) return 0;

                // Paths are normalized and compared case-insensitively, so mappings differing only
                // in letter case become one set entry.
                var eligiblePaths = _db.GetAllFolderMappings()
                    .Where(m => m.IsMapped && !m.IsIgnored && !m.IsOrphan)
                    .Select(m => NormalizeOutlookPath(m.OutlookPath))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                return CountEligibleFolderTree(folder, eligiblePaths);
            }
            catch
            {
                return 0;
            }
            finally
            {
                // Runs on every exit, including the early returns and the catch, so any resolved
                // folder is released.
                if (folder is not null && System.Runtime.InteropServices.Marshal.IsComObject(folder))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
            }
        }
    }
}
