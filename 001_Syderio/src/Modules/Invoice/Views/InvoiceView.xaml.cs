using System;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Invoice.Views.Tabs;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views;

/// <summary>
/// InvoiceView.
/// Tabs: Invoices, Pending Subbies / Subbies To Pay / Project Summary /
/// Reporting / Permissions (gated by role visibility).
/// </summary>
public partial class InvoiceView : UserControl
{
    private readonly PermissionsService _permissions;

    public InvoiceView()
    {
        InitializeComponent();

        var supabase = ResolveSupabase();
        _permissions = new PermissionsService(supabase);

        // Loaded can fire again when the control is re-parented, so permission loading, tab wiring
        // and the wizard check can run more than once.
        Loaded += async (_, _) => await OnLoadedAsync();
    }

    private static SupabaseClient ResolveSupabase()
    {
        var app = System.Windows.Application.Current as App
                  ?? throw new InvalidOperationException("App.Current is not a Syderio App");
        return app.Supabase
               ?? throw new InvalidOperationException("SupabaseClient not initialised");
    }

    private async System.Threading.Tasks.Task OnLoadedAsync()
    {
        try
        {
            // A failed load is only logged, so tab gating below runs on whatever state the service
            // holds after the failure.
            await _permissions.LoadCurrentUserAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("Invoice permissions load failed: " + ex.Message);
        }

        // Tabs are wired before the wizard because ShowDialog blocks until the wizard closes.
        await ApplyTabVisibilityAsync();
        TryShowFirstLaunchWizard();
    }

    /// <summary>
    /// Auto-launch the first-launch setup wizard for admins when the local
    /// SQLite DB is accessible.
    ///
    /// Suppressed once the invoice_setup_completed meta key is set to "1".
    /// </summary>
    private void TryShowFirstLaunchWizard()
    {
        try
        {
            // Only admins see the wizard, and only when the local personnel database can be
            // opened.
            if (!_permissions.IsAdmin) return;
            if (!Syderio.Data.PersonnelDatabase.IsAccessibleAtDefaultPath()) return;

            // Skip if the admin has already completed the wizard once.
            using (var db = new Syderio.Data.PersonnelDatabase(
                       Syderio.Data.PersonnelDatabase.ResolveDefaultPath()))
            {
                // Any value other than "1", including a missing key, shows the wizard again on the
                // next load.
                if (db.GetMeta("invoice_setup_completed") == "1")
                    return;
            }

            var owner = System.Windows.Window.GetWindow(this);
            var dlg = new Syderio.Modules.Invoice.Views.Dialogs.FirstLaunchWizard();
            // With no owning window, for example before the control is attached, the dialog opens
            // without an owner.
            if (owner != null) dlg.Owner = owner;
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            // Wizard failures are logged and never stop the view from loading.
            Syderio.Helpers.Logger.Warn("FirstLaunchWizard trigger failed: " + ex.Message);
        }
    }

