using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The shared status folder of one folder's move: every computer's status card
/// (<c>status-MACHINE__USER.json</c>) and the owner's finish mark (<c>finished.json</c>).
/// </summary>
public static class TakeoverStatusFiles
{
    public const string FolderName = "takeover";
    public const string Prefix = "status-";
    public const string Extension = ".json";
    public const string FinishedFileName = "finished.json";

    /// <summary>A card older than this is left out: its computer stopped reporting long ago.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(60);

    /// <summary>How often an unchanged card is written again, for a finished folder and a running one.</summary>
    public static readonly TimeSpan KeepAlive = TimeSpan.FromHours(6);
    public static readonly TimeSpan KeepAliveWhileRunning = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The status folder of a folder's move, beside the site's folder list, or null.</summary>
    public static string? FolderFor(FloSyncSite site, string folderId)
    {
        var list = FloSyncFolders.FileFor(site);
        if (list == null || FloSyncFolders.ValidateId(folderId) != null) return null;
        return Path.Combine(Path.GetDirectoryName(list)!, FolderName, folderId);
    }

    private static string Safe(string? x)
    {
        var bad = Path.GetInvalidFileNameChars();
        var s = string.Concat((x ?? "").Select(ch => bad.Contains(ch) || ch is '\\' or '/' or ':' ? '_' : ch)).Trim();
        return s.Length == 0 ? "_" : s;
    }

    /// <summary>The card's file name of one computer and user.</summary>
    public static string FileNameFor(string machine, string userLabel) => Prefix + Safe(machine) + "__" + Safe(userLabel) + Extension;

    /// <summary>True for the name of a computer's own file in a status folder.</summary>
    public static bool IsPerComputerFileName(string? name) =>
        !string.IsNullOrEmpty(name)
        && ((name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            || name.EndsWith(".kept.txt", StringComparison.OrdinalIgnoreCase));

    /// <summary>True for a computer's own file anywhere under a move's status folder.</summary>
    public static bool IsPerComputerFilePath(string? relativePath)
    {
        var parts = (relativePath ?? "").Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            && parts.Take(parts.Length - 1).Any(p => string.Equals(p, FolderName, StringComparison.OrdinalIgnoreCase))
            && IsPerComputerFileName(parts[^1]);
    }

    public static string Serialize(TakeoverStatusFile file) => JsonSerializer.Serialize(file, Json);

    public static TakeoverStatusFile? Parse(string json)
    {
        try
        {
            var f = JsonSerializer.Deserialize<TakeoverStatusFile>(json, Json);
            if (f == null || !FloSyncRegistry.IsValidDeviceId(FloSyncAccess.NormalizeDevice(f.DeviceId))) return null;
            return f with { Clashes = f.Clashes ?? Array.Empty<TakeoverClash>(), Problem = f.Problem ?? "", Reason = f.Reason ?? "" };
        }
        catch { return null; }
    }

    /// <summary>Writes this computer's card whole, through a temporary file.</summary>
    public static void WriteOwn(string folder, TakeoverStatusFile file)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileNameFor(file.Machine, file.UserName));
        File.WriteAllText(path + ".tmp", Serialize(file), new UTF8Encoding(false));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Removes this computer's card.</summary>
    public static void DeleteOwn(string? folder, string machine, string userLabel)
    {
        if (string.IsNullOrEmpty(folder)) return;
        var path = Path.Combine(folder, FileNameFor(machine, userLabel));
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>Every card that reads and is not older than <see cref="MaxAge"/>.</summary>
    public static List<TakeoverStatusFile> ReadAll(string folder, DateTime nowUtc)
    {
        var all = new List<TakeoverStatusFile>();
        try
        {
            if (!Directory.Exists(folder)) return all;
            foreach (var path in Directory.EnumerateFiles(folder, Prefix + "*" + Extension))
            {
                try
                {
                    var f = Parse(File.ReadAllText(path));
                    if (f != null && nowUtc - f.UpdatedUtc <= MaxAge) all.Add(f);
                }
                catch { }
            }
        }
        catch { }
        return all;
    }

    /// <summary>Removes every card of the folder; returns how many went.</summary>
    public static int DeleteAllStatusFiles(string folder)
    {
        var n = 0;
        if (!Directory.Exists(folder)) return 0;
        foreach (var path in Directory.EnumerateFiles(folder, Prefix + "*" + Extension))
        {
            try { File.Delete(path); n++; } catch { }
        }
        return n;
    }

    /// <summary>Whether the owner finished this move.</summary>
    public static bool IsFinished(string? folder)
    {
        try { return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, FinishedFileName)); }
        catch { return false; }
    }

    /// <summary>The owner's finish mark: who finished the move and when. Old copies are cleared unless the owner turns that off.</summary>
    public static void WriteFinished(string folder, string? by, DateTime nowUtc)
    {
        Directory.CreateDirectory(folder);
        var o = new JsonObject
        {
            ["by"] = by ?? "",
            ["finishedUtc"] = nowUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["clearOldCopies"] = true,
        };
        var path = Path.Combine(folder, FinishedFileName);
        File.WriteAllText(path + ".tmp", o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>The finish mark as read, or null.</summary>
    public static JsonObject? ReadFinished(string? folder)
    {
        try
        {
            if (string.IsNullOrEmpty(folder)) return null;
            var path = Path.Combine(folder, FinishedFileName);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch { return null; }
    }
}
