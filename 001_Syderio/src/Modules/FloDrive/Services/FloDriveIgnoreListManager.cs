using Syderio.Helpers;
using System.Text;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// MUTATING sibling of <see cref="FloDriveIgnoreListChecker"/>: injects a fixed, managed block of
/// Resilio IgnoreList entries (<see cref="BlockStart"/> … <see cref="BlockEnd"/>) into a folder's
/// <c>.sync/IgnoreList</c>, one managed line per required path.
/// <para />
/// Two guarded steps. (1) <see cref="ApplyToFolder"/> asserts the manager's own entries never
/// hide the <see cref="FloDriveIgnoreListChecker"/> lock-file samples. (2) Each folder's existing
/// IgnoreList is read fresh, reconciled per-line against the desired entries (case-insensitive) —
/// entries already present ANYWHERE are never re-added. Missing entries are inserted at the end
/// of the file's existing managed block, or appended as a fresh block when none is present.
/// </summary>
internal static class FloDriveIgnoreListManager
{
    /// <summary>Marker lines delimiting the managed block. Lines starting with <c>#</c> are
    /// comments in an IgnoreList, so the markers are inert while remaining a recognizable
    /// signature for the next injection.</summary>
    internal const string BlockStart = "# --- Managed by Syderio (do not edit this block) ---";
    internal const string BlockEnd = "# --- End managed block ---";

    private const string SoftwareShareName = "Software";

    /// <summary>Shared entries managed in every folder.</summary>
    internal static readonly IReadOnlyList<string> BaseManagedEntries = new[]
    {
        "_gsdata_",
        "node_modules",
    };

    /// <summary>Folder-specific additions, kept out of the shared base.</summary>
    internal static readonly IReadOnlyList<string> SoftwareOnlyManagedEntries = new[]
    {
        ".dotnet-home",
        "bin",
        "obj",
        "dist",
        ".vite",
        ".next",
        "release",
        "release-candidate",
        "_audit-backups",
        "tmp",
    };

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Exact managed lines for a folder. Ordinary shared folders receive the base set only; the
    /// Software folder receives both rule sets by exact name, case-insensitively.
    /// </summary>
    internal static IReadOnlyList<string> DesiredEntriesFor(string? folderName)
    {
        if (!string.Equals(folderName?.Trim(), SoftwareShareName, StringComparison.OrdinalIgnoreCase))
            return BaseManagedEntries;

        IReadOnlyList<string> desired = BaseManagedEntries
            .Concat(SoftwareOnlyManagedEntries)
            .ToList();
        return desired;
    }

    /// <summary>
    /// Reject every configured exact managed entry that would match a lock-file sample from
    /// <see cref="FloDriveIgnoreListChecker"/>, so the manager never issues an entry that would
    /// hide the very evidence the read-only classifier looks for.
    /// </summary>
    internal static void AssertManagedLinesNeverHideLockFiles()
        => AssertEntriesNeverHideLockFiles(BaseManagedEntries.Concat(SoftwareOnlyManagedEntries));

    /// <summary>Exact-entry lock-sample guard for one effective managed set.</summary>
    internal static void AssertEntriesNeverHideLockFiles(IEnumerable<string> entries)
    {
        foreach (string entry in entries)
        {
            foreach (string sample in FloDriveIgnoreListChecker.FlockSamples)
            {
                if (FloDriveIgnoreListChecker.MatchesGlob(entry, sample))
                {
                    throw new InvalidOperationException(
                        $"FloDriveIgnoreListManager entry '{entry}' would hide the lock-file sample " +
                        $"'{sample}' — refusing to use it. Fix the managed entry list.");
                }
            }
        }
    }

