using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reads and writes a folder's <c>.stignore</c> on disk, and says once when writing it failed
/// and when it works again.
/// </summary>
public static class StignoreWriter
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateTime> Failing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A failure of the same file is said again at most this often.</summary>
    public static readonly TimeSpan FailureEvery = TimeSpan.FromHours(1);

    /// <summary>The file's text, or null when there is no file.</summary>
    public static string? Read(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    private static HashSet<string> LinesOf(string text) =>
        new(StoreIgnore.SplitLines(text), StringComparer.Ordinal);

    public static bool HasAll(string existing, IEnumerable<string> lines)
    {
        var have = LinesOf(existing);
        return lines.All(l => have.Contains(l.Trim()));
    }

    public static bool HasAny(string existing, IEnumerable<string> lines)
    {
        var have = LinesOf(existing);
        return lines.Any(l => have.Contains(l.Trim()));
    }

    /// <summary>Writes the folder's <c>.stignore</c> through a temporary file, trying again up to <paramref name="tries"/> times while the file is busy.</summary>
    public static void Write(string folder, string text, int tries, Action<string>? log)
    {
        var path = Path.Combine(folder, ".stignore");
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
                File.Move(path + ".tmp", path, overwrite: true);
                return;
            }
            catch (IOException ex) when (attempt < Math.Max(1, tries))
            {
                log?.Invoke("[FloSync] " + path + " is busy, trying again: " + ex.Message);
                Thread.Sleep(200 * attempt);
            }
        }
    }

    /// <summary>The line to log for a failed write, at most once an hour per file; null otherwise.</summary>
    public static string? FailureLine(string path, Exception ex, DateTime nowUtc)
    {
        lock (Gate)
        {
            if (Failing.TryGetValue(path, out var at) && nowUtc - at < FailureEvery && nowUtc >= at) return null;
            Failing[path] = nowUtc;
        }
        return "[FloSync] " + path + " could not be written: " + ex.Message;
    }

    /// <summary>The line to log once a file that failed is written again; null when it had not failed.</summary>
    public static string? RecoveredLine(string path, DateTime nowUtc)
    {
        lock (Gate)
        {
            if (!Failing.Remove(path)) return null;
        }
        return "[FloSync] " + path + " can be written again.";
    }
}

/// <summary>
/// The ignore file of a folder kept on demand: the site's own patterns and the folder owner's
/// lines first, then either nothing more (every file is kept) or the wanted files and folders as
/// exceptions followed by a line that ignores everything else. Two header lines say which form it is.
/// </summary>
public static class StoreIgnore
{
    public const string KeepAllHeader = "// flosync on-demand store: keeps every file";
    public const string WantedHeader = "// flosync on-demand store: wanted files below, everything else is ignored";
    public const string EverythingElse = "*";

    public static IReadOnlyList<string> DefaultSitePatterns => FloSyncService.IgnorePatterns;

    public static List<string> SplitLines(string? text) =>
        (text ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    private static string Line(string rel) => "!/" + FloSyncAccess.CanonPath(rel).Replace('\\', '/');

    /// <summary>
    /// The lines of the file. Lines of the current file that are not the store's own (a header,
    /// a wanted exception, the ignore-everything line) are kept, after the site's patterns.
    /// </summary>
    public static List<string> BuildLines(IEnumerable<string> wanted, IEnumerable<string> current,
        IReadOnlyList<string>? sitePatterns, IEnumerable<string>? extra, bool keepAll, IEnumerable<string>? dirPins)
    {
        var lines = new List<string> { keepAll ? KeepAllHeader : WantedHeader };
        lines.AddRange(sitePatterns ?? Array.Empty<string>());
        lines.AddRange(extra ?? Array.Empty<string>());
        lines.AddRange(current.Where(l => l != KeepAllHeader && l != WantedHeader && l != EverythingElse && !l.StartsWith("!/", StringComparison.Ordinal)));
        if (!keepAll)
        {
            lines.AddRange(wanted.Where(w => !string.IsNullOrWhiteSpace(w)).Select(Line));
            lines.AddRange((dirPins ?? Array.Empty<string>()).Where(d => !string.IsNullOrWhiteSpace(d)).Select(Line));
            lines.Add(EverythingElse);
        }
        return lines.Distinct(StringComparer.Ordinal).ToList();
    }

    public static string Build(IEnumerable<string> wanted, string? current, IReadOnlyList<string>? sitePatterns,
        IEnumerable<string>? extra, bool keepAll, IEnumerable<string>? dirPins = null) =>
        string.Join("\n", BuildLines(wanted, SplitLines(current), sitePatterns, extra, keepAll, dirPins)) + "\n";

    /// <summary>Writes the folder's <c>.stignore</c> through a temporary file.</summary>
    public static void WriteAtomic(string folder, string text) => StignoreWriter.Write(folder, text, 4, null);

    /// <summary>
    /// Sets the folder's ignore lines through the sync engine, so it acts on them at once. True
    /// when the engine has them; false when it could not be told.
    /// </summary>
    public static async Task<bool> ApplyAsync(SyncthingApiClient api, string folderId, string folder, IEnumerable<string> wanted,
        CancellationToken ct, IReadOnlyList<string>? sitePatterns = null, bool keepAll = false,
        IEnumerable<string>? dirPins = null, Action<string>? onProgress = null)
    {
        try
        {
            var current = await api.GetIgnoreLinesAsync(folderId, ct).ConfigureAwait(false);
            var lines = BuildLines(wanted, current, sitePatterns ?? DefaultSitePatterns, null, keepAll, dirPins);
            if (lines.SequenceEqual(current.Select(l => l.Trim()).Where(l => l.Length > 0), StringComparer.Ordinal)) return true;
            onProgress?.Invoke("writing the ignore lines of " + folder);
            await api.SetIgnoreLinesAsync(folderId, lines, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] the ignore lines of " + folder + " could not be set: " + ex.Message);
            return false;
        }
    }
}
