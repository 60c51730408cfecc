namespace Syderio.Modules.FloSync.Services;

/// Everything FloSync knows about the other computers on the account for one pass.
public sealed record DeviceSourcesRead(
    List<FloSyncDeviceEntry> Others,
    IReadOnlyList<string> CloudOnly,
    CloudDeviceRead Cloud);

public static class FloSyncDeviceSources
{
    /// One pass's reckoning of the other computers; a failing cloud read falls back to the folder alone.
    public static DeviceSourcesRead Read(string registryFolder,
        string ownDeviceId,
        DateTime nowUtc,
        ICloudDeviceSource? cloud)
    {
        // Read before any cloud call so every return path, including a thrown cloud read, still
        // carries the folder's devices.
        var folderOthers = FloSyncRegistry.ReadAll(registryFolder, ownDeviceId, nowUtc);
        if (cloud is null)
        {
            return new DeviceSourcesRead(folderOthers, Array.Empty<string>(), null);
        }

        CloudDeviceRead read;
        try
        {
            read = cloud.Read(nowUtc);
        }
        catch
        {
            // Any exception from the cloud source is swallowed; Cloud stays null so callers can
            // tell a failed read from an empty one.
            return new DeviceSourcesRead(folderOthers, Array.Empty<string>(), null);
        }

        // An empty card list skips the merge but keeps the read, so Cloud is non-null while
        // CloudOnly is empty.
        if (read.Cards.Count == 0)
        {
            return new DeviceSourcesRead(folderOthers, Array.Empty<string>(), read);
        }

        var merged = CloudDeviceMerge.Merge(folderOthers, read.Cards, ownDeviceId, nowUtc,
            FloSyncConstants.RegistryMaxAge);
        // Ids are normalized on both sides before comparing, so spelling differences between the
        // two sources do not count as cloud-only devices.
        var fileIds = new HashSet<string>(folderOthers
            .Select(e => FloSyncAccess.NormalizeDevice(e.DeviceId)), StringComparer.Ordinal);
        var cloudOnly = merged.Select(e => FloSyncAccess.NormalizeDevice(e.DeviceId))
            .Where(id => !fileIds.Contains(id)).ToList();
        return new DeviceSourcesRead(merged, cloudOnly, read);
    }
}
