using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One display name as it came from a particular person. The time is what
/// lets two lists be put together (see <see cref="FloSyncNames.Merge"/>):
/// the later-decided name wins.
/// </summary>
public sealed record FloSyncNameEntry(string Name, string ChangedBy, DateTime ChangedUtc);

/// <summary>
/// What each PC is called - "Admin Laptop" instead of W11-XXXXXX.
///
/// A list of device ID -> (name, who renamed it, when), kept as names.json
/// beside the registry folder.
/// </summary>
public static class FloSyncNames
{
    public const string FileName = "names.json";

    /// <summary>
    /// Counted in UTF-16 characters after trimming, so leading and trailing spaces do not use up
    /// the limit.
    /// </summary>
    public const int MaxLength = 40;

    /// <summary>
    /// The names file of a site: at the root above its registry folder, or
    /// null when the registry folder is not a known one.
    /// </summary>
    public static string FileFor(FloSyncSite site)
    {
        // Only a known registry folder may lead to a names file, so a site cannot point the write
        // somewhere else.
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder)) return null;
        // The trailing backslash is cut so GetDirectoryName returns the parent, not the registry
        // folder itself.
        var root = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
        return root is null ? null : Path.Combine(root, FileName);
    }

    /// <summary>
    /// Whether a file is OURS to write: names.json directly in the given
    /// folder.
    /// </summary>
    public static bool IsAllowedFile(string file, string folder)
    {
        if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            // Both sides go through GetFullPath, so relative parts such as ..\ are resolved before
            // the compare; any malformed path gives false.
            var full = Path.GetFullPath(file);
            var wanted = Path.Combine(Path.GetFullPath(folder), FileName);
            return string.Equals(full, wanted, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the cleaned name as somebody typed it, or null with the error.
    /// The name is written to other people's computers, so it is limited in
    /// length and may not hold control characters.
    /// </summary>
    public static string Validate(string? input, out string error)
    {
        error = "";
        // An empty or all-space input passes and comes back as an empty string, not null.
        var name = (input ?? "").Trim();
        if (name.Length > MaxLength)
        {
            error = "The name can be at most " + MaxLength + " characters.";
            // A null return is the only failure signal; error is empty on success.
            return null!;
        }
        if (name.Any(char.IsControl))
        {
            error = "The name cannot contain control characters.";
            return null!;
        }
        return name;
    }

    /// <summary>
    /// Whether somebody may CHANGE a name.
    ///
    /// The owner may rename every PC. Anybody else may rename only their OWN
    /// computer.
    /// </summary>
    public static bool CanRename(bool isOwner, string targetDeviceId, string myDeviceId)
        => !string.IsNullOrEmpty(targetDeviceId) && (isOwner
            || (!string.IsNullOrEmpty(myDeviceId) && string.Equals(targetDeviceId, myDeviceId, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The name to show for a device ID: the one somebody gave it, or what we had.</summary>
    public static string DisplayName(IReadOnlyDictionary<string, FloSyncNameEntry>? names, string deviceId, string fallback)
        => names != null && names.TryGetValue(deviceId, out var e) && !string.IsNullOrWhiteSpace(e.Name)
            ? e.Name.Trim()
            : fallback;

    /// <summary>The custom name for a device ID, or null.</summary>
    public static string CustomName(IReadOnlyDictionary<string, FloSyncNameEntry>? names, string deviceId)
        => names != null && names.TryGetValue(deviceId, out var e) && !string.IsNullOrWhiteSpace(e.Name)
            ? e.Name.Trim()
            : null;

    public static string Serialize(IReadOnlyDictionary<string, FloSyncNameEntry> names)
    {
        var map = new JsonObject();
        // Keys are written in sorted order, so the same list always produces the same file.
        foreach (var kv in names.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            map[kv.Key] = new JsonObject
            {
                ["name"] = kv.Value.Name,
                ["changedBy"] = kv.Value.ChangedBy,
                // Round trip, in UTC - Parse reads it back the same way.
                ["changedUtc"] = kv.Value.ChangedUtc.ToUniversalTime().ToString("o"),
            };
        }
        return new JsonObject { ["names"] = map }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static Dictionary<string, FloSyncNameEntry> Parse(string? json)
    {
        var result = new Dictionary<string, FloSyncNameEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return result;
            var root = JsonNode.Parse(json) as JsonObject;
            // A file without a "names" object reads as an empty list rather than an error.
            if (root?["names"] is not JsonObject map) return result;
            foreach (var kv in map)
            {
                try
                {
                    // Normalized, so a hand-edited lower-case ID is still
                    // looked up.
                    var id = kv.Key.Trim().ToUpperInvariant();
                    if (!FloSyncRegistry.IsValidDeviceId(id)) continue;
                    if (kv.Value is not JsonObject node) continue;
                    var name = (node["name"]?.GetValue<string>() ?? "").Trim();
                    // A name that would be refused when typed is also refused from the file, so a
                    // hand-edited entry cannot bring in control characters or overlong text.
                    if (Validate(name, out _) == null) continue; // too long, or a control character

                    var changedBy = node["changedBy"]?.GetValue<string>() ?? "";
                    // An unreadable changedBy clears only that field; the name is still kept.
                    if (changedBy.Length > 128 || changedBy.Any(char.IsControl)) changedBy = "";
                    // An entry without a readable time is kept, ranked last.
                    var utc = DateTime.TryParse(node["changedUtc"]?.GetValue<string>(), null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var t)
                        ? DateTime.SpecifyKind(t, DateTimeKind.Utc)
                        : DateTime.MinValue.ToUniversalTime();
                    // Two keys that normalize to the same ID leave the one read last.
                    result[id] = new FloSyncNameEntry(name, changedBy, utc);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Two lists put together, the later-decided name of each device ID
    /// winning. Ties go to the list on disk.
    /// </summary>
    public static Dictionary<string, FloSyncNameEntry> Merge(
        IReadOnlyDictionary<string, FloSyncNameEntry> onDisk,
        IReadOnlyDictionary<string, FloSyncNameEntry> mine)
    {
        // The comparer is set again here, so lookups stay case-insensitive even if onDisk used
        // another one.
        var result = new Dictionary<string, FloSyncNameEntry>(onDisk, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in mine)
            if (!result.TryGetValue(kv.Key, out var theirs) || kv.Value.ChangedUtc > theirs.ChangedUtc)
                result[kv.Key] = kv.Value;
        return result;
    }

    public static Dictionary<string, FloSyncNameEntry> Read(string file)
    {
        try
        {
            // A missing or unreadable file reads as an empty list, so a first rename starts from
            // nothing.
            return file != null && File.Exists(file)
                ? Parse(File.ReadAllText(file))
                : new Dictionary<string, FloSyncNameEntry>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, FloSyncNameEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Writes the list, keeping what is already there and changing one name -
    /// read-modify-write, so one rename does not erase another.
    ///
    /// Atomic (.tmp + move).
    /// </summary>
    public static void Set(string folder, string deviceId, string name, string changedBy, DateTime nowUtc)
    {
        var file = Path.Combine(folder, FileName);
        if (!IsAllowedFile(file, folder))
            throw new InvalidOperationException("names file outside the FloSync folder");

        // Normalized the same way as Parse, so the key matches entries read back from disk.
        var id = (deviceId ?? "").Trim().ToUpperInvariant();
        if (!FloSyncRegistry.IsValidDeviceId(id)) throw new ArgumentException("not a device id");
        var clean = Validate(name, out var error);
        if (clean == null) throw new ArgumentException(error);

        Directory.CreateDirectory(folder);
        // A names file that exists but cannot be read or parsed stops the write instead of being
        // replaced by a list holding only this rename.
        var text = File.Exists(file) ? File.ReadAllText(file) : null;
        if (!string.IsNullOrWhiteSpace(text)) JsonNode.Parse(text);
        // The on-disk list, with our rename put on top.
        var map = Merge(Parse(text), new Dictionary<string, FloSyncNameEntry>(StringComparer.OrdinalIgnoreCase)
        {
            [id] = new FloSyncNameEntry(clean, changedBy.Length > 128 ? changedBy[..128] : changedBy, nowUtc.ToUniversalTime()),
        });
        var next = file + ".tmp";
        // Writing to .tmp and then moving means a reader sees the old file or the new one, never a
        // half-written one.
        File.WriteAllText(next, Serialize(map));
        File.Move(next, file, overwrite: true);
    }

    /// <summary>Writes the list into a site's own folder.</summary>
    public static void Set(FloSyncSite site, string deviceId, string name, string changedBy, DateTime nowUtc)
    {
        var file = FileFor(site);
        // Only this PC's own site may be written, even when the names file can be found.
        if (file is null || site.Kind != FloSyncSiteKind.Desktop)
            throw new InvalidOperationException("this site cannot change names");
        Set(Path.GetDirectoryName(file)!, deviceId, name, changedBy, nowUtc);
    }
}