    private async System.Threading.Tasks.Task ApplyTabVisibilityAsync()
    {
        // Gate non-Invoices tabs by role.
        TabPendingSubbies.Visibility = _permissions.CanViewAnyInvoice
            ? Visibility.Visible : Visibility.Collapsed;
        // Subbies To Pay and Project Summary share the Pending Subbies rule, CanViewAnyInvoice.
        TabSubbiesToPay.Visibility = TabPendingSubbies.Visibility;
        TabProjectSummary.Visibility = TabPendingSubbies.Visibility;
        TabReporting.Visibility = (_permissions.IsAdmin || _permissions.IsFinance)
            ? Visibility.Visible : Visibility.Collapsed;
        TabPermissions.Visibility = _permissions.CanManagePermissions
            ? Visibility.Visible : Visibility.Collapsed;

        var supabase = ResolveSupabase();
        var counter = new InvoiceCounterService(supabase);

        // Pull the mirror worker off App and hand it to the services.
        var mirror = (System.Windows.Application.Current as Syderio.App)?.InvoiceMirror;
        var invoiceService = new InvoiceService(supabase, counter, mirror);
        var payoutService = new PayoutService(supabase, mirror);

        // Reuse the app-wide project-name cache when available; otherwise
        // construct a fresh lookup and preload it.
        var app = System.Windows.Application.Current as Syderio.App;
        ProjectNameLookup projectLookup;
        if (app?.ProjectNameLookup != null)
        {
            projectLookup = app.ProjectNameLookup;
        }
        else
        {
            // The fresh lookup is preloaded here, and the app-wide cache is used without
            // preloading.
            projectLookup = new ProjectNameLookup(supabase);
            await projectLookup.PreloadAsync();
        }

        var invoiceLookup = new InvoiceNumberLookup(supabase);
        await invoiceLookup.PreloadAsync();

        // Always show Invoices tab content
        var invoicesTab = new InvoicesTab(invoiceService, counter, _permissions, projectLookup, payoutService);
        TabInvoices.Content = invoicesTab;

        // Without CanViewAnyInvoice the remaining tabs stay collapsed and keep no content.
        if (!_permissions.CanViewAnyInvoice) return;

        // Pending Subbies
        var pendingTab = new PendingSubbiesTab(payoutService, invoiceService, projectLookup, _permissions);
        TabPendingSubbies.Content = pendingTab;

        // Subbies To Pay
        var toPayTab = new SubbiesToPayTab(payoutService, projectLookup, invoiceLookup);
        TabSubbiesToPay.Content = toPayTab;

        // Show badge with due count.
        await UpdateSubbiesBadgeAsync(payoutService);

        // Project Summary — PersonnelService from the local SQLite DB.
        // The service stays null if the DB is unavailable.
        Syderio.Modules.Invoice.Services.PersonnelService? personnelService = null;
        if (Syderio.Data.PersonnelDatabase.IsAccessibleAtDefaultPath())
        {
            try
            {
                // A failed open is only logged, and Project Summary then gets a null personnel
                // service.
                personnelService = new Syderio.Modules.Invoice.Services.PersonnelService(
                    new Syderio.Data.PersonnelDatabase(
                        Syderio.Data.PersonnelDatabase.ResolveDefaultPath()));
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn("PersonnelDb open failed: " + ex.Message);
            }
        }

        // Timesheet hours feed from App.TimesheetSync; null when unavailable.
        Syderio.Services.TimesheetSync? timesheetSync = null;
        // Any failure reading TimesheetSync is swallowed, so the summary tab receives null.
        try { timesheetSync = (System.Windows.Application.Current as Syderio.App)?.TimesheetSync; }
        catch { /* leave null */ }

        // Cloud rate source - only allocated for users with CanShowAggregateCost.
        Syderio.Modules.Invoice.Services.CloudPersonnelRateService? cloudRateService = null;
        // The summary and reporting tabs receive null when the user lacks CanShowAggregateCost or
        // construction fails.
        if (_permissions.CanShowAggregateCost)
        {
            try { cloudRateService = new Syderio.Modules.Invoice.Services.CloudPersonnelRateService(supabase); }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn("CloudPersonnelRateService init failed: " + ex.Message); }
        }

        // Project Summary
        var summaryTab = new ProjectSummaryTab(invoiceService, _permissions, projectLookup, personnelService, timesheetSync, supabase, cloudRateService);
        TabProjectSummary.Content = summaryTab;

        // Reporting (admin or finance)
        if (_permissions.IsAdmin || _permissions.IsFinance)
        {
            var reportingTab = new ReportingTab(invoiceService, payoutService, projectLookup, _permissions, supabase, cloudRateService);
            TabReporting.Content = reportingTab;
        }

        // Permissions (admin only)
        if (_permissions.IsAdmin)
        {
            // The callback refreshes the shared _permissions instance that every tab holds. It
            // does not re-run tab visibility or rebuild the tabs.
            var permTab = new PermissionsTab(supabase, projectLookup, async () =>
            {
                // After any grant/revoke, reload current-user state.
                try { await _permissions.LoadCurrentUserAsync(); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Permissions reload after grant/revoke failed: " + ex.Message); }
            });
            TabPermissions.Content = permTab;
        }
    }

    private async System.Threading.Tasks.Task UpdateSubbiesBadgeAsync(PayoutService payoutService)
    {
        try
        {
            var due = await payoutService.ListForToPayTabAsync(PayoutFilter.DueNow);
            var count = due.Count;
            // A zero count, or any failure in the query, leaves the plain header with no count.
            TabSubbiesToPay.Header = count > 0 ? $"Subbies To Pay ({count})" : "Subbies To Pay";
        }
        catch { /* keep default header */ }
    }
}
