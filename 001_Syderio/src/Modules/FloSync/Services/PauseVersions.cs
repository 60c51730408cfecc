using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
namespace Syderio.Modules.FloSync.Services;
/// <summary>
/// Version stamps of a pause state, each written as "device:counter".
/// </summary>
public static class PauseVersions
{
    /// <summary>The stamps by device, or null when any entry is not a valid stamp.</summary>
    public static Dictionary<string, ulong>? Parse(JsonArray? v)
    {
        if (v is null) return null;
        var versions = new Dictionary<string, ulong>(StringComparer.Ordinal);
        foreach (var node in v)
        {
            if (node is not JsonValue value || !value.TryGetValue<string>(out var s) || s is null)
                return null;
            var colon = s.LastIndexOf(':');
            // The last colon splits the stamp, so a device part may itself hold colons. An empty
            // device part, a missing counter, or a sign, space or overflow in the counter makes
            // the whole array invalid.
            if (colon <= 0 || !ulong.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var counter))
                return null;
            // A repeated device keeps the last counter.
            versions[s.Substring(0, colon)] = counter;
        }
        return versions;
    }

    /// <summary>True when <paramref name="newer"/> is at least <paramref name="older"/> everywhere and ahead somewhere.</summary>
    public static bool Dominates(JsonArray? newer, JsonArray? older)
    {
        var n = Parse(newer);
        var o = Parse(older);
        // An invalid or null side never dominates, so equal or unreadable states are not taken as
        // newer.
        if (n is null || o is null) return false;
        var ahead = false;
        foreach (var kv in o)
        {
            // A device missing from newer counts as counter 0.
            n.TryGetValue(kv.Key, out var counter);
            if (counter < kv.Value) return false;
            if (counter > kv.Value) ahead = true;
        }
        foreach (var kv in n)
            if (!o.ContainsKey(kv.Key) && kv.Value > 0)
                ahead = true;
        return ahead;
    }
}
