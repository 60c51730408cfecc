using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A folder whose removal is still in progress. The paper slip exists so the same removal can be
/// finished again after a restart.
/// </summary>
/// <param name="FolderId">The folder's Syncthing id, used as the resume key.</param>
/// <param name="RelativePath">The folder's location as a relative path when the removal was routed.</param>
/// <param name="CleanDirs">The directories recorded for cleaning, each inside <paramref name="RelativePath"/>;
/// null when none were recorded.</param>
/// <param name="Fingerprint">The resume fingerprint of the removal, or null when none was recorded.</param>
public sealed record PendingWipe(
    string FolderId,
    string RelativePath,
    IReadOnlyList<string> Keep,
    DateTime CreatedUtc,
    DateTime? UnsharedUtc = null,
    /// <summary>The devices recorded for this removal.</summary>
    IReadOnlyList<string>? Devices = null,
    /// <summary>The Syncthing event sequence recorded for this removal.</summary>
    long? Sequence = null,
    /// <summary>Persisted so a resume repeats the same choice.</summary>
    bool Recycle = false,
    /// <summary>Persisted so a resume repeats the same choice.</summary>
    bool Clean = false,
    /// <summary>The directories recorded for cleaning.</summary>
    IReadOnlyList<string>? CleanDirs = null,
    /// <summary>The resume fingerprint — see the parameter.</summary>
    string? Fingerprint = null);

/// <summary>
/// The paper slip itself: one small JSON file, rewritten whole on every change. A malformed
/// entry is skipped; when the file itself is unreadable it says so through <see cref="Corrupt"/>,
/// so the caller can stop instead of resuming nothing forever.
/// </summary>
public sealed class WipePendingStore(string? file)
{
    /// <summary>
    /// Loads every readable entry, skipping malformed ones silently.
    /// </summary>
    /// <param name="folders">
    /// Optional: when the live inventory is known, every path is normalized against it.
    /// </param>
    public List<PendingWipe> Load(IEnumerable<FloSyncFolder>? folders = null)
    {
        // Reset on every load, so an earlier unreadable file does not keep the store marked
        // corrupt after it has been fixed or removed.
        Corrupt = false;
        List<PendingWipe> items = [];
        List<FloSyncFolder>? inventory = folders?.ToList();
        try
        {
            // A missing file or no file path means nothing is in progress, which is not the same
            // as corrupt: the list comes back empty with Corrupt left false.
            if (file == null || !File.Exists(file)) return items;
            // A file that parses but has no "items" array at its root is treated as unreadable, so
            // the caller stops instead of resuming nothing.
            if ((JsonNode.Parse(File.ReadAllText(file)) as JsonObject)?["items"] is not JsonArray list)
            { Corrupt = true; return items; }
            foreach (JsonObject node in list.OfType<JsonObject>())
            {
                string id = node["id"]?.GetValue<string>() ?? "";
                string? path = FloSyncFolders.NormalizeRelativePath(node["path"]?.GetValue<string>(), out _, inventory);
                // An entry with a bad id or a path that does not normalize is dropped whole; the
                // other entries still load.
                if (FloSyncFolders.ValidateId(id) != null || path == null)
                    continue;
                List<string> keep = [];
                // Keep and clean entries must lie strictly inside the folder's own path. An entry
                // equal to the path or outside it is dropped, so a resume never acts beyond the
                // folder.
                foreach (JsonNode? entry in node["keep"] as JsonArray ?? [])
                    if (FloSyncFolders.NormalizeRelativePath(entry?.GetValue<string>(), out _, inventory) is { } item
                        && FloSyncAccess.StrictlyInside(path, item)) keep.Add(item);
                // Times are read as UTC even when they carry no offset. A missing or unparsable
                // creation time falls back to now, which restarts any age the caller measures from
                // it.
                DateTime created = DateTime.TryParse(node["createdUtc"]?.GetValue<string>(),
                    null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out DateTime parsed) ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : DateTime.UtcNow;
                DateTime? unshared = DateTime.TryParse(node["unsharedUtc"]?.GetValue<string>(),
                    null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out DateTime dated) ? DateTime.SpecifyKind(dated, DateTimeKind.Utc) : null;
                // Empty or null device ids are dropped. A missing "devices" array gives null
                // rather than an empty list.
                List<string>? devices = (node["devices"] as JsonArray)?.Select(d => d?.GetValue<string>() ?? "")
                    .Where(d => d.Length > 0).ToList();
                // A value of the wrong JSON type reads as absent, so a hand-edited flag such as
                // "recycle": "yes" counts as false.
                long? sequence = node["sequence"] is JsonValue seq && seq.TryGetValue(out long number) ? number : null;
                bool recycle = node["recycle"] is JsonValue rc && rc.TryGetValue(out bool kept) && kept;
                bool clean = node["clean"] is JsonValue cl && cl.TryGetValue(out bool c) && c;
                List<string> cleanDirs = [];
                foreach (JsonNode? dir in node["cleanDirs"] as JsonArray ?? [])
                    if (FloSyncFolders.NormalizeRelativePath(dir?.GetValue<string>(), out _, inventory) is { } name
                        && FloSyncAccess.StrictlyInside(path, name)) cleanDirs.Add(name);
                string? fingerprint = node["fingerprint"] is JsonValue fp && fp.TryGetValue(out string? fpText) && !string.IsNullOrEmpty(fpText) ? fpText : null;
                // An empty clean list is stored as null, so a saved and reloaded record compares
                // the same as one that never had clean dirs.
                items.Add(new PendingWipe(id, path, keep, created, unshared, devices, sequence, recycle, clean,
                    cleanDirs.Count > 0 ? cleanDirs : null, fingerprint));
            }
        }
        catch { Corrupt = true; items.Clear(); }
        return items;
    }

