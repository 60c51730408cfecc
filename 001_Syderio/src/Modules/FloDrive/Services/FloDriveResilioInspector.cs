/*
 * Reports whether Resilio Sync is installed and running on this machine, as a status with two
 * flags, a title, a message and the executable path. Inspect combines FindInstallPath, which
 * checks candidate paths from default install folders and uninstall registry entries and returns
 * the first existing executable, with IsRunning, which scans every process by name. The path is an
 * empty string whenever no executable was found.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Syderio.Modules.FloDrive.Services;

public static class FloDriveResilioInspector
{
    public static FloDriveResilioStatus Inspect()
    {
        var installPath = FindInstallPath();
        // Installed means only that a candidate resolved to an existing file, since
        // FindInstallPath returns "" otherwise.
        var installed = !string.IsNullOrWhiteSpace(installPath);
        var running = IsRunning();

        // Each of the four flag combinations maps to one status, and only the installed cases
        // carry a path.
        if (installed && running)
            return new FloDriveResilioStatus(true, true, "Detected and running",
                "FloDrive will reuse this Resilio install for testing. It will not reinstall Resilio or remove existing synced folders.",
                installPath);

        if (installed)
            return new FloDriveResilioStatus(true, false, "Detected but not running",
                "Resilio appears to be installed. Start it before the live placeholder/sync proof.",
                installPath);

        if (running)
            return new FloDriveResilioStatus(false, true, "Running, install path unknown",
                "A Resilio process is running, but FloDrive could not resolve the installed executable path.",
                "");

        return new FloDriveResilioStatus(false, false, "Not detected",
            "This machine is not ready for the Resilio proof. Later installer work must skip existing installs and preserve existing data.",
            "");
    }

    static bool IsRunning()
    {
        Process[] all;
        // When the process list cannot be read, Resilio is reported as not running instead of
        // failing.
        try { all = Process.GetProcesses(); }
        catch { return false; }

        bool running = false;
        // The loop does not stop at the first match, so every Process in the array is disposed; a
        // ProcessName that throws, such as for an exited process, is skipped.
        foreach (var p in all)
        {
            try
            {
                if (IsResilioProcessName(p.ProcessName))
                    running = true;
            }
            catch { }
            finally { p.Dispose(); }
        }

        return running;
    }

    // Any process whose name contains "Resilio", "rslsync" or the older "btsync".
    internal static bool IsResilioProcessName(string processName)
    {
        // Null, empty or whitespace names never match.
        if (string.IsNullOrWhiteSpace(processName)) return false;
        return processName.Contains("Resilio", StringComparison.OrdinalIgnoreCase)
            || processName.Contains("rslsync", StringComparison.OrdinalIgnoreCase)
            || processName.Contains("btsync", StringComparison.OrdinalIgnoreCase);
    }

    static string FindInstallPath()
    {
        var candidates = new List<string>();

        // Default folders are added before registry entries, so they win when several candidates
        // exist.
        AddIfSet(candidates, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Resilio Sync", "Resilio Sync.exe");
        AddIfSet(candidates, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Resilio Sync", "Resilio Sync.exe");
        AddIfSet(candidates, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Resilio Sync", "Resilio Sync.exe");
        candidates.AddRange(ReadUninstallInstallLocations(Registry.CurrentUser));
        candidates.AddRange(ReadUninstallInstallLocations(Registry.LocalMachine));

        // Case is ignored, so a path from two sources is checked once, and the first in list order
        // wins.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A registry value with invalid path characters can make these calls throw, and that
            // candidate is then skipped.
            try
            {
                // A candidate may be a file (a DisplayIcon value) or a folder (an InstallLocation
                // value); for a folder "C:\X", "C:\X\Resilio Sync.exe" is tried next.
                if (File.Exists(candidate))
                    return candidate;

                var exe = Path.Combine(candidate, "Resilio Sync.exe");
                if (File.Exists(exe))
                    return exe;
            }
            catch { }
        }

        return "";
    }

    static void AddIfSet(List<string> candidates, string basePath, params string[] parts)
    {
        if (string.IsNullOrWhiteSpace(basePath))
            return;

        // The base and parts are joined in order, e.g. "C:\Program Files", "Resilio Sync",
        // "Resilio Sync.exe" become "C:\Program Files\Resilio Sync\Resilio Sync.exe".
        candidates.Add(Path.Combine(new[] { basePath }.Concat(parts).ToArray()));
    }

    static IEnumerable<string> ReadUninstallInstallLocations(RegistryKey root)
    {
        using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
        if (uninstall is null)
            yield break;

        foreach (var name in uninstall.GetSubKeyNames())
        {
            using var subKey = uninstall.OpenSubKey(name);
            // A subkey that cannot be opened gives null, reads as an empty name and is skipped.
            var displayName = subKey?.GetValue("DisplayName") as string ?? "";
            if (!displayName.Contains("Resilio Sync", StringComparison.OrdinalIgnoreCase))
                continue;

            var installLocation = subKey?.GetValue("InstallLocation") as string ?? "";
            if (!string.IsNullOrWhiteSpace(installLocation))
            {
                yield return installLocation;
            }

            var displayIcon = subKey?.GetValue("DisplayIcon") as string ?? "";
            // Surrounding quotes are removed so the value can be tested as a path.
            if (!string.IsNullOrWhiteSpace(displayIcon))
                yield return displayIcon.Trim('"');
        }
    }
}
