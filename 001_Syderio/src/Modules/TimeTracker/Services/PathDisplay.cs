using System.IO;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Display-only path presentation: cuts the redundant root prefix off a stored path
/// so tables and picker hits read as the project's own tree. Never applied to values
/// that are written back or opened.
/// </summary>
public static class PathDisplay
{
    private static readonly string[] LegacyMarkers =
    {
        @"Projects - Documents", @"General - Documents", "OneDrive",
    };

    /// <summary>
    /// The root paths, longest first, cached for five minutes so that shortening
    /// many rows does not query the database each time; access is locked because
    /// shortening may run on a background thread.
    /// </summary>
    private static List<string>? _cachedRoots;
    private static DateTime _cacheLoaded = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    private static readonly object _cacheLock = new();

    /// <summary>
    /// The stored path relative to its root folder. Matching is case-insensitive and
    /// the longest root is tried first. A path under no known root is cut after the
    /// first legacy folder marker, otherwise reduced to its last three segments.
    /// </summary>
    public static string Shorten(string? raw, SyderioDatabase? db)
    {
        if (string.IsNullOrEmpty(raw)) return raw!;
        try
        {
            foreach (var root in GetRootPaths(db))
            {
                // The root must be followed by a separator and at least one more character, so
                // "C:\Proj" does not cut "C:\Projects\x" and a path equal to its root is left as
                // it is.
                if (raw.Length > root.Length + 1
                    && raw.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && raw[root.Length] == '\\')
                    return raw[(root.Length + 1)..];
            }

            // Unknown root: cut after the first legacy folder-name marker, and after
            // the path separator that follows it, if any.
            foreach (var marker in LegacyMarkers)
            {
                var mi = raw.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (mi >= 0)
                {
                    var cut = mi + marker.Length;
                    // The separator after the marker is dropped so the result does not start with
                    // '\'.
                    if (cut < raw.Length && raw[cut] == '\\') cut++;
                    return raw[cut..];
                }
            }

            // Last resort for paths with no recognised root: the final few segments.
            var parts = raw.Split('\\');
            // Example: "C:\a\b\c\d.docx" becomes "b\c\d.docx".
            if (parts.Length > 3) return string.Join("\\", parts.Skip(parts.Length - 3));
            return raw;
        }
        catch (Exception ex)
        {
            Logger.Warn("[PathDisplay] Shorten failed: " + ex.Message);
            return raw;
        }
    }

    private static List<string> GetRootPaths(SyderioDatabase? db)
    {
        if (db == null) return new List<string>();
        lock (_cacheLock)
        {
            if (_cachedRoots != null && DateTime.UtcNow - _cacheLoaded < CacheTtl)
                return _cachedRoots;
            try
            {
                // Trailing separators are trimmed so the separator check in Shorten lines up; very
                // short entries such as a bare drive are dropped. Sorting longest first lets
                // nested roots cut the most.
                _cachedRoots = db.GetProjectRoots()
                    .Select(r => (r.Path ?? "").TrimEnd('\\'))
                    .Where(p => p.Length > 2)
                    .OrderByDescending(p => p.Length)
                    .ToList();
                _cacheLoaded = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                Logger.Warn("[PathDisplay] Root load failed: " + ex.Message);
                // On failure, earlier roots are kept, and the load timestamp is not refreshed, so
                // the next call retries.
                _cachedRoots ??= new List<string>();
            }
            return _cachedRoots;
        }
    }
}
