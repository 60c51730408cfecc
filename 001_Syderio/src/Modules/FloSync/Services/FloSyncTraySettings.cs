using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Everything the tray's right-click menu can remember.</summary>
public sealed class FloSyncTraySettings
{
    /// <summary>Show the logo in the notification area at all.</summary>
    public bool ShowIcon { get; set; } = true;
    /// <summary>Whether popups are shown at all: on by default, one switch above them all.</summary>
    public bool Popups { get; set; } = true;
    public bool OnDemand { get; set; }
    public bool KeepAllFiles { get; set; }
    /// <summary>When a disk-full balloon last appeared, UTC.</summary>
    public DateTime? DiskWarningShownUtc { get; set; }

    /// <summary>Always an ordinal dictionary; a null value is read as empty.</summary>
    public Dictionary<string, DateTime> ClearedLines
    {
        get => _clearedLines;
        // The copy makes keys compare ordinally even when the deserializer supplied a dictionary
        // with another comparer.
        set => _clearedLines = value == null
            ? new Dictionary<string, DateTime>(StringComparer.Ordinal)
            : new Dictionary<string, DateTime>(value, StringComparer.Ordinal);
    }

    private Dictionary<string, DateTime> _clearedLines = new(StringComparer.Ordinal);
}

/// <summary>Reads and writes the tray settings file.</summary>
public static class FloSyncTraySettingsStore
{
    public static string DefaultPath => Path.Combine(FloSyncStateRoot.Folder, "tray.json");

    public static FloSyncTraySettings Load(string? path = null)
    {
        try
        {
            var p = path ?? DefaultPath;
            // A missing, unreadable or malformed file, or a JSON null, gives defaults rather than
            // failing.
            return File.Exists(p)
                ? JsonSerializer.Deserialize<FloSyncTraySettings>(File.ReadAllText(p)) ?? new FloSyncTraySettings()
                : new FloSyncTraySettings();
        }
        catch
        {
            return new FloSyncTraySettings();
        }
    }

    /// <summary>Loads, changes and writes, all under one lock in this process.</summary>
    public static bool Update(Action<FloSyncTraySettings> change, string? path = null)
    {
        // Without the lock, two concurrent updates could each load the old file, and one change
        // would be lost on save.
        lock (UpdateLock)
        {
            var s = Load(path);
            change(s);
            return Save(s, path);
        }
    }

    /// <summary>Atomic: a temporary file beside the real thing, then moved over it.</summary>
    /// <remarks>True only once the new file is in place.</remarks>
    public static bool Save(FloSyncTraySettings s, string? path = null)
    {
        try
        {
            var p = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // A random suffix keeps concurrent writers, including other processes, from sharing
            // one temporary file.
            var tmp = p + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s));
            // Overwrite is allowed so the replacement works when the file already exists; readers
            // see either the old or the new file.
            File.Move(tmp, p, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The lock covers only this process; another process writing the same file is not serialised.
    /// </summary>
    private static readonly object UpdateLock = new();
}
