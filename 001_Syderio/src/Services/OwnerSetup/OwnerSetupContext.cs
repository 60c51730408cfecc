/*
 * Gathers everything the owner setup wizard needs into one context of services and delegates with
 * harmless defaults, and builds the production version of it. Show works out the tenant and plan
 * and falls back to the staff step alone when the company cannot be used. Otherwise BuildContext
 * connects the delegates to the app's timesheet sync, database, cloud client and dialogs, and the
 * wizard opens modally. Most delegates read app state when they are called, not when the context
 * is built, so a folder or sync that appears between steps is picked up.
 */
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.FloSync.Views;
using Syderio.Services;
using Syderio.Services.CompanyJoin;
using Syderio.Views;
using Syderio.Views.OwnerSetup;
using Supabase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace Syderio.Services.OwnerSetup;

public sealed class OwnerSetupContext
{
    public Guid TenantId { get; init; }
    public string CompanyName { get; init; } = "";
    public string OwnerName { get; init; } = "";

    public PlanProduct Plan { get; init; }

    public IJoinLocalStore Store { get; init; }

    public IDriveSetupStep Drive { get; init; }
    public IBringInLauncher BringIn { get; init; }
    public Func<bool> DataFolderReady { get; init; } = () => false;

    public Func<OwnerSetupImporter> CreateImporter { get; init; } = () => null;
    public Func<IEnumerable<string>> ExistingProjectNames { get; init; }
        = () => Array.Empty<string>();

    public CompanyLogoCloud LogoCloud { get; init; }
    public Func<string> PickFolder { get; init; } = () => null;
    public Func<string> PickImage { get; init; } = () => null;

    public Func<string, CancellationToken, ScanTree> Scan { get; init; }
        = (root, ct) => FolderScanner.Scan(root, ct: ct);
    public Func<Task> RunPeopleStepAsync { get; init; } = () => Task.CompletedTask;
    public Action OpenCompanySettings { get; init; }
    public Action RequestRestart { get; init; }
    public Action AfterImport { get; init; } = () => { };

    public Func<string, bool> FolderExists { get; init; } = Directory.Exists;
    /// <summary>
    /// By default every path counts as on the company drive.
    /// </summary>
    public Func<string, bool> IsOnCompanyDrive { get; init; } = _ => true;

    /// <summary>
    /// A new progress object is built over Store and TenantId on each access; none is cached.
    /// </summary>
    public OwnerSetupProgress Progress => new OwnerSetupProgress(Store, TenantId);
}

/// Production wiring of the owner setup.
internal static class OwnerSetupHost
{
    internal static void Show(App app, SupabaseClient supabase,
        ICompanyJoinClient client, IJoinNotifier notifier,
        OwnerSetupRequest request, OwnerSetupStep? startAt, Window owner)
    {
        var db = app.Database;
        // The request's tenant wins; otherwise the device's current tenant is used.
        var tenantId = request.TenantId ?? TenantContext.Current;

        // The full wizard needs a database and a known current tenant equal to the requested one.
        // A request for any other tenant gets only the staff step.
        if (db is null || !tenantId.HasValue
            || !TenantContext.IsKnown || TenantContext.Current != tenantId.Value)
        {
            Logger.Info("[OwnerSetup] The company is not known yet, so only the " +
                "staff step is shown.");
            ShowStaffStepOnly(supabase, client, notifier, request, owner);
            return;
        }

        // The request's plan is used unless it is Unknown. Next comes the app product's plan, and
        // Unknown if there is no product.
        var plan = request.Plan != PlanProduct.Unknown ? request.Plan
            : app.Product?.Plan ?? PlanProduct.Unknown;

        // The request is copied with the resolved plan, so BuildContext and the staff step it
        // opens see that plan.
        var wizard = new OwnerSetupWizardWindow(
            BuildContext(app, supabase, client, notifier, request with { Plan = plan },
                tenantId.Value, owner),
            startAt);

        // The dialog is given an owner only when the owner window is visible; otherwise it opens
        // with none.
        if (owner is not null && owner.IsVisible)
            wizard.Owner = owner;

        wizard.ShowDialog();
    }

    private static void ShowStaffStepOnly(SupabaseClient supabase,
        ICompanyJoinClient client, IJoinNotifier notifier,
        OwnerSetupRequest request, Window owner)
    {
        Action settings = null;
        FirstSetupWindow window = null;

        if (TenantContext.IsKnown)
            settings = () => new CompanySettingsWindow(supabase) { Owner = window }.ShowDialog();

        window = new FirstSetupWindow(client, notifier, request, settings);

        if (owner is not null && owner.IsVisible)
            window.Owner = owner;

        window.ShowDialog();
    }

