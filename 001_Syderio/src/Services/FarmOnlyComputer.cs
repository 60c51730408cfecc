using System.Collections.Generic;

namespace Syderio.Services;

/// <summary>
/// Keeps an installed Syderio copy starting with Windows for this login. A Run entry is written
/// only when no Startup shortcut exists, and our own Run entry is removed once the shortcut is
/// there, because two entries would start two copies.
/// </summary>
public static class FarmOnlyComputer
{
    /// <summary>
    /// Per-user Run key under the current user's hive; only the value named RunValueName is ever
    /// written or removed here.
    /// </summary>
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string RunValueName = "Syderio";
    public const string StartupShortcutName = "Syderio.lnk";

    /// <summary>
    /// The farm-only login this computer last remembered, read from the settings table of the
    /// given database opened read-only. Returns null when there is none or it cannot be read.
    /// </summary>
    public static string? PeekRememberedUserId(string dbPath)
    {
        try
        {
            // A missing file returns null before opening, so a read-only open never reports a
            // fresh database as an error.
            if (string.IsNullOrWhiteSpace(dbPath) || !System.IO.File.Exists(dbPath)) return null;
            // Read-only mode and no pooling keep this peek from creating the file or holding it
            // open after the using block ends.
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(
                new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = dbPath,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                    Pooling = false
                }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM Settings WHERE Key = @key";
            // The key must match FarmOnlyPolicy.RememberedUserIdSetting; the two are separate
            // literals and have to change together.
            command.Parameters.AddWithValue("@key", "FarmOnly.UserId");
            // A non-string, blank or absent value all read as no remembered login; a stored value
            // comes back trimmed.
            return command.ExecuteScalar() is string stored && !string.IsNullOrWhiteSpace(stored)
                ? stored.Trim() : null;
        }
        catch (System.Exception ex)
        {
            // Any read failure, such as a missing Settings table or a locked file, is logged and
            // treated as no remembered login rather than stopping start-up.
            Syderio.Helpers.Logger.Warn($"[FarmOnly] could not read the remembered farm-only login: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The command a Windows start-up entry should run: the program's own copy, with quotes around
    /// the path in case the user folder has a space in it.
    /// </summary>
    public static string RunCommand(string exePath) => "\"" + exePath.Trim() + "\"";

    /// <summary>True for a copy that lives under one of the Program Files folders, so a portable
    /// copy elsewhere is never given a start-up entry.</summary>
    public static bool IsInstalledCopy(string? exePath, IEnumerable<string?> programFilesRoots)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        string full;
        // GetFullPath resolves relative segments, so a path like "C:\Program Files\..\Other\x.exe"
        // is compared in its resolved form; an invalid path counts as not installed.
        try { full = System.IO.Path.GetFullPath(exePath); }
        catch { return false; }
        foreach (var root in programFilesRoots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            // Appending a separator stops a sibling folder from matching by prefix: "C:\Program
            // Files Extra\x.exe" does not start with "C:\Program Files\".
            var rooted = root.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            if (full.StartsWith(rooted, System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Decides what the start-up check should do with the Run entry: one Syderio per login, and at
    /// most one start-up entry for it. Pure, so it is easy to test.
    /// </summary>
    public static StartupRunAction DecideRunEntry(
        bool installedCopy, bool startupShortcutExists, string? existingRunValue, string? exePath)
    {
        // A portable copy never gets an action, whatever the shortcut or Run value say.
        if (!installedCopy) return StartupRunAction.None;
        // exePath is only used once the copy is known to be installed, which needs a non-blank
        // path, so RunCommand never sees null here.
        var runCommand = RunCommand(exePath!);
        // The comparison is trimmed and case-insensitive, so a stored value differing only in case
        // or surrounding spaces still counts as ours and is not rewritten.
        var equalsRunCommand = string.Equals(existingRunValue?.Trim(), runCommand, System.StringComparison.OrdinalIgnoreCase);
        if (startupShortcutExists)
        {
            // With the Startup shortcut present, our own Run entry would start a second copy;
            // take it out. An entry that is not ours is left alone.
            return equalsRunCommand ? StartupRunAction.Remove : StartupRunAction.None;
        }
        // With no shortcut, a missing or foreign Run value is overwritten with our command; a
        // matching one is left as it is.
        return equalsRunCommand ? StartupRunAction.None : StartupRunAction.Write;
    }

    public static void EnsureStartsWithWindows()
    {
        try
        {
            // An empty path from a null ProcessPath fails IsInstalledCopy, so nothing is written
            // for it.
            var exePath = System.Environment.ProcessPath ?? "";
            var installedCopy = IsInstalledCopy(exePath, new[]
            {
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86)
            });
            var startupDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);
            // A blank Startup folder path is treated as no shortcut rather than combined into a
            // relative path.
            var shortcutExists = !string.IsNullOrWhiteSpace(startupDir)
                                 && System.IO.File.Exists(System.IO.Path.Combine(startupDir, StartupShortcutName));
            // CreateSubKey opens the key writable and creates it if absent; the null-conditional
            // calls below cover a null key by doing nothing.
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            var existing = run?.GetValue(RunValueName) as string;
            switch (DecideRunEntry(installedCopy, shortcutExists, existing, exePath))
            {
                case StartupRunAction.Write:
                    run?.SetValue(RunValueName, RunCommand(exePath), Microsoft.Win32.RegistryValueKind.String);
                    Syderio.Helpers.Logger.Info("[FarmOnly] Syderio will start with Windows for this login (Run entry added).");
                    break;
                case StartupRunAction.Remove:
                    // throwOnMissingValue is false so a value removed between the read and this
                    // delete is not an error.
                    run?.DeleteValue(RunValueName, throwOnMissingValue: false);
                    Syderio.Helpers.Logger.Info("[FarmOnly] the Startup shortcut is present, so the extra Run entry was removed.");
                    break;
                default:
                    Syderio.Helpers.Logger.Info(installedCopy
                        ? "[FarmOnly] Syderio already starts with Windows for this login."
                        : "[FarmOnly] not an installed copy, so start with Windows was left alone.");
                    break;
            }
        }
        catch (System.Exception ex)
        {
            // Start-up registration is best effort; a registry or path failure is logged and never
            // stops the app.
            Syderio.Helpers.Logger.Warn($"[FarmOnly] could not check start with Windows: {ex.Message}");
        }
    }
}
