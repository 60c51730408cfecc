using System.Diagnostics;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reads what is shipped, per kind, from the installers in the build folder.
/// </summary>
/// <remarks>
/// An installer's version is its <c>ProductVersion</c>, or its <c>FileVersion</c> when the
/// former is not a version; its release time is the file's last write time. Anything that
/// cannot be read reports "Unknown" rather than a guess.
/// </remarks>
public sealed class LatestVersionReader
{
    public const string DesktopInstallerName = "Syderio-Setup.exe";
    public const string ServerInstallerName = "FloDrive-Server-Setup.exe";

    /// <summary>The disk is read again only this often; the value changes on a deploy, never per poll.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// When null, Read returns Unknown without touching the disk.
    /// </summary>
    private readonly string? _folder;
    private readonly string? _extraFolder;
    private readonly Func<string, string?> _readVersion;
    private readonly Func<string, DateTime?> _readTime;
    private readonly object _lock = new();
    private FloSyncLatestVersions? _cached;
    private DateTime _readUtc = DateTime.MinValue;

    public LatestVersionReader(
        string? folder,
        Func<string, string?>? readVersion = null,
        Func<string, DateTime?>? readTime = null,
        string? extraFolder = null)
    {
        _folder = folder;
        _extraFolder = extraFolder;
        // The default version reader already normalizes, and ReadOne normalizes again, so a stub
        // may return a raw string.
        _readVersion = readVersion ?? VersionOfFile; // OS-boundary default; tests pass the stubs
        _readTime = readTime ?? TimeOfFile;
    }

    public int Reads { get; private set; }

    /// <summary>The cached answer if it is still fresh, else null. For the loop that paints what it already has.</summary>
    public FloSyncLatestVersions? Cached(DateTime nowUtc)
    {
        lock (_lock)
        {
            // A now earlier than the last read time is treated as stale, so a clock moved
            // backwards forces a new read rather than serving the cache indefinitely.
            return _cached is not null && nowUtc >= _readUtc && nowUtc - _readUtc < CacheFor
                ? _cached
                : null;
        }
    }

    public FloSyncLatestVersions Read(DateTime nowUtc)
    {
        if (Cached(nowUtc) is { } fresh)
        {
            return fresh;
        }

        // The disk is read outside the lock, so two callers that both miss the cache may read at
        // the same time; the last one to write stores its result and each increments Reads.
        var value = _folder is null
            ? FloSyncLatestVersions.Unknown
            : new FloSyncLatestVersions(
                Higher(DesktopInstallerName),
                Higher(ServerInstallerName));

        lock (_lock)
        {
            _cached = value;
            _readUtc = nowUtc;
            Reads++;
        }

        return value;
    }

    /// <summary>
    /// What a kind ships is the HIGHER of the two installer folders. Without an extra folder the
    /// answer is exactly what the main folder holds.
    /// </summary>
    private FloSyncRelease? Higher(string name)
    {
        var own = ReadOne(Path.Combine(_folder!, name));
        if (_extraFolder is null)
        {
            return own;
        }

        var other = ReadOne(Path.Combine(_extraFolder, name));
        if (own is null)
        {
            return other;
        }
        if (other is null)
        {
            return own;
        }

        // A release we cannot compare LOSES (stay silent beats guess); between two that can
        // be compared, the greater wins and the TIE keeps ours.
        return FloSyncAppVersion.Compare(other.Version, own.Version) is > 0 ? other : own;
    }

    private FloSyncRelease? ReadOne(string path)
    {
        try
        {
            var normalized = FloSyncAppVersion.Normalize(_readVersion(path));
            var time = _readTime(path);
            // A release needs both a version and a time; either one missing drops that installer.
            return normalized is null || time is null
                ? null
                : new FloSyncRelease(normalized, DateTime.SpecifyKind(time.Value, DateTimeKind.Utc));
        }
        catch
        {
            return null;
        }
    }

    public static string? VersionOfFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var info = FileVersionInfo.GetVersionInfo(path);
            // Normalize turns a ProductVersion such as "1.3.18+sha" into "1.3.18"; a
            // ProductVersion that is not a version falls through to FileVersion.
            return FloSyncAppVersion.Normalize(info.ProductVersion) ?? FloSyncAppVersion.Normalize(info.FileVersion);
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? TimeOfFile(string path)
    {
        try
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        }
        catch
        {
            return null;
        }
    }
}
