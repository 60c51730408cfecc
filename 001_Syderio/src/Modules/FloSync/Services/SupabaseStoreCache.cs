using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The last picture the cloud was seen to hold, on disk, one file per table and
/// tenant. A file is only rewritten when the rows changed, and it is written to a
/// temporary file first and then moved into place. Without a folder the cache
/// does nothing.
/// </summary>
public sealed class SupabaseStoreCache
{
    public const string FilePrefix = "flosync-cloud-";

    // A cache file larger than this is not read.
    private const long MaxFileBytes = 16 * 1024 * 1024;

    private readonly string? _folder;
    private readonly object _lock = new();
    // The rows last written or found on disk, per file, so an unchanged save
    // touches nothing.
    private readonly Dictionary<string, string> _lastText = new(StringComparer.Ordinal);

    public SupabaseStoreCache(string? folder)
    {
        // A blank folder becomes null, which turns every later call into a no-op.
        _folder = string.IsNullOrWhiteSpace(folder) ? null : folder;
    }

    /// <summary>A cache that keeps nothing.</summary>
    public static SupabaseStoreCache None { get; } = new(null);

    /// <summary>The cache folder under the site's access-state folder, or
    /// <c>null</c> when the site has none.</summary>
    public static string? FolderFor(FloSyncSite site)
    {
        if (!string.IsNullOrEmpty(site.AccessStateFolder))
            return Path.Combine(site.AccessStateFolder, "cloud-store");
        return null;
    }

    public string? Folder => _folder;

    public string? FileOf(string table, Guid tenant)
    {
        if (_folder != null)
            return Path.Combine(_folder, FilePrefix + Safe(table) + "-" + tenant.ToString("N") + ".json");
        return null;
    }

    // Lower-case letters, digits and underscores stay; anything else becomes '_'.
    private static string Safe(string table)
    {
        var sb = new StringBuilder();
        foreach (var c in table)
            sb.Append(c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' ? c : '_');
        return sb.ToString();
    }

    public void Save(string table, Guid tenant, JsonArray rows, DateTime readUtc)
    {
        var file = FileOf(table, tenant);
        if (file == null) return;
        try
        {
            var text = rows.ToJsonString();
            lock (_lock)
            {
                // The in-memory check skips even the disk read when this process already wrote the
                // same text.
                if (_lastText.TryGetValue(file, out var last) && last == text) return;
                var stored = LoadUnlocked(file);
                // Compared as serialized text, so the same rows in a different order or key order
                // count as changed and are rewritten.
                if (stored is { } s && s.Rows.ToJsonString() == text)
                {
                    _lastText[file] = text;
                    return;
                }
                Directory.CreateDirectory(_folder!);
                var doc = new JsonObject
                {
                    ["table"] = table,
                    ["tenant"] = tenant.ToString(),
                    ["readUtc"] = readUtc.ToUniversalTime().ToString("o"),
                    ["rows"] = JsonNode.Parse(text),
                };
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = false }), new UTF8Encoding(false));
                // Writing to the .tmp file and then replacing in one move means a reader never
                // sees a half-written cache file.
                File.Move(tmp, file, true);
                _lastText[file] = text;
            }
        }
        catch { }
    }

    /// <summary>The rows last saved for the table and tenant, with the time they
    /// were read, or <c>null</c> when there is no usable file.</summary>
    public (JsonArray Rows, DateTime ReadUtc)? Load(string table, Guid tenant)
    {
        var file = FileOf(table, tenant);
        if (file == null) return null;
        lock (_lock)
        {
            return LoadUnlocked(file);
        }
    }

    private static (JsonArray Rows, DateTime ReadUtc)? LoadUnlocked(string file)
    {
        try
        {
            // A file over 16 MiB is treated as absent rather than read into memory.
            if (!File.Exists(file) || new FileInfo(file).Length > MaxFileBytes) return null;
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o || o["rows"] is not JsonArray rows) return null;
            // A missing or unreadable time gives DateTime.MinValue, so the rows load but look as
            // old as possible.
            var readUtc = DateTime.TryParse(o["readUtc"]?.GetValue<string>(), null,
                                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
                : DateTime.MinValue;
            // A clone is returned so a caller changing the rows cannot alter the parsed document.
            return ((JsonArray)rows.DeepClone(), readUtc);
        }
        catch { return null; }
    }
}
