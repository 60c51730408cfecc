using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// File shapes of one lifecycle area and the System root: the state file, the area
/// marker in General, the seen folder of synced declarations, and the owner switch.
/// Pure text and paths, no engines, nothing touched: settings outlive builds, so the
/// disk shape is exactly the part of the move that never gets rebuilt.
/// </summary>
public static class SyderioAreaFiles
{
    /// <summary>The owner switch sits with the state files in root\_areas, so settings
    /// reach the one folder that syncs.</summary>
    public const string SwitchFileName = "move-switch.json";
    public const string NativeMarkerName = "native.json";
    public const string SeenFolderName = "seen";
    public const string GeneralMarkerFolderName = "_moved";
    public const string MovedNoteName = "MOVED-TO-SYDERIO-SYSTEM.txt";

    public static string AreasFolder(string systemRoot) =>
        Path.Combine(systemRoot, "Company", "_areas");

    public static string StateFile(string systemRoot, SyderioArea a) =>
        Path.Combine(AreasFolder(systemRoot), SyderioSystemLayout.AreaName(a) + ".json");

    public static string SwitchFile(string systemRoot) => Path.Combine(AreasFolder(systemRoot), SwitchFileName);

    public static string NativeMarkerFile(string systemRoot) => Path.Combine(AreasFolder(systemRoot), NativeMarkerName);

    public static string SeenFolder(string systemRoot) => Path.Combine(AreasFolder(systemRoot), SeenFolderName);

    public static string SeenFile(string systemRoot, string deviceId) =>
        Path.Combine(SeenFolder(systemRoot), deviceId.Trim().ToUpperInvariant() + ".json");

    /// <summary>The one tiny file left in General for a moved area, so the method
    /// folder shows the hand-off. Never read back as truth: the System state file
    /// is truth.</summary>
    public static string GeneralMarker(string generalRoot, SyderioArea a) =>
        Path.Combine(generalRoot, GeneralMarkerFolderName, SyderioSystemLayout.AreaName(a) + ".json");

