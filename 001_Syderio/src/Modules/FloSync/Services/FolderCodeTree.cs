/*
 * Holds a folder's code tree: two optional in-sync times and a short list of pinned paths per
 * device. ToJson writes it with device keys in a fixed order. FromJson checks every field and, on
 * the first problem, returns null with a reason. Equality and hashing both compare the JSON text.
 * FolderSkip carries one folder's skip patterns, kept names and confirmation flag, with value
 * equality.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

// The code of a folder's tree, as the server holds it: rules, not a file list.
public sealed class FolderCodeTree : System.IEquatable<FolderCodeTree>
{
    // The in-sync moment the code stands for, one per pair of sides. Optional, so a code
    // without one reads as an unmarked one.
    public DateTimeOffset? ServerPoint { get; init; }
    public DateTimeOffset? PcPoint { get; init; }
    // The pins that are left on, per computer, keyed by its device id.
    public IReadOnlyDictionary<string, IReadOnlyList<string>> PinOn { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // The "o" format keeps the offset, so the time reads back exactly.
        if (ServerPoint is { } s) o["serverPoint"] = s.ToString("o", CultureInfo.InvariantCulture);
        if (PcPoint is { } p) o["pcPoint"] = p.ToString("o", CultureInfo.InvariantCulture);
        if (PinOn.Count > 0)
        {
            var pin = new JsonObject();
            // Keys are sorted ordinally so the same pins always give the same text, which Equals
            // and GetHashCode depend on. The order of pins within a device is kept as given.
            foreach (var d in PinOn.OrderBy(k => k.Key, System.StringComparer.Ordinal))
            {
                var arr = new JsonArray();
                foreach (var f in d.Value) arr.Add(f);
                pin[d.Key] = arr;
            }
            o["pinOn"] = pin;
        }
        return o;
    }

    // Null with why when the rules are unusable.
    public static FolderCodeTree? FromJson(JsonNode? n, out string error)
    {
        // Stays empty when the rules are read successfully.
        error = "";
        if (n is not JsonObject o) { error = "the code-tree rules are not an object"; return null; }
        try
        {
            DateTimeOffset? serverPoint = null, pcPoint = null;
            if (o["serverPoint"] is not null)
            {
                // A string that is not a time gets its own message. A value that is not a string
                // throws and ends in the general message.
                if (!DateTimeOffset.TryParse(o["serverPoint"]!.GetValue<string>(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var sp))
                { error = "the server's in-sync point is not a time"; return null; }
                serverPoint = sp;
            }
            if (o["pcPoint"] is not null)
            {
                if (!DateTimeOffset.TryParse(o["pcPoint"]!.GetValue<string>(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var pp))
                { error = "the computers' in-sync point is not a time"; return null; }
                pcPoint = pp;
            }
            var pins = new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.Ordinal);
            if (o["pinOn"] is JsonObject po)
            {
                // The limits are at most 50 devices, 20 pins per device and 400 characters per
                // pin.
                if (po.Count > 50) { error = "too many computers with pins"; return null; }
                foreach (var p in po)
                {
                    // Ids are trimmed and upper-cased before they are checked. Keys that differ
                    // only in case collapse into one, and the later one wins.
                    var id = p.Key.Trim().ToUpperInvariant();
                    if (!FloSyncRegistry.IsValidDeviceId(id)) { error = "a pin is for a computer that is not a valid device id"; return null; }
                    if (p.Value is not JsonArray arr || arr.Count > 20)
                    { error = "the pins of a computer are not a short list"; return null; }
                    // each pin is a path inside the folder
                    var list = new List<string>();
                    foreach (var v in arr)
                    {
                        var f = ServerFileLists.NormalizeRel(v?.GetValue<string>() ?? "");
                        // Every backslash-separated segment is checked for characters that a file
                        // name cannot hold.
                        if (f is null || f.Length > 400 || f.Split('\\').Any(s => s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                        { error = "a pinned folder is not a path inside the folder"; return null; }
                        list.Add(f);
                    }
                    pins[id] = list;
                }
            }
            return new FolderCodeTree { ServerPoint = serverPoint, PcPoint = pcPoint, PinOn = pins };
        }
        catch { error = "the code-tree rules could not be read"; return null; }
    }

    /// <summary>
    /// Two trees are equal when their JSON text matches. Pin order matters, and the same instant
    /// written with different offsets does not match.
    /// </summary>
    public bool Equals(FolderCodeTree? o) => o is not null
        && ToJson().ToJsonString() == o.ToJson().ToJsonString();
    public override bool Equals(object? obj) => Equals(obj as FolderCodeTree);
    /// <summary>
    /// Uses the same text as Equals, so equal trees hash alike.
    /// </summary>
    public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(System.StringComparison.Ordinal);
}

// The skip rules of one folder: the patterns it skips, the names it keeps, and whether
// they were confirmed.
public sealed class FolderSkip : System.IEquatable<FolderSkip>
{
    public IReadOnlyList<string> Patterns { get; }
    public IReadOnlyList<string> Keep { get; }
    public bool Confirmed { get; }

    internal FolderSkip(IReadOnlyList<string> patterns, IReadOnlyList<string> keep, bool confirmed)
    {
        Patterns = patterns;
        Keep = keep;
        Confirmed = confirmed;
    }

    /// <summary>
    /// Confirmed is not considered, so a confirmed rule set with no entries is still empty.
    /// </summary>
    public bool IsEmpty => Patterns.Count == 0 && Keep.Count == 0;

    /// <summary>
    /// Patterns must match in order and in case. Kept names must match in order, ignoring case.
    /// </summary>
    public bool Equals(FolderSkip? o) => o is not null && Confirmed == o.Confirmed
        && Patterns.SequenceEqual(o.Patterns, System.StringComparer.Ordinal)
        && Keep.SequenceEqual(o.Keep, System.StringComparer.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => Equals(obj as FolderSkip);
    /// <summary>
    /// Kept names add only their count, so lists that differ only in case hash the same, which
    /// matches Equals.
    /// </summary>
    public override int GetHashCode() => Patterns.Aggregate(Keep.Count * 397 ^ (Confirmed ? 1 : 0),
        (h, p) => h * 31 ^ System.StringComparer.Ordinal.GetHashCode(p));
}
