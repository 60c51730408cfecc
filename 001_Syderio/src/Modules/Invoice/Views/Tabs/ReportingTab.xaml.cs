/*
 * Builds a per-project invoice rollup for the current tenant, with optional cost and chargeout
 * figures, and shows it in a grid with summary labels. When the control loads, LoadAsync reads the
 * tenant's projects from Supabase, takes each project's active flag from the timesheet project
 * list, builds an hours map per project and employee, fills the project combo and then calls
 * ReloadAsync. ReloadAsync groups invoices by project, prices hours at today's rates, adds
 * subcontractor payouts and writes every total. The filter buttons change _filterIds and rerun
 * ReloadAsync, and a generation counter makes an older run stop once a newer one starts. The
 * export writes whatever rows the grid currently holds.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;
using Microsoft.Win32;

namespace Syderio.Modules.Invoice.Views.Tabs;

public partial class ReportingTab : System.Windows.Controls.UserControl
{
    // Every Supabase query in reporting filters to the signed-in user's tenant_id.
    private static System.Guid TenantFilter => Syderio.Services.TenantContext.ReadFilter;
    private readonly InvoiceService _invoiceService;
    private readonly PayoutService _payoutService;
    private readonly ProjectNameLookup _projectLookup;
    private readonly PermissionsService _permissions;
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Bound to ProjectGrid in the constructor, so ReloadAsync clears and refills this same
    /// instance rather than replacing it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ProjectRollupRow> _rows = new();
    /// <summary>
    /// Every tenant project except non-project timesheet names, sorted by name; the Active/Archived
    /// radio buttons only narrow this list for the combo.
    /// </summary>
    private System.Collections.Generic.List<ReportingProjectItem> _allProjects = new();
    /// <summary>
    /// An empty set means "all projects with at least one invoice". Otherwise only these ids are
    /// reported, even ones with no invoices.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.Guid> _filterIds = new();
    private Syderio.Modules.Invoice.Services.PersonnelService? _personnelService;
    /// <summary>
    /// Hours keyed by (project name, employee name) and matched through ProjectEmployeeKeyComparer.
    /// LoadAsync replaces the whole map, and when the hours load fails it becomes an empty map.
    /// </summary>
    private System.Collections.Generic.Dictionary<(string Project, string Employee), double> _hoursMap = new(Syderio.Modules.Invoice.Services.ProjectEmployeeKeyComparer.Instance);
    /// <summary>
    /// When this is null, cost and chargeout are never computed, even for users who may see
    /// aggregate cost.
    /// </summary>
    private readonly Syderio.Modules.Invoice.Services.CloudPersonnelRateService? _cloudRates;
    /// <summary>
    /// Raised by each ReloadAsync call. A run that sees a different value after an await returns
    /// without touching the labels.
    /// </summary>
    private int _reloadGen;

    public ReportingTab(InvoiceService invoiceService,
                        PayoutService payoutService,
                        ProjectNameLookup projectLookup,
                        PermissionsService permissions,
                        SupabaseClient supabase,
                        Syderio.Modules.Invoice.Services.CloudPersonnelRateService? cloudRates = null)
    {
        InitializeComponent();
        _invoiceService = invoiceService;
        _payoutService  = payoutService;
        _projectLookup  = projectLookup;
        _permissions    = permissions;
        _supabase       = supabase;
        _cloudRates     = cloudRates;
        ProjectGrid.ItemsSource = _rows;

        // Hides the cost and chargeout columns and panels up front. ReloadAsync separately writes
        // "(no access)" into the cost labels for the same permission.
        if (!_permissions.CanShowAggregateCost)
        {
            CostSummaryPanel.Visibility      = Visibility.Collapsed;
            ChargeoutSummaryPanel.Visibility = Visibility.Collapsed;
            ColCostReport.Visibility         = Visibility.Collapsed;
            ColChargeoutReport.Visibility    = Visibility.Collapsed;
            MarginActualPanel.Visibility     = Visibility.Collapsed;
        }

        // Loaded can fire again when the control is re-attached to the visual tree, and each time
        // it repeats the full load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            // Load list of projects for the combo.
            var supaPrj = await _supabase.Client.From<Syderio.Models.SupabaseProject>()
                .Filter("tenant_id", Supabase.Postgrest.Constants.Operator.Equals, TenantFilter.ToString())
                .Get();

            // Active/Archived comes from the timesheet project list (its
            // `active` flag), not from the Supabase project rows.
            var app = System.Windows.Application.Current as App;
            var tsSync = app?.TimesheetSync;
            // Duplicate names are grouped case-insensitively, and the first entry's flag wins.
            // Without a timesheet sync the dictionary is empty, so every project counts as
            // archived.
            var csvActive = tsSync != null
                ? tsSync.GetAllProjectsIncludingInactive()
                    .GroupBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Active, System.StringComparer.OrdinalIgnoreCase)
                : new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);

            // A Supabase project with no matching timesheet name gets Active = false and therefore
            // appears only under Archived.
            _allProjects = supaPrj.Models
                .Where(m => !Syderio.Services.TimeBlockPolicy.IsNonProjectTimesheetName(m.Name))
                .Select(p => new ReportingProjectItem
                {
                    Id = p.Id,
                    Name = p.Name,
                    Active = csvActive.TryGetValue(p.Name, out var isActive) ? isActive : false
                })
                .OrderBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Wrapped separately so a failed hours load still lets the combo and the invoice
            // figures load. Cost and chargeout then come out empty because no hours match.
            try
            {
                var hoursSvc = Syderio.Modules.Invoice.Services.ProjectHoursService.FromApp(tsSync);
                var hoursResult = await hoursSvc.LoadAllTimeAsync();
                _hoursMap = hoursResult.Hours;
                ShowCloudNote(hoursResult.Note);
                ShowOverlapNote(hoursResult.OverlapNote);
            }
            catch (System.Exception ex)
            {
                Syderio.Helpers.Logger.Warn("ReportingTab hours map build failed: " + ex.Message);
                _hoursMap = new System.Collections.Generic.Dictionary<(string, string), double>(Syderio.Modules.Invoice.Services.ProjectEmployeeKeyComparer.Instance);
                ShowCloudNote("Cloud timesheets could not be read (offline or not signed in). Showing local timesheet files only, so months stored in the cloud may be missing.");
            }

            // Must run after _allProjects is replaced so the combo reflects the new list.
            ApplyComboFilter();
            await ReloadAsync();
        }
        catch (System.Exception ex)
        {
            Logger.Warn("ReportingTab load failed: " + ex.Message);
        }
    }

    private void ShowOverlapNote(string? note)
    {
        // A null or empty note collapses the label instead of leaving a blank line.
        LblOverlapNote.Text = note ?? "";
        LblOverlapNote.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowCloudNote(string? note)
    {
        LblCloudNote.Text = note ?? "";
        LblCloudNote.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Construct the personnel service on demand if it isn't already. Does
    /// nothing when the service exists or the personnel database is not
    /// accessible at its default path.
    /// </summary>
    private void EnsurePersonnelServiceFresh()
    {
        if (_personnelService != null) return;
        try
        {
            // Returning early leaves the field null, so a later call tries again.
            if (!PersonnelDatabase.IsAccessibleAtDefaultPath()) return;
            var db = new PersonnelDatabase(PersonnelDatabase.ResolveDefaultPath());
            _personnelService = new Syderio.Modules.Invoice.Services.PersonnelService(db);
        }
        catch (System.Exception ex)
        {
            // A failure also leaves _personnelService null, and the next call retries
            // construction.
            Logger.Warn("ReportingTab lazy PersonnelService init failed: " + ex.Message);
        }
    }

    private void ApplyComboFilter()
    {
        var filtered = _allProjects.AsEnumerable();
        // With neither radio button checked, the combo lists every project.
        if (RbActive.IsChecked == true) filtered = _allProjects.Where(p => p.Active);
        else if (RbArchived.IsChecked == true) filtered = _allProjects.Where(p => !p.Active);

        ProjectFilter.ItemsSource = filtered.ToList();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised before the control has loaded. LoadAsync applies the filter
        // itself once the project list exists. Only the combo list changes here; the report is not
        // reloaded.
        if (!IsLoaded) return;
        ApplyComboFilter();
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        // Captures this run's generation. The check after the first awaits sits just before _rows
        // is cleared, so a superseded run never empties the grid that a newer run filled.
        var gen = ++_reloadGen;
        try
        {
            // Pull all invoices.
            var invoices = await _invoiceService.ListAsync();

            // Pull project meta rows so we can attach the appointment amount
            // per project (tenant-filtered).
            var supaMeta = await _supabase.Client.From<Syderio.Modules.Invoice.Models.ProjectMeta>()
                .Filter("tenant_id", Supabase.Postgrest.Constants.Operator.Equals, TenantFilter.ToString())
                .Get();
            // Expects at most one meta row per project. A duplicate ProjectId makes ToDictionary
            // throw, and the catch below then ends this reload.
            var meta = supaMeta.Models.ToDictionary(m => m.ProjectId);

            var byProject = invoices.GroupBy(i => i.ProjectId).ToList();

            if (gen != _reloadGen) return;
            _rows.Clear();
            decimal totalAppt = 0, totalInvoiced = 0, totalPaid = 0, totalUnpaid = 0, totalOutstanding = 0;
            decimal dueNowSum, pwSum;
            decimal totalCost = 0;
            decimal totalChargeout = 0;
            int costMissingCount = 0;

            // Copied so later changes to _filterIds during the awaits below don't alter the set
            // this run iterates.
            var includeIds = _filterIds.Count > 0
                ? new System.Collections.Generic.HashSet<System.Guid>(_filterIds)
                : new System.Collections.Generic.HashSet<System.Guid>(byProject.Select(g => g.Key));

            var asOf = System.DateTime.Today;
            var canShowCost = _permissions.CanShowAggregateCost;
            // Cache the rate lookup per employee.
            // Tuple = (costRate, chargeoutRate); both nullable.
            var rateCache = new System.Collections.Generic.Dictionary<string, (decimal? Cost, decimal? Charge)>(System.StringComparer.OrdinalIgnoreCase);

            // Rows come out ordered by display name, which is also the key used to match hours.
            foreach (var pid in includeIds.OrderBy(g => _projectLookup.GetName(g)))
            {
                var grp = byProject.FirstOrDefault(g => g.Key == pid);
                var projInvoices = grp != null ? grp.ToList() : new System.Collections.Generic.List<Syderio.Modules.Invoice.Models.Invoice>();

                // An invoice counts as paid exactly when DatePaid has a value, so invoiced always
                // equals paid plus unpaid.
                decimal paid = projInvoices.Where(i => i.DatePaid.HasValue).Sum(i => i.AmountExclVat);
                decimal unpaid = projInvoices.Where(i => !i.DatePaid.HasValue).Sum(i => i.AmountExclVat);
                decimal invoiced = paid + unpaid;
                decimal? appointment = meta.TryGetValue(pid, out var m) ? m.TotalAppointmentAmount : null;
                // Outstanding can be negative. For example, an appointment of 100 000 with 120 000
                // invoiced gives -20 000. With no appointment it is 0, and that project is left
                // out of the appointment and outstanding totals.
                decimal outstanding = appointment.HasValue ? appointment.Value - invoiced : 0m;

                // Cost & Chargeout: walk hours-on-project. For each (project, employee)
                // pair, look up the rate as at today and accumulate.
                decimal projCost = 0, projChargeout = 0;
                bool hasAnyRate = false;
                bool projCostComplete = true;
                var projectName = _projectLookup.GetName(pid);
                if (canShowCost && _cloudRates != null)
                {
                    // Scans the whole hours map for each project and matches on the project name
                    // case-insensitively, not on the id. Entries with zero or negative hours are
                    // skipped.
                    foreach (var kv in _hoursMap)
                    {
                        if (!string.Equals(kv.Key.Project, projectName, System.StringComparison.OrdinalIgnoreCase)) continue;
                        var employee = kv.Key.Employee;
                        var hours = kv.Value;
                        if (hours <= 0) continue;

                        // Rates are fetched once per employee for each reload and reused across
                        // projects. A superseded run returns here mid-loop, leaving a partial grid
                        // that the newer run clears.
                        if (!rateCache.TryGetValue(employee, out var rates))
                        {
                            rates = await _cloudRates.GetRatesAtAsync(employee, asOf);
                            if (gen != _reloadGen) return;
                            rateCache[employee] = rates;
                        }
                        // For example, 10 hours at a cost rate of 500 adds 5 000. A missing cost
                        // rate marks the project incomplete, while a missing chargeout rate only
                        // contributes nothing.
                        if (rates.Cost.HasValue) { projCost += rates.Cost.Value * (decimal)hours; hasAnyRate = true; }
                        else { projCostComplete = false; }
                        if (rates.Charge.HasValue) { projChargeout += rates.Charge.Value * (decimal)hours; hasAnyRate = true; }
                    }
                }

                _rows.Add(new ProjectRollupRow
                {
                    ProjectId = pid,
                    ProjectName = projectName,
                    Appointment = appointment,
                    Invoiced = invoiced,
                    Paid = paid,
                    Unpaid = unpaid,
                    Outstanding = outstanding,
                    Cost      = (canShowCost && hasAnyRate) ? projCost      : (decimal?)null,
                    Chargeout = (canShowCost && hasAnyRate) ? projChargeout : (decimal?)null,
                    InvoiceCount = projInvoices.Count
                });

                totalInvoiced    += invoiced;
                totalPaid        += paid;
                totalUnpaid      += unpaid;
                if (appointment.HasValue)
                {
                    totalAppt        += appointment.Value;
                    totalOutstanding += outstanding;
                }
                // costMissingCount counts projects that are partly priced as well as projects with
                // hours but no rates at all. Any such project hides the total margin.
                if (canShowCost && hasAnyRate)
                {
                    totalCost      += projCost;
                    totalChargeout += projChargeout;
                    if (!projCostComplete) costMissingCount++;
                }
                else if (canShowCost && _hoursMap.Any(kv => string.Equals(kv.Key.Project, projectName, System.StringComparison.OrdinalIgnoreCase) && kv.Value > 0))
                {
                    // The project has hours but no rate at all — surface it as a
                    // missing cost rather than silently omitting it from the total.
                    costMissingCount++;
                }
            }

            var allLookup = new System.Collections.Generic.HashSet<System.Guid>(includeIds);

            // Payouts are narrowed to the projects in scope and summed incl. VAT, while the
            // invoice figures above are excl. VAT.
            var subbiesDueNow = await _payoutService.ListForToPayTabAsync(PayoutFilter.DueNow);
            var subbiesComingUp = await _payoutService.ListForToPayTabAsync(PayoutFilter.ComingUp);
            if (gen != _reloadGen) return;

            dueNowSum = subbiesDueNow.Where(p => allLookup.Contains(p.ProjectId)).Sum(p => p.AmountInclVat);
            pwSum = subbiesComingUp.Where(p => allLookup.Contains(p.ProjectId)).Sum(p => p.AmountInclVat);

            // N0 rounds to whole rand using the current culture's group separator.
            LblAppointment.Text = $"R {totalAppt:N0}";
            LblInvoiced.Text    = $"R {totalInvoiced:N0}";
            LblPaid.Text        = $"R {totalPaid:N0}";
            LblUnpaid.Text      = $"R {totalUnpaid:N0}";
            LblOutstanding.Text = $"R {totalOutstanding:N0}";
            LblSubbiesDue.Text  = $"R {dueNowSum:N0}";
            LblSubbiesComing.Text = $"R {pwSum:N0}";

            if (!canShowCost)
            {
                LblTotalCost.Text             = "(no access)";
                LblTotalChargeout.Text        = "(no access)";
                MarginActualPanel.Visibility  = Visibility.Collapsed;
            }
            else
            {
                // A zero total shows a dash, which also covers the case where no rates were found.
                LblTotalCost.Text      = totalCost      > 0 ? $"R {totalCost:N0}"      : "—";
                LblTotalChargeout.Text = totalChargeout > 0 ? $"R {totalChargeout:N0}" : "—";

                // Margin (actual) = (Invoiced − Cost) / Cost × 100.
                // Hidden when there's no cost rate to measure against, or when
                // some project in the scope was missing a rate (the percentage
                // would be misleading at the total level).
                if (totalCost > 0 && costMissingCount == 0 && totalInvoiced > 0)
                {
                    // For example, 150 000 invoiced against 100 000 cost gives +50.0%. The format
                    // puts an explicit sign on positive values and shows zero without one.
                    var pct = (totalInvoiced - totalCost) / totalCost * 100m;
                    LblMarginActual.Text         = $"{pct:+0.0;-0.0;0.0}%";
                    MarginActualPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    MarginActualPanel.Visibility = Visibility.Collapsed;
                }
            }

            // The count is of selected ids, including projects that have no invoices.
            LblFilterCount.Text = _filterIds.Count == 0 ? "(all projects with invoices)" : $"{_filterIds.Count} project(s) selected";
        }
        catch (System.Exception ex)
        {
            Logger.Warn("ReportingTab reload failed: " + ex.Message);
        }
    }

    private void ProjectFilter_SelectionChanged(object _, SelectionChangedEventArgs __) { }

    /// <summary>
    /// Adding a project that is already selected leaves the set unchanged but still reloads.
    /// ReloadAsync catches its own exceptions, so this async void handler doesn't throw into the
    /// dispatcher.
    /// </summary>
    private async void BtnAddFilter_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectFilter.SelectedItem is ReportingProjectItem p)
        {
            _filterIds.Add(p.Id);
            await ReloadAsync();
        }
    }

    private async void BtnClearFilter_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the default scope of every project with invoices.
        _filterIds.Clear();
        await ReloadAsync();
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"InvoiceReport-{System.DateTime.Today:yyyyMMdd}.csv",
            Filter = "CSV files (*.csv)|*.csv"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Encoding.UTF8 makes StreamWriter write a byte-order mark first. An existing file at
            // the chosen path is overwritten.
            using var sw = new StreamWriter(dlg.FileName, append: false, Encoding.UTF8);
            sw.WriteLine("Project,Appointment,Invoiced,Paid,Unpaid,Outstanding,Cost,Chargeout,#Invoices");
            // Names are quoted with embedded quotes doubled. Numbers use invariant culture with
            // F2, so the decimal point never becomes a comma. A missing appointment exports as
            // 0.00, while a missing cost or chargeout exports as an empty field.
            foreach (var r in _rows)
                sw.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"\"{r.ProjectName.Replace("\"", "\"\"")}\",{r.Appointment ?? 0m:F2},{r.Invoiced:F2},{r.Paid:F2},{r.Unpaid:F2},{r.Outstanding:F2},{r.Cost?.ToString("F2", CultureInfo.InvariantCulture) ?? ""},{r.Chargeout?.ToString("F2", CultureInfo.InvariantCulture) ?? ""},{r.InvoiceCount}"));
            System.Windows.MessageBox.Show($"Exported {_rows.Count} rows to:\n{dlg.FileName}", "Export complete");
        }
        catch (System.Exception ex) { System.Windows.MessageBox.Show("Export failed: " + ex.Message); }
    }
}
