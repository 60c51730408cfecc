namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Merges device registry cards read from the connected cloud into the cards read from the shared folder, so a
/// peer whose shared-folder card is missing is still listed.
/// </summary>
public static class CloudDeviceMerge
{
    /// <summary>
    /// A copy of <paramref name="fileCards"/> with every cloud card whose device id has no file card of its own
    /// appended. Cloud cards need a valid device id, a machine name and an age within <paramref name="maxAge"/>;
    /// this device's own id is never added from the cloud.
    /// </summary>
    public static List<FloSyncDeviceEntry> Merge(IReadOnlyList<FloSyncDeviceEntry> fileCards,
        IEnumerable<FloSyncDeviceEntry>? cloudCards, string ownDeviceId, DateTime nowUtc, TimeSpan maxAge)
    {
        var list = fileCards.ToList();
        if (cloudCards is null)
            return list;
        // Both sides are matched by normalized id, so a cloud card differing only in form from a
        // file card is not added.
        var have = new HashSet<string>(fileCards.Select(e => FloSyncAccess.NormalizeDevice(e.DeviceId)),
            StringComparer.Ordinal);
        // An empty own id disables the self filter, so no cloud card is excluded as this device's.
        var own = FloSyncAccess.NormalizeDevice(ownDeviceId);
        // keep the freshest card per device
        var extra = cloudCards.Where(e => e is not null)
            .Select(e => e).Where(e => FloSyncRegistry.IsValidDeviceId(FloSyncAccess.NormalizeDevice(e.DeviceId))
                && e.Machine.Trim().Length > 0)
            .Where(e => own.Length == 0
                || !string.Equals(FloSyncAccess.NormalizeDevice(e.DeviceId), own, StringComparison.Ordinal))
            .Where(e => !have.Contains(FloSyncAccess.NormalizeDevice(e.DeviceId)))
            .Where(e => nowUtc - e.UpdatedUtc <= maxAge)
            .GroupBy(e => FloSyncAccess.NormalizeDevice(e.DeviceId), StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(e => e.UpdatedUtc).First())
            .ToList();
        // With nothing added, the file cards keep their original order; only a merged list is
        // sorted by machine name.
        if (extra.Count == 0)
            return list;
        list.AddRange(extra);
        return list.OrderBy(e => e.Machine, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
