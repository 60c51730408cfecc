namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The versions of the access file, and the move between them.
/// </summary>
public static class AccessVersions
{
    public const int Current = 2;

    /// <summary>
    /// Moves an older read to the current version by adding every company
    /// folder marked for takeover to each computer in the list. A read that
    /// is already current, cannot be added to, or comes without the folder
    /// list is returned as it is.
    /// </summary>
    public static AccessRead Upgrade(AccessRead read, IEnumerable<FloSyncFolder>? list)
    {
        // A missing or unreadable list, or one with no folder list to check against, stays at its
        // own version.
        if (read.Version >= Current || !read.CanAdd || list == null)
            return read;

        // Copied once so the same folder list is used for finding takeover folders and for each
        // With call.
        var sources = list.ToList();
        var takeover = FloSyncFolders.CompanyFolders(sources)
            .Where(f => f.Takeover)
            .Select(f => f.RelativePath)
            .ToList();

        var roots = read.List;
        // Only computers with an entry are given takeover folders; an entry with no folders still
        // gets them.
        foreach (var id in read.Meta.Keys)
            roots = roots.With(id, read.List.Roots(id).Concat(takeover), sources);

        return read with { List = roots, Version = Current, Upgraded = true };
    }
}
