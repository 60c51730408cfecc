using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>A computer marked to keep every file of every folder: who marked it and when.</summary>
public sealed record FloSyncKeepAllEntry(string DeviceId, string By, DateTime ChangedUtc);

/// <summary>
/// The company's marks of computers that keep every file (<c>keepall.json</c>, beside the folder
/// list). Only the writer of the list changes them.
/// </summary>
public static class FloSyncKeepAll
{
    public const string FileName = "keepall.json";

    private static readonly object WriteLock = new();

    public static string? FileFor(FloSyncSite site)
    {
        var list = FloSyncFolders.FileFor(site);
        return list == null ? null : Path.Combine(Path.GetDirectoryName(list)!, FileName);
    }

    /// <summary>Only an admin or the owner changes the marks.</summary>
    public static bool CanChange(bool isOwner) => isOwner;

    public static bool IsMarked(IReadOnlyDictionary<string, FloSyncKeepAllEntry>? marks, string? deviceId) =>
        marks != null && !string.IsNullOrWhiteSpace(deviceId) && marks.ContainsKey(FloSyncAccess.NormalizeDevice(deviceId));

    /// <summary>The marks in the file; no file or one that cannot be read gives none.</summary>
    public static Dictionary<string, FloSyncKeepAllEntry> Read(string? file)
    {
        var marks = new Dictionary<string, FloSyncKeepAllEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return marks;
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o || o["devices"] is not JsonObject devices) return marks;
            foreach (var (key, node) in devices)
            {
                var id = FloSyncAccess.NormalizeDevice(key);
                if (!FloSyncRegistry.IsValidDeviceId(id) || node is not JsonObject e) continue;
                var by = e["by"]?.GetValue<string>() ?? "";
                DateTime.TryParse(e["changedUtc"]?.GetValue<string>(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at);
                marks[id] = new FloSyncKeepAllEntry(id, by, DateTime.SpecifyKind(at, DateTimeKind.Utc));
            }
        }
        catch { }
        return marks;
    }

    /// <summary>Marks or unmarks a computer in the site's file.</summary>
    public static void Set(FloSyncSite site, string deviceId, bool on, string by, DateTime nowUtc, bool isOwner)
    {
        var file = FileFor(site) ?? throw new InvalidOperationException("the company folder for the marks is not known");
        Set(Path.GetDirectoryName(file)!, deviceId, on, by, nowUtc, isOwner);
    }

    /// <summary>Marks or unmarks a computer in the file in <paramref name="folder"/>.</summary>
    public static void Set(string folder, string deviceId, bool on, string by, DateTime nowUtc, bool isOwner)
    {
        if (!CanChange(isOwner)) throw new UnauthorizedAccessException("Only an admin or the owner can make changes.");
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        if (!FloSyncRegistry.IsValidDeviceId(id)) throw new ArgumentException("not a device id", nameof(deviceId));
        lock (WriteLock)
        {
            var file = Path.Combine(folder, FileName);
            var marks = Read(file);
            if (on) marks[id] = new FloSyncKeepAllEntry(id, by ?? "", nowUtc.ToUniversalTime());
            else marks.Remove(id);
            var devices = new JsonObject();
            foreach (var m in marks.Values.OrderBy(m => m.DeviceId, StringComparer.Ordinal))
                devices[m.DeviceId] = new JsonObject
                {
                    ["by"] = m.By,
                    ["changedUtc"] = m.ChangedUtc.ToString("o", CultureInfo.InvariantCulture),
                };
            Directory.CreateDirectory(folder);
            File.WriteAllText(file + ".tmp", new JsonObject { ["version"] = 1, ["devices"] = devices }
                .ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Move(file + ".tmp", file, overwrite: true);
        }
    }
}
