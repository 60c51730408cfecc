using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reading the declines that devices have published into the company's access lists, shared so
/// that every view decides alike.
/// </summary>
public static class AccessDeclines
{
    /// <summary>The candidates that no longer exist, as told by exists; a failing check counts as existing.</summary>
    public static List<FloSyncFolder> Deleted(
        IReadOnlyList<FloSyncFolder> candidates,
        Func<FloSyncFolder, bool> exists)
    {
        var gone = new List<FloSyncFolder>();
        foreach (var f in candidates)
        {
            bool there;
            try { there = exists(f); }
            catch { there = true; } // a failing check cannot prove a deletion
            if (!there) gone.Add(f);
        }
        // Several candidates all missing more likely means they cannot be seen than that all were
        // deleted; report none.
        if (candidates.Count > 1 && gone.Count == candidates.Count) return new List<FloSyncFolder>();
        return gone;
    }

    /// <summary>
    /// Takes the declined folders off each device's roots in read. A decline is used only when it
    /// is not older than the device's last recorded change; a device without an entry gets one,
    /// stamped with its newest decline.
    /// </summary>
    /// <remarks>
    /// list: the folder list passed on when the device's roots are rewritten. isServer: passed on
    /// when the device's roots are read.
    /// </remarks>
    public static AccessRead ShowUnticked(
        AccessRead read,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, DateTime>> declined,
        IReadOnlyList<FloSyncFolder> company,
        IEnumerable<FloSyncFolder>? list,
        Func<string, bool>? isServer = null)
    {
        var callbacks = list != null ? list.ToList() : null;
        var wanted = read.List;
        var meta = new Dictionary<string, AccessMeta>(read.Meta, StringComparer.Ordinal);
        bool changed = false;
        foreach (var (rawDevice, paths) in declined)
        {
            string device = FloSyncAccess.NormalizeDevice(rawDevice);
            bool haveEntry = AccessApply.HasEntry(read, device);
            DateTime? claimedAt = haveEntry ? read.Meta[device].ChangedUtc : (DateTime?)null;
            // A decline counts only when it is not older than the device's recorded change; for
            // example, a change at 10:00 and a decline at 09:00 drops the decline. A device
            // without an entry takes every decline.
            var candidates = paths.Where(d => claimedAt == null || claimedAt.Value <= d.Value).ToList();
            if (candidates.Count == 0) continue;

            var asked = AccessApply.RootsOf(read, device, company, isServer).ToList();
            // A device with neither an entry nor roots has nothing to untick.
            if (!haveEntry && asked.Count == 0) continue;
            var gone = new HashSet<string>(candidates.Select(s => s.Key), StringComparer.Ordinal);
            var keep = asked.Where(r =>
            {
                var host = company.FirstOrDefault(f =>
                    string.Equals(FloSyncAccess.CanonPath(f.RelativePath), r, StringComparison.OrdinalIgnoreCase));
                // A root is dropped when the folder at that exact path was declined, or when its
                // sub id was declined.
                if (host != null && gone.Contains(host.Id)) return false;
                return !gone.Contains(AccessApply.SubId(r));
            }).ToList();
            // Devices without an entry go on even when nothing is removed, so that they get an
            // entry stamped.
            if (keep.Count == asked.Count && haveEntry) continue;

            wanted = wanted.With(device, keep, callbacks);
            if (!haveEntry)
                meta[device] = new AccessMeta("", candidates.Max(s => s.Value));
            changed = true;
        }
        // When nothing changed, the same read is returned, not a copy.
        return changed ? read with { List = wanted, Meta = meta } : read;
    }
}
