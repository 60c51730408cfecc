using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where each part of a site goes under Syderio System. Pure data and rules, no IO.
/// </summary>
public static class SyderioSystemLayout
{
    public const string FolderName = "Syderio System";
    public const string CompanyName = "Company";
    public const string ControlName = "Control";
    public const string PeopleName = "People";
    public const string ReportsName = "Reports";
    public const string AreasFolderName = "_areas";
    public const string RootFilesName = "Root";
    public const string CaptureSettingsName = "CaptureSettings";
    public const string CaptureSettingsFileName = "capture-settings.json";
    public const string PlannerFileName = "planner.jsonl";
    public const string OutboxName = "_outbox";
    /// <summary>
    /// The old site-relative home of this data; GeneralRoot joins it to a site root.
    /// </summary>
    public const string GeneralDataRelative = @"General\SydeRio";

    /// <summary>
    /// The lowest releases that carry Syderio System, for desktop and for server.
    /// </summary>
    public const string MinimumDesktopVersion = "4.0.39";
    /// <summary>
    /// IsBehind picks between these two minimums by the computer's kind, and TextFor repeats the
    /// same numbers in its message.
    /// </summary>
    public const string MinimumServerVersion = "1.0.42";

    public const string InstallerName = "Installer";

    public const string CompanyFolderId = "syderio-system-company";
    public const string ControlFolderId = "syderio-system-control";
    public const string PeopleFolderId = "syderio-system-people";
    public const string ReportsFolderId = "syderio-system-reports";
    /// <summary>
    /// Ids stay stable whatever the folders' names, so renaming a folder constant does not change
    /// an id.
    /// </summary>
    public const string InstallerFolderId = "syderio-system-installer";

    /// <summary>
    /// The built-in folders' stable ids.
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltInFolderIds =
    [
        CompanyFolderId, ControlFolderId, PeopleFolderId, ReportsFolderId, InstallerFolderId
    ];

    /// <summary>
    /// The top-level folder names under Syderio System.
    /// </summary>
    public static readonly IReadOnlyList<string> RootNames =
    [
        CompanyName, ControlName, PeopleName, ReportsName
    ];

    /// <summary>The report folders carried under Reports.</summary>
    public static readonly IReadOnlyList<string> ReportDirs =
    [
        "Drive Health Reports", "Path Migration Reports", "Timesheet Audit", "Workflow Evidence"
    ];

    /// <summary>
    /// These list files sit at the top of the site and map to Company\Root.
    /// </summary>
    public static readonly IReadOnlyList<string> RootListFiles = ["PendingProjects.csv", "ProjectResponses.csv"];

    /// <summary>
    /// The operational lists mirrored under Company\Global.
    /// </summary>
    public static readonly IReadOnlyList<string> GlobalFiles =
    [
        "projects.csv", "employees.csv", "assignments.csv", "companies.csv",
        "historic_hours.csv", "settings.csv", "VERSION_HISTORY.txt"
    ];

    /// <summary>
    /// The order the areas move in.
    /// </summary>
    public static readonly IReadOnlyList<SyderioArea> MoveOrder =
    [
        SyderioArea.Reports, SyderioArea.Lists, SyderioArea.People, SyderioArea.FloSync
    ];

    /// <summary>
    /// The Syderio System folder under a site root; a trailing separator on the root is dropped.
    /// </summary>
    public static string SystemRoot(string siteRoot) => TrimRoot(siteRoot) + @"\" + FolderName;

    /// <summary>The General data folder under a site root.</summary>
    public static string GeneralRoot(string siteRoot) => TrimRoot(siteRoot) + @"\" + GeneralDataRelative;

    /// <summary>
    /// TryParseArea depends on this lower-case enum name, so renaming an enum member changes every
    /// stored area name.
    /// </summary>
    public static string AreaName(SyderioArea a) => a.ToString().ToLowerInvariant();

