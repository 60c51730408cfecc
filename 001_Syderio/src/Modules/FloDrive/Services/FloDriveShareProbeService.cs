using System;
using System.Collections.Generic;
using Syderio.Modules.FloDrive.Services.QDriveLock;
using Microsoft.Win32;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// Whether the drive is shared to the network. A server machine always counts
    /// as shared; otherwise the registered shares are read and any share whose path
    /// is the drive's root counts. When the shares cannot be read, the drive is
    /// treated as shared.
    /// </summary>
    internal static class FloDriveShareProbe
    {
        // The registry key holding the Server service's shares.
        internal const string SharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";

        /// <summary>
        /// Fail-closed: when the shares cannot be read, the drive counts as shared.
        /// <paramref name="isServer"/> and <paramref name="sharePaths"/> are the
        /// test seams; the defaults read the real machine.
        /// </summary>
        internal static bool IsDriveShared(
            char letter,
            Func<bool>? isServer = null,
            Func<IEnumerable<string>>? sharePaths = null)
        {
            // Any exception from the server check or the share read lands in the catch and counts
            // as shared.
            try
            {
                // A null seam falls back to the real server check, so the server answer alone
                // settles the result.
                if ((isServer ?? (() => Syderio.Modules.FloDrive.Services.QDriveLock.QDriveLockSwitch.IsServerMachine(null))).Invoke())
                    return true;
                // The first share on the drive's root ends the scan; shares on subfolders of the
                // drive do not match here.
                foreach (var path in (sharePaths ?? ReadSharePaths).Invoke())
                    if (PathIsOnDrive(path, letter)) return true;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>Whether a share path addresses exactly the letter's own volume
        /// root: `Q:`, `Q:\` or `Q:/` (case-insensitive, UNC and other letters never match).</summary>
        internal static bool PathIsOnDrive(string? path, char letter)
        {
            var trimmed = (path ?? "").Trim();
            // Needs at least a letter and a colon; an empty or null path never matches.
            if (trimmed.Length < 2 || trimmed[1] != ':') return false;
            if (char.ToUpperInvariant(trimmed[0]) != char.ToUpperInvariant(letter)) return false;
            // Only the bare root matches: "Q:" and "Q:\" do, "Q:\Data" does not because it has a fourth
            // character, and "Q:" followed by any other character after the colon does
            // not either.
            return trimmed.Length == 2 || (trimmed.Length == 3 && (trimmed[2] == '\\' || trimmed[2] == '/'));
        }

        /// <summary>The `Path=` line of one Shares value's lines, or null when the
        /// value carries none.</summary>
        internal static string? PathOfShare(IEnumerable<string>? valueLines)
        {
            // Only the first Path= line counts; null lines in the value are skipped.
            if (valueLines == null) return null;
            foreach (var line in valueLines)
                if (line != null && line.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))
                    return line.Substring("Path=".Length).Trim();
            return null;
        }

        private static IEnumerable<string> ReadSharePaths()
        {
            var paths = new List<string>();
            // The 64-bit view is opened explicitly so a 32-bit process still reads the real Shares
            // key rather than a redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var shares = baseKey.OpenSubKey(SharesKey);
            if (shares == null) return paths; // no key = no shares at all
            foreach (var name in shares.GetValueNames())
                // REG_MULTI_SZ: one line per share property
                if (shares.GetValue(name) is string[] lines)
                    if (PathOfShare(lines) is { } path) paths.Add(path);
            return paths;
        }
    }

    /// <summary>Whether shrinking is worth it, the size gap in bytes and the reason.</summary>
    internal sealed record FloDriveShrinkDecision(bool Worth, long GapBytes, string Reason);
}
