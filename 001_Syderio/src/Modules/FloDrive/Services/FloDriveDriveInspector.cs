/*
 * Classifies one drive letter for mapping and returns a FloDriveDriveStatus. Out-of-range input
 * reports the current company drive as available. Otherwise a Flo mapping is checked first, then
 * whether the letter is absent, and anything else counts as in use, with any exception turned into
 * a failed check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Services;

public static class FloDriveDriveInspector
{
    /// <summary>
    /// Letters D through Z, so A, B and C are never offered.
    /// </summary>
    public static IReadOnlyList<char> CandidateLetters { get; } = "DEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();

    public static FloDriveDriveStatus Inspect(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        // Checked after uppercasing, so 'e' passes as 'E' while '5' falls back.
        if (letter < 'A' || letter > 'Z')
        {
            return new FloDriveDriveStatus(CompanyDrive.Current.Letter, true, "Available", "No valid drive letter selected.", CompanyDrive.Current.RootWithSlash);
        }

        var root = $"{letter}:\\";
        try
        {
            var drive = System.IO.DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase));
            // Runs before the free check, so a letter already mapped to Flo counts as available.
            if (FloDriveDriveMapper.IsFloNetworkDrive(letter))
            {
                return new FloDriveDriveStatus(letter, true, "Flo drive", $"{letter}: is already mapped to Flo on this machine.", root);
            }
            if (drive is null && !Directory.Exists(root))
            {
                return new FloDriveDriveStatus(letter, true, "Available", $"{letter}: is free on this machine.", root);
            }

            var label = "";
            // A null drive here means only the root directory exists, which is reported as
            // Mounted.
            var driveType = drive?.DriveType.ToString() ?? "Mounted";
            try
            {
                if (drive?.IsReady == true)
                {
                    label = drive.VolumeLabel;
                }
            }
            catch
            {
                label = "";
            }

            var detail = string.IsNullOrWhiteSpace(label)
                ? $"{letter}: is already used ({driveType})."
                : $"{letter}: is already used by {label} ({driveType}).";
            return new FloDriveDriveStatus(letter, false, "In use", detail, root);
        }
        catch (Exception ex)
        {
            return new FloDriveDriveStatus(letter, false, "Check failed", $"Could not inspect {letter}: {ex.Message}", root);
        }
    }
}