    /// <summary>Reads an area's name back to the area - the inverse of AreaName.</summary>
    public static bool TryParseArea(string? name, out SyderioArea area)
    {
        foreach (var value in Enum.GetValues<SyderioArea>())
        {
            if (!string.Equals(AreaName(value), name?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            area = value;
            return true;
        }

        // Installer is only the out value on failure; callers must go by the false return.
        area = SyderioArea.Installer;
        return false;
    }

    /// <summary>
    /// A site-relative path, cleaned for the mapping below: both separators folded to
    /// backslashes, both ends trimmed. Null when the path can't be segmented at all - rooted, or
    /// naming a parent/self directory - because nothing about where it lands would be reliable.
    /// </summary>
    public static string? CleanRelative(string? rel)
    {
        if (rel is null) return null;
        // Both ends are trimmed of spaces and backslashes, so " /Global/ " becomes "Global".
        var cleaned = rel.Replace('/', '\\').Trim().Trim('\\');
        // Empty input stays empty instead of becoming null, so callers tell an empty path from one
        // that can't be segmented.
        if (cleaned.Length == 0) return "";
        // Any colon marks the path as rooted, so a drive path or an alternate stream name both
        // give null.
        if (cleaned.Contains(':') || cleaned.Split('\\').Any(p => p == ".." || p == ".")) return null;
        return cleaned;
    }

    /// <summary>
    /// True for transient files that must never be copied across.
    /// </summary>
    public static bool IsOddName(string name)
    {
        // Empty or null names are never odd.
        return !string.IsNullOrEmpty(name) && OddName.IsMatch(name);
    }

    /// <summary>
    /// Sync conflicts, backups, temp files and open Office lock stubs.
    /// </summary>
    private static readonly Regex OddName = new(
        @"(\.bak($|[-.]))|"      // ".bak", "config.json.bak42", ...
        + @"(\.sync-conflict-)|" // Syncthing's own conflict naming
        + @"(\.tmp($|-))|"       // ".tmp" or a ".tmp-8d1c" suite of one
        + @"(^~\$)|"            // an open Office file's own lock stub
        + @"(\(conflict)",      // "report(conflict 14-23-30-this-pc).csv"
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Where a site-relative path goes under Syderio System: the area it belongs to and its path
    /// there.
    /// </summary>
    public static bool TryMap(string generalRelative, out SyderioArea area, out string systemRelative)
    {
        // The out values are set up front so every false return leaves them defined.
        area = SyderioArea.Installer;
        systemRelative = "";
        var rel = CleanRelative(generalRelative);
        // Null and empty both fail, so the site root itself never maps.
        if (string.IsNullOrEmpty(rel)) return false;

        var parts = rel.Split('\\');
        var first = parts[0];
        var rest = parts.Length == 1 ? "" : string.Join("\\", parts.Skip(1));
        var last = parts[^1];

        // A bare top-level name is kept even if it looks odd or ignored, since top-level names
        // pick the area below.
        if (parts.Length > 1 && IsOddName(last)) return false;
        if (parts.Length > 1 && SyderioSystemFolder.IsIgnoredName(last)) return false;

        // Lists: the global lists, and the list files at the top of the site.
        if (Eq(first, "Global"))
        {
            if (parts.Length == 1)
            {
                area = SyderioArea.Lists;
                systemRelative = "Company\\Global";
                return true;
            }

            // Only files directly under Global map; anything deeper is refused.
            if (parts.Length != 2) return false;
            var global = GlobalFiles.Any(f => Eq(f, last)) ||
                         (last.StartsWith("planner-repair-", StringComparison.OrdinalIgnoreCase) &&
                          last.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
            if (!global) return false;

            area = SyderioArea.Lists;
            systemRelative = "Company\\Global\\" + last;
            return true;
        }

        if (parts.Length == 1 && RootListFiles.Any(f => Eq(f, first)))
        {
            area = SyderioArea.Lists;
            // The name is taken from RootListFiles, so the target keeps that list's casing
            // whatever the source's case.
            systemRelative = "Company\\Root\\" + RootListFiles.First(f => Eq(f, first));
            return true;
        }

        if (Eq(first, InstallerName))
        {
            area = SyderioArea.Installer;
            // Installer has no move area of its own in MoveOrder, but it still maps, to
            // Company\Installer.
            systemRelative = JoinRelative(CompanyName + "\\" + InstallerName, rest);
            return true;
        }

        if (Eq(first, "FloSync"))
        {
            area = SyderioArea.FloSync;
            systemRelative = JoinRelative(ControlName, rest);
            return true;
        }

        // People: each person's folder, its planner, and its capture settings.
        if (Eq(first, "Personel"))
        {
            if (parts.Length == 1)
            {
                area = SyderioArea.People;
                systemRelative = PeopleName;
                return true;
            }

            if (parts.Length == 2)
            {
                area = SyderioArea.People;
                systemRelative = PeopleName + "\\" + parts[1];
                return true;
            }

            if (parts.Length != 3) return false;

            if (Eq(last, PlannerFileName))
            {
                area = SyderioArea.People;
                systemRelative = PeopleName + "\\" + parts[1] + "\\" + PlannerFileName;
                return true;
            }

            // Person folders starting with "_" are not people; their capture settings stay put.
            if (Eq(last, CaptureSettingsFileName) && !parts[1].StartsWith('_'))
            {
                area = SyderioArea.People;
                // Each person's capture settings file is flattened to one named file, e.g.
                // "Personel\Ann\capture-settings.json" becomes "Company\CaptureSettings\Ann.json".
                systemRelative = CompanyName + "\\" + CaptureSettingsName + "\\" + parts[1] + ".json";
                return true;
            }

            return false;
        }

        // Reports: the report folders, carried under Reports.
        var reportDir = ReportDirs.FirstOrDefault(d => Eq(d, first));
        if (reportDir is not null)
        {
            area = SyderioArea.Reports;
            // reportDir keeps the list's casing, so "workflow evidence\a.pdf" lands at
            // "Reports\Workflow Evidence\a.pdf".
            systemRelative = JoinRelative(ReportsName + "\\" + reportDir, rest);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The General folders and files an area is made of.
    /// </summary>
    public static IReadOnlyList<string> GeneralParts(SyderioArea area)
    {
        return area switch
        {
            SyderioArea.Installer => [InstallerName],
            SyderioArea.Reports => [.. ReportDirs],
            SyderioArea.Lists => ["Global", .. RootListFiles],
            SyderioArea.People => ["Personel"],
            SyderioArea.FloSync => ["FloSync"],
            _ => []
        };
    }

    /// <summary>True when any segment of the path is the Syderio System folder.</summary>
    public static bool IsUnderSystemRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Segments are compared whole, so "Syderio System Old" does not count as being under the
        // folder.
        return path.Replace('/', '\\').TrimEnd('\\').Split('\\').Any(part => Eq(part, FolderName));
    }

    /// <summary>
    /// True when a computer of this kind runs a release older than the minimum, or its version is
    /// unknown.
    /// </summary>
    public static bool IsBehind(string kind, string? version)
    {
        var minimum = FloSyncAppKinds.Normalize(kind) == "server" ? MinimumServerVersion : MinimumDesktopVersion;
        var normalized = FloSyncAppVersion.Normalize(version);
        // An unreadable version is treated as behind rather than ahead.
        if (normalized is null) return true;
        return FloSyncAppVersion.Compare(normalized, minimum) < 0;
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null root is read as empty, giving a path starting with a backslash.
    /// </summary>
    private static string TrimRoot(string siteRoot) => (siteRoot ?? "").Trim().TrimEnd('\\');

    /// <summary>
    /// An empty tail adds no trailing separator: ("Control", "") gives "Control".
    /// </summary>
    internal static string JoinRelative(string a, string b) => b.Length == 0 ? a : a + @"\" + b;
}
