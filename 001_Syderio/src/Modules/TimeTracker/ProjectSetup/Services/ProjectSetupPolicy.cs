/*
 * Keeps every formal project folder below the fixed Q:\Projects root. It converts between absolute
 * paths and forward-slash relative paths, and it vets each relative path segment against Windows
 * naming rules. The path converters throw on bad input. The verifiers return false with a reason
 * the user can read. The verifiers check that a project's saved local folder and saved mail source
 * match the current ones. They also check that the shared catalogue holds exactly one project of
 * that name and that it is assigned.
 */
namespace Syderio.Modules.TimeTracker.ProjectSetup.Services;

internal static class ProjectSetupPolicy
{
    /// <summary>
    /// The trimmed name is treated as a relative path, so 'Town - Road' becomes Q:\Projects\Town -
    /// Road and a name containing '/' becomes nested folders. A blank name throws
    /// ArgumentException. An unsafe name throws from ProjectPathFromRelative.
    /// </summary>
    public static string CanonicalProjectPath(string projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName)) throw new ArgumentException("Project name is required.", nameof(projectName));
        return ProjectPathFromRelative(projectName.Trim());
    }

    public static string ProjectRelativePath(string absoluteProjectPath)
    {
        // Trailing separators are removed so the prefix test below needs a real child. The root
        // itself fails, and so does a sibling such as Q:\ProjectsOld.
        string root = Path.GetFullPath(@"Q:\Projects").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string full = Path.GetFullPath(absoluteProjectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Formal team projects must be created somewhere below {root}.");
        string relative = Path.GetRelativePath(root, full);
        if (!IsSafeRelativePath(relative)) throw new InvalidOperationException("The project path is not a safe Q project path.");
        // Forward slashes make the stored form independent of the separator;
        // ProjectPathFromRelative converts them back.
        return relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    public static string ProjectPathFromRelative(string relativePath)
    {
        // Unsafe input such as '..' or a rooted path is rejected before Combine. The prefix check
        // after GetFullPath is a second guard on the resolved result.
        if (!IsSafeRelativePath(relativePath)) throw new InvalidOperationException("The project setup request contains an unsafe folder path.");
        string root = Path.GetFullPath(@"Q:\Projects").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The project setup path escapes Q:\\Projects.");
        return full;
    }

    public static bool IsSafeRelativePath(string relativePath)
    {
        // Rejects blank input, anything over 500 characters, leading or trailing whitespace, and
        // rooted paths.
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Length > 500 || !string.Equals(relativePath, relativePath.Trim(), StringComparison.Ordinal) || Path.IsPathRooted(relativePath)) return false;
        string normalised = relativePath.Replace('\\', '/');
        // Backslashes are folded to '/' so both separator styles are checked. A leading or
        // trailing slash, an empty segment or any colon fails.
        if (normalised.StartsWith('/') || normalised.EndsWith('/') || normalised.Contains("//", StringComparison.Ordinal) || normalised.Contains(':')) return false;
        foreach (string part in normalised.Split('/'))
        {
            // Each segment must be non-empty, not '.' or '..', free of surrounding spaces and a
            // trailing dot, and free of control characters and the listed reserved characters.
            if (part.Length == 0 || part is "." or ".." || !string.Equals(part, part.Trim(), StringComparison.Ordinal) || part.EndsWith('.') || part.Any(character => char.IsControl(character) || character is '"' or '*' or '<' or '>' or '?' or '|')) return false;
            // Device names are tested on the text before the first dot, so 'con.txt' and
            // 'COM1.log' fail. 'COM0' and 'CONSOLE' pass, because only a four-letter COM or LPT
            // name with a digit from 1 to 9 is reserved.
            string device = part.Split('.')[0].ToUpperInvariant();
            if (device is "CON" or "PRN" or "AUX" or "NUL" || (device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) || device.StartsWith("LPT", StringComparison.Ordinal)) && device[3] is >= '1' and <= '9')) return false;
        }
        return true;
    }

    /// <summary>
    /// The folder can sit at any depth below the root, but its last name must equal the trimmed
    /// project name, ignoring case. Exceptions from resolving the path become the reason instead of
    /// propagating.
    /// </summary>
    public static bool IsCanonicalProjectPath(string projectName, string candidate, bool requireExistingDirectory, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(candidate)) { reason = "No local project folder was selected."; return false; }
        try
        {
            string path = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Path.GetFullPath(@"Q:\Projects").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(path);
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !name.Equals(projectName.Trim(), StringComparison.OrdinalIgnoreCase)) { reason = $"The project must be its exact named folder somewhere below {root}."; return false; }
            if (requireExistingDirectory && !Directory.Exists(path)) { reason = $"The project folder is not available yet at {path}."; return false; }
            return true;
        }
        catch (Exception ex) { reason = $"The project folder path is invalid: {ex.Message}"; return false; }
    }

    /// <summary>
    /// The manager is appended before filtering. Blanks are dropped, names trimmed,
    /// case-insensitive duplicates keep the first seen, and the result is sorted. Example: ['bob',
    /// ' Ann', 'BOB'] with 'ann' gives ['Ann', 'bob'].
    /// </summary>
    public static List<string> BuildRecipients(IEnumerable<string> selectedEmployees, string projectManager)
        => selectedEmployees.Append(projectManager).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();

    public static bool LocalSetupIsVerified(Guid projectId, string projectName, string localRoot, string outlookSource, IReadOnlyDictionary<Guid, string> savedRoots, IReadOnlyDictionary<Guid, string> savedSources, out string reason)
    {
        if (projectId == Guid.Empty) { reason = "The central project identity is missing."; return false; }
        // The reason from IsCanonicalProjectPath is passed through unchanged when the current
        // folder fails.
        if (!IsCanonicalProjectPath(projectName, localRoot, true, out reason)) return false;
        // The saved root for this id must exist on disk, pass the same name rule, and equal the
        // current root after resolving and trimming trailing separators.
        if (!savedRoots.TryGetValue(projectId, out string? savedRoot) || !IsCanonicalProjectPath(projectName, savedRoot, true, out _) || !string.Equals(Path.GetFullPath(savedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetFullPath(localRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) { reason = "Syderio could not verify the saved Q project folder on this computer."; return false; }
        // With no mail source given, there is nothing to compare, and the folder checks alone
        // decide.
        if (string.IsNullOrWhiteSpace(outlookSource)) { reason = ""; return true; }
        // The saved source is compared trimmed and case-insensitively. A missing entry fails the
        // same way as a different one.
        if (!savedSources.TryGetValue(projectId, out string? savedSource) || !string.Equals(savedSource?.Trim(), outlookSource.Trim(), StringComparison.OrdinalIgnoreCase)) { reason = "Syderio could not verify the saved Outlook folder on this computer."; return false; }
        reason = "";
        return true;
    }

    public static bool TimesheetVisibilityIsVerified(string projectName, IReadOnlyCollection<Syderio.Services.SharedProject> sharedProjects, IReadOnlyCollection<Syderio.Services.SharedProject> assignedProjects, out string reason)
    {
        // Zero and several name matches fail with different reasons. Only a unique match is then
        // looked up by id among the user's assigned projects.
        var exact = sharedProjects.Where(project => project.Name.Equals(projectName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count != 1) { reason = exact.Count == 0 ? "The shared project list has not reached this computer yet." : "The shared project list contains more than one project with this name."; return false; }
        if (!assignedProjects.Any(project => project.Id == exact[0].Id)) { reason = "This project is not yet available in your timesheet. Syderio will keep the setup request open until the shared assignment reaches this computer."; return false; }
        reason = "";
        return true;
    }

    public static bool AssignmentIsVerified(string projectName, string employeeName, IReadOnlyCollection<Syderio.Services.SharedProject> sharedProjects, IReadOnlyDictionary<string, HashSet<int>> assignments, out string reason)
    {
        var exact = sharedProjects.Where(project => project.Name.Equals(projectName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count != 1) { reason = exact.Count == 0 ? "The project is missing from the shared catalogue." : "The project name is duplicated in the shared catalogue."; return false; }
        // The lookup uses the trimmed employee name, so case sensitivity follows whatever comparer
        // the assignments dictionary was built with.
        if (!assignments.TryGetValue(employeeName.Trim(), out var ids) || !ids.Contains(exact[0].Id)) { reason = "The exact shared timesheet assignment is missing."; return false; }
        reason = "";
        return true;
    }
}
