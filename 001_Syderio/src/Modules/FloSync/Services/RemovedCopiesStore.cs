using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The answer for one file put aside: where it came from, how it went, and where it went or why not.</summary>
public sealed record BinPut(string Path, BinPutState State, string Message);

/// <summary>
/// Syderio's Removed copies: a holding place where files taken out of a folder are moved instead
/// of being deleted, one folder per day (<c>yyyy-MM-dd\group\path</c>), kept for
/// <see cref="KeepDays"/> days.
/// </summary>
public sealed class RemovedCopiesStore
{
    public const int KeepDays = 30;

    /// <summary>The place on this computer, outside the drive.</summary>
    public static string DefaultRoot => System.IO.Path.Combine(FloSyncStateRoot.Folder, "Removed copies");

    private readonly Func<DateTime> _now;
    private readonly bool _siteGate;

    /// <param name="siteGate">When true, nothing is put where FloSync's write guard refuses to write.</param>
    public RemovedCopiesStore(string root, Func<DateTime>? now = null, bool siteGate = true)
    {
        Root = System.IO.Path.GetFullPath(root).TrimEnd('\\');
        _now = now ?? (() => DateTime.UtcNow);
        _siteGate = siteGate;
    }

    public string Root { get; }

    private string DayFolder => System.IO.Path.Combine(Root, _now().ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>Where today's copies of a group go.</summary>
    public string FolderOf(string group) => System.IO.Path.Combine(DayFolder, Safe(group));

    private static string Safe(string? name)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        var s = string.Concat((name ?? "").Select(c => bad.Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        return s.Length == 0 ? "_" : s;
    }

    /// <summary>
    /// Moves a file into today's folder of <paramref name="group"/> under its relative path, with
    /// a number added where that name is taken. Done carries where it went; NotDone leaves the file
    /// where it was; Lost means the file left its place and is not in the store either.
    /// </summary>
    public BinPut Put(string fullPath, string relativePath, string group)
    {
        try
        {
            if (_siteGate && FloSyncWriteGuard.ReasonFor(Root) is { } refused)
                return new BinPut(fullPath, BinPutState.NotDone, refused);
            var parts = (relativePath ?? "").Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(Safe).ToArray();
            if (parts.Length == 0) parts = new[] { Safe(System.IO.Path.GetFileName(fullPath)) };
            var target = System.IO.Path.Combine(new[] { FolderOf(group) }.Concat(parts).ToArray());
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            var stem = System.IO.Path.GetFileNameWithoutExtension(target);
            var ext = System.IO.Path.GetExtension(target);
            for (var n = 2; File.Exists(target) || Directory.Exists(target); n++)
                target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target)!, stem + " (" + n + ")" + ext);
            try
            {
                File.Move(fullPath, target);
            }
            catch (Exception ex)
            {
                return File.Exists(fullPath) || File.Exists(target)
                    ? new BinPut(fullPath, File.Exists(target) ? BinPutState.Done : BinPutState.NotDone, File.Exists(target) ? target : ex.Message)
                    : new BinPut(fullPath, BinPutState.Lost, ex.Message);
            }
            return File.Exists(target)
                ? new BinPut(fullPath, BinPutState.Done, target)
                : new BinPut(fullPath, BinPutState.Lost, "the file is not in " + target);
        }
        catch (Exception ex)
        {
            return new BinPut(fullPath, File.Exists(fullPath) ? BinPutState.NotDone : BinPutState.Lost, ex.Message);
        }
    }

    /// <summary>Deletes the day folders older than <see cref="KeepDays"/> days; returns how many went.</summary>
    public int Purge()
    {
        var purged = 0;
        if (!Directory.Exists(Root)) return 0;
        var cutoff = _now().ToLocalTime().Date.AddDays(-KeepDays);
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            if (!DateTime.TryParseExact(System.IO.Path.GetFileName(dir), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                || day >= cutoff)
                continue;
            try { Directory.Delete(dir, true); purged++; } catch { }
        }
        return purged;
    }
}
