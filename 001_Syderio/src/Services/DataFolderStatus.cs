namespace Syderio.Services;

/// <summary>
/// The shared data folder Syderio is (or is about to be) reading, and whether it's the single well-known
/// company folder. "Source" records where the value came from.
/// </summary>
public sealed record DataFolderStatus(string? Path, bool IsCanonical, string Source);

public sealed record DataFolderDecision(string? Folder, string Source, string Reason)
{
    /// <summary>
    /// Only a non-null folder tagged as migrated counts, so a Continue decision never reports a
    /// migration.
    /// </summary>
    public bool Migrated => Folder != null && Source == DataFolderPolicy.SourceMigrated;

    public static DataFolderDecision Continue(string reason)
        => new(null, DataFolderPolicy.SourceUnknown, reason);
}

public static class DataFolderPolicy
{
    public const string SourceSaved = "saved";
    public const string SourceMigrated = "migrated";
    public const string SourceLegacy = "legacy";
    public const string SourceDetected = "detected";
    public const string SourceBootstrap = "bootstrap";
    public const string SourceBrowse = "browse";
    public const string SourceUnknown = "unknown";

    public const string MigrationNoticeShownSetting = "DataFolder.MigratedToQNoticeShown";
    public const string MigrationNoticeTitle = "Your shared company folder has moved";
    public const string MigrationNoticeText =
        "Syderio now reads the shared company folder from Q:\\General\\SydeRio. Your project list and settings are current again.";

    /// <summary>
    /// The single startup rule for deciding which shared data folder to read. The canonical company folder
    /// (<paramref name="canonical"/>) wins over a different SAVED folder when it is reachable. If the canonical
    /// folder isn't reachable the saved folder is the fallback. If SAVED IS the canonical folder it is kept as
    /// an ordinary, unmigrated path.
    /// </summary>
    public static DataFolderDecision Choose(
        string? saved,
        bool savedValid,
        string? canonical,
        bool canonicalValid)
    {
        // Whitespace-only input counts as no saved folder; trimming here means the stored value
        // never carries stray spaces.
        string? savedNorm = string.IsNullOrWhiteSpace(saved) ? null : saved.Trim();
        if (savedNorm == null)
            return DataFolderDecision.Continue("no saved data folder");

        // This check comes before canonicalValid so a saved path equal to the canonical one is
        // kept as saved, never reported as migrated.
        if (IsSameFolder(savedNorm, canonical))
        {
            if (!savedValid)
                return DataFolderDecision.Continue("saved folder is the canonical company folder but is not valid yet");

            return new DataFolderDecision(savedNorm, SourceSaved, "saved folder is already the canonical company folder");
        }

        // A reachable canonical folder replaces any different saved folder even when the saved one
        // is itself valid.
        if (canonicalValid)
            return new DataFolderDecision(canonical, SourceMigrated, "migrated-from-" + savedNorm);

        if (!savedValid)
            return DataFolderDecision.Continue("saved folder is not valid and the canonical company folder is not available");

        return new DataFolderDecision(savedNorm, SourceSaved, "canonical company folder is not available; keeping the saved folder");
    }

    public static bool IsCanonical(string? path, string? canonical)
        => IsSameFolder(path, canonical);

    /// <summary>
    /// Both sides must normalise to non-null; two empty or null paths are not the same folder.
    /// </summary>
    public static bool IsSameFolder(string? left, string? right)
    {
        string? a = Normalise(left);
        string? b = Normalise(right);
        return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static string? Normalise(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        // Alternate separators become the platform separator so "Q:/General" and "Q:\General"
        // compare equal.
        string s = path.Trim().Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
        while (s.Length > 0 && s[^1] == System.IO.Path.DirectorySeparatorChar)
        {
            // Preserve drive roots like S:\ while trimming normal folders like S:\Foo\.
            if (s.Length == 3 && s[1] == ':')
                break;
            s = s[..^1];
        }

        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Intended to be shown once: a migrated result with the setting already recorded yields false.
    /// </summary>
    public static bool ShouldShowMigrationNotice(bool migrated, bool noticeAlreadyShown)
        => migrated && !noticeAlreadyShown;
}
