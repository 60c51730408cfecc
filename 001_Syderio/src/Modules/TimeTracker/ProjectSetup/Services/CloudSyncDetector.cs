using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Services
{
    /// <summary>
    /// Finds out whether a path lives inside a cloud-synced (cloud files) folder, and which one.
    /// </summary>
    public static class CloudSyncDetector
    {
        /// <summary>The cloud-synced folder the given path lives inside, or
        /// <see cref="CloudProvider.None"/>.</summary>
        public static CloudProvider Detect(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return CloudProvider.None;

            string full;
            // GetFullPath throws on malformed input; an unresolvable path is treated as not
            // cloud-backed.
            try { full = Path.GetFullPath(path).TrimEnd('\\'); }
            catch { return CloudProvider.None; }

            // Matching is case-insensitive because Windows paths are; the checks run in order, so
            // a path matching Google Drive names is never reported as Dropbox or OneDrive.
            var lower = full.ToLowerInvariant();

            // Google Drive for desktop's mounted folders ("My Drive\...", "Shared drives\...").
            if (lower.Contains("\\my drive") || lower.Contains("\\shared drives") || lower.Contains("\\google drive"))
                return CloudProvider.GoogleDrive;

            // The trailing separator or end-of-path check keeps a folder such as "dropbox-old"
            // from matching.
            if (lower.Contains("\\dropbox\\") || lower.EndsWith("\\dropbox"))
                return CloudProvider.Dropbox;

            // OneDrive: check the real, registered roots first, then fall back to the name.
            foreach (var root in OneDriveRoots())
            {
                // Registered roots catch OneDrive folders whose name lacks "onedrive", such as a
                // renamed business folder.
                if (IsUnder(full, root)) return CloudProvider.OneDrive;
            }
            // Name fallback for when no root is registered; it also matches any folder whose name
            // merely starts with "onedrive".
            if (lower.Contains("\\onedrive")) return CloudProvider.OneDrive;

            return CloudProvider.None;
        }

        private static IEnumerable<string> OneDriveRoots()
        {
            string? env;
            foreach (var name in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
            {
                env = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrWhiteSpace(env)) yield return env.TrimEnd('\\');
            }

            // A missing or unreadable Accounts key just ends the enumeration after the environment
            // roots.
            using var accounts = SafeOpenSubKey(Registry.CurrentUser, @"Software\Microsoft\OneDrive\Accounts");
            if (accounts is null) yield break;

            foreach (var name in accounts.GetSubKeyNames())
            {
                string? folder = null;
                try
                {
                    using var account = accounts.OpenSubKey(name);
                    folder = account?.GetValue("UserFolder") as string;
                }
                catch { }
                if (!string.IsNullOrWhiteSpace(folder)) yield return folder.TrimEnd('\\');
            }
        }

        private static RegistryKey? SafeOpenSubKey(RegistryKey key, string path)
        {
            try { return key.OpenSubKey(path); }
            catch { return null; }
        }

        private static bool IsUnder(string path, string? root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            var p = path.TrimEnd('\\');
            var r = root.TrimEnd('\\');
            // Appending the separator stops "C:\OneDrive2" from counting as under "C:\OneDrive".
            return p.Equals(r, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Human-readable name for a provider, for user-facing messages.</summary>
        public static string DisplayName(CloudProvider p) => p switch
        {
            CloudProvider.OneDrive => "OneDrive",
            CloudProvider.GoogleDrive => "Google Drive",
            CloudProvider.Dropbox => "Dropbox",
            _ => "the cloud",
        };

        /// <summary>
        /// Whether Flo can mark the provider's files as always-on-device with a single OS
        /// command. True for OneDrive / Dropbox; false for Google Drive and for anything
        /// not cloud-backed.
        /// </summary>
        public static bool CanAutoKeepOnDevice(CloudProvider p) =>
            p == CloudProvider.OneDrive || p == CloudProvider.Dropbox;

        /// <summary>
        /// Mark the whole project as always-on-device, recursively. Best-effort and
        /// synchronous: waits up to 15 s then carries on. Never throws — a pin failure
        /// must not fail project creation.
        /// </summary>
        public static bool TryKeepOnDevice(string folder, CloudProvider provider)
        {
            if (!CanAutoKeepOnDevice(provider)) return false;
            // A missing folder returns false before any process starts.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;

            try
            {
                // +P = pin, -U = clear the "unpinned" marker, /S = recurse, /D = apply the
                // pin to directories themselves too.
                var psi = new ProcessStartInfo("attrib", "+P -U \"" + folder.TrimEnd('\\') + "\" /S /D")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using var p = Process.Start(psi);
                // The exit code is not inspected and a timeout is not treated as failure, so true
                // only means attrib was launched.
                p?.WaitForExit(15_000);
                return true;
            }
            catch { return false; }
        }
    }
}
