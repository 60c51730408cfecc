using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// The read side of FloDrive's lock-file stuck-edit recovery: finds leftover
/// lock files (<c>.flock</c>) under the provided folders and lets the user
/// force-delete one. Only lock files that parse as FloDrive lock paths are
/// surfaced; anything else is skipped.
/// </summary>
public static class FloDriveForceUnlockScanner
{
    public sealed record StuckLockInfo(
        string FolderName,
        string LocalFolder,
        string DocumentName,
        string FlockPath,
        string OwnerDisplay,
        TimeSpan Age);

    /// <summary>
    /// Scans each provided (<paramref name="folders"/>) (folder name, local path)
    /// pair, including all subdirectories, for leftover lock files. Oldest
    /// first.
    /// </summary>
    public static List<StuckLockInfo> Scan(IEnumerable<(string FolderName, string LocalPath)> folders)
    {
        var results = new List<StuckLockInfo>();
        var now = DateTime.Now;

        foreach (var (folderName, localPath) in folders)
        {
            if (string.IsNullOrWhiteSpace(localPath) || !Directory.Exists(localPath)) continue;

            IEnumerable<string> flockFiles;
            try
            {
                // The pattern is broad and IsFlockFile narrows it; ToList forces enumeration
                // inside the try so access errors during the walk skip only this folder.
                flockFiles = Directory.EnumerateFiles(localPath, "*.flock*", SearchOption.AllDirectories)
                    .Where(FloDriveLockWorker.IsFlockFile)
                    .ToList();
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"[FloDriveLocks] force-unlock scan failed for {localPath}: {ex.Message}");
                continue;
            }

            foreach (var flockPath in flockFiles)
            {
                try
                {
                    if (!FloDriveLockWorker.TryParseFlockPath(flockPath, out var parsed)) continue;

                    DateTime modified;
                    // A file deleted or unreadable since enumeration falls back to now, so its age
                    // comes from the stamp alone.
                    try { modified = File.GetLastWriteTime(flockPath); }
                    catch { modified = now; }

                    // Age combines the stamp parsed from the name with the write time.
                    var age = FloDriveLockWorker.FlockEffectiveAge(parsed.Stamp, modified, now);

                    results.Add(new StuckLockInfo(
                        FolderName: folderName,
                        LocalFolder: localPath,
                        DocumentName: parsed.TargetName,
                        FlockPath: flockPath,
                        OwnerDisplay: FloDriveLockWorker.DisplayOwner(parsed.Owner),
                        Age: age));
                }
                catch (Exception ex)
                {
                    Syderio.Helpers.Logger.Warn($"[FloDriveLocks] force-unlock scan entry failed for {flockPath}: {ex.Message}");
                }
            }
        }

        // Oldest first, so the locks most likely stuck show at the top.
        return results.OrderByDescending(r => r.Age).ToList();
    }

    /// <summary>
    /// Deletes a single lock file. The caller is responsible for having
    /// confirmed this with the user — a failed delete (locked,
    /// permission-denied) is returned as an error string so the
    /// dialog can show what happened rather than swallowing it.
    /// </summary>
    public static bool TryForceUnlock(string flockPath, out string error)
    {
        error = null;
        try
        {
            // A file already gone counts as success, so a repeated or racing unlock does not
            // report an error.
            if (File.Exists(flockPath))
            {
                // Clear a read-only attribute first so the delete can succeed.
                var attrs = File.GetAttributes(flockPath);
                // File.Delete throws UnauthorizedAccessException on a read-only file.
                if (attrs.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(flockPath, attrs & ~FileAttributes.ReadOnly);

                File.Delete(flockPath);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Human-readable elapsed time: days, then hours, then whole minutes with a
    /// floor of "1 min"; zero or negative reads "just now".
    /// </summary>
    public static string FormatAge(TimeSpan age)
    {
        var inv = CultureInfo.InvariantCulture;
        // Negative ages can come from clock skew between machines.
        if (age <= TimeSpan.Zero) return "just now";
        // Example: 36 hours reads "1.5 days"; 90 seconds reads "2 min"; 20 seconds reads "1 min"
        // through the floor.
        return age.TotalDays >= 1 ? age.TotalDays.ToString("F1", inv) + " days"
            : age.TotalHours >= 1 ? age.TotalHours.ToString("F1", inv) + " hours"
            : Math.Max(1, age.TotalMinutes).ToString("F0", inv) + " min";
    }
}
