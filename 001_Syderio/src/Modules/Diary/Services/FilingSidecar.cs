/*
 * Keeps a per-folder JSON map of filing entries (basename, kind, number) and works out the next
 * free number for a kind. Writes go to a temporary file that then replaces the old one.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syderio.Modules.Diary.Services;

public static class FilingSidecar
{
    private const string FileName = ".syderio-filing.json";

    public sealed record Entry(string Basename, string Kind, int Number);

    public static async Task<Dictionary<string, Entry>> ReadAsync(string folder)
    {
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return new();
        try
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(json) ?? new();
        }
        catch
        {
            // An unreadable or corrupt file reads as an empty map instead of throwing.
            return new();
        }
    }

    public static async Task WriteAsync(string folder, Dictionary<string, Entry> data)
    {
        var path = Path.Combine(folder, FileName);
        var tmp  = path + ".tmp";
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(tmp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    public static int NextNumber(string folder, string prefix, Dictionary<string, Entry> sidecar)
    {
        int max = 0;
        foreach (var e in sidecar.Values)
            if (e.Kind == prefix && e.Number > max) max = e.Number;
        // When the map holds any entry of this kind, its highest number wins and the folder is not
        // scanned; kinds 3 and 7 give 8. Kind is matched case-sensitively here.
        if (max > 0) return max + 1;

        if (Directory.Exists(folder))
        {
            // The file scan ignores case and needs a word boundary after the digits: with prefix
            // "RFI", "rfi12 site.pdf" counts as 12, but "RFI12a.pdf" does not match.
            var pattern = new Regex(@"^" + Regex.Escape(prefix) + @"(\d+)\b", RegexOptions.IgnoreCase);
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                var m = pattern.Match(name);
                if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > max) max = n;
            }
        }
        // With no matching entry or file, numbering starts at 1.
        return max + 1;
    }
}
