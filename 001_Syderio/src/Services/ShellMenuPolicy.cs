using System.Collections.Generic;

namespace Syderio.Services;

/// <summary>Which activity-bar module buttons show for the current entitlements.</summary>
public sealed record ShellModuleButtons(
    bool Assistant,
    bool Timesheet,
    bool Planner,
    bool Diary,
    bool Invoice,
    bool FarmGent,
    bool FloSync,
    bool EmailBackupItem);

/// <summary>Which workspace settings items and module buttons a shell may show for a product face.</summary>
public static class ShellMenuPolicy
{
    // Settings item keys.
    public const string Preferences = "Preferences";
    /// <summary>
    /// These keys are compared against FloDriveSettingsItems by plain string equality, so renaming
    /// a value changes which faces show the item.
    /// </summary>
    public const string Reports = "Reports";
    public const string AiUsage = "AiUsage";
    public const string AiEngine = "AiEngine";
    public const string ConnectM365 = "ConnectM365";
    public const string EmailBackup = "EmailBackup";
    public const string Projects = "Projects";
    public const string Assignments = "Assignments";
    public const string Personnel = "Personnel";
    public const string Permissions = "Permissions";
    public const string Sensitive = "Sensitive";
    public const string CompanySettings = "CompanySettings";
    public const string FloDrive = "FloDrive";
    public const string InviteStaff = "InviteStaff";
    public const string Backup = "Backup";
    public const string SignOut = "SignOut";

    /// <summary>The header key of the FloDrive settings item.</summary>
    public const string FloDriveItemHeader = "FloDrive";

    /// <summary>Whether FloChat is retired.</summary>
    public static readonly bool FloChatRetired = true;

    /// <summary>Every settings item a shell can offer.</summary>
    public static readonly IReadOnlyList<string> AllSettingsItems = new[]
    {
        Preferences, Reports, AiUsage, AiEngine, ConnectM365, EmailBackup,
        Projects, Assignments, Personnel, Permissions, Sensitive, CompanySettings, FloDrive,
        InviteStaff, Backup, SignOut,
    };

    /// <summary>The settings items the FloDrive face may show.</summary>
    public static readonly IReadOnlyList<string> FloDriveSettingsItems =
        new[] { CompanySettings, FloDrive, InviteStaff, SignOut };

    /// <summary>The module buttons for a face and its enabled module keys. The FloDrive face shows only the
    /// sync button. <paramref name="enabledModules"/> null shows every module; otherwise a module shows when
    /// one of its keys is enabled. The FarmGent button also needs a farm member. The sync button follows
    /// <paramref name="floSyncAvailable"/>.</summary>
    public static ShellModuleButtons Modules(
        ProductFace face, IReadOnlySet<string>? enabledModules, bool farmMember, bool floSyncAvailable)
    {
        // The FloDrive face ignores entitlements and farm membership entirely; only the sync
        // button can show, and it follows floSyncAvailable alone.
        if (face == ProductFace.FloDrive) return new ShellModuleButtons(
            false, false, false, false, false, false, floSyncAvailable, false);
        // Computed before the null check so both branches share it: a null set means every module,
        // but a non-member still never sees FarmGent.
        bool showFarmGent = farmMember && (enabledModules == null || enabledModules.Contains("farmgent"));
        // Null means no entitlement filter, which differs from an empty set: an empty set hides
        // every module button except sync.
        if (enabledModules == null)
            return new ShellModuleButtons(true, true, true, true, true, showFarmGent, floSyncAvailable, true);
        // Keys are matched as stored in the set, so case sensitivity depends on the comparer the
        // caller built the set with; "Diary" misses a default set holding "diary".
        return new ShellModuleButtons(
            Any(enabledModules, "ai_assistant", "assistant"),
            Any(enabledModules, "timesheets"),
            Any(enabledModules, "planner", "task_planner"),
            Any(enabledModules, "diary"),
            Any(enabledModules, "invoice"),
            showFarmGent,
            floSyncAvailable,
            Any(enabledModules, "email_archive"));
    }

    /// <summary>Whether a settings item may appear for this product face: the SydeRio face may show every
    /// item, any other face only <see cref="FloDriveSettingsItems"/>.</summary>
    public static bool SettingsItemAllowed(ProductFace face, string item) =>
        face == ProductFace.SydeRio || FloDriveSettingsItems.Contains(item);

    /// <summary>
    /// True when any alias is enabled, so a module renamed in entitlements can list old and new
    /// keys; with no names given it returns false.
    /// </summary>
    private static bool Any(IReadOnlySet<string> modules, params string[] names)
    {
        foreach (var name in names) if (modules.Contains(name)) return true;
        return false;
    }
}