    /// <summary>
    /// Pure per-line reconciliation: which desired managed entries are missing from this
    /// IgnoreList (case-insensitive against every existing line, managed or not), and the result
    /// with those entries inserted at the end of the existing managed block (or as a fresh
    /// block, preceded by one blank separator line, when none is present). Returns the existing
    /// lines unchanged with <c>AddedCount == 0</c> when nothing is missing. Testable without
    /// the file system.
    /// </summary>
    internal static (IReadOnlyList<string> Lines, int AddedCount) Reconcile(
        IReadOnlyList<string> existingLines,
        IReadOnlyList<string> desiredEntries)
    {
        var present = new HashSet<string>(
            existingLines.Select(line => line.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var missing = desiredEntries.Where(e => !present.Contains(e.Trim())).ToList();
        if (missing.Count == 0)
            return (existingLines, 0); // nothing missing — no-op, no write at all

        // Insert just above BlockEnd of the existing managed block (BlockStart … BlockEnd).
        // Only the FIRST block with a real start…end pair is used — any other leftover markers
        // elsewhere in the file remain untouched.
        int start = FindMarker(existingLines, BlockStart, 0);
        int end = start >= 0 ? FindMarker(existingLines, BlockEnd, start + 1) : -1;
        if (start >= 0 && end > start)
        {
            var edited = new List<string>(existingLines.Count + missing.Count);
            edited.AddRange(existingLines.Take(end));
            edited.AddRange(missing);
            edited.AddRange(existingLines.Skip(end));
            return (edited, missing.Count);
        }

        if (start >= 0)
            return (existingLines, 0); // unpaired marker: ambiguous structure, leave it for the user

        // No managed block at all: append a fresh complete block at the end (one blank separator
        // line first when the file doesn't already end blank).
        var appended = new List<string>(existingLines);
        if (appended.Count > 0 && appended[^1].Trim().Length != 0)
            appended.Add(string.Empty);
        appended.Add(BlockStart);
        appended.AddRange(missing);
        appended.Add(BlockEnd);
        return (appended, missing.Count);
    }

    private static int FindMarker(IReadOnlyList<string> lines, string marker, int from)
    {
        for (int i = from; i < lines.Count; i++)
            if (string.Equals(lines[i].Trim(), marker, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// Per-folder outcome for the log: whether the file was changed, how many entries were added
    /// and, when it failed or was skipped, the reason.
    /// </summary>
    public readonly record struct ApplyResult(bool Modified, int AddedCount, string? SkipReason);

    /// <summary>
    /// Inject the managed entries into one Resilio folder's <c>.sync/IgnoreList</c>. Every
    /// skip is observable via <see cref="ApplyResult.SkipReason"/> (missing file, unreadable file,
    /// unwritable file) so the caller can log per-folder outcomes without this class owning UI.
    /// The assertion runs first.
    /// </summary>
    public static ApplyResult ApplyToFolder(string localFolder, string folderName)
    {
        try
        {
            AssertManagedLinesNeverHideLockFiles();
            string syncDir = Path.Combine(localFolder, ".sync");
            string ignoreListPath = Path.Combine(syncDir, "IgnoreList");
            if (!File.Exists(ignoreListPath))
                return new ApplyResult(false, 0, "no IgnoreList present");

            string[] existing;
            try { existing = File.ReadAllLines(ignoreListPath); }
            catch (Exception readEx)
            {
                Logger.Warn($"[FloDriveLocks] could not read IgnoreList to manage for {folderName}: {readEx.Message}");
                return new ApplyResult(false, 0, readEx.Message);
            }

            IReadOnlyList<string> desired = DesiredEntriesFor(folderName);
            var (edited, added) = Reconcile(existing, desired);
            if (added == 0)
                return new ApplyResult(false, 0, null); // nothing missing (or marker ambiguous): no write

            try { WriteAtomic(ignoreListPath, edited); }
            catch (Exception writeEx)
            {
                Logger.Warn($"[FloDriveLocks] could not update IgnoreList for {folderName} (read-only/locked?): {writeEx.Message}");
                return new ApplyResult(false, 0, writeEx.Message);
            }

            Logger.Info($"[FloDriveLocks] added {added} managed ignore rule(s) to {folderName}'s Resilio IgnoreList.");
            return new ApplyResult(true, added, null);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[FloDriveLocks] IgnoreList management failed for {folderName}: {ex.Message}");
            return new ApplyResult(false, 0, ex.Message);
        }
    }

    /// <summary>Same-directory temp + replace: a failure mid-write can never truncate the live
    /// IgnoreList.</summary>
    private static void WriteAtomic(string path, IReadOnlyList<string> lines)
    {
        string tempPath = path + ".syderio-tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllLines(tempPath, lines, Utf8NoBom);
        try
        {
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { /* best-effort temp cleanup */ }
            throw;
        }
    }

}
