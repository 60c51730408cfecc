namespace Syderio.Modules.FloSync.Services;

using System;
using System.Collections.Generic;
using System.Linq;

// Which provider's copy job fetches each folder. A folder is fetched by at most one provider,
// the first that the decisions offer for it. A folder is left out when it is a single device
// folder, when another copy already covers it, or when checking that fails. The result is
// ordered by folder, then by provider.
public readonly record struct FetchPair(string FolderId, CloudProvider Provider);

public static class CloudFetchPlan
{
    /// <summary>
    /// A null callback counts as not covered, so every ready folder is planned.
    /// </summary>
    public static IReadOnlyList<FetchPair> Choose(IEnumerable<FolderSource> sources, Func<string, CloudProvider, bool> coveredByCopy)
    {
        var seen = new List<FetchPair>();
        foreach (var s in sources)
        {
            // One copy per folder, no matter how many providers sign in here or how many are
            // ticked, and leave out what a copy already covers.
            if (s.Kind != FolderSourceKind.Cloud || !s.RunsHere || !s.Ready || s.Provider is null
                || s.Folder.IsDeviceEntry || seen.Any(p => p.FolderId == s.FolderId)) continue;
            bool covered;
            try { covered = coveredByCopy?.Invoke(s.FolderId, s.Provider.Value) == true; }
            catch { covered = true; }
            if (!covered)
                seen.Add(new FetchPair(s.FolderId, s.Provider.Value));
        }
        // Sorting by folder and then by provider number gives the same order from the same input,
        // whatever order the sources came in.
        return seen.OrderBy(p => p.FolderId, StringComparer.Ordinal).ThenBy(p => (int)p.Provider).ToList();
    }
}
