using Syderio.Helpers;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Static classifier for a Resilio folder's <c>.sync/IgnoreList</c> — the read-only complement
/// to the MUTATING <see cref="FloDriveIgnoreListManager"/>. It PARSES the file's glob-pattern
/// lines and classifies them against hard-coded, deliberately-hypothetical sample paths
/// (<see cref="FlockSamples"/> and a few office-marker samples). If a pattern matches one of
/// those samples, the folder is flagged. Matching is case-insensitive, `*` = any run of
/// characters, `?` = any single character; comment lines (leading <c>#</c>) are ignored.
/// <para />
/// There is deliberately NO convenience wrapper that reads from disk for many folders at once —
/// the caller calls <see cref="CheckFolder"/> per folder.
/// </summary>
internal static class FloDriveIgnoreListChecker
{
    /// <summary>
    /// Hypothetical Resilio lock-file paths the classifier is tested against. Exposed (never raw
    /// literals at call sites) and reused by the manager's guard, which refuses to use any entry
    /// that would itself match one of these samples. NEVER reference or inspect a real lock path,
    /// folder, or process from code.
    /// </summary>
    internal static readonly string[] FlockSamples =
    {
        "Estimate.xlsx.[Jane Doe@JDOE-PC 2026-08-05 1200].flock",
        "drawing.dwg.flock",
    };

    /// <summary>
    /// Matched by the same rules as the lock samples, but kept private because nothing outside this
    /// class checks against them.
    /// </summary>
    private static readonly string[] OfficeMarkerSamples =
    {
        "~$Document.docx",
        "~WRL0001.tmp",
    };

    /// <summary>
    /// Per-folder result. <see cref="FlockFilesIgnored"/> is the flag that marks the folder;
    /// <see cref="MatchingFlockPatterns"/> is the evidence. NOTE: a `*` wildcard matches path
    /// separators too.
    /// </summary>
    public sealed record Finding(
        string FolderPath,
        string IgnoreListPath,
        bool FlockFilesIgnored,
        IReadOnlyList<string> MatchingFlockPatterns,
        bool OfficeMarkersIgnored);

    /// <summary>
    /// Check one Resilio folder's <c>.sync/IgnoreList</c>. Returns null when the folder has no
    /// IgnoreList (expected for most folders — NOT an error); a <see cref="Finding"/> otherwise. A
    /// file that exists but cannot be read is logged, not swallowed.
    /// </summary>
    public static Finding? CheckFolder(string localFolder)
    {
        try
        {
            string ignoreListPath = Path.Combine(localFolder, ".sync", "IgnoreList");
            // A missing IgnoreList returns null before any read, so the catch below only sees
            // failures on a file that exists.
            if (!File.Exists(ignoreListPath)) return null; // normal: nothing here, not an error
            return Analyze(localFolder, ignoreListPath, File.ReadAllLines(ignoreListPath));
        }
        catch (Exception ex) // readable existing file failing is a diagnosable state
        {
            // Only the message is logged. A null result from here looks the same to the caller as
            // a folder with no IgnoreList.
            Logger.Warn($"[FloDriveLocks] could not read IgnoreList for {localFolder}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Pure analysis for one already-read IgnoreList — testable without the file
    /// system.</summary>
    internal static Finding Analyze(
        string folderPath,
        string ignoreListPath,
        IEnumerable<string> lines)
    {
        IReadOnlyList<string> patterns = ParsePatterns(lines);
        // A pattern counts once even when it hides both lock samples, because the inner Any stops
        // at the first sample it matches.
        List<string> flockMatches = patterns
            .Where(p => FlockSamples.Any(sample => MatchesGlob(p, sample))).ToList();
        // Office markers only set a flag, with no list of matching patterns kept, unlike lock
        // files.
        bool officeIgnored = patterns.Any(p => OfficeMarkerSamples.Any(sample => MatchesGlob(p, sample)));
        return new Finding(folderPath, ignoreListPath, flockMatches.Count > 0, flockMatches, officeIgnored);
    }

    /// <summary>Trimmed, comment-stripped glob patterns from an IgnoreList's lines.</summary>
    internal static IReadOnlyList<string> ParsePatterns(IEnumerable<string> lines) =>
        lines.Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
            .ToList();

    /// <summary>
    /// Glob match: <c>*</c> = any run of characters (spaces included — comparison is against the
    /// WHOLE path), <c>?</c> = any single character, case-insensitive, anchored at both ends. A
    /// leading <c>/</c> and trailing <c>/</c> (directory patterns) are tolerated.
    /// </summary>
    internal static bool MatchesGlob(string pattern, string sample)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        // Stripping both slashes lets "/node_modules/" and "node_modules" compare alike; a pattern
        // of only slashes ends up empty and is rejected below.
        string normalized = pattern.TrimStart('/').TrimEnd('/');
        if (normalized.Length == 0) return false;

        // Escape turns * into \* and ? into \?, so only those two escaped forms become wildcards;
        // every other regex metacharacter in a pattern stays literal. Example: "*.flock" becomes
        // ^.*\.flock$.
        string regex = "^" + Regex.Escape(normalized).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(sample, regex, RegexOptions.IgnoreCase);
    }
}
