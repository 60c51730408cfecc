using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What someone switched the server's "show as FloDrive" setting to, who did it and when.
/// </summary>
public sealed record ServerDriveLabelSwitch(bool ShowAsFloDrive, string ChangedBy, DateTime ChangedUtc);

/// <summary>
/// The one little file the site folder carries for the server's
/// "show as FloDrive" switch: just true or false, last one wins.
/// A small JSON object.
/// </summary>
public static class ServerDriveLabelFile
{
    public const string FileName = "server-drive-label.json";

    public const string SwitchText = "Show the server's drive as FloDrive (renames the D: drive too)";

    public const string SwitchHint =
        "Windows shows the server's Q: with the name of its D: drive. When this is on, the " +
        "server renames its D: drive to FloDrive (D: then shows as FloDrive too) within about " +
        "5 minutes; when it is switched off again, the old name comes back. No files are touched.";

    public static string FileFor(FloSyncSite site) => FileForRegistry(site.RegistryFolder);

    /// <summary>
    /// The file sits in the site's folder itself, beside the Registry folder: the parent of
    /// the Registry folder.
    /// </summary>
    public static string? FileForRegistry(string registryFolder)
    {
        // Null when the folder is blank or not a known Registry folder, so callers must handle
        // having no file to read or write.
        if (string.IsNullOrWhiteSpace(registryFolder) || !FloSyncSite.IsKnownRegistryFolder(registryFolder))
            return null;
        // The trailing backslash is trimmed first, or GetDirectoryName would return the Registry
        // folder itself instead of its parent.
        var parent = Path.GetDirectoryName(registryFolder.TrimEnd('\\'));
        return parent is null ? null : Path.Combine(parent, FileName);
    }

    public static ServerDriveLabelSwitch? Read(string? file)
    {
        try
        {
            // A missing or unreadable file reads as null, which IsOn treats as off.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            return Parse(File.ReadAllText(file));
        }
        catch { return null; }
    }

    /// <summary>Null when the text is not a switch file.</summary>
    public static ServerDriveLabelSwitch? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj) return null;
            // Absent fields fall back to off and an empty name; a field of the wrong JSON type
            // throws and the whole file counts as not a switch file.
            var on = obj["showAsFloDrive"]?.GetValue<bool>() ?? false;
            var by = obj["changedBy"]?.GetValue<string>() ?? "";
            // A missing or unparsable time leaves DateTime.MinValue rather than failing the read.
            DateTime.TryParse(obj["changedUtc"]?.GetValue<string>(), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var utc);
            // The name is cut to 200 characters, so a 250-character name keeps its first 200.
            return new ServerDriveLabelSwitch(on, by.Length > 200 ? by[..200] : by,
                DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        }
        catch { return null; }
    }

    /// <summary>Is the label switch on right now? No file means off.</summary>
    public static bool IsOn(string? file) => Read(file)?.ShowAsFloDrive ?? false;

    public static void Write(string file, bool on, string by, DateTime nowUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a side file and then moving it over the real one means readers see either the
        // old or the new content, never a half-written file.
        var tempFile = file + ".tmp";
        File.WriteAllText(tempFile, new JsonObject
        {
            ["showAsFloDrive"] = on,
            ["changedBy"] = by,
            ["changedUtc"] = nowUtc.ToUniversalTime().ToString("o")
        }.ToJsonString());
        File.Move(tempFile, file, overwrite: true);
    }
}
