using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

// The shared pause file, the one place where a pause lives. A file that cannot be read, or that was
// changed by hand into something else, reads as no pause.
public static class FloSyncPauseStore
{
    public const string FileName = "hold.json";

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syderio", "FloSync", FileName);

    // The pause the file holds right now, or null when there is no file, the file cannot be read, or it is
    // not one of ours. Never throws.
    public static FloSyncPause Read(string path)
    {
        // Any read fault, including a file locked mid-write by another machine, reads as no pause
        // rather than surfacing.
        try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    // The pause the file's text holds. Null on anything but a well-formed pair of times.
    public static FloSyncPause Parse(string text)
    {
        try
        {
            // Blank text and valid JSON that is not an object (an array, a bare number) both read
            // as no pause.
            if (string.IsNullOrWhiteSpace(text) || JsonNode.Parse(text) is not JsonObject o) return null;
            // Both times are required; a file with only one of them is treated as no pause at all.
            if (!TryTime(o["sinceUtc"], out var since) || !TryTime(o["untilUtc"], out var until)) return null;
            // A missing or non-string "by" becomes an empty string, so a pause is never dropped
            // for lack of a name.
            return new FloSyncPause(since.UtcDateTime, until.UtcDateTime,
                o["by"] is JsonValue v && v.TryGetValue(out string by) && by is not null ? by : "");
        }
        catch { return null; }
    }

    static bool TryTime(JsonNode n, out DateTimeOffset t)
    {
        t = default;
        // AssumeUniversal makes a time written without an offset count as UTC, so
        // "2024-01-01T10:00:00" is read as 10:00Z.
        return n is JsonValue v && v.TryGetValue(out string text) && text is not null
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t);
    }

    // Whole seconds, in UTC.
    public static string Serialize(FloSyncPause p) => new JsonObject
    {
        ["sinceUtc"] = FloSyncPauseRules.Whole(p.SinceUtc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture),
        ["untilUtc"] = FloSyncPauseRules.Whole(p.UntilUtc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture),
        ["by"] = p.By
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    // Writes this file and only this file, through a temporary file, and never throws.
    public static bool Write(string path, FloSyncPause p, out string error)
    {
        error = null;
        // A random eight-hex suffix keeps two writers on the same path from sharing one temporary
        // file.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            // The folder under common application data may not exist on first use; creating it is
            // a no-op when it does.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(temp, Serialize(p));
            // ONE rename, no delete first, so a reader never sees the file missing in between.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception e)
        {
            // Cleanup is best effort and must not replace the original error in the result.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            error = e.Message;
            return false;
        }
    }

    // Ending a pause is removing the file.
    public static bool Clear(string path, out string error)
    {
        error = null;
        // A file already gone counts as success, so ending a pause twice is harmless.
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch (Exception e) { error = e.Message; return false; }
    }
}
