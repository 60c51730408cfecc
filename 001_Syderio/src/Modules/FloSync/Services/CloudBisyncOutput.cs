using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reads what an rclone bisync run wrote: why it stopped, how many deletes its safety counted,
/// which conflicted files it set aside, and whether it left a record of the last run. Also the
/// checks that decide whether a stopped run may be tried once more with its safety stepped down.
/// </summary>
public static class CloudBisyncOutput
{
    /// <summary>Up to this many deletes over the limit count as a few.</summary>
    public const int SmallDeleteMax = 10;

    private static readonly Regex DeleteCount = new(
        @"too many deletes \(>\d+%, (?<n>\d+) of (?<total>\d+)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when the work folder holds the listings of both sides from a last run.</summary>
    public static bool HasListings(string workdir) =>
        CloudListings.LocalListing(workdir) != null && CloudListings.CloudListing(workdir) != null;

    /// <summary>The messages of every log line, json or plain, stats left out.</summary>
    private static IEnumerable<string> Messages(string? stdout, string? stderr)
    {
        foreach (var raw in ((stderr ?? "") + "\n" + (stdout ?? "")).Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || CloudBisyncStats.IsStatsLine(line)) continue;
            if (line.StartsWith('{'))
            {
                string? msg = null;
                try { msg = (JsonNode.Parse(line) as JsonObject)?["msg"]?.GetValue<string>(); }
                catch { }
                if (msg != null) { yield return msg.Trim(); continue; }
            }
            yield return line;
        }
    }

    /// <summary>Why the run stopped, in rclone's words, cut to <paramref name="max"/> characters.</summary>
    public static string Reason(string? stdout, string? stderr, int max) =>
        RcloneCommands.SummarizeError(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr, max);

    /// <summary>Which of the stops bisync can recover from the run ended on.</summary>
    public static BisyncProblem Classify(string? stdout, string? stderr)
    {
        var all = Messages(stdout, stderr).ToList();
        if (all.Any(m => m.Contains("too many deletes", StringComparison.OrdinalIgnoreCase))) return BisyncProblem.TooManyDeletes;
        if (all.Any(m => m.Contains("all files were changed", StringComparison.OrdinalIgnoreCase))) return BisyncProblem.AllFilesChanged;
        if (all.Any(m => m.Contains("--resync", StringComparison.OrdinalIgnoreCase)
                         && (m.Contains("must run", StringComparison.OrdinalIgnoreCase) || m.Contains("prior", StringComparison.OrdinalIgnoreCase))))
            return BisyncProblem.NeedsResync;
        return BisyncProblem.None;
    }

    /// <summary>How many deletes the safety counted, or null when the run did not say.</summary>
    public static int? TooManyDeletesCount(string? stdout, string? stderr)
    {
        foreach (var m in Messages(stdout, stderr))
        {
            var hit = DeleteCount.Match(m);
            if (hit.Success && int.TryParse(hit.Groups["n"].Value, out var n)) return n;
        }
        return null;
    }

    public static bool IsSmallDelete(int? count) => count is > 0 and <= SmallDeleteMax;

    /// <summary>True when the safety stopped on deletes made on this computer (the first path).</summary>
    public static bool TooManyDeletesOnLocalSide(string? stdout, string? stderr) =>
        Messages(stdout, stderr).Any(m => m.Contains("too many deletes", StringComparison.OrdinalIgnoreCase)
                                          && m.Contains("Path1", StringComparison.Ordinal));

    /// <summary>The common checks before a retry: the folder, its marker, and a fresh count of the cloud.</summary>
    private static string? RetryGuard(bool folderAllowed, bool marker, long localNow, long? cloudNow) =>
        CloudCopyGuards.RefusalReason(folderAllowed, marker, localNow, cloudNow)
        ?? (cloudNow is null ? CloudCopyGuards.CloudNotCheckedText : null);

    /// <summary>
    /// Null when a stop on a few deletes may be retried with force: the folder is still the
    /// FloSync folder with its marker, and neither side's count moved since the run started.
    /// </summary>
    public static string? SmallDeleteRetryRefusal(bool folderAllowed, bool marker, long localNow, long localStart,
        long? cloudStart, long? cloudNow)
    {
        var guard = RetryGuard(folderAllowed, marker, localNow, cloudNow);
        if (guard != null) return guard;
        if (localNow != localStart || cloudStart != cloudNow)
            return "the files changed while the sync ran, so the deletes were not sent; the next run checks again";
        return null;
    }

    /// <summary>
    /// Null when deletes made on this computer may be sent with force: FloSync recorded every one
    /// of them, the folder is still the FloSync folder, the cloud count did not move, and this
    /// computer's files with the deleted ones add up to what the cloud held at the last run.
    /// </summary>
    public static string? ConfirmedDeleteRetryRefusal(bool folderAllowed, bool marker, int deleted, bool recorded,
        long localNow, long localStart, long? cloudStart, long? cloudNow, int? cloudAtLastRun)
    {
        if (!recorded) return "FloSync has not recorded those files as deleted";
        var guard = RetryGuard(folderAllowed, marker, localNow, cloudNow);
        if (guard != null) return guard;
        if (localNow != localStart || cloudStart != cloudNow)
            return "the files changed while the sync ran";
        if (cloudAtLastRun is int last && localNow + deleted != last)
            return "the files on this computer do not add up to the last sync";
        return null;
    }

    /// <summary>
    /// Null when a run that saw every file as changed may be retried with force: both sides still
    /// hold files, in the same numbers as when the run started.
    /// </summary>
    public static string? ForceRetryRefusal(long localStart, long localNow, long? cloudStart, long? cloudNow)
    {
        if (cloudNow is null) return CloudCopyGuards.CloudNotCheckedText;
        if (localNow == 0 || cloudNow == 0)
            return "one side of the sync has no files, so every file changing is not believed";
        if (localNow != localStart || cloudNow != cloudStart)
            return "the files changed while the sync ran; the next run checks again";
        return null;
    }

    /// <summary>
    /// The local paths of the conflicted files the run set aside under the conflict suffix, as
    /// full paths, each once.
    /// </summary>
    public static List<string> ConflictPaths(string? stdout, string? stderr)
    {
        var found = new List<string>();
        foreach (var m in Messages(stdout, stderr))
        {
            if (!m.Contains("." + RcloneCommands.ConflictSuffix, StringComparison.Ordinal)) continue;
            foreach (var part in m.Split(new[] { " - ", "\"" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Trim().Replace('/', '\\');
                if (p.Length > 3 && p[1] == ':' && p.Contains("." + RcloneCommands.ConflictSuffix, StringComparison.Ordinal)
                    && !found.Contains(p, StringComparer.OrdinalIgnoreCase))
                    found.Add(p);
            }
        }
        return found;
    }
}
