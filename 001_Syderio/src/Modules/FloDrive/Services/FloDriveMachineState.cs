/*
 * Loads this machine's FloDrive drive settings from a fixed JSON path, returning null when the
 * file is absent, unreadable or invalid. Load reads the file and passes its text to ParseJson,
 * which fills defaults for missing fields and validates the letter and image path.
 */
using System;
using System.IO;
using System.Text.Json;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Machine-level FloDrive state read from <c>flodrive.json</c> under ProgramData.
/// Missing or unparseable means FloDrive isn't set up on this machine.
/// </summary>
public sealed record FloDriveMachineState(char Letter, string VhdPath, string Mode = "vhdx", string VolumeSerial = null)
{
    public bool IsVhdMode => string.Equals(Mode, "vhdx", StringComparison.OrdinalIgnoreCase);

    public static FloDriveMachineState Load()
    {
        try
        {
            var path = "C:\\ProgramData\\Syderio\\flodrive.json";
            if (!File.Exists(path)) return null;
            // ParseJson throws on malformed JSON or non-string values, and the catch below turns
            // that into a logged warning and null.
            return ParseJson(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"FloDrive machine state could not be read: {ex.Message}");
            return null;
        }
    }

    internal static FloDriveMachineState ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var letter = doc.RootElement.TryGetProperty("letter", out var l) ? l.GetString() ?? "Q" : "Q";
        var vhdPath = doc.RootElement.TryGetProperty("vhdPath", out var p) ? p.GetString() ?? "" : "";
        var mode = doc.RootElement.TryGetProperty("mode", out var m) ? m.GetString() ?? "vhdx" : "vhdx";
        var serial = doc.RootElement.TryGetProperty("volumeSerial", out var s) ? s.GetString() : null;
        // For example, "letter":"e" is upper-cased to 'E' before validation, while "qq" or a blank
        // vhdPath yields null.
        if (letter.Length != 1 || !CompanyDrive.IsValidLetter(char.ToUpperInvariant(letter[0])) || string.IsNullOrWhiteSpace(vhdPath))
            return null;
        return new FloDriveMachineState(char.ToUpperInvariant(letter[0]), vhdPath, mode, serial);
    }
}