    internal static OwnerSetupContext BuildContext(App app, SupabaseClient supabase,
        ICompanyJoinClient client, IJoinNotifier notifier,
        OwnerSetupRequest request, Guid tenantId, Window owner)
    {
        var db = app.Database;

        // Falls back to the app's company name, then to the text "your company".
        var company = !string.IsNullOrWhiteSpace(request.CompanyName)
            ? request.CompanyName
            : app.CompanyName ?? "your company";

        // Without a sync user name, the two settings are joined and trimmed, so two empty settings
        // give "" rather than " ".
        var ownerName = app.TimesheetSync?.UserName
            ?? ((db.GetSetting("FirstName") + " " + db.GetSetting("Surname")).Trim());

        // A local function rather than a captured value, so every delegate below sees the sync's
        // current folder.
        string DataFolder() => app.TimesheetSync?.TimesheetsFolder;

        // Settings opens only for a company this device is signed into.
        Action openSettings = null;
        if (TenantContext.IsKnown)
            openSettings = () => new CompanySettingsWindow(supabase)
            {
                Owner = owner is not null && owner.IsVisible ? owner : null,
            }.ShowDialog();

        return new OwnerSetupContext
        {
            TenantId = tenantId,
            CompanyName = company,
            OwnerName = ownerName,
            Plan = request.Plan,
            Store = new DatabaseJoinStore(db),

            Drive = OwnerSetupDrive.Resolve(DataFolder),

            BringIn = new FloSyncBringInLauncher(
                () => app.FloSync,
                () => app.MainWindow),

            DataFolderReady = () =>
            {
                var folder = DataFolder();
                return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder);
            },
            CreateImporter = () =>
            {
                var sync = app.TimesheetSync;
                // No importer is made until the sync exists and its folder exists on disk.
                if (sync is null || DataFolder() is null || !Directory.Exists(DataFolder()))
                    return null;

                // The tenant is passed both as a fixed id and as a delegate that reads the current
                // tenant on each call.
                return new OwnerSetupImporter(
                    new TimesheetSyncOwnerSetupLocal(sync, db),
                    new SupabaseOwnerSetupCloud(supabase),
                    tenantId, () => TenantContext.Current, company, ownerName,
                    Environment.MachineName, null);
            },
            ExistingProjectNames = () => app.TimesheetSync
                ?.GetAllProjectsIncludingInactive().Select(p => p.Name).ToList()
                ?? new List<string>(),

            LogoCloud = new CompanyLogoCloud(supabase),
            PickFolder = PickFolder,
            PickImage = PickImage,

            RunPeopleStepAsync = () =>
            {
                // ShowDialog blocks, so the returned task is already complete when the staff
                // window closes.
                new FirstSetupWindow(client, notifier, request,
                    openSettings).ShowDialog();
                return Task.CompletedTask;
            },

            OpenCompanySettings = openSettings,
            RequestRestart = () => FloSyncViewHost.RestartApp?.Invoke(),
            AfterImport = () => app.RebuildResolverIndex(),

            IsOnCompanyDrive = path => OnCompanyDrive(
                CompanyDrive.Current.RootWithSlash, path),
        };
    }

    /// Same drive root, case-insensitively. A path that cannot be parsed is
    /// not on the drive.
    internal static bool OnCompanyDrive(string dataFolder, string path)
    {
        try
        {
            var mine = Path.GetPathRoot(dataFolder ?? "");
            var theirs = Path.GetPathRoot(path);
            // Null dataFolder becomes "", whose empty root makes this false. For example "D:\Jobs"
            // and "d:\Data" have roots "D:\" and "d:\", which match ignoring case, so this is
            // true; a relative path has an empty root and never matches.
            return !string.IsNullOrEmpty(mine) && string.Equals(mine, theirs,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // A path that makes GetPathRoot throw counts as off the drive.
            return false;
        }
    }

    static string PickFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a folder.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        // Cancelling returns null; the new-folder button is hidden, so only existing folders can
        // be chosen.
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }

    static string PickImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose your company logo",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
            CheckFileExists = true,
        };
        // ShowDialog returns a nullable bool, so only true yields a file; cancel or close gives
        // null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

}