    public bool Corrupt { get; private set; }

    /// <summary>Replaces the whole file with <paramref name="items"/>. Throws when there is no file.</summary>
    public void Save(IReadOnlyList<PendingWipe> items)
    {
        // Failing here keeps a store with no file from silently forgetting removals that are still
        // running.
        if (file == null) throw new InvalidOperationException("nowhere to save the wipes in progress");
        string? directory = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        JsonArray list = [];
        foreach (PendingWipe item in items)
        {
            JsonArray keep = [];
            foreach (string entry in item.Keep) keep.Add(entry);
            JsonArray dead = [];
            // A null Devices list is written as an empty array, so a reload gives an empty list
            // rather than null.
            foreach (string id in item.Devices ?? [])
                dead.Add(id);
            JsonObject node = new()
            {
                ["id"] = item.FolderId,
                ["path"] = item.RelativePath,
                ["keep"] = keep,
                ["createdUtc"] = item.CreatedUtc.ToUniversalTime().ToString("o"),
                ["unsharedUtc"] = item.UnsharedUtc?.ToUniversalTime().ToString("o"),
                ["devices"] = dead,
                ["sequence"] = item.Sequence,
            };
            // The false flags and absent optional fields are left out, and Load reads a missing
            // key as the default, so leaving them out changes nothing on reload.
            if (item.Recycle) node["recycle"] = true;
            if (item.Clean) node["clean"] = true;
            if (item.Fingerprint != null) node["fingerprint"] = item.Fingerprint;
            if (item.CleanDirs is { Count: > 0 })
            {
                JsonArray dirs = [];
                foreach (string d in item.CleanDirs) dirs.Add(d);
                node["cleanDirs"] = dirs;
            }
            list.Add(node);
        }
        JsonObject root = new() { ["version"] = 1, ["items"] = list };
        string text = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The file is written to a temporary file and then moved over the old one, so a crash
        // mid-write leaves either the old file or the new one, never a half-written file that Load
        // would report as corrupt.
        string temp = file + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, file, true);
    }
}
