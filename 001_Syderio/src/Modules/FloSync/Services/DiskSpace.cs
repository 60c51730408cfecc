/*
 * Decides which disk-space warning, if any, FloSync should show, from sync error texts and
 * free-space readings of the home drive and the qDisk drive. FloSyncDiskSpace holds stateless
 * pieces: text matching on error messages, size thresholds, message wording, and Decide, which
 * ranks the cases. FloSyncDiskWatch wraps Decide behind a lock with a one-minute cache. Its drive
 * reader and clock can be injected, and it remembers when the current run of warnings began.
 */
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// One drive's free and total space.
public sealed record DriveFree(string Drive, long FreeBytes, long TotalBytes)
{
    /// <summary>
    /// A zero or negative total gives 1 instead of dividing by zero.
    /// </summary>
    public double FreeShare => TotalBytes <= 0 ? 1 : (double)FreeBytes / TotalBytes;
}

/// What one tick knows to warn about.
public sealed record DiskWarning(string Drive, long FreeBytes, string Text)
{
    public bool Early { get; init; }
}

public static class FloSyncDiskSpace
{
    public const double LowShare = 0.02;
    public const long LowCapBytes = 50L << 30;
    public const long LowBytes = 5L << 30;

    public const long EngineMaxReserve = 2000000000L;
    public const long FullMargin = 1L << 30;

    public static readonly TimeSpan BalloonEvery = TimeSpan.FromHours(24);
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);

    public const string ProblemCode = "disk-full";
    public const string UnnamedMessage =
        "A disk on this computer is full. New files that do not fit are waiting. Free up space on this computer.";

    private static readonly Regex NoRoom = new(
        "insufficient\\s+space|not\\s+enough\\s+(disk\\s+)?space|no\\s+space\\s+left|disk\\s+(is\\s+)?full|out\\s+of\\s+(disk\\s+)?space",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a lone drive letter followed by a colon and a slash or backslash, so "C:\x" matches
    /// while "file:/" does not, because the letter before the colon is preceded by another letter.
    /// </summary>
    private static readonly Regex DriveInText = new("(?<![A-Za-z])([A-Za-z]):[\\\\/]", RegexOptions.CultureInvariant);

    public static bool IsNotEnoughSpaceError(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) && NoRoom.IsMatch(text);
    }

    public static bool IsDatabaseError(string? text)
    {
        return !string.IsNullOrWhiteSpace(text)
               && new Regex("insufficient\\s+space\\s+on\\s+disk\\s+for\\s+database",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).IsMatch(text);
    }

    public static string? DriveInError(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var match = DriveInText.Match(text);
        // Returns the letter upper-cased with a colon, e.g. "d:/data" gives "D:".
        return match.Success ? char.ToUpperInvariant(match.Groups[1].Value[0]) + ":" : null;
    }

    /// The floor (bytes) under drive's total.
    public static long LowLimit(long totalBytes)
    {
        // Two percent of the total, kept between 5 GiB and 50 GiB: a 100 GiB drive gives 2 GiB,
        // raised to 5 GiB; 500 GiB gives 10 GiB; 4096 GiB gives about 82 GiB, capped at 50 GiB.
        return Math.Max(LowBytes, Math.Min((long)(totalBytes * LowShare), LowCapBytes));
    }

    /// Headroom the engine keeps (bytes)
    public static long EngineReserve(long totalBytes)
    {
        // One percent of the total, capped at 2,000,000,000 bytes: a 100,000,000,000-byte drive
        // reserves 1,000,000,000, and anything from 200,000,000,000 bytes up hits the cap. A
        // negative total counts as 0.
        return Math.Min(Math.Max(totalBytes, 0L) / 100L, EngineMaxReserve);
    }

    public static bool IsLow(DriveFree? d)
    {
        return d is { TotalBytes: > 0 } && d.FreeBytes < LowLimit(d.TotalBytes);
    }

    public static bool IsFull(DriveFree? d)
    {
        // A drive counts as full once free space drops below the reserve plus 1 GiB, e.g. under
        // 2,073,741,824 bytes on a 100,000,000,000-byte drive; a drive without a positive total
        // never counts.
        return d is { TotalBytes: > 0 } && d.FreeBytes < EngineReserve(d.TotalBytes) + FullMargin;
    }

    public static string FreeText(long bytes)
    {
        bytes = Math.Max(bytes, 0L);
        // At 1 GiB or more this shows one decimal in GB (1.5 GiB gives "1.5 GB"); below that it
        // shows rounded MB. A negative input shows "0 MB".
        return bytes >= 1024L * 1024 * 1024
            ? (bytes / (double)(1024L * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
            : Math.Round(bytes / (1024.0 * 1024)).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }

    public static string Message(string drive, long freeBytes)
    {
        return $"{drive} is almost full ({FreeText(freeBytes)} free). FloSync has stopped syncing until there is more room. Free up space on {drive}.";
    }

    public static string WaitingMessage(string drive, long freeBytes)
    {
        return $"{drive} is full ({FreeText(freeBytes)} free). New files that do not fit on {drive} are waiting, everything else keeps syncing. Free up space on {drive}.";
    }

    public static string EarlyMessage(string drive, long freeBytes)
    {
        return $"{drive} is getting full ({FreeText(freeBytes)} free). FloSync keeps syncing. Free up space on {drive} before it runs out.";
    }

    public static DiskWarning? Decide(
        IEnumerable<string> folderErrors,
        DriveFree? home,
        DriveFree? qDisk)
    {
        // Only errors that read as out-of-space take part; a null list counts as empty.
        var errors = (folderErrors ?? Array.Empty<string>()).Where(IsNotEnoughSpaceError).ToList();

        // A database space error blames the home drive first, with the message saying syncing has
        // stopped, as long as home has a drive name.
        if (errors.Any(IsDatabaseError) && home is { Drive.Length: > 0 })
        {
            return new DiskWarning(home.Drive, home.FreeBytes, Message(home.Drive, home.FreeBytes));
        }

        if (IsFull(home))
        {
            return new DiskWarning(home!.Drive, home.FreeBytes, Message(home.Drive, home.FreeBytes));
        }

        // Checked only after home, so a full home drive wins over a full qDisk.
        if (IsFull(qDisk))
        {
            return new DiskWarning(qDisk!.Drive, qDisk.FreeBytes, WaitingMessage(qDisk.Drive, qDisk.FreeBytes));
        }

        if (errors.Count > 0)
        {
            // Prefers whichever of the two drives an error text names, otherwise qDisk, then home.
            var drive = (new[] { home, qDisk }).FirstOrDefault(d =>
                            d != null && errors.Any(e => string.Equals(DriveInError(e), d.Drive,
                                StringComparison.OrdinalIgnoreCase)))
                        ?? qDisk ?? home;
            if (drive is { Drive.Length: > 0 })
            {
                return new DiskWarning(drive.Drive,
                    drive.FreeBytes, WaitingMessage(drive.Drive, drive.FreeBytes));
            }

            // With neither drive read, falls back to a letter taken from the error text with 0
            // free bytes, or to the unnamed message with an empty drive.
            var named = errors.Select(DriveInError).FirstOrDefault(d => d != null);
            return named == null
                ? new DiskWarning("", 0, UnnamedMessage)
                : new DiskWarning(named, 0,
                    $"{named} is full. New files that do not fit on {named} are waiting, everything else keeps syncing. Free up space on {named}.");
        }

        // An early warning comes only when there are no space errors and no full drive. The drive
        // with the smallest free share wins, and ties go to fewer free bytes.
        var low = new[] { home, qDisk }.Where(IsLow).Cast<DriveFree>().OrderBy(d => d.FreeShare).ThenBy(d => d.FreeBytes)
            .ToList();
        return low.Count > 0
            ? new DiskWarning(low[0].Drive, low[0].FreeBytes,
                EarlyMessage(low[0].Drive, low[0].FreeBytes)) { Early = true }
            : null;
    }

    public static DriveFree? ReadDrive(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // Only "X:" style roots pass; UNC roots and other forms give null.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal) || root.Length < 2
                || root[1] != ':')
            {
                return null;
            }

            var info = new DriveInfo(root);
            if (!info.IsReady)
            {
                return null;
            }

            return new DriveFree(char.ToUpperInvariant(root[0]) + ":", info.AvailableFreeSpace, info.TotalSize);
        }
        catch
        {
            return null;
        }
    }

    public static bool BalloonDue(DateTime? lastShownUtc, DateTime nowUtc)
    {
        // Due when never shown, when the clock has moved backwards, or once 24 hours have passed.
        return lastShownUtc == null || nowUtc < lastShownUtc.Value
               || nowUtc - lastShownUtc.Value >= BalloonEvery;
    }
}