    /// <summary>State file text: area name, stage, moved, settled and archived times,
    /// by whom, and the manifest of moved files. Round-trips through Parse; version
    /// field for room to grow.</summary>
    public static string Serialize(SyderioAreaStatus s) =>
        new JsonObject
        {
            ["version"] = 1,
            ["area"] = SyderioSystemLayout.AreaName(s.Area),
            ["stage"] = s.Stage.ToString(),
            ["movedUtc"] = Iso(s.MovedUtc),
            ["settledUtc"] = Iso(s.SettledUtc),
            ["archivedUtc"] = Iso(s.ArchivedUtc),
            ["by"] = s.By,
            ["files"] = new JsonArray(s.Manifest.Select(f => (JsonNode)new JsonObject
            {
                ["path"] = f.Path,
                ["size"] = f.Size,
                ["sha256"] = f.Sha256
            }).ToArray())
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Null when the text is not this shape: callers treat that as "no state
    /// from here", never as an error.</summary>
    public static SyderioAreaStatus? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            if (!SyderioSystemLayout.TryParseArea(o["area"]?.GetValue<string>(), out var area)) return null;
            if (!Enum.TryParse(o["stage"]?.GetValue<string>(), true, out SyderioAreaStage stage)) return null;
            var files = new List<SyderioManifestFile>();
            if (o["files"] is JsonArray arr)
            {
                foreach (var item in arr.OfType<JsonObject>())
                {
                    var path = SyderioSystemLayout.CleanRelative(item["path"]?.GetValue<string>());
                    if (string.IsNullOrEmpty(path)) continue;
                    files.Add(new SyderioManifestFile(
                        path,
                        item["size"]?.GetValue<long>() ?? -1L,
                        item["sha256"]?.GetValue<string>() ?? ""));
                }
            }
            return new SyderioAreaStatus(area, stage,
                ParseIso(o["movedUtc"]), files,
                o["by"]?.GetValue<string>(),
                ParseIso(o["settledUtc"]),
                ParseIso(o["archivedUtc"]));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Reads one area's state from root\_areas, or NotMoved when the file is
    /// absent or not this shape. Never throws: readiness reporting must not die on a
    /// half-visible sync file.</summary>
    public static SyderioAreaStatus ReadState(string systemRoot, SyderioArea a)
    {
        try
        {
            var file = StateFile(systemRoot, a);
            if (!File.Exists(file)) return SyderioAreaStatus.NotMoved(a);
            var status = Parse(File.ReadAllText(file));
            return status != null && status.Area == a ? status : SyderioAreaStatus.NotMoved(a);
        }
        catch
        {
            return SyderioAreaStatus.NotMoved(a);
        }
    }

    /// <summary>Writes one area's state file, atomically: whole JSON or the old one.</summary>
    public static void WriteState(string systemRoot, SyderioAreaStatus s) =>
        WriteAtomic(StateFile(systemRoot, s.Area), Serialize(s));

    /// <summary>One settled area: Moved, with a settled stamp. A state without
    /// SettledUtc reads as settled only once archived, which implies settled.</summary>
    public static bool IsSettled(SyderioAreaStatus s) =>
        s != null && s.Stage == SyderioAreaStage.Moved && (s.SettledUtc.HasValue || s.ArchivedUtc.HasValue);

    /// <summary>How many areas of the move order are settled. Moved is not enough
    /// while the area carries no settled stamp.</summary>
    public static int SettledCount(IEnumerable<SyderioAreaStatus>? states)
    {
        if (states == null) return 0;
        var settled = states.Where(s => s != null).ToList();
        return SyderioSystemLayout.MoveOrder.Count(a =>
            settled.Any(s => s.Area == a && IsSettled(s)));
    }

    /// <summary>All area states in MoveOrder, from whatever the sync folder
    /// currently shows: missing and unreadable both count as NotMoved.</summary>
    public static IReadOnlyList<SyderioAreaStatus> ReadMoveOrderStates(string systemRoot) =>
        SyderioSystemLayout.MoveOrder.Select(a => ReadState(systemRoot, a)).ToList();

    /// <summary>True while General still carries its marker for this area.</summary>
    public static bool HasGeneralMarker(string generalRoot, SyderioArea a)
    {
        try
        {
            return File.Exists(GeneralMarker(generalRoot, a));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Writes General's marker of the area. Last write wins under live
    /// sync; the real state file is the one that matters.</summary>
    public static void WriteGeneralMarker(string generalRoot, SyderioAreaStatus s)
    {
        WriteAtomic(GeneralMarker(generalRoot, s.Area), new JsonObject
        {
            ["area"] = SyderioSystemLayout.AreaName(s.Area),
            ["movedUtc"] = Iso(s.MovedUtc),
            ["to"] = "Syderio System",
            ["note"] = "Syderio's own files of this area now live in the hidden Syderio System folder. This copy is an archive: do not edit it."
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static bool HasNativeMarker(string systemRoot)
    {
        try
        {
            return File.Exists(NativeMarkerFile(systemRoot));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Marks a company that started in the hidden folder and never had a
    /// *\General\SydeRio folder: there is nothing to stamp on General, or to retry.</summary>
    public static void WriteNativeMarker(string systemRoot, DateTime nowUtc)
    {
        WriteAtomic(NativeMarkerFile(systemRoot), new JsonObject
        {
            ["version"] = 1,
            ["native"] = true,
            ["markedUtc"] = Iso(nowUtc),
            ["note"] = "This company started in the hidden Syderio System folder and never had General\\SydeRio. Do not delete this file."
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The switch text.</summary>
    public static string Serialize(SyderioMoveSwitch s) =>
        new JsonObject
        {
            ["version"] = 1,
            ["enabled"] = s.Enabled,
            ["moveAnyway"] = s.MoveAnyway,
            ["archive"] = s.Archive,
            ["by"] = s.By,
            ["changedUtc"] = Iso(s.ChangedUtc)
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>OFF when the text is not this shape.</summary>
    public static SyderioMoveSwitch ParseSwitch(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return SyderioMoveSwitch.Off;
            return new SyderioMoveSwitch(
                o["enabled"]?.GetValue<bool>() ?? false,
                o["moveAnyway"]?.GetValue<bool>() ?? false,
                o["archive"]?.GetValue<bool>() ?? false,
                o["by"]?.GetValue<string>(),
                ParseIso(o["changedUtc"]));
        }
        catch
        {
            return SyderioMoveSwitch.Off;
        }
    }

    /// <summary>The owner switch, or OFF when there is none yet.</summary>
    public static SyderioMoveSwitch ReadSwitch(string systemRoot)
    {
        try
        {
            var file = SwitchFile(systemRoot);
            return File.Exists(file) ? ParseSwitch(File.ReadAllText(file)) : SyderioMoveSwitch.Off;
        }
        catch
        {
            return SyderioMoveSwitch.Off;
        }
    }

    /// <summary>Owner gate is the caller's job; this refuses non-owners and a missing
    /// root, and writes atomically.</summary>
    public static bool SaveSwitch(string systemRoot, SyderioMoveSwitch s, bool isOwner)
    {
        if (!isOwner) return false;
        try
        {
            if (!Directory.Exists(systemRoot)) return false;
            WriteAtomic(SwitchFile(systemRoot), Serialize(s));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The seen-declaration text: device id, version, embodiment per area and
    /// when written. Round-trips through ParseSeen.</summary>
    public static string Serialize(SyderioSeen s)
    {
        var areas = new JsonObject();
        foreach (var kv in s.Areas.OrderBy(x => x.Key)) areas[SyderioSystemLayout.AreaName(kv.Key)] = kv.Value.ToString();
        return new JsonObject
        {
            ["deviceId"] = s.DeviceId.ToUpperInvariant(),
            ["version"] = s.Version,
            ["updatedUtc"] = Iso(s.UpdatedUtc),
            ["areas"] = areas
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Null when the text is not this shape or has no device id: callers skip
    /// unreadable declarations like the files they are mid-write on.</summary>
    public static SyderioSeen? ParseSeen(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var id = o["deviceId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(id)) return null;
            var areas = new Dictionary<SyderioArea, SyderioAreaPlace>();
            if (o["areas"] is JsonObject areaObj)
            {
                foreach (var (key, node) in areaObj)
                {
                    if (!SyderioSystemLayout.TryParseArea(key, out var area)) continue;
                    if (!Enum.TryParse(node?.GetValue<string>(), true, out SyderioAreaPlace place)) continue;
                    areas[area] = place;
                }
            }
            return new SyderioSeen(id!.ToUpperInvariant(), o["version"]?.GetValue<string>(), areas,
                ParseIso(o["updatedUtc"]) ?? DateTime.MinValue);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Every decodable seen declaration, one per computer. Never throws.</summary>
    public static IReadOnlyList<SyderioSeen> ReadAllSeen(string systemRoot)
    {
        var list = new List<SyderioSeen>();
        try
        {
            var folder = SeenFolder(systemRoot);
            if (!Directory.Exists(folder)) return list;
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    var seen = ParseSeen(File.ReadAllText(file));
                    if (seen != null) list.Add(seen);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return list;
    }

    /// <summary>This computer's declaration. Skips the write when the embodiment is
    /// unchanged and recent, so a heartbeat does not churn the file; refreshes at
    /// least every six hours so the file never goes stale.
    /// Returns whether it wrote.</summary>
    public static bool WriteSeen(string systemRoot, SyderioSeen s)
    {
        try
        {
            var file = SeenFile(systemRoot, s.DeviceId);
            var body = Serialize(s with { UpdatedUtc = DateTime.MinValue });
            var current = File.Exists(file) ? File.ReadAllText(file) : null;
            if (current != null)
            {
                var existing = ParseSeen(current);
                if (existing != null
                    && Serialize(existing with { UpdatedUtc = DateTime.MinValue }) == body
                    && s.UpdatedUtc - existing.UpdatedUtc < TimeSpan.FromHours(6))
                {
                    return false;
                }
            }
            WriteAtomic(file, Serialize(s));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void WriteAtomic(string path, string text)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        DurableFile.WriteAllTextAtomic(path, text, new UTF8Encoding(false));
    }

    private static string? Iso(DateTime? d) =>
        d == null ? null : d.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    private static DateTime? ParseIso(JsonNode? n)
    {
        try
        {
            var text = n?.GetValue<string>();
            return text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? d
                : null;
        }
        catch
        {
            return null;
        }
    }
}
