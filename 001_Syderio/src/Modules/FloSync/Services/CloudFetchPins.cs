using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Key pins for fetch reads: for the current sign-in id every device's key fingerprint is pinned, so a
/// DIFFERENT key under an already-seen device id shows as <see cref="Check.Changed"/>. One file per
/// provider, stored locally. Best-effort throughout.
/// </summary>
public sealed class CloudFetchPins
{
    public enum Check
    {
        New,
        Same,
        Changed
    }

    private readonly string _file;
    private readonly string _signInId;
    private readonly Dictionary<string, string> _pins = new(StringComparer.Ordinal);
    private bool _changed;

    private CloudFetchPins(string file, string signInId)
    {
        _file = file;
        _signInId = signInId;
    }

    public static string FileFor(string tokenFolder, CloudProvider p) =>
        Path.Combine(tokenFolder, "fetch-pins-" + CloudProviderInfo.Key(p) + ".json");

    /// <summary>An unreadable or malformed file gives an empty set; bad ids and over-long fingerprints are
    /// skipped. Pins from another sign-in id are not carried over.</summary>
    public static CloudFetchPins Load(string file, string signInId)
    {
        // Every early return gives an empty set tied to the requested sign-in id, so the next Save
        // writes under the new id.
        var p = new CloudFetchPins(file, signInId);
        try
        {
            if (!File.Exists(file) || JsonNode.Parse(File.ReadAllText(file)) is not JsonObject root)
                return p;
            // A missing or non-string signInId fails this compare and yields an empty set.
            if (!string.Equals(root["signInId"]?.GetValue<string>(), signInId, StringComparison.Ordinal))
                return p;                                   // a new sign-in starts FRESH
            if (root["pins"] is not JsonObject map)
                return p;
            foreach (var kv in map)
            {
                // Keys are normalised like CheckKey and Pin do, so a pin stored in lower case is
                // still found.
                var id = kv.Key.Trim().ToUpperInvariant();
                var fp = kv.Value?.GetValue<string>();
                if (FloSyncRegistry.IsValidDeviceId(id) && !string.IsNullOrEmpty(fp) && fp.Length <= 32)
                    p._pins[id] = fp;
            }
        }
        catch
        {
        }
        return p;
    }

    public Check CheckKey(string deviceId, string fingerprint)
    {
        // Throws on a null device id, unlike Load, which drops bad ids.
        var id = deviceId.Trim().ToUpperInvariant();
        if (!_pins.TryGetValue(id, out var seen))
            return Check.New;
        return string.Equals(seen, fingerprint, StringComparison.Ordinal) ? Check.Same : Check.Changed;
    }

    /// <summary>Records a pin ONLY — the caller decides when a pin is safe.</summary>
    public void Pin(string deviceId, string fingerprint)
    {
        var id = deviceId.Trim().ToUpperInvariant();
        // Writing the same fingerprint again leaves _changed false, so Save skips the disk write.
        if (_pins.TryGetValue(id, out var existing) && existing == fingerprint)
            return;
        _pins[id] = fingerprint;
        _changed = true;
    }

    /// <summary>Best-effort write — never throws.</summary>
    public void Save()
    {
        // Clean sets are never written, so merely loading a file never creates or rewrites it.
        if (!_changed)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var map = new JsonObject();
            // Sorted by key so the same pins always produce the same file text.
            foreach (var kv in _pins.OrderBy(k => k.Key, StringComparer.Ordinal))
                map[kv.Key] = kv.Value;
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, new JsonObject { ["signInId"] = _signInId, ["pins"] = map }
                .ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _file, overwrite: true);
            // Stays true when the write fails, so a later Save retries.
            _changed = false;
        }
        catch
        {
        }
    }
}
