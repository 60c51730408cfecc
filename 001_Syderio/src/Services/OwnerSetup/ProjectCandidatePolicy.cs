namespace Syderio.Services.OwnerSetup;

using System.Text.RegularExpressions;

/// <summary>
/// The decisions behind the project step of a first-time owner setup:
/// which scanned or typed names could become projects.
///
/// Everything here is a function of data already loaded. No window, no drive,
/// no database, so the answers can be tested directly.
/// </summary>
public static class ProjectCandidatePolicy
{
    /// <summary>
    /// Why a folder could not simply be ticked, in words plain enough for an
    /// owner who has never heard of a database.
    /// </summary>
    public const string NoteDuplicate = "Same name as another folder. Rename one folder first.";
    public const string NoteReserved = "The app uses this name itself. Rename the folder first.";
    public const string NoteBadName = "This name cannot be used as a project name.";
    public const string NoteAlreadyProject = "Already a project.";
    public const string NoteArchive = "Looks like an archive, so it is not ticked.";

    /// <summary>The longest name accepted.</summary>
    public const int MaxNameLength = 300;

    private static readonly HashSet<string> ReservedNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Unallocated", "Break/Private", "Idle", "Private", "0", "Leave", "Public Holiday"
        };

    private static readonly Regex ArchiveWord = new(
        @"\b(old|archive|archived|archives|backup|backups)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// True when this name is one the app keeps for itself, so it cannot be a
    /// project no matter what any folder on a drive is called.
    /// </summary>
    public static bool IsReservedName(string name)
        => !string.IsNullOrWhiteSpace(name) && ReservedNames.Contains(name.Trim());

    /// <summary>
    /// Why this name cannot be added, or null when it is usable. Trimmed
    /// before it is checked, so a trailing space cannot sneak a duplicate in.
    /// </summary>
    public static string? NameProblem(string? name)
    {
        string trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0 || trimmed.Length > MaxNameLength)
        {
            return NoteBadName;
        }
        // A name cannot hold line breaks or other control characters.
        if (trimmed.Any(char.IsControl))
        {
            return NoteBadName;
        }
        if (IsReservedName(trimmed))
        {
            return NoteReserved;
        }
        return null;
    }

    /// <summary>
    /// Whether a folder should start ticked. A folder an owner would dislike
    /// adding starts unticked instead, which is the point of ticking at all.
    /// </summary>
    public static bool DefaultTicked(string name)
    {
        string trimmed = name.Trim();
        // Starred to the top of a list rather than meant to be added.
        if (trimmed.StartsWith('_') || trimmed.StartsWith('.'))
        {
            return false;
        }
        // "zz OLD ...", "zzArchive", in any case.
        if (trimmed.StartsWith("zz", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (ArchiveWord.IsMatch(trimmed))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The candidates at one scan level, deduplicated against the names
    /// already taken. A name already taken is SHOWN, struck through and
    /// unticked, rather than hidden: an owner being missing something costs
    /// far more than one being told a thing twice.
    /// </summary>
    public static IReadOnlyList<ProjectCandidate> FromLevel(
        ScanTree tree,
        int level,
        IEnumerable<string>? existingNames = null)
    {
        HashSet<string> taken = new(
            (existingNames ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> seenInThisScan = new(StringComparer.OrdinalIgnoreCase);
        List<ProjectCandidate> result = new();

        foreach (ScanNode node in tree.Level(level))
        {
            string name = node.Name.Trim();
            string relative = RelativeTo(tree.Root, node.FullPath);

            // The checks run in order and the first match wins: bad name, reserved, already a
            // project, then duplicate in this scan.
            string? bad = NameProblem(name);
            if (bad == NoteBadName)
            {
                result.Add(new ProjectCandidate(name, node.FullPath, relative,
                    false, false, CandidateIssue.BadName, NoteBadName));
                continue;
            }
            if (bad == NoteReserved)
            {
                result.Add(new ProjectCandidate(name, node.FullPath, relative,
                    false, false, CandidateIssue.Reserved, NoteReserved));
                continue;
            }
            // The same label in two places: every staff timer button keys on
            // the name, so the second one could never be used.
            if (taken.Contains(name))
            {
                result.Add(new ProjectCandidate(name, node.FullPath, relative,
                    false, false, CandidateIssue.AlreadyProject, NoteAlreadyProject));
                continue;
            }
            // Only the first folder with a given name stays tickable. Later ones are shown
            // unticked as duplicates, whatever order the level lists them in.
            if (seenInThisScan.ContainsKey(name))
            {
                result.Add(new ProjectCandidate(name, node.FullPath, relative,
                    false, false, CandidateIssue.Duplicate, NoteDuplicate));
                continue;
            }

            seenInThisScan[name] = relative;
            bool ticked = DefaultTicked(name);
            // CanTick is true even when the folder starts unticked, so an owner can still tick an
            // archive-looking folder. NoteArchive is the note for any folder DefaultTicked
            // rejects, the underscore and dot prefixes included.
            result.Add(new ProjectCandidate(name, node.FullPath, relative, ticked,
                true, CandidateIssue.None, ticked ? null : NoteArchive));
        }

        return result;
    }

    /// <summary>
    /// The candidates for a company that had no projects at all, typed by
    /// hand. Every typed name is checked the same way the scan is, so the
    /// screen only ever has one list to show.
    ///
    /// Splits on line breaks, commas and semicolons.
    /// </summary>
    public static IReadOnlyList<ProjectCandidate> FromTypedNames(
        string? text,
        IEnumerable<string>? existingNames = null)
    {
        HashSet<string> taken = new(
            (existingNames ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        HashSet<string> typedThisTime = new(StringComparer.OrdinalIgnoreCase);
        List<ProjectCandidate> result = new();

        // Runs of separators split once, and empty pieces are dropped just below, so "a,,b" gives
        // two names.
        foreach (string piece in Regex.Split(text ?? "", @"[\r\n,;]+"))
        {
            string name = piece.Trim();
            if (name.Length == 0)
            {
                continue;
            }

            string? bad = NameProblem(name);
            if (bad == NoteBadName)
            {
                // Typed names have no folder, so FullPath is empty, RelativePath is the name
                // itself, and ParentFoldersOf skips them.
                result.Add(new ProjectCandidate(name, "", name,
                    false, false, CandidateIssue.BadName, NoteBadName));
                continue;
            }
            if (bad == NoteReserved)
            {
                result.Add(new ProjectCandidate(name, "", name,
                    false, false, CandidateIssue.Reserved, NoteReserved));
                continue;
            }
            if (taken.Contains(name))
            {
                result.Add(new ProjectCandidate(name, "", name,
                    false, false, CandidateIssue.AlreadyProject, NoteAlreadyProject));
                continue;
            }
            // Add returns false on a repeat, so the first spelling wins and later ones, whatever
            // their case, are marked duplicate.
            if (!typedThisTime.Add(name))
            {
                result.Add(new ProjectCandidate(name, "", name,
                    false, false, CandidateIssue.Duplicate, NoteDuplicate));
                continue;
            }

            result.Add(new ProjectCandidate(name, "", name, true, true, CandidateIssue.None));
        }

        return result;
    }

    /// <summary>
    /// The parent folders whose bookings a link can be offered for: the
    /// folder each ticked project folder sits directly inside.
    ///
    /// When ticked folders sit in more than <paramref name="max"/> different
    /// places, the answer is the folder the scan ran over instead.
    /// </summary>
    public static IReadOnlyList<string> ParentFoldersOf(
        IEnumerable<ProjectCandidate> ticked, string scanRoot, int max = 40)
    {
        List<string> parents = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (ProjectCandidate c in ticked)
        {
            if (string.IsNullOrWhiteSpace(c.FullPath))
            {
                continue;
            }
            // The trailing separator is trimmed first, because GetDirectoryName of "X\\P\\" would
            // give "X\\P", the folder itself.
            string? parent = Path.GetDirectoryName(c.FullPath.TrimEnd('\\', '/'));
            if (string.IsNullOrWhiteSpace(parent) || !seen.Add(parent))
            {
                continue;
            }
            parents.Add(parent);
        }

        // Above max distinct parents, for example 41 with the default 40, the whole list gives way
        // to the one scan root.
        if (parents.Count > max)
        {
            return new[] { scanRoot };
        }
        return parents;
    }

    private static string RelativeTo(string root, string full)
    {
        try
        {
            // Separators become '/' so paths look the same on every screen.
            return Path.GetRelativePath(root, full).Replace('\\', '/');
        }
        catch (ArgumentException)
        {
            // If GetRelativePath throws ArgumentException, the full path is shown instead of
            // failing the scan.
            return full;
        }
    }
}
