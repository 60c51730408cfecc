using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The marker in the machine folder saying FloSync's state lives per computer: which device,
/// moved from which Windows user, shown for which user, when and how.
/// </summary>
public sealed record FloSyncComputerMarker(
    string DeviceId,
    string FromWindowsUser,
    string CardUser,
    DateTime MovedUtc,
    string How,
    string? FromFolder = null)
{
    public const string FileName = "computer.json";
    /// <summary>
    /// The pending marker is read only when the main marker is missing; see
    /// FloSyncMachineState.Resolve.
    /// </summary>
    public const string PendingFileName = "computer.json.pending";
    public const string HowMoved = "moved";
    public const string HowFresh = "fresh";

    /// <summary>The marker as indented JSON, UTC ISO time.</summary>
    public string ToJson()
    {
        // Null strings are written as "" and a null How as "fresh", so Parse always finds a
        // non-empty "how".
        var o = new JsonObject
        {
            ["deviceId"] = DeviceId ?? "",
            ["fromWindowsUser"] = FromWindowsUser ?? "",
            ["cardUser"] = CardUser ?? "",
            ["movedUtc"] = MovedUtc.ToUniversalTime().ToString("o"),
            ["how"] = How ?? HowFresh,
            ["fromFolder"] = FromFolder,
        };
        // Times are written as UTC round-trip ("o") strings.
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Parse one marker, or null when empty, unusable, or without a "how".</summary>
    public static FloSyncComputerMarker? Parse(string? json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject o) return null;
            // A marker without a "how" is treated as no marker at all, which sends Resolve down
            // its no-marker paths.
            var how = o["how"]?.GetValue<string>()?.Trim() ?? "";
            if (how.Length == 0) return null;
            // An unparseable or missing time leaves moved at DateTime.MinValue rather than
            // rejecting the marker.
            DateTime.TryParse(o["movedUtc"]?.GetValue<string>(), null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var moved);
            return new FloSyncComputerMarker(
                (o["deviceId"]?.GetValue<string>() ?? "").Trim().ToUpperInvariant(),
                (o["fromWindowsUser"]?.GetValue<string>() ?? "").Trim(),
                (o["cardUser"]?.GetValue<string>() ?? "").Trim(),
                DateTime.SpecifyKind(moved, DateTimeKind.Utc),
                how,
                o["fromFolder"]?.GetValue<string>());
        }
        catch { return null; }
    }

    /// <summary>Read the marker file, or null when missing or unreadable.</summary>
    public static FloSyncComputerMarker? Read(string file)
    {
        // An unreadable file and a missing one both give null, so callers cannot tell them apart.
        try { return File.Exists(file) ? Parse(File.ReadAllText(file)) : null; }
        catch { return null; }
    }

    /// <summary>Write the marker through a temporary file, replacing any old one.</summary>
    public void Write(string file)
    {
        // Writing to a .tmp file and then moving it over the target means a reader sees the old or
        // the new marker, never a half-written one.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, ToJson());
        File.Move(tmp, file, true);
    }
}
