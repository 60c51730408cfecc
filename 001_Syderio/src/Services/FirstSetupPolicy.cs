using Syderio.Data;
using System.IO;

namespace Syderio.Services;

/// <summary>
/// What the first-setup screen asks and how it is saved.
/// </summary>
public sealed record FirstSetupValues(
    string FirstName,
    string Surname,
    string Email,
    string ProjectsFolder,      // Where the projects live.
    int ReminderIndex = 1,      // 0 = Every hour, 1 = Every two hours, 2 = Never.
    string IdleMinutes = "5",
    string CaptureSeconds = "5");

public static class FirstSetupPolicy
{
    public const string EmailExample = "e.g. name@company.co.za";

    public const string ProjectsFolderHint =
        "Browse to the folder where your project files are stored, for example your OneDrive or SharePoint folder.";

    public const string BrowseDescription =
        "Select the folder where your project files are stored";

    /// <summary>
    /// Whether the whole first-setup screen should be skipped: the company is
    /// known and is not the home company, and the sign-in gave a name and a
    /// usable email.
    /// </summary>
    public static bool SkipScreen(bool prilebexCompany, bool companyKnown, string loginName, string loginEmail) =>
        !prilebexCompany && companyKnown &&
        !string.IsNullOrWhiteSpace(loginName) &&
        !string.IsNullOrWhiteSpace(loginEmail) &&
        loginEmail.Contains('@');

    /// <summary>
    /// The reminder, the idle timeout and the capture interval belong to SydeRio only.
    /// </summary>
    public static bool ShowTimesheetSettings(ProductFace face) =>
        face == ProductFace.SydeRio;

    public static string WindowTitle(ProductFace face)
        => ProductPlanPolicy.ProductName(face) + " setup";

    public static string Welcome(ProductFace face)
        => "Welcome to " + ProductPlanPolicy.ProductName(face);

    public static string StartButton(ProductFace face)
        => "Start using " + ProductPlanPolicy.ProductName(face);

    /// <summary>
    /// Only the default face gets the files wording; every other face gets the time capture
    /// wording.
    /// </summary>
    public static string Subtitle(ProductFace face)
        => face != default
            ? "Your time capture assistant. Let's get you set up."
            : "Your company's files on this computer. Let's get you set up.";

    /// <summary>
    /// The folder most likely to be the company's project root, for the
    /// pre-fill: the company's own cloud folders first when it is the home
    /// company, then OneDrive. Empty when none of them exists.
    /// </summary>
    public static string SuggestProjectsFolder(
        string userProfile,
        bool prilebexCompany,
        Func<string, bool> folderExists)
    {
        // Order is priority: the first existing folder wins, so the company's own folders beat
        // plain OneDrive.
        var candidates = new List<string>();
        if (prilebexCompany)
        {
            candidates.Add(Path.Combine(userProfile, "OneDrive", "Prilebex Consulting"));
            candidates.Add(Path.Combine(userProfile, "OneDrive - Prilebex Consulting"));
            candidates.Add(Path.Combine(userProfile, "Prilebex Consulting"));
        }
        candidates.Add(Path.Combine(userProfile, "OneDrive"));

        foreach (var c in candidates)
            if (folderExists(c)) return c;
        return "";
    }

    /// <summary>
    /// The folder to register as a project root, or null when there is none
    /// to register: an empty choice, a path this machine cannot express, a
    /// drive or filesystem root, the user profile itself, or a folder that
    /// holds the user profile.
    /// </summary>
    public static string? ProjectRootFor(string chosen, string userProfile)
    {
        if (string.IsNullOrWhiteSpace(chosen)) return null; // Nothing to decide on; do not add a root.

        string fullChosen, fullProfile;
        try
        {
            // Full paths with no trailing separator, so "C:\Users\a\" and "C:\Users\a" compare
            // equal below.
            fullChosen  = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chosen.Trim()));
            fullProfile = Path.TrimEndingDirectorySeparator(Path.GetFullPath(userProfile));
        }
        catch
        {
            // GetFullPath throws on invalid characters or unsupported forms; any such choice
            // registers no root.
            return null; // Not a path this machine can even express.
        }

        // The volume's own root: "C:\" on Windows, "/" on Unix.
        string? volumeRoot = Path.GetPathRoot(fullChosen);
        // Separators are trimmed on both sides so "C:\" and "C:" both count as the volume root.
        if (volumeRoot is not null &&
            fullChosen.TrimEnd('\\', '/').Equals(
                volumeRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The profile itself.
        if (fullChosen.Equals(fullProfile, StringComparison.OrdinalIgnoreCase))
            return null;

        // A folder that has the profile under it.
        if (fullProfile.StartsWith(fullChosen + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            return null;

        // Appending the separator in the check above keeps a sibling such as "C:\Users\al" from
        // matching a profile of "C:\Users\alex".
        return fullChosen;
    }

    public static void Save(SyderioDatabase db, FirstSetupValues v, string userProfile)
    {
        db.SetSetting("FirstName", v.FirstName.Trim());
        db.SetSetting("Surname",   v.Surname.Trim());
        db.SetSetting("Email",     v.Email.Trim());

        // Where the projects live.
        db.SetSetting("OneDrivePath", (v.ProjectsFolder ?? "").Trim());

        // The reminder index maps to minutes: 0 gives 60, 1 gives 120, anything else gives 0,
        // meaning no reminder.
        var interval = v.ReminderIndex switch { 0 => "60", 1 => "120", _ => "0" };
        db.SetSetting("ReminderIntervalMinutes", interval);
        db.SetSetting("IdleTimeoutMinutes",
            int.TryParse(v.IdleMinutes, out var im) && im > 0 ? im.ToString() : "5");
        db.SetSetting("CaptureIntervalSeconds",
            int.TryParse(v.CaptureSeconds, out var cap) && cap > 0 ? cap.ToString() : "5");

        // Entry rules a first-time user would never think to set.
        db.SetSetting("AdditionalTimeThreshold", "2");
        db.SetSetting("MergeThresholdMinutes", "3");

        db.SetSetting("SetupComplete", "true");

        // A fresh database knows no projects: Admin and Private are added locally.
        db.EnsureProject("Admin", "Admin", true);
        // EnsureProject is called on every run, so a repeat save leaves existing Admin and Private
        // projects in place.
        db.EnsureProject("Private", null, true);

        // The chosen folder becomes the first project root, only when none
        // exists yet, so a re-run does not touch an edited list.
        if (!db.HasProjectRoots())
        {
            // The raw folder is checked again here, so a root, the profile or a folder above it is
            // saved as a setting but never registered as a root.
            var root = ProjectRootFor(v.ProjectsFolder, userProfile);
            if (root is not null)
                db.AddProjectRoot(root, "Projects - Documents", null, "extract");
        }
    }
}
