using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace Syderio.Services;

/// <summary>
/// What happened to one shortcut during a rename pass, and why when it was
/// not renamed.
/// </summary>
public sealed record ShortcutPassItem(string Folder, string From, string To, ShortcutOutcome Outcome, string? Detail);

/// <summary>
/// Names this app's own shortcuts after the product it runs. Only shortcuts
/// named after one of the products, and that start this app (or its
/// uninstaller), are renamed.
/// </summary>
public static class ProductShortcuts
{
    public const string FloDriveName = "FloDrive";
    public const string SydeRioName = "SydeRio";

    /// <summary>"Uninstall FloDrive.lnk" carries the prefix instead.</summary>
    public const string UninstallPrefix = "Uninstall ";
    public const string LinkExtension = ".lnk";

    /// <summary>Setting key for the product the shortcuts were last renamed for.</summary>
    public const string DoneForSetting = "Product.ShortcutsDoneFor";

    /// <summary>The shortcut name for a product, or "" when unknown.</summary>
    public static string NameFor(PlanProduct plan) => plan switch
    {
        PlanProduct.FloDrive => FloDriveName,
        PlanProduct.SydeRio => SydeRioName,
        _ => "",
    };

    /// <summary>
    /// Which product this shortcut name belongs to, with or without the
    /// uninstall prefix, or Unknown for any other name.
    /// </summary>
    public static PlanProduct ProductOfShortcutFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return PlanProduct.Unknown;
        // Only the file name counts, so a folder named FloDrive does not make a shortcut belong to
        // it.
        string n = Path.GetFileName(fileName.Trim());
        if (!n.EndsWith(LinkExtension, StringComparison.OrdinalIgnoreCase)) return PlanProduct.Unknown;
        // "FloDrive .lnk" still matches because the trimmed stem is compared, ignoring case.
        n = n[..^LinkExtension.Length].Trim();
        if (n.StartsWith(UninstallPrefix, StringComparison.OrdinalIgnoreCase)) n = n[UninstallPrefix.Length..].Trim();
        if (n.Equals(FloDriveName, StringComparison.OrdinalIgnoreCase)) return PlanProduct.FloDrive;
        if (n.Equals(SydeRioName, StringComparison.OrdinalIgnoreCase)) return PlanProduct.SydeRio;
        return PlanProduct.Unknown;
    }

    /// <summary>
    /// What this shortcut's name becomes for <paramref name="plan"/>, or null when
    /// nothing should change: an unknown product, a name that is not one of the
    /// products' shortcuts, or one already right.
    /// </summary>
    public static string? NewFileName(PlanProduct plan, string fileName)
    {
        if (plan == PlanProduct.Unknown) return null;
        PlanProduct namesProduct = ProductOfShortcutFile(fileName);
        // Already right or not a product shortcut gives null, so repeated passes leave names
        // alone.
        if (namesProduct == PlanProduct.Unknown || namesProduct == plan) return null;
        // The uninstall prefix is kept, so "Uninstall SydeRio.lnk" becomes "Uninstall
        // FloDrive.lnk".
        bool isUninstall = Path.GetFileName(fileName.Trim()).StartsWith(UninstallPrefix, StringComparison.OrdinalIgnoreCase);
        return (isUninstall ? UninstallPrefix : "") + NameFor(plan) + LinkExtension;
    }

    /// <summary>
    /// Whether the shortcuts still need renaming: the product is known and is
    /// not the one they were last renamed for.
    /// </summary>
    public static bool PassNeeded(PlanProduct plan, string? doneFor) =>
        plan != PlanProduct.Unknown && ProductPlanPolicy.FromSetting(doneFor) != plan;

    /// <summary>
    /// Whether a shortcut at <paramref name="fileName"/> with launch target
    /// <paramref name="target"/> belongs to the app at <paramref name="appExePath"/>.
    /// A plain shortcut must point at the app's exe exactly; an uninstall
    /// shortcut must point at an unins*.exe in the app's folder.
    /// </summary>
    public static bool OwnsShortcut(string fileName, string? target, string appExePath)
    {
        string full = Normalise(target);
        string app = Normalise(appExePath);
        // An unreadable target or app path never counts as owned.
        if (full.Length == 0 || app.Length == 0) return false;

        // Plain shortcuts need an exact path match, ignoring case, after normalising both sides.
        if (!Path.GetFileName(fileName ?? "").StartsWith(UninstallPrefix, StringComparison.OrdinalIgnoreCase))
            return string.Equals(full, app, StringComparison.OrdinalIgnoreCase);

        string? appFolder = Path.GetDirectoryName(app);
        string? fullFolder = Path.GetDirectoryName(full);
        string fullName = Path.GetFileName(full);
        // An uninstall shortcut is owned when it starts an unins*.exe beside the app's exe, e.g.
        // "unins000.exe".
        return appFolder != null && fullFolder != null &&
               string.Equals(appFolder, fullFolder, StringComparison.OrdinalIgnoreCase) &&
               fullName.StartsWith("unins", StringComparison.OrdinalIgnoreCase) &&
               fullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalises a launch target: quotes trimmed, environment variables
    /// expanded, GetFullPath. Returns "" for anything that cannot be resolved.
    /// </summary>
    private static string Normalise(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            // Quotes are removed before expansion so a quoted "%ProgramFiles%\..." target still
            // resolves.
            string expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            return Path.GetFullPath(expanded);
        }
        catch { return ""; }
    }

    /// <summary>
    /// The folders searched for shortcuts: this user's and the common Programs
    /// folders with their subfolders one level down (Startup excluded), this
    /// user's desktop and the common desktop.
    /// </summary>
    public static IReadOnlyList<string> DefaultFolders()
    {
        // Order sets the report order: user Programs, common Programs, then the two desktops.
        List<string> folders = new();
        folders.AddRange(WithSubfolders(Environment.GetFolderPath(Environment.SpecialFolder.Programs)));
        folders.AddRange(WithSubfolders(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)));
        foreach (string d in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                 })
            if (!string.IsNullOrWhiteSpace(d)) folders.Add(d);
        return folders;
    }

    public static IReadOnlyList<string> WithSubfolders(string? root)
    {
        List<string> all = new();
        if (string.IsNullOrWhiteSpace(root)) return all;
        try
        {
            // A missing root gives an empty list, and a listing error keeps the folders found so
            // far.
            if (!Directory.Exists(root)) return all;
            all.Add(root);
            foreach (string child in Directory.EnumerateDirectories(root))
                if (!string.Equals(Path.GetFileName(child), "Startup", StringComparison.OrdinalIgnoreCase))
                    all.Add(child);
        }
        catch { }
        return all;
    }

    /// <summary>
    /// Renames every shortcut this app owns in <paramref name="folders"/> to the
    /// name for <paramref name="plan"/> and reports what happened to each.
    ///
    /// <paramref name="readTarget"/> reads the link's launch target and
    /// <paramref name="move"/> performs the rename (File.Move by default);
    /// <paramref name="afterRename"/> is called after each successful rename.
    /// </summary>
    public static IReadOnlyList<ShortcutPassItem> Run(
        PlanProduct plan,
        IEnumerable<string> folders,
        string appExePath,
        Func<string, string?> readTarget,
        Action<string, string>? afterRename = null,
        Action<string, string>? move = null)
    {
        List<ShortcutPassItem> log = new();
        // An Unknown plan gives no new name, so the pass is skipped with an empty report.
        if (plan == PlanProduct.Unknown) return log;
        move ??= (from, to) => File.Move(from, to);

        // Blank and repeated folders, ignoring case, are scanned once so no shortcut is visited
        // twice.
        foreach (string folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            List<string> links;
            try
            {
                if (!Directory.Exists(folder)) continue;
                // The listing is taken up front so renames in this folder do not disturb the loop.
                links = Directory.EnumerateFiles(folder, "*.lnk", SearchOption.TopDirectoryOnly).ToList();
            }
            catch
            {
                // A folder that cannot be listed is skipped without an entry in the report.
                continue;
            }
            foreach (string file in links)
            {
                string from = Path.GetFileName(file);
                string? to = NewFileName(plan, from);
                if (to == null) continue;
                string taken = Path.Combine(folder, to);

                // Ownership is checked before the rename is attempted.
                string? target = null;
                // A target that cannot be read stays null and the shortcut then counts as not
                // owned.
                try { target = readTarget(file); } catch { }
                if (!OwnsShortcut(from, target, appExePath))
                {
                    log.Add(new ShortcutPassItem(folder, from, to, ShortcutOutcome.NotOurs, "it does not start this app"));
                    continue;
                }

                // An existing shortcut under the new name is never overwritten.
                if (File.Exists(taken))
                {
                    log.Add(new ShortcutPassItem(folder, from, to, ShortcutOutcome.NameTaken, "a shortcut with that name is already there"));
                    continue;
                }
                try
                {
                    move(file, taken);
                    log.Add(new ShortcutPassItem(folder, from, to, ShortcutOutcome.Renamed, null));
                    // A failing callback cannot turn a done rename into a failure.
                    try { afterRename?.Invoke(file, taken); } catch { }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
                {
                    // Permission errors get their own outcome, e.g. a common folder that a
                    // standard account cannot change.
                    log.Add(new ShortcutPassItem(folder, from, to, ShortcutOutcome.NoPermission, "this account may not change that folder"));
                }
                catch (Exception ex)
                {
                    log.Add(new ShortcutPassItem(folder, from, to, ShortcutOutcome.Failed, ex.Message));
                }
            }
        }
        return log;
    }

    /// <summary>
    /// The shell may go on showing a renamed shortcut under its old name until
    /// it is told about the rename.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, string? dwItem1, string? dwItem2);

    private const int ShcneRenameItem = 0x00000001;
    private const uint ShcnfPathW = 0x00000005;
    private const uint ShcnfFlushNoWait = 0x00002000;

    /// <summary>Tells the shell that a shortcut was renamed.</summary>
    public static void NotifyShellOfRename(string from, string to)
    {
        // A failure to notify the shell is ignored; the rename has already happened.
        try { SHChangeNotify(ShcneRenameItem, ShcnfPathW | ShcnfFlushNoWait, from, to); }
        catch { }
    }
}
