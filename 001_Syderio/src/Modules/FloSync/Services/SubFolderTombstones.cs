namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Expands a child device's place in a parent device folder into the parent folder's tombstones. A tombstone is
/// recorded under the folder whose scan found the deletion, so a sync pass that looks tombstones up by the exact
/// folder id alone would miss deletions recorded for paths inside this entry's place.
/// </summary>
public static class SubFolderTombstones
{
    /// <summary>
    /// The tombstones a device's sync pass on <paramref name="entry"/> honors: its own folder's, plus, for a device
    /// entry, every recorded deletion whose drive path sits strictly inside the entry's place, re-expressed relative
    /// to the entry. Other entries read their folder's list unchanged. Anchored to a whole path component (the same
    /// rule as <see cref="FloSyncAccess.StrictlyInside"/>), so a sibling <c>Docs-backup</c> is never mistaken for a
    /// child of <c>Docs</c>.
    /// </summary>
    public static IReadOnlyList<FloSyncTombstone> ForEntry(
        IReadOnlyList<FloSyncTombstone> stones, FloSyncFolder entry) {
        if (stones is null || stones.Count == 0)
            return Array.Empty<FloSyncTombstone>();
        var eff = stones.Where(t => t.FolderId == entry.Id).ToList();
        if (!entry.IsDeviceEntry)
            return eff;
        var child = FloSyncAccess.CanonPath(entry.RelativePath);
        // An empty canonical path places the entry at the root, where no parent path is strictly
        // inside, so only its own list applies.
        if (child.Length == 0)
            return eff;
        foreach (var t in stones)
        {
            if (t.FolderId == entry.Id)
                continue;
            var parent = FloSyncAccess.CanonPath(t.DrivePath);
            if (!FloSyncAccess.StrictlyInside(child, parent))
                continue;
            // The child prefix and its separator are cut off. Example: place "Docs", parent path
            // "Docs\x\y.txt" give "x\y.txt".
            var sub = parent[(child.Length + 1)..];
            // no empty or traversal component may survive the re-homing
            if (sub.Split('\\').Any(c => c is "" or "." or ".."))
                continue;
            // The re-homed copy takes the entry's id and its relative path; the drive path and
            // every other field stay the same.
            eff.Add(t with { FolderId = entry.Id, Path = sub });
        }
        return eff;
    }
}
