namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The first upload of a folder: sizes its stall limit from the bytes it will move and the configured
/// upload bandwidth, and refuses to start it when the local folder looks much emptier than the cloud copy.
/// </summary>
public static class CloudFirstUpload
{
    /// <summary>The throughput (bytes per second) assumed when no upload limit is configured.</summary>
    public const double UnlimitedBytesPerSec = 1_000_000;

    /// <summary>Margin on the estimated transfer time for protocol overhead.</summary>
    public const double Slack = 1.5;

    public static readonly TimeSpan MinLimit = TimeSpan.FromHours(6);
    public static readonly TimeSpan MaxLimit = TimeSpan.FromHours(48);

    /// <summary>The status text shown while a folder's first upload has not completed.</summary>
    public static string NotSafeText(string folderName) => "First upload of " + folderName + ", deletes not yet safe in the cloud";

    /// <summary>
    /// The STALL LIMIT for one first-upload exchange: a sustained-throughput budget for
    /// <paramref name="folderBytes"/> plus one hour, not a total runtime, so a healthy large upload is
    /// never cut off before it finishes while a stalled one still is. Never below <see cref="MinLimit"/>;
    /// when the estimate comes out larger than <see cref="MaxLimit"/>, the hard ceiling wins.
    /// </summary>
    public static TimeSpan Limit(long folderBytes, CloudBandwidthLimit limit)
    {
        // With no limit or a zero limit it assumes 1,000,000 B/s; a 100 KB/s limit gives 102,400
        // B/s.
        var bytesPerSec = limit is { UpKBps: > 0 }
            ? limit.UpKBps * 1024.0
            : UnlimitedBytesPerSec;
        // Negative sizes count as zero. Example: 10 GB at 1 MB/s is 10,000 s, times 1.5 plus 3600
        // is 18,600 s (about 5.2 h), raised to the 6 h floor.
        var seconds = Math.Max(0, folderBytes) / bytesPerSec * Slack + 3600;
        // The NaN check and the cap before FromSeconds keep huge estimates from overflowing
        // TimeSpan; they return 48 h instead.
        if (double.IsNaN(seconds) || seconds > MaxLimit.TotalSeconds)
            return MaxLimit;
        var d = TimeSpan.FromSeconds(seconds);
        return d < MinLimit ? MinLimit : d;
    }

    /// <summary>
    /// The folder's uploadable bytes: everything under <paramref name="folder"/> except transient
    /// artifacts (~$ office locks, .tmp, .rsls) and .stignore. Deliberately NOT filtered by
    /// <c>.stignore</c>. Never throws.
    /// </summary>
    public static long UploadableBytes(string folder)
    {
        // Files whose size cannot be read add nothing, and an enumeration failure keeps the
        // partial sum, so the result can be low.
        long bytes = 0;
        try
        {
            foreach (var f in FloSyncConflicts.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(f);
                // Matches by name only, case-insensitive except for the ~$ prefix.
                if (name.StartsWith("~$", StringComparison.Ordinal) ||
                    name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(".stignore", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    bytes += new FileInfo(f).Length;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return bytes;
    }

    /// <summary>
    /// The refusal message when the cloud copy holds more than 10 files and more than twice as many as
    /// the local folder; null otherwise.
    /// </summary>
    public static string? Refusal(long localFiles, long? cloudFiles)
    {
        // Example: 11 cloud files with 5 local refuses (10 < 11); with 6 local it starts. An
        // unknown cloud count (null) never refuses.
        if (cloudFiles is > 10 && localFiles * 2 < cloudFiles.Value)
            return $"the local folder has {localFiles} files and the cloud copy {cloudFiles}, so the first " +
                   "upload (which makes the cloud copy the same as this computer) was not started. " +
                   "Nothing was changed. Check the folder on this computer first";
        return null;
    }
}
