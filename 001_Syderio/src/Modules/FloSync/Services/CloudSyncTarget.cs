namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The folder the cloud sync would copy for an entry, whether that is allowed, and why not.
/// </summary>
public sealed record CloudSyncTarget(string Folder, bool Allowed, string? Refusal = null)
{
    /// <summary>
    /// A trial entry copies the on demand store, any other entry its own folder through the usual guard.
    /// </summary>
    public static CloudSyncTarget Resolve(FloSyncSite site, OnDemandCloudInfo onDemand,
        FloSyncFolder entry, IEnumerable<FloSyncFolder> list)
    {
        // A trial entry ignores the entry list and is judged only by the on demand store.
        if (entry.IsTrial)
            return Resolve(site, onDemand);
        var folder = site.FolderPathFor(entry);
        return new CloudSyncTarget(folder, CloudCopyGuards.FolderAllowed(folder, site, list));
    }

    /// <summary>The on demand case: the store has to be kept completely on this PC, which is
    /// <see cref="OnDemandCloudInfo.KeepsEverything"/> and nothing less.</summary>
    public static CloudSyncTarget Resolve(FloSyncSite site, OnDemandCloudInfo? onDemand)
    {
        // Without on demand info the site's own folder is judged by the usual guard, with no
        // refusal text.
        if (onDemand == null)
            return new CloudSyncTarget(site.FolderPath, CloudCopyGuards.FolderAllowed(site.FolderPath, site));
        var store = onDemand.StorePath;
        bool storeOk = FloSyncPathGuard.IsAllowedStorePath(store, site);
        string? s = FloSyncSite.Normalize(store), f = FloSyncSite.Normalize(site.FolderPath);
        // A store that fails the store guard, or that is the site folder itself, is refused.
        if (!storeOk || (s != null && f != null && string.Equals(s, f, StringComparison.OrdinalIgnoreCase)))
            return new CloudSyncTarget(store, false, "the folder is not the FloSync store (files on demand)");
        // A store not kept wholly on this PC is refused, with a reason.
        if (!onDemand.KeepsEverything)
            return new CloudSyncTarget(store, false, "this PC is still going back to one normal folder, so the cloud sync waits for it (files not on this PC would look deleted)");
        return new CloudSyncTarget(store, true);
    }
}
