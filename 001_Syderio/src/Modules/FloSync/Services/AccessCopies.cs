using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which devices hold a copy of a folder's files: servers and keep-all devices whose wanted list
/// has the folder, and set-up clouds that want it. <see cref="Minimum"/> is the fewest copies a
/// folder should have.
/// </summary>
public static class AccessCopies
{
    public const int Minimum = 2;

    /// <summary>
    /// The devices that hold the folder's files. Servers count unless the folder keeps only
    /// placeholders on servers; when no world is known, every given device counts.
    /// </summary>
    public static IReadOnlyList<string> Of(
        FloSyncFolder folder,
        AccessWorld? world,
        IEnumerable<string> servers,
        IEnumerable<string> cloudsSetUp,
        IEnumerable<string> keepAll)
    {
        // Ordinal sorting gives a stable order, and a device named in several lists is counted
        // once.
        var copies = new SortedSet<string>(StringComparer.Ordinal);
        var serverSet = servers.Select(FloSyncAccess.NormalizeDevice)
            .Where(s => s.Length > 0 && !AccessTargets.IsPhone(s)).ToList();
        foreach (string s in serverSet)
            if (!folder.ServerKeepsPlaceholdersOnly && (world == null || world.WantedOf(s).Has(folder.Id)))
                copies.Add(s);
        foreach (string raw in cloudsSetUp)
        {
            string c = AccessTargets.Normalize(raw);
            if (!AccessTargets.IsCloud(c)) continue;
            // A cloud counts only when the world lists the folder among its wanted folders; with
            // no world, every set-up cloud counts.
            if (world != null
                && !world.WantedOfCloud(c).Any(f => f.Id == folder.Id)) continue;
            copies.Add(c);
        }
        // Keep-all devices hold a copy, except phones and servers, which were counted above.
        foreach (string raw in keepAll)
        {
            string id = FloSyncAccess.NormalizeDevice(raw);
            if (id.Length == 0 || AccessTargets.IsPhone(id) || serverSet.Contains(id)) continue;
            if (world == null || world.WantedOf(id).Has(folder.Id)) copies.Add(id);
        }
        return copies.ToList();
    }

    /// <summary>
    /// The same computation with planned changes applied: for each given device named in planned,
    /// its planned roots decide whether it holds the folder afterwards.
    /// </summary>
    public static IReadOnlyList<string> Of(
        FloSyncFolder folder,
        AccessWorld? world,
        IEnumerable<string> servers,
        IEnumerable<string> cloudsSetUp,
        IEnumerable<string> keepAll,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? planned)
    {
        // Inputs are normalized here so the lookups below compare the same forms the first
        // overload counts.
        var serverList = servers.Select(FloSyncAccess.NormalizeDevice)
            .Where(s => s.Length > 0 && !AccessTargets.IsPhone(s)).ToList();
        var cloudList = cloudsSetUp.Select(AccessTargets.Normalize).Where(AccessTargets.IsCloud).ToList();
        var keepList = keepAll.Select(FloSyncAccess.NormalizeDevice)
            .Where(s => s.Length > 0 && !AccessTargets.IsPhone(s)).ToList();
        var actual = Of(folder, world, serverList, cloudList, keepList);
        // Without planned changes the result equals the actual copies.
        if (planned == null || planned.Count == 0) return actual;

        var adjusted = new SortedSet<string>(actual, StringComparer.Ordinal);
        string rel = FloSyncAccess.CanonPath(folder.RelativePath);
        foreach (var (raw, roots) in planned)
        {
            // Planned keys pass through AccessTargets.Normalize, while servers and keep-all
            // devices pass through FloSyncAccess.NormalizeDevice; a key matches only when both
            // give the same text.
            string d = AccessTargets.Normalize(raw);
            if (AccessTargets.IsPhone(d)) continue;
            bool saidServer = serverList.Contains(d);
            bool saidCloud = cloudList.Contains(d);
            bool saidKeep = keepList.Contains(d);
            // Planned entries for devices outside the given lists are ignored, so a plan cannot
            // add an unknown device.
            if (!saidServer && !saidCloud && !saidKeep) continue;
            // A null root list counts as empty, which takes the device's copy away.
            bool takesIn = (roots ?? Array.Empty<string>()).Any(r => FloSyncAccess.Covers(FloSyncAccess.CanonPath(r), rel));

            // A device whose planned roots cover the folder holds it, except a server when the
            // folder keeps only placeholders on servers.
            if (takesIn && !(saidServer && folder.ServerKeepsPlaceholdersOnly))
                adjusted.Add(d);
            else adjusted.Remove(d);
        }
        return adjusted.ToList();
    }

    /// <summary>
    /// With Minimum 2, a folder held on one device, or on none, has too few copies.
    /// </summary>
    public static bool TooFew(IReadOnlyCollection<string> copies) => copies.Count < Minimum;
}
