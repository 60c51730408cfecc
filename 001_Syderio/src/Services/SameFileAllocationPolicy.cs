using System.Text.RegularExpressions;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// One file, one day: the captures of a file that day go to the project its path resolves to.
/// Also reads the file path or file name a capture shows.
/// </summary>
public static class SameFileAllocationPolicy
{
    /// <summary>One capture to place, with the file it showed.</summary>
    public sealed record Placement(long ActivityId, string ProjectName, string FileName);

    // A file name with an extension of two to five letters or digits, e.g. "Report v2.docx".
    private static readonly Regex FileNamePattern = new(@"[^\\/:*?""<>|\r\n\[\]]+\.[A-Za-z0-9]{2,5}(?=$|[\s\-–—|)\]])", RegexOptions.CultureInvariant);

    // Names Office gives a document that was never saved, and Office's own lock files.
    private static readonly Regex UnsavedName = new(@"^(?:Document|Book|Presentation|Drawing|Untitled)\d*\.", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The local or network file path a capture's text shows, or null when it shows none.</summary>
    public static string? ExtractPath(string? text)
    {
        var path = ProjectResolver.ExtractEmbeddedLocalPath(text);
        if (path == null) return null;
        return IsEligibleFileName(Path.GetFileName(path)) ? path : null;
    }

    /// <summary>The file name a capture shows: from its path, else from its detail or window title.</summary>
    public static string ExtractFileName(ActivityRecord row)
    {
        var path = ExtractPath(row.Detail) ?? ExtractPath(row.WindowTitle);
        if (path != null) return Path.GetFileName(path);
        foreach (var text in new[] { row.Detail, row.WindowTitle })
        {
            foreach (Match m in FileNamePattern.Matches(text ?? ""))
            {
                var name = m.Value.Trim();
                // A bracketed app tag such as "[Word]" comes before the name, never inside it.
                if (IsEligibleFileName(name)) return name;
            }
        }
        return "";
    }

    /// <summary>
    /// A name that can stand for one file across the day: it has an extension and is neither an
    /// Office lock file ("~$...") nor a name Office gives an unsaved document ("Document1.docx").
    /// </summary>
    public static bool IsEligibleFileName(string? fileName)
    {
        var name = (fileName ?? "").Trim();
        if (name.Length == 0 || !Path.HasExtension(name)) return false;
        if (name.StartsWith("~$", StringComparison.Ordinal)) return false;
        return !UnsavedName.IsMatch(name);
    }

    /// <summary>
    /// For each file seen in the day's captures whose path resolves to a project, the captures of
    /// that file still without a project. Idle, private and user-cleared captures are left alone.
    /// </summary>
    public static List<Placement> Plan(IReadOnlyList<ActivityRecord> activities, Func<string, string?> resolvePathProject)
    {
        var projectByFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in activities)
        {
            var path = ExtractPath(a.Detail) ?? ExtractPath(a.WindowTitle);
            if (path == null) continue;
            var project = resolvePathProject(path);
            if (string.IsNullOrWhiteSpace(project)) continue;
            // The first capture that resolves names the file's project for the day.
            projectByFile.TryAdd(Path.GetFileName(path), project);
        }

        var plan = new List<Placement>();
        if (projectByFile.Count == 0) return plan;
        foreach (var a in activities)
        {
            if (a.IsIdle || !string.IsNullOrWhiteSpace(a.ProjectName)
                || TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence)) continue;
            var fileName = ExtractFileName(a);
            if (fileName.Length > 0 && projectByFile.TryGetValue(fileName, out var project))
                plan.Add(new Placement(a.Id, project, fileName));
        }
        return plan;
    }
}
