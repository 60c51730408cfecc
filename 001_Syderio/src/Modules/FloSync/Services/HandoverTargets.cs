using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What this console can hand a peer over to. A peer console with an identical list recomputes this itself and agrees.
/// </summary>
public static class HandoverTargets
{
    /// <summary>
    /// Builds the list of peers this device can hand over to. An entry counts only when it has a
    /// valid public key and is cloud ready. The result has one target per device, the server first
    /// and then the rest by name, ignoring case.
    /// </summary>
    public static List<HandoverTarget> Build(IEnumerable<FloSyncDeviceEntry> entries, string myDeviceId, Func<string, string> customName)
    {
        var eligible = new List<HandoverTarget>();
        foreach (var e in entries)
        {
            // It leaves behind a clean copy that already works: only ever to a device that has that kind of access. A console without it still
            // fetches the new folder exactly as before, it just does not route the old one's runs. That is what used to be silent.
            if (string.IsNullOrEmpty(e.PublicKey) || !DeviceKeys.IsValidPublicKey(e.PublicKey) || !e.CloudReady) { continue; }

            // The server entry always shows as the name of the device itself (live, like the list) with " (server)" appended, no matter who set the name.
            var isServer = string.Equals(e.UserName, "Server", StringComparison.OrdinalIgnoreCase);
            // An empty own id never matches, so with no id known no target is marked as self.
            var isSelf = !string.IsNullOrEmpty(myDeviceId) && string.Equals(e.DeviceId, myDeviceId, StringComparison.OrdinalIgnoreCase);
            // A custom name wins whenever the callback returns one. Only a null return falls back
            // to the server label or the display name.
            var name = customName(e.DeviceId) ?? (isServer ? e.Machine + " (server)" : e.DisplayName);
            // The id is stored upper-case, so later comparisons and grouping do not depend on how
            // each entry wrote it.
            eligible.Add(new HandoverTarget(e.DeviceId.ToUpperInvariant(), name, e.Machine, e.PublicKey, DeviceKeys.Fingerprint(e.PublicKey), isSelf, isServer));
        }

        // There can be more than one entry per device, one per signed-in user, and a second entry with the same key is this device asked twice.
        return eligible.GroupBy(t => t.DeviceId, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderByDescending(t => t.IsServer).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