/// <summary>
/// Caches the decided warning for CheckEvery and tracks since when a warning has been continuously
/// present; every member reads or writes state under one lock.
/// </summary>
public sealed class FloSyncDiskWatch(
    Func<string?> homePath,
    Func<string?> qPath,
    Func<IReadOnlyList<string>> folderErrors,
    Func<string?, DriveFree?>? read = null,
    Func<DateTime>? clock = null)
{
    private readonly object _lock = new();
    private readonly Func<DateTime> _clock = clock ?? (() => DateTime.UtcNow);
    private DiskWarning? _warning;
    private DateTime _checkedUtc = DateTime.MinValue;
    private DateTime? _sinceUtc;

    public DiskWarning? Current()
    {
        lock (_lock)
        {
            var now = _clock();
            // The now >= _checkedUtc test makes a backward clock jump force a fresh check; the
            // starting MinValue makes the first call check.
            if (now >= _checkedUtc && now - _checkedUtc < FloSyncDiskSpace.CheckEvery)
            {
                return _warning;
            }

            try
            {
                var warning = FloSyncDiskSpace.Decide(folderErrors(), SafeRead(homePath), SafeRead(qPath));
                if (warning == null)
                {
                    _sinceUtc = null;
                }
                else if (_warning == null || _sinceUtc == null)
                {
                    // Switching from one warning to another keeps the original start time.
                    _sinceUtc = now;
                }

                _warning = warning;
            }
            catch
            {
            }

            // Advanced even when Decide throws, so the old warning stays for another minute before
            // a retry.
            _checkedUtc = now;
            return _warning;
        }
    }

    public DateTime? SinceUtc
    {
        get
        {
            lock (_lock)
            {
                return _warning == null ? null : _sinceUtc;
            }
        }
    }

    public string Key()
    {
        var warning = Current();
        // Gives e.g. "disk-full|D:|early" or an empty string. It goes through Current, so it may
        // trigger a fresh check.
        return warning == null ? "" : "disk-full|" + warning.Drive + (warning.Early ? "|early" : "");
    }

    private DriveFree? SafeRead(Func<string?> path)
    {
        try
        {
            // Defaults to ReadDrive; an exception from either the path delegate or the reader
            // becomes null.
            return (read ?? FloSyncDiskSpace.ReadDrive)(path());
        }
        catch
        {
            return null;
        }
    }
}
