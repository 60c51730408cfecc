/*
 * Drives a WPF window for viewing and editing staff records. A filterable staff list sits on one
 * side; for the selected person the window shows salary and chargeout-rate history, pay packages,
 * banking, personal identifiers, address and emergency contact, plus an annual payroll
 * calculation. Selecting a person starts seven concurrent loads through the personnel and payroll
 * services, and results are applied only if that person is still selected. Tax, ID and passport
 * numbers are kept in private fields and reach the text boxes masked unless Reveal is ticked; a
 * 90-second timer or losing window focus unticks it again. Each save calls a service and then
 * refreshes the affected grid or the missing-details panel, whose entries can jump the window to a
 * person and a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Views.Dialogs;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views
{
    public partial class SensitiveWindow : Window
    {
        /// <summary>
        /// Shared client handed to the services below, to the setup store and to the child windows
        /// opened from the toolbar buttons.
        /// </summary>
        private readonly SupabaseClient _supabase;
        /// <summary>
        /// Personnel-side service: the staff list, salary, rates, banking, personal details,
        /// address, emergency contact and the warnings setting all go through it.
        /// </summary>
        private readonly SensitivePersonnelService _service;
        /// <summary>
        /// Payroll admin service, used here for tax years and for listing, upserting and deleting
        /// pay packages.
        /// </summary>
        private readonly PayrollAdminService _adminSvc;
        /// <summary>
        /// Runs the payroll computation, both for the Calculate button and for the cost figure
        /// written to salary history when a package is saved.
        /// </summary>
        private readonly PayrollDataService _payrollSvc;
        /// <summary>
        /// Display name passed to the salary and rate upserts, to the add-personnel dialog and into
        /// the audit line written on each reveal; it may be null.
        /// </summary>
        private readonly string? _currentUser;
        /// <summary>
        /// Name to select once the first staff list load finishes; it is matched case-insensitively
        /// against StaffMember.Name, and the first match wins.
        /// </summary>
        private readonly string? _initialPersonName;
        /// <summary>
        /// Field to focus after the next person's details finish loading. It is set by the
        /// constructor or by a missing-details click, and cleared as soon as it is applied, so
        /// later loads don't move focus again.
        /// </summary>
        private DetailField? _pendingFocus;
        /// <summary>
        /// Start date as last loaded or saved; the personal-details save compares the box against
        /// it and submits a start date only when it differs.
        /// </summary>
        private string? _savedEmploymentStart;
        /// <summary>
        /// Handed to MissingDetailsHost.Wire in the constructor and filled by
        /// RefreshMissingDetailsAsync.
        /// </summary>
        private readonly MissingDetailsPanel _missingPanel = new MissingDetailsPanel();
        /// <summary>
        /// Full roster from the last successful load; ApplySearch derives the visible list from it
        /// and never changes it.
        /// </summary>
        private List<StaffMember> _allStaff = new();
        /// <summary>
        /// Person whose details fill the detail panel, updated by the list's selection handler.
        /// Async loads compare against it to drop results for someone no longer selected.
        /// </summary>
        private StaffMember? _selectedStaff;
        /// <summary>
        /// One of "all", "active" or "inactive"; any other value makes ApplySearch show the whole
        /// roster.
        /// </summary>
        private string _activeFilter = "active";

        // Personal-details reveal state (one box for all three id types).
        private static readonly TimeSpan IdRevealTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Unmasked values of the three identifiers. A text box holds its real value only while
        /// Reveal is ticked and otherwise holds MaskId of it, so saves always read these fields
        /// rather than the boxes.
        /// </summary>
        private string? _realTaxNumber;
        private string? _realIdNumber;
        private string? _realPassport;
        /// <summary>
        /// Created on the first reveal and reused afterwards; stopping it on untick and restarting
        /// it on every reveal gives each reveal a fresh 90 seconds.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _idRevealTimer;

        // ── Payroll ────────────────────────────────────────────────────
        private enum PayrollState { Hint, NoData, Result }
        /// <summary>
        /// Tax years bound to the payroll-year combo. The first entry is selected after a load, and
        /// the calculator refuses to run when none is selected.
        /// </summary>
        private List<TaxYearRow> _taxYears = new();

        /// <summary>
        /// initialPersonName and initialField let a caller open the window on a given person and
        /// field; both take effect only after the first staff list load and the details load that
        /// follows it.
        /// </summary>
        public SensitiveWindow(SupabaseClient supabase, string? currentUserDisplayName, string? initialPersonName = null, DetailField? initialField = null)
        {
            // Must run first, because every control touched below is created by it.
            InitializeComponent();
            _pendingFocus = initialField;
            HostMissingDetails.Content = _missingPanel;
            // Index 0 is a blank item with a null Tag. SelectAccountType falls back to Items[0],
            // and the banking save reads Tag, so a blank choice saves a null account type.
            CboAccountType.Items.Add(new ComboBoxItem { Content = "", Tag = null }); // blank = unset
            foreach (var accountType in MissingDetails.BankAccountTypes)
            {
                // Content and Tag both take the tuple's second value, so that text is what is
                // saved and later matched against the stored account type.
                CboAccountType.Items.Add(new ComboBoxItem { Content = accountType.Item2, Tag = accountType.Item2 });
            }
            // Passes the refresh and open callbacks, so the panel can reload itself and navigate
            // this window to a person and field.
            MissingDetailsHost.Wire(_missingPanel, this, supabase, RefreshMissingDetailsAsync, OpenMissingDetail);

            _supabase = supabase;
            _service = new SensitivePersonnelService(supabase);
            _adminSvc = new PayrollAdminService(supabase);
            _payrollSvc = new PayrollDataService(supabase);
            _currentUser = currentUserDisplayName;
            _initialPersonName = initialPersonName;
            // Runs before any staff data exists, so here it only marks the Active button and binds
            // an empty list; real filtering happens when LoadStaffListAsync calls ApplySearch.
            SetFilter("active"); // default: active staff only

            // The list load completes before the missing-details refresh starts, so the roster is
            // already in _allStaff when this handler first fills the panel.
            Loaded += async (_, _) => { await LoadStaffListAsync(); await RefreshMissingDetailsAsync(); };
            // A separate Loaded handler, so the toggle load proceeds alongside the list load
            // instead of waiting for it to finish.
            Loaded += async (_, _) => await LoadWarningsToggleAsync();

            // The window is the privacy boundary: the checkbox + masked values are what
            // a watcher sees, so revealing and losing focus both (re)conceal.
            Deactivated += (_, _) =>
            {
                // The null check covers the event arriving before the checkbox exists. Unticking
                // here takes the same path as a user untick: edits are kept and the boxes are
                // masked again.
                if (ChkRevealIds != null && ChkRevealIds.IsChecked == true)
                    ChkRevealIds.IsChecked = false;
            };

            // Edit and Delete buttons track each grid's selection; the same Update methods also
            // run after every refresh of that grid.
            GridSalary.SelectionChanged += (_, _) => UpdateSalaryButtons();
            GridRates.SelectionChanged  += (_, _) => UpdateRateButtons();
            GridPackages.SelectionChanged += (_, _) => UpdatePackageButtons();
        }

        /// <summary>
        /// Parses a hex colour string into a brush; used for the static badge brushes and the
        /// warning colour in the personal-details save.
        /// </summary>
        private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

        // ── Staff-can-see-own-warnings toggle (Warnings module) ────────
        private bool _suppressWarningsToggleEvent;

        private async Task LoadWarningsToggleAsync()
        {
            try
            {
                // Reads the stored setting; a failure leaves the checkbox as it is and is only
                // logged.
                bool enabled = await _service.GetStaffSeeOwnWarningsAsync();
                // The flag is set around the programmatic change, so
                // ChkStaffSeeOwnWarnings_Changed returns at once instead of writing the value
                // straight back to the service.
                _suppressWarningsToggleEvent = true;
                ChkStaffSeeOwnWarnings.IsChecked = enabled;
                _suppressWarningsToggleEvent = false;
            }
            catch (Exception ex)
            {
                // Non-fatal: the toggle just keeps its design-time default.
                Logger.Warn($"Personnel: warnings-toggle load failed — {ex.Message}");
            }
        }

        // ── Personal identifiers: masking & reveal ─────────────────────

        /// <summary>Masked rendering: dots + last four.</summary>
        private static string MaskId(string? value)
        {
            // The value is trimmed before masking, and blank or null shows an empty box. Example:
            // "1234567890" has 10 characters, so it shows 6 dots followed by "7890"; "987" has
            // four or fewer, so it shows three dots and no digits.
            if (string.IsNullOrWhiteSpace(value)) return "";
            var v = value.Trim();
            return v.Length <= 4 ? new string('•', v.Length) : new string('•', v.Length - 4) + v[^4..];
        }

        /// <summary>Renders the stored values masked and read-only.</summary>
        private void ApplyIdMasking()
        {
            // Called whenever values are loaded or Reveal is unticked. The masked boxes are made
            // read-only, so identifiers can only be typed while revealed.
            TxtTaxNumber.Text = MaskId(_realTaxNumber);
            TxtIdNumber.Text = MaskId(_realIdNumber);
            TxtPassportNumber.Text = MaskId(_realPassport);
            TxtTaxNumber.IsReadOnly = TxtIdNumber.IsReadOnly = TxtPassportNumber.IsReadOnly = true;
        }

        /// <summary>While revealed, whatever the box holds is the operator's intended value —
        /// keep it so a manual edit is saved rather than silently discarded.</summary>
        private void SyncRevealedIdEdits()
        {
            // Values are trimmed, and a cleared box becomes null, so emptying a revealed field
            // removes that identifier on the next save.
            if (ChkRevealIds?.IsChecked != true) return; // masked values aren't real data
            _realTaxNumber = NullIfBlank(TxtTaxNumber.Text);
            _realIdNumber = NullIfBlank(TxtIdNumber.Text);
            _realPassport = NullIfBlank(TxtPassportNumber.Text);
        }

        /// <summary>
        /// Handles both ticking and unticking, with IsChecked choosing the branch. Ticking writes
        /// an audit log line, puts the real values in editable boxes and restarts the timeout.
        /// Unticking copies the boxes back, so edits made while revealed survive, and then masks
        /// again.
        /// </summary>
        private void ChkRevealIds_Changed(object sender, RoutedEventArgs e)
        {
            if (ChkRevealIds.IsChecked == true)
            {
                // Audit line: who looked, at whom and when.
                Logger.Info($"AUDIT: {_currentUser} revealed personal identifiers for {_selectedStaff?.Name ?? "(none)"} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                // The real values go in unmasked; a null value shows as an empty box.
                TxtTaxNumber.Text = _realTaxNumber ?? "";
                TxtIdNumber.Text = _realIdNumber ?? "";
                TxtPassportNumber.Text = _realPassport ?? "";
                TxtTaxNumber.IsReadOnly = TxtIdNumber.IsReadOnly = TxtPassportNumber.IsReadOnly = false;

                // Removing the handler before adding it keeps exactly one Tick subscription
                // however often Reveal is ticked, so the timeout handler never runs twice per
                // tick.
                _idRevealTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = IdRevealTimeout };
                _idRevealTimer.Tick -= IdRevealTimer_Tick;
                _idRevealTimer.Tick += IdRevealTimer_Tick;
                _idRevealTimer.Stop();   // restart the countdown on each reveal
                _idRevealTimer.Start();
            }
            else
            {
                // Stopped so that a pending tick doesn't fire after a manual untick.
                _idRevealTimer?.Stop();
                // Must run before ApplyIdMasking, which overwrites the boxes with dots; in the
                // other order the dots would be stored as the real values.
                _realTaxNumber = NullIfBlank(TxtTaxNumber.Text);
                _realIdNumber = NullIfBlank(TxtIdNumber.Text);
                _realPassport = NullIfBlank(TxtPassportNumber.Text);
                ApplyIdMasking();
            }
        }

        /// <summary>
        /// The timer is stopped before unticking, so it fires once per reveal instead of ticking
        /// every 90 seconds while the values are masked.
        /// </summary>
        private void IdRevealTimer_Tick(object? sender, EventArgs e)
        {
            _idRevealTimer?.Stop();
            if (ChkRevealIds.IsChecked == true)
                ChkRevealIds.IsChecked = false; // back to masked
        }

        /// <summary>
        /// All errors are caught here, since nothing can observe an exception from this async void
        /// handler. On failure the checkbox is put back under the suppression flag, so the revert
        /// is not saved in turn.
        /// </summary>
        private async void ChkStaffSeeOwnWarnings_Changed(object? sender, RoutedEventArgs e)
        {
            if (_suppressWarningsToggleEvent) return;
            bool enabled = ChkStaffSeeOwnWarnings.IsChecked == true;
            try
            {
                await _service.SetStaffSeeOwnWarningsAsync(enabled);
                SetStatus(enabled
                    ? "Staff can now see their own warnings & reviews."
                    : "Staff can no longer see their own warnings & reviews.");
            }
            catch (Exception ex)
            {
                _suppressWarningsToggleEvent = true;
                ChkStaffSeeOwnWarnings.IsChecked = !enabled; // restore on failure
                _suppressWarningsToggleEvent = false;
                MessageBox.Show($"Could not save the setting: {ex.Message}",
                    "Save failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Staff list ─────────────────────────────────────────────────

        private async Task LoadStaffListAsync()
        {
            // Status text, list state and status bar are set before the awaits, so the load shows
            // as in progress. The list stays disabled until a successful load, and remains
            // disabled if the load throws.
            TxtListStatus.Text = "Loading…";
            TxtListStatus.Visibility = Visibility.Visible;
            LstStaff.IsEnabled = false;
            SetStatus("Loading staff list…");

            try
            {
                // Both requests start before the await, so they run concurrently. WhenAll passes a
                // failure to the catch below, leaving _allStaff and _taxYears as they were, since
                // both are assigned only after it.
                var staffTask = _service.ListStaffAsync();
                var taxYearsTask = _adminSvc.ListTaxYearsAsync();
                await Task.WhenAll(staffTask, taxYearsTask);
                // Awaiting an already-completed task just returns its result; no second request is
                // made.
                _allStaff = await staffTask;
                _taxYears = await taxYearsTask;

                CboPayrollYear.ItemsSource = _taxYears;
                CboPayrollYear.DisplayMemberPath = "TaxYearLabel";
                // Index 0 is the first row as the service returned it; nothing here sorts the
                // years.
                if (_taxYears.Count > 0) CboPayrollYear.SelectedIndex = 0; // latest first
                // Rebuilds the visible list from the new roster with the current filter and search
                // text.
                ApplySearch(TxtSearch.Text);

                // Visibility depends on the count and the text is set afterwards, so "No staff
                // found." appears only when the roster is empty.
                TxtListStatus.Visibility = _allStaff.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                TxtListStatus.Text = "No staff found.";
                LstStaff.IsEnabled = true;
                SetStatus($"Loaded {_allStaff.Count} staff member{(_allStaff.Count == 1 ? "" : "s")}.");

                // Auto-navigate to requested person
                if (_initialPersonName != null)
                {
                    // Only the first name match is used, so people who share a name can't be told
                    // apart here.
                    var target = _allStaff.FirstOrDefault(s =>
                        s.Name.Equals(_initialPersonName, StringComparison.OrdinalIgnoreCase));
                    if (target != null)
                    {
                        // If inactive and filter hides them, switch to All first
                        if (!target.Active && _activeFilter == "active")
                            SetFilter("all");
                        // Finds the person among the list's own items by Id, so the selection uses
                        // the object the list is bound to. If a search term hides them, nothing is
                        // selected; a selection goes through the selection handler and loads their
                        // details.
                        LstStaff.SelectedItem = LstStaff.Items.Cast<object>()
                            .FirstOrDefault(o => o is StaffMember m && m.Id == target.Id);
                        if (LstStaff.SelectedItem != null)
                            LstStaff.ScrollIntoView(LstStaff.SelectedItem);
                    }
                }
            }
            catch (Exception ex)
            {
                TxtListStatus.Text = "Failed to load staff.";
                TxtListStatus.Visibility = Visibility.Visible;
                SetStatus("Error loading staff: " + ex.Message);
            }
        }

        // ── Filter buttons ─────────────────────────────────────────────

        private void BtnFilterAll_Click(object sender, RoutedEventArgs e)     => SetFilter("all");
        private void BtnFilterActive_Click(object sender, RoutedEventArgs e)  => SetFilter("active");
        private void BtnFilterInactive_Click(object sender, RoutedEventArgs e) => SetFilter("inactive");

        /// <summary>
        /// Only one filter button carries the Tag value "active" at a time. The list is re-filtered
        /// straight away with the current search text.
        /// </summary>
        private void SetFilter(string filter)
        {
            _activeFilter = filter;
            // Update Tag on each button — WPF trigger handles visual change
            BtnFilterAll.Tag      = filter == "all"      ? "active" : null;
            BtnFilterActive.Tag   = filter == "active"   ? "active" : null;
            BtnFilterInactive.Tag = filter == "inactive" ? "active" : null;
            ApplySearch(TxtSearch.Text);
        }

        private void ApplySearch(string? query)
        {
            // The filter step runs first and gives active staff, inactive staff or the whole
            // roster.
            IEnumerable<StaffMember> src = _activeFilter switch
            {
                "active"   => _allStaff.Where(s => s.Active),
                "inactive" => _allStaff.Where(s => !s.Active),
                _          => _allStaff
            };

            // Search is a case-insensitive substring match on name, department or job title, and a
            // null department or title counts as no match. Example: "fin" matches a department
            // "Finance" and a title "Financial Controller".
            if (!string.IsNullOrWhiteSpace(query))
            {
                src = src.Where(s =>
                    s.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    (s.Department?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (s.JobTitle?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // Group by department (blank last), then by name within each group.
            var filtered = src
                .OrderBy(s => string.IsNullOrWhiteSpace(s.Department) ? 1 : 0)
                .ThenBy(s => s.Department ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A new list is bound each time. Ordering example: departments "Ops", blank and
            // "Admin" sort as Admin, Ops, then blank; within each department, names sort
            // case-insensitively.
            LstStaff.ItemsSource = filtered;

            // Matches by Id rather than by reference, since a roster reload produces new
            // StaffMember objects. If the person is filtered out, the selection is not restored
            // here.
            if (_selectedStaff != null)
            {
                var still = filtered.FirstOrDefault(s => s.Id == _selectedStaff.Id);
                if (still != null) LstStaff.SelectedItem = still;
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
            => ApplySearch(TxtSearch.Text);

        /// <summary>
        /// LoadPersonDetailsAsync catches its own errors, so nothing escapes this async void
        /// handler. A null selection, such as an emptied list, hides the detail panel and shows the
        /// empty state.
        /// </summary>
        private async void LstStaff_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedStaff = LstStaff.SelectedItem as StaffMember;

            if (_selectedStaff == null)
            {
                DetailPanel.Visibility  = Visibility.Collapsed;
                TxtEmptyState.Visibility = Visibility.Visible;
                return;
            }

            await LoadPersonDetailsAsync(_selectedStaff);
        }

        // ── Detail panel ───────────────────────────────────────────────

        private static readonly SolidColorBrush BrushActiveBg   = Brush("#0D3D2B");
        /// <summary>
        /// Badge brushes are built once and shared; BrushActiveText also colours a successful
        /// personal-details save.
        /// </summary>
        private static readonly SolidColorBrush BrushActiveText = Brush("#10B981");
        private static readonly SolidColorBrush BrushInactiveBg = Brush("#2A2A3E");
        private static readonly SolidColorBrush BrushGrey       = Brush("#9CA3AF");

        /// <summary>
        /// Shows the header at once, then fetches seven record sets in parallel and fills all tabs
        /// together. The Add and Save buttons stay disabled until this finishes; if any fetch fails
        /// they remain disabled, and only the status line reports the error.
        /// </summary>
        private async Task LoadPersonDetailsAsync(StaffMember person)
        {
            TxtEmptyState.Visibility = Visibility.Collapsed;
            DetailPanel.Visibility   = Visibility.Visible;
            TxtPersonName.Text       = person.Name;
            TxtPersonEmail.Text      = person.Email ?? "";

            if (person.Active)
            {
                ActiveBadge.Background   = BrushActiveBg;
                TxtActiveBadge.Text       = "active";
                TxtActiveBadge.Foreground = BrushActiveText;
            }
            else
            {
                ActiveBadge.Background    = BrushInactiveBg;
                TxtActiveBadge.Text        = "inactive";
                TxtActiveBadge.Foreground  = BrushGrey;
            }

            // Add buttons require a confirmed salary + banking load — disable until done.
            BtnAddSalary.IsEnabled  = false;
            BtnAddRate.IsEnabled    = false;
            BtnAddPackage.IsEnabled = false;
            BtnSaveBanking.IsEnabled = false;
            SetStatus("Loading records for " + person.Name + "…");

            // Reset payroll panel — needs both tax year and salary to calculate
            ShowPayrollState(PayrollState.Hint);

            try
            {
                // All seven requests start before the single await, so the wait lasts as long as
                // the slowest request, not the sum of all seven.
                var salaryTask    = _service.ListSalaryAsync(person.Id);
                var ratesTask     = _service.ListRatesAsync(person.Id);
                var bankingTask   = _service.GetBankingAsync(person.Id);
                var detailsTask   = _service.GetStaffDetailsAsync(person.Id);
                var addressTask   = _service.GetAddressAsync(person.Id);
                var ecTask        = _service.GetEmergencyContactAsync(person.Id);
                var packagesTask  = _adminSvc.ListPackagesAsync(person.Id);
                await Task.WhenAll(salaryTask, ratesTask, bankingTask, detailsTask, addressTask, ecTask, packagesTask);
                // The user may pick someone else while the fetch runs. If the selection has moved
                // on, these results belong to the earlier person and are dropped, so they can't
                // overwrite the newer person's tabs.
                if (_selectedStaff?.Id != person.Id) return;

                GridSalary.ItemsSource   = await salaryTask;
                GridRates.ItemsSource    = await ratesTask;
                GridPackages.ItemsSource = await packagesTask;
                PopulateBankingForm(await bankingTask);
                // Also unticks Reveal and re-masks the identifiers for this person.
                PopulateOtherTab(await detailsTask, await addressTask, await ecTask);

                UpdateSalaryButtons();
                UpdateRateButtons();
                UpdatePackageButtons();

                BtnAddSalary.IsEnabled  = true;
                BtnAddRate.IsEnabled    = true;
                BtnAddPackage.IsEnabled = true;
                BtnSaveBanking.IsEnabled = true;

                // The tasks are already complete, so awaiting them again only reads the lists.
                int sCount = (await salaryTask).Count;
                int pCount = (await packagesTask).Count;
                SetStatus($"{person.Name} — {sCount} salary record{(sCount == 1 ? "" : "s")}, {pCount} pay package{(pCount == 1 ? "" : "s")}.");
                // Applied only after a full successful load, so the target field holds this
                // person's data before it takes focus; clearing it first limits it to this one
                // load.
                if (_pendingFocus is { } pending) { _pendingFocus = null; FocusField(pending); }
            }
            catch (Exception ex)
            {
                SetStatus("Error loading records for " + person.Name + ": " + ex.Message);
            }
        }
        // ── Banking ───────────────────────────────────────────────────
        private void PopulateBankingForm(StaffBankingRow? banking)
        {
            // A null row, meaning no banking on file, clears every field, so the previous person's
            // details don't remain on screen.
            TxtBankName.Text      = banking?.BankName ?? "";
            TxtBranchCode.Text    = banking?.BranchCode ?? "";
            SelectAccountType(banking?.AccountType);
            TxtAccountNumber.Text = banking?.AccountNumber ?? "";
            TxtAccountHolder.Text = banking?.AccountHolder ?? "";
            TxtBankingStatus.Visibility = Visibility.Collapsed;
        }

        // ── Salary CRUD ────────────────────────────────────────────────

        private void UpdateSalaryButtons()
        {
            bool hasSelection = GridSalary.SelectedItem != null;
            BtnEditSalary.IsEnabled   = hasSelection;
            BtnDeleteSalary.IsEnabled = hasSelection;
        }

        /// <summary>
        /// Adding passes only the staff Id, while editing also passes the row; a cancelled dialog
        /// or a null Result saves nothing.
        /// </summary>
        private async void BtnAddSalary_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            var dlg = new SalaryEditorDialog(_selectedStaff.Id) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
                await SaveSalaryAsync(dlg.Result);
        }

        private async void BtnEditSalary_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            if (GridSalary.SelectedItem is not StaffSalaryRow row) return;
            var dlg = new SalaryEditorDialog(_selectedStaff.Id, row) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
                await SaveSalaryAsync(dlg.Result);
        }

        /// <summary>
        /// Shared by add and edit. Add and Edit are disabled during the save to block a second
        /// submit; the finally block re-enables Add and recomputes Edit and Delete from the
        /// refreshed selection, whether or not the save worked. A failed refresh after a successful
        /// upsert is reported as a save error.
        /// </summary>
        private async Task SaveSalaryAsync(StaffSalaryRow row)
        {
            SetStatus("Saving salary record…");
            BtnAddSalary.IsEnabled = false;
            BtnEditSalary.IsEnabled = false;
            try
            {
                // The row goes to the service together with the current user's display name.
                await _service.UpsertSalaryAsync(row, _currentUser);
                await RefreshSalaryAsync();
                SetStatus("Salary record saved.");
            }
            catch (Exception ex)
            {
                SetStatus("Error saving salary record: " + ex.Message);
                MessageBox.Show($"Could not save salary record:\n{ex.Message}", "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnAddSalary.IsEnabled = true;
                UpdateSalaryButtons();
            }
        }

        /// <summary>
        /// No selected-person check is needed before the prompt, because RefreshSalaryAsync does
        /// nothing when no one is selected.
        /// </summary>
        private async void BtnDeleteSalary_Click(object sender, RoutedEventArgs e)
        {
            if (GridSalary.SelectedItem is not StaffSalaryRow row) return;
            var result = MessageBox.Show(
                $"Delete the salary record effective {row.EffectiveFromDisplay}?\nThis cannot be undone.",
                "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            SetStatus("Deleting salary record…");
            try
            {
                await _service.DeleteSalaryAsync(row.Id);
                await RefreshSalaryAsync();
                SetStatus("Salary record deleted.");
            }
            catch (Exception ex)
            {
                SetStatus("Error deleting salary record: " + ex.Message);
                MessageBox.Show($"Could not delete salary record:\n{ex.Message}", "Delete failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Re-reads the list from the service rather than patching the grid, so the grid shows what
        /// was stored, in the order the service returns it.
        /// </summary>
        private async Task RefreshSalaryAsync()
        {
            if (_selectedStaff == null) return;
            var refreshed = await _service.ListSalaryAsync(_selectedStaff.Id);
            GridSalary.ItemsSource = refreshed;
            UpdateSalaryButtons();
        }

        // ── Rate CRUD ──────────────────────────────────────────────────

        private void UpdateRateButtons()
        {
            bool hasSelection = GridRates.SelectedItem != null;
            BtnEditRate.IsEnabled   = hasSelection;
            BtnDeleteRate.IsEnabled = hasSelection;
        }

        private async void BtnAddRate_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            var dlg = new RateEditorDialog(_selectedStaff.Id) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
                await SaveRateAsync(dlg.Result);
        }

        private async void BtnEditRate_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            if (GridRates.SelectedItem is not StaffRateRow row) return;
            var dlg = new RateEditorDialog(_selectedStaff.Id, row) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Result != null)
                await SaveRateAsync(dlg.Result);
        }

        /// <summary>
        /// Same sequence as SaveSalaryAsync, applied to chargeout rates: disable, upsert, refresh,
        /// then re-enable in finally.
        /// </summary>
        private async Task SaveRateAsync(StaffRateRow row)
        {
            SetStatus("Saving chargeout rate…");
            BtnAddRate.IsEnabled = false;
            BtnEditRate.IsEnabled = false;
            try
            {
                await _service.UpsertRateAsync(row, _currentUser);
                await RefreshRatesAsync();
                SetStatus("Chargeout rate saved.");
            }
            catch (Exception ex)
            {
                SetStatus("Error saving chargeout rate: " + ex.Message);
                MessageBox.Show($"Could not save chargeout rate:\n{ex.Message}", "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnAddRate.IsEnabled = true;
                UpdateRateButtons();
            }
        }

        private async void BtnDeleteRate_Click(object sender, RoutedEventArgs e)
        {
            // Deleting asks for confirmation first; only a Yes continues, and a failure leaves the
            // grid as it was.
            if (GridRates.SelectedItem is not StaffRateRow row) return;
            var result = MessageBox.Show(
                $"Delete the chargeout rate effective {row.EffectiveFromDisplay}?\nThis cannot be undone.",
                "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            SetStatus("Deleting chargeout rate…");
            try
            {
                await _service.DeleteRateAsync(row.Id);
                await RefreshRatesAsync();
                SetStatus("Chargeout rate deleted.");
            }
            catch (Exception ex)
            {
                SetStatus("Error deleting chargeout rate: " + ex.Message);
                MessageBox.Show($"Could not delete chargeout rate:\n{ex.Message}", "Delete failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task RefreshRatesAsync()
        {
            if (_selectedStaff == null) return;
            var refreshed = await _service.ListRatesAsync(_selectedStaff.Id);
            GridRates.ItemsSource = refreshed;
            UpdateRateButtons();
        }

        // ── Pay Package CRUD ───────────────────────────────────────────

        private void UpdatePackageButtons()
        {
            bool hasSelection = GridPackages.SelectedItem != null;
            BtnEditPackage.IsEnabled   = hasSelection;
            BtnDeletePackage.IsEnabled = hasSelection;
        }

        /// <summary>
        /// Add and edit both go through EditPackageWithFloPayAsync, which loads the setup data the
        /// package dialog needs; add passes no existing row.
        /// </summary>
        private async void BtnAddPackage_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            await EditPackageWithFloPayAsync(_selectedStaff.Id, null);
        }

        private async void BtnEditPackage_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            if (GridPackages.SelectedItem is not PayPackageRow row) return;
            await EditPackageWithFloPayAsync(_selectedStaff.Id, row);
        }

        /// <summary>
        /// Runs three steps: save the package and stop on failure, mirror it into salary history
        /// with any failure only noted in the status, then refresh the package and salary grids
        /// together. Buttons are re-enabled on both exit paths.
        /// </summary>
        private async Task SavePackageAsync(PayPackageRow row)
        {
            SetStatus("Saving pay package…");
            BtnAddPackage.IsEnabled = false;
            BtnEditPackage.IsEnabled = false;
            try
            {
                await _adminSvc.UpsertPackageAsync(row);
            }
            catch (Exception ex)
            {
                SetStatus("Error saving pay package: " + ex.Message);
                MessageBox.Show($"Could not save pay package:\n{ex.Message}", "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                BtnAddPackage.IsEnabled = true;
                UpdatePackageButtons();
                return;
            }

            // Package saved — keep the direct cost archive (salary_history) live.
            string? syncWarning = null;
            // Reached only after a successful package save, so a failed save never writes a cost
            // record.
            try
            {
                await SyncPackageToSalaryHistoryAsync(row);
            }
            catch (Exception ex)
            {
                // Non-fatal: the package saved, the cost-record mirror didn't land.
                syncWarning = ex.Message;
                Logger.Warn($"Personnel: salary history sync failed — {ex.Message}");
            }

            // Both refreshes run concurrently; salary is refreshed as well because the sync above
            // may have written a row.
            await Task.WhenAll(RefreshPackagesAsync(), RefreshSalaryAsync());
            SetStatus(syncWarning is null
                ? "Pay package saved."
                : "Pay package saved. (Salary history sync failed: " + syncWarning + ")");

            BtnAddPackage.IsEnabled = true;
            UpdatePackageButtons();
        }

        /// <summary>
        /// Writes a salary_history row: annual cost to company via the SARS-mode
        /// calculator, or gross salary when no tax-year data exists.
        /// </summary>
        private async Task SyncPackageToSalaryHistoryAsync(PayPackageRow pkg)
        {
            if (_selectedStaff == null) return;

            // Tax year current at save time (rolls over 1 March).
            var today = DateTime.Today;
            // The tax year is numbered by the year it ends in. On 15 Apr 2025, month 4 is at least
            // 3, which gives 2026; on 20 Jan 2025 it gives 2025.
            int taxYear = today.Month >= 3 ? today.Year + 1 : today.Year;

            decimal ctc;
            string? note;
            try
            {
                // A thrown error falls back to the gross salary, exactly as a null result does, so
                // the salary-history row is still written.
                var result = await _payrollSvc.ComputeAsync(_selectedStaff.Id, taxYear, default, default, PayrollRuleMode.Sars, null);
                if (result != null)
                {
                    ctc = result.AnnualCostToCompany;
                    note = null;
                }
                else
                {
                    // The fallback cost is the package's annual gross, and the note marks it as
                    // not a full cost-to-company figure.
                    ctc = pkg.AnnualGrossSalary;
                    note = "Auto-populated from pay package — tax year not yet configured for full CTC.";
                }
            }
            catch
            {
                ctc = pkg.AnnualGrossSalary;
                note = "Auto-populated from pay package — tax year not yet configured for full CTC.";
            }

            // Hours are fixed at 2080 per year. Example: a cost of 520,000 gives a rate of 250.00
            // per hour, and an annual gross of 360,000 gives a monthly gross of 30,000. Only the
            // rate is rounded; the Id is left as Guid.Empty, and the effective date comes from the
            // package.
            var row = new StaffSalaryRow
            {
                Id = Guid.Empty,
                StaffId = _selectedStaff.Id,
                EffectiveFrom = pkg.EffectiveFrom,
                TotalAnnualCost = ctc,
                WorkingHoursPerYearUsed = 2080m,
                CostRatePerHour = Math.Round(ctc / 2080m, 2),
                MonthlyGross = pkg.AnnualGrossSalary / 12m,
                Notes = note,
            };
            // Goes through the same upsert as manual salary records, with the current user.
            await _service.UpsertSalaryAsync(row, _currentUser);
        }

        private async void BtnDeletePackage_Click(object sender, RoutedEventArgs e)
        {
            // Only the package grid is refreshed after a delete; salary-history rows are not
            // touched here.
            if (GridPackages.SelectedItem is not PayPackageRow row) return;
            var result = MessageBox.Show(
                $"Delete the pay package effective {row.EffectiveFromDisplay}?\nThis cannot be undone.",
                "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            SetStatus("Deleting pay package…");
            try
            {
                await _adminSvc.DeletePackageAsync(row.Id);
                await RefreshPackagesAsync();
                SetStatus("Pay package deleted.");
            }
            catch (Exception ex)
            {
                SetStatus("Error deleting pay package: " + ex.Message);
                MessageBox.Show($"Could not delete pay package:\n{ex.Message}", "Delete failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task RefreshPackagesAsync()
        {
            if (_selectedStaff == null) return;
            // Re-reads the packages from the admin service and recomputes the Edit and Delete
            // buttons.
            var refreshed = await _adminSvc.ListPackagesAsync(_selectedStaff.Id);
            GridPackages.ItemsSource = refreshed;
            UpdatePackageButtons();
        }
        // ── Payroll helpers ────────────────────────────────────────────

        private void ShowPayrollState(PayrollState state)
        {
            // Exactly one of hint, no-data and result is visible. The calculation status line is
            // cleared on every state change, so callers set their message after calling this.
            TxtPayrollHint.Visibility = state == PayrollState.Hint ? Visibility.Visible : Visibility.Collapsed;
            TxtPayrollNoData.Visibility = state == PayrollState.NoData ? Visibility.Visible : Visibility.Collapsed;
            PanelPayrollResult.Visibility = state == PayrollState.Result ? Visibility.Visible : Visibility.Collapsed;
            TxtCalcStatus.Text = "";
        }

        /// <summary>
        /// Checks the selection and the year, then computes in SARS mode for the selected tax year.
        /// A null result means no package or tax-year data; otherwise the annual totals and one row
        /// per month are filled. The button is disabled during the run and re-enabled in finally.
        /// </summary>
        private async void BtnCalculate_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null)
            {
                TxtCalcStatus.Text = "Select a staff member first.";
                return;
            }
            if (CboPayrollYear.SelectedItem is not TaxYearRow selectedYear)
            {
                TxtCalcStatus.Text = "No tax year selected.";
                return;
            }

            BtnCalculate.IsEnabled = false;
            TxtCalcStatus.Text = "Calculating…";

            try
            {
                // SARS mode (forced).
                var result = await _payrollSvc.ComputeAsync(_selectedStaff.Id, selectedYear.TaxYear, null, null, PayrollRuleMode.Sars, null);

                if (result == null)
                {
                    ShowPayrollState(PayrollState.NoData);
                    TxtCalcStatus.Text = "No pay package or tax year data found.";
                    return;
                }

                ValGross.Text        = FormatR(result.AnnualGross);
                ValCarAllowance.Text = FormatR(result.AnnualCarAllowance);
                ValTaxable.Text      = FormatR(result.AnnualTaxable);
                // The PAYE shown combines regular and bonus tax; each monthly row likewise adds
                // salary and bonus PAYE, and shows a dash for any bonus that is not above zero.
                ValPaye.Text         = FormatR(result.AnnualPaye + result.AnnualBonusTax);
                ValNet.Text          = FormatR(result.AnnualNetPay);
                ValCtc.Text          = FormatR(result.AnnualCostToCompany);
                ValSdl.Text          = FormatR(result.AnnualSdl);
                ValUif.Text          = FormatR(result.AnnualUifTotal);
                // Each row labelled with its calendar month and year.
                GridPayroll.ItemsSource = result.Months.Select(m => new MonthlyRow
                {
                    MonthLabel = MonthLabel(m.CalendarMonth, selectedYear.TaxYear),
                    Gross      = FormatR(m.GrossSalary),
                    Bonus      = m.Bonus > 0 ? FormatR(m.Bonus) : "—",
                    Paye       = FormatR(m.PayeSalary + m.PayeBonus),
                    Uif        = FormatR(m.UifEmployee),
                    NetPay     = FormatR(m.NetPay),
                    Sdl        = FormatR(m.Sdl),
                    Ctc        = FormatR(m.CostToCompany),
                }).ToList();

                // Switched to the result view only after every value and row is filled, so an
                // error partway falls through to the hint view below.
                ShowPayrollState(PayrollState.Result);
                TxtCalcStatus.Text = $"Tax year {selectedYear.TaxYearLabel} — {_selectedStaff.Name}";
            }
            catch (Exception ex)
            {
                // Any failure returns to the hint view, with the error on the status line.
                ShowPayrollState(PayrollState.Hint);
                TxtCalcStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                BtnCalculate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Display-only row: every value is preformatted text (currency strings, or a dash for no
        /// bonus), so the grid only shows strings.
        /// </summary>
        private sealed class MonthlyRow
        {
            public string MonthLabel { get; init; } = "";
            public string Gross      { get; init; } = "";
            public string Bonus      { get; init; } = "";
            public string Paye       { get; init; } = "";
            public string Uif        { get; init; } = "";
            public string NetPay     { get; init; } = "";
            public string Sdl        { get; init; } = "";
            public string Ctc        { get; init; } = "";
        }

        /// <summary>"Sep 2025" for tax month 7 of 2026 (Mar→Feb: months 1–10 = Mar–Dec of
        /// taxYear−1, 11–12 = Jan–Feb of taxYear). Resolved from the calendar month.</summary>
        private static string MonthLabel(int calendarMonth, int taxYear) =>
            new DateTime(calendarMonth >= 3 ? taxYear - 1 : taxYear, calendarMonth, 1).ToString("MMM yyyy");

        /// <summary>
        /// Currency text with two decimals and the current culture's group separators; 1234.5 shows
        /// as "R 1,234.50" under an English culture.
        /// </summary>
        private static string FormatR(decimal value) => $"R {value:N2}";

        // ── Other tab: personal details, address, emergency contact ────

        private void PopulateOtherTab(StaffMember details, StaffAddressRow? address, StaffEmergencyContactRow? ec)
        {
            // Unticking first matters. The untick branch copies the boxes into the _real fields,
            // so it must run while the boxes still hold the previous person's text, before the new
            // values are assigned below.
            if (ChkRevealIds != null) ChkRevealIds.IsChecked = false; // every load starts concealed
            // Id numbers load masked; the reveal checkbox (handler above) re-renders them.
            _realTaxNumber = details.TaxNumber;
            _realIdNumber = details.IdNumber;
            _realPassport = details.PassportNumber;
            ApplyIdMasking();
            TxtDateOfBirth.Text  = details.DateOfBirth ?? "";
            TxtEmploymentStart.Text         = details.EmploymentStartDate ?? "";
            TxtPassportCountry.Text         = details.PassportCountry ?? "";
            _savedEmploymentStart           = details.EmploymentStartDate;
            // The employee code comes from the list's StaffMember, not from the details row.
            TxtEmployeeCode.Text            = _selectedStaff?.EmployeeCode ?? "";
            // Maps the stored entity text to a combo index by prefix; anything else, including an
            // empty value, selects index 0.
            string entity = details.CompanyEntity ?? "";
            CboCompanyEntity.SelectedIndex =
                entity.StartsWith("QSA")  ? 1 :
                entity.StartsWith("QCon") ? 2 :
                entity.StartsWith("QMan") ? 3 :
                entity.StartsWith("QInv") ? 4 : 0;

            TxtStreetAddress.Text = address?.StreetAddress ?? "";
            TxtSuburb.Text        = address?.Suburb ?? "";
            TxtCity.Text          = address?.City ?? "";
            TxtProvince.Text      = address?.Province ?? "";
            TxtPostalCode.Text    = address?.PostalCode ?? "";

            TxtEcName.Text         = ec?.ContactName ?? "";
            TxtEcRelationship.Text = ec?.Relationship ?? "";
            TxtEcPhone.Text        = ec?.PhoneNumber ?? "";
            TxtEcEmail.Text        = ec?.EmailAddress ?? "";

            TxtPersonalDetailsStatus.Visibility = Visibility.Collapsed;
            TxtAddressStatus.Visibility         = Visibility.Collapsed;
            TxtEcStatus.Visibility              = Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the personal identifiers, then a changed start date through
        /// MissingDetails.NormaliseSubmission: an invalid date is refused with its
        /// wording rather than coerced.
        /// </summary>
        private async void BtnSavePersonalDetails_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;

            // Company entity: the code before an em dash, if the row carries one.
            string entityText = (CboCompanyEntity.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            // Example: an item reading "X — label" saves as "X"; an item without an em dash saves
            // its whole trimmed text, and a blank item saves null.
            string? companyEntity = entityText.Contains("—")
                ? entityText.Split("—")[0].Trim()
                : NullIfBlank(entityText);

            // Must run before the patch reads the _real fields, or edits typed while revealed
            // would be lost.
            SyncRevealedIdEdits();
            BtnSavePersonalDetails.IsEnabled = false;
            TxtPersonalDetailsStatus.Visibility = Visibility.Collapsed;
            SetStatus("Saving personal identifiers…");
            try
            {
                // All identifier fields go in one patch, with blank values as null; the passport
                // country is upper-cased.
                await _service.PatchPersonalDetailsAsync(
                    _selectedStaff.Id,
                    NullIfBlank(_realTaxNumber ?? ""),
                    NullIfBlank(_realIdNumber ?? ""),
                    NullIfBlank(TxtDateOfBirth.Text),
                    NullIfBlank(_realPassport ?? ""),
                    companyEntity,
                    NullIfBlank(TxtEmployeeCode.Text),
                    NullIfBlank(TxtPassportCountry.Text)?.ToUpperInvariant());
                // Keeps the list's copy of the employee code in step, so the Other tab shows it on
                // later loads without a roster reload.
                if (_selectedStaff != null)
                    _selectedStaff.EmployeeCode = NullIfBlank(TxtEmployeeCode.Text);

                string? warning = null;
                var startText = NullIfBlank(TxtEmploymentStart.Text);
                // The start date is handled separately, and only when it is non-blank and differs
                // from the last saved value; clearing the box sends nothing.
                if (startText != null && startText != _savedEmploymentStart && _selectedStaff != null)
                {
                    // Normalisation can refuse the input; its error text becomes the warning, and
                    // nothing is sent for the date.
                    var (normalised, error) = MissingDetails.NormaliseSubmission(DetailField.EmploymentStart, startText, null);
                    if (error != null)
                    {
                        warning = "Start date not saved: " + error;
                    }
                    else
                    {
                        // The service reports success and a message itself. On success the box
                        // shows the normalised form, which may differ from what was typed.
                        var (saved, message) = await _service.SaveEmploymentStartAsync(_selectedStaff.Id, normalised);
                        if (saved)
                        {
                            _savedEmploymentStart = normalised;
                            TxtEmploymentStart.Text = normalised;
                        }
                        else
                        {
                            warning = "Start date not saved: " + message;
                        }
                    }
                }

                // The identifiers are already saved by now, so a start-date problem shows as a
                // warning in the status colour, not as an error.
                TxtPersonalDetailsStatus.Text = warning ?? "Saved.";
                TxtPersonalDetailsStatus.Foreground = warning != null ? Brush("#FBBF24") : BrushActiveText;
                TxtPersonalDetailsStatus.Visibility = Visibility.Visible;
                SetStatus(warning ?? "Personal identifiers saved.");
                // Refreshes the missing-details panel, since these fields feed it.
                await RefreshMissingDetailsAsync();
            }
            catch (Exception ex)
            {
                SetStatus("Error saving personal details: " + ex.Message);
                MessageBox.Show($"Could not save personal details:\n{ex.Message}", "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { BtnSavePersonalDetails.IsEnabled = true; }
        }

        private async void BtnSaveAddress_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            // The country is always written as "South Africa" because the form has no field for
            // it; blank boxes save as null.
            var row = new StaffAddressRow
            {
                StaffId       = _selectedStaff.Id,
                StreetAddress = NullIfBlank(TxtStreetAddress.Text),
                Suburb        = NullIfBlank(TxtSuburb.Text),
                City          = NullIfBlank(TxtCity.Text),
                Province      = NullIfBlank(TxtProvince.Text),
                PostalCode    = NullIfBlank(TxtPostalCode.Text),
                Country       = "South Africa",
            };
            BtnSaveAddress.IsEnabled = false;
            TxtAddressStatus.Visibility = Visibility.Collapsed;
            SetStatus("Saving address…");
            try
            {
                await _service.UpsertAddressAsync(row);
                TxtAddressStatus.Text = "Address saved.";
                TxtAddressStatus.Visibility = Visibility.Visible;
                SetStatus("Address saved.");
            }
            catch (Exception ex)
            {
                SetStatus("Error saving address: " + ex.Message);
                MessageBox.Show($"Could not save address:\n{ex.Message}", "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { BtnSaveAddress.IsEnabled = true; }
        }

        /// <summary>
        /// Follows the address pattern: build the row from the boxes (blank becomes null), upsert,
        /// show a status and re-enable the button in finally. Unlike banking and personal details,
        /// it does not refresh the missing-details panel.
        /// </summary>
        private async void BtnSaveEmergencyContact_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            var row = new StaffEmergencyContactRow
            {
                StaffId      = _selectedStaff.Id,
                ContactName  = NullIfBlank(TxtEcName.Text),
                Relationship = NullIfBlank(TxtEcRelationship.Text),
                PhoneNumber  = NullIfBlank(TxtEcPhone.Text),
                EmailAddress = NullIfBlank(TxtEcEmail.Text),
            };
            BtnSaveEmergencyContact.IsEnabled = false;
            TxtEcStatus.Visibility = Visibility.Collapsed;
            SetStatus("Saving emergency contact…");
            try
            {
                await _service.UpsertEmergencyContactAsync(row);
                TxtEcStatus.Text = "Saved.";
                TxtEcStatus.Visibility = Visibility.Visible;
                SetStatus("Emergency contact saved.");
            }
            catch (Exception ex)
            {
                SetStatus("Error saving emergency contact: " + ex.Message);
                MessageBox.Show($"Could not save emergency contact:\n{ex.Message}", "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { BtnSaveEmergencyContact.IsEnabled = true; }
        }

        private async void BtnSaveBanking_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedStaff == null) return;
            // The account type comes from the selected item's Tag, so the blank item saves null,
            // and a flagged older value saves the stored text unchanged.
            var row = new StaffBankingRow
            {
                StaffId       = _selectedStaff.Id,
                BankName      = NullIfBlank(TxtBankName.Text),
                BranchCode    = NullIfBlank(TxtBranchCode.Text),
                AccountType   = (CboAccountType.SelectedItem as ComboBoxItem)?.Tag as string,
                AccountNumber = NullIfBlank(TxtAccountNumber.Text),
                AccountHolder = NullIfBlank(TxtAccountHolder.Text),
            };
            SetStatus("Saving banking details…");
            BtnSaveBanking.IsEnabled = false;
            TxtBankingStatus.Visibility = Visibility.Collapsed;
            try
            {
                await _service.UpsertBankingAsync(row);
                TxtBankingStatus.Text = "Banking details saved.";
                TxtBankingStatus.Visibility = Visibility.Visible;
                SetStatus("Banking details saved.");
                // Refreshed on success because banking fields feed the missing-details panel.
                await RefreshMissingDetailsAsync();
            }
            catch (Exception ex)
            {
                SetStatus("Error saving banking details: " + ex.Message);
                MessageBox.Show($"Could not save banking details:\n{ex.Message}", "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { BtnSaveBanking.IsEnabled = true; }
        }

        /// <summary>
        /// Selects the account-type row matching the stored value; a value matching no
        /// known type is shown as an extra, flagged row.
        /// </summary>
        private void SelectAccountType(string? stored)
        {
            // Converts the stored value to a known code and back to that code's label, so any
            // value the helper maps to a code lands on the matching row; it yields null when no
            // code matches.
            var label = MissingDetails.BankAccountTypeCode(stored) is { } code
                ? MissingDetails.BankAccountTypeLabel(code)
                : null;

            // A stored value matching no code sits in the list as an explicit, flagged row.
            foreach (var stale in CboAccountType.Items.OfType<ComboBoxItem>()
                .Where(i => Equals(i.ToolTip, "older value")).ToList())
                CboAccountType.Items.Remove(stale);

            // Rows flagged for an earlier person have just been removed, so they don't pile up.
            // Trace: a stored "xyz" matching no code adds and selects a flagged row with Tag
            // "xyz"; a null or blank value goes to the else branch instead.
            if (label == null && !string.IsNullOrWhiteSpace(stored))
            {
                var older = new ComboBoxItem
                {
                    Content = $"{stored} (older value, please choose a type)",
                    Tag = stored,
                    ToolTip = "older value"
                };
                CboAccountType.Items.Add(older);
                CboAccountType.SelectedItem = older;
            }
            else
            {
                // A null label matches the blank item, whose Tag is null. A label matching no Tag
                // falls back to Items[0], the blank entry added in the constructor.
                CboAccountType.SelectedItem = CboAccountType.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Tag as string == label)
                    ?? CboAccountType.Items[0]; // blank = also unset
            }
        }

        /// <summary>
        /// Refreshes the missing-details panel from the current detail facts.
        /// </summary>
        private async Task RefreshMissingDetailsAsync()
        {
            // Loads facts for all staff, not only the selected person, and rebuilds the panel from
            // them. A failure is logged by exception type only and leaves the panel showing its
            // previous content.
            try
            {
                var (facts, pending) = await FloPayContext.LoadDetailFactsAsync(_supabase);
                _missingPanel.Show(MissingDetails.ForAll(facts, pending));
            }
            catch (Exception ex)
            {
                Logger.Warn($"Sensitive: missing details failed — {ex.GetType().Name}");
            }
        }

        private void OpenMissingDetail(MissingDetail item)
        {
            // Items for people missing from the loaded roster are ignored.
            var person = _allStaff.FirstOrDefault(s => s.Id == item.StaffId);
            if (person == null) return;

            if (_selectedStaff?.Id == person.Id)
            {
                FocusField(item.Field); // already on the person in hand
                return;
            }

            // Applied once the person's details have loaded.
            _pendingFocus = item.Field;
            // An inactive person is hidden under the Active filter, so the filter widens to All
            // first.
            if (!person.Active && _activeFilter == "active")
                SetFilter("all");
            TxtSearch.Text = ""; // a stale filter is the usual reason someone is not visible
            // Selecting goes through the list's selection handler, which loads the details and
            // then applies _pendingFocus.
            LstStaff.SelectedItem = LstStaff.Items.Cast<object>()
                .FirstOrDefault(o => o is StaffMember m && m.Id == person.Id);
            if (LstStaff.SelectedItem != null) LstStaff.ScrollIntoView(LstStaff.SelectedItem);
        }

        /// <summary>
        /// Switches to the tab holding the field and focuses it once input has been
        /// processed; the ID fields are edited under the reveal tick.
        /// </summary>
        private void FocusField(DetailField field)
        {
            // Maps each missing-detail kind to its control. Every other kind, including the tax
            // and ID kinds, targets the reveal checkbox, because those boxes can only be edited
            // while revealed.
            var target = field switch
            {
                DetailField.BankAccountType => (Control)CboAccountType,
                DetailField.Banking         => TxtAccountNumber,
                DetailField.Contact         => TxtStreetAddress,
                DetailField.DateOfBirth       => TxtDateOfBirth,
                DetailField.EmploymentStart   => TxtEmploymentStart,
                DetailField.PassportCountry   => TxtPassportCountry,
                DetailField.Company           => CboCompanyEntity,
                _ => ChkRevealIds // the ID kinds edit under the reveal tick
            };

            // Only the two banking kinds live on the banking tab; all others are on the Other tab.
            bool onBanking = field == DetailField.BankAccountType || field == DetailField.Banking;
            Tabs.SelectedItem = onBanking ? TabBanking : TabOther;
            // Deferred to Input priority, so the tab switch is processed before the control is
            // asked to take focus and scroll into view.
            Dispatcher.BeginInvoke(() =>
            {
                target.Focus();
                target.BringIntoView();
            }, System.Windows.Threading.DispatcherPriority.Input);

            if (field is DetailField.TaxNumber or DetailField.IdOrPassport)
                SetStatus("Tick Reveal to edit the ID, tax and passport numbers.");
        }

        private void BtnTaxTables_Click(object sender, RoutedEventArgs e)
        {
            // Modal: the tax-year reload below starts only after this dialog closes.
            var w = new PayrollTaxYearWindow(_supabase) { Owner = this };
            w.ShowDialog();
            ReloadTaxYearsAsync(); // configuring new years should light up the calculator
        }

        private void BtnPayslips_Click(object sender, RoutedEventArgs e)
        {
            new PayslipRunWindow(_supabase) { Owner = this }.ShowDialog();
        }

        private void BtnFloPaySetup_Click(object sender, RoutedEventArgs e)
        {
            new FloPaySetupWindow(_supabase) { Owner = this }.ShowDialog();
        }

        private void BtnTaxCertificates_Click(object sender, RoutedEventArgs e)
        {
            new TaxCertificatesWindow(_supabase) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Loads the setup store and, when a rulebook folder is found, the rulebook (otherwise
        /// null), and gives the package editor this staff member's setup entry (null if there is
        /// none). After the package step, any setup answers from the dialog are merged into the
        /// loaded setup and saved, and a failure there is shown in a message box.
        /// </summary>
        private async Task EditPackageWithFloPayAsync(Guid staffId, PayPackageRow? existing)
        {
            var store = new FloPaySetupStore(_supabase);
            var setup = await store.LoadAsync();
            var rulebook = PayrollRulebookLocation.PayrollFolder() is { } folder
                ? PayrollRulebook.LoadFolder(folder) : null;
            var employee = setup.Employees.FirstOrDefault(x => x.StaffId == staffId);

            var dlg = new PayPackageEditorDialog(staffId, existing, employee, rulebook) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result == null) return;

            await SavePackageAsync(dlg.Result);
            if (dlg.SetupResult is { } saved)
            {
                try
                {
                    await store.SaveAsync(setup.WithEmployee(saved));
                    // Replaces the status from SavePackageAsync to say the answers were stored
                    // only on this computer.
                    if (store.LastLocation == FloPaySetupStore.Location.ThisComputer)
                        SetStatus("Pay package saved. FloPay answers saved on this computer only (the cloud table is not there yet).");
                }
                catch (Exception error)
                {
                    // The package itself stuck; say so rather than hiding inside the step.
                    MessageBox.Show("The pay package was saved, but the FloPay answers were not:\n" + error.Message,
                        "FloPay", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Rebinds the list and selects the first year only when no year is selected after
        /// rebinding.
        /// </summary>
        private async Task ReloadTaxYearsAsync()
        {
            _taxYears = await _adminSvc.ListTaxYearsAsync();
            CboPayrollYear.ItemsSource = _taxYears;
            CboPayrollYear.DisplayMemberPath = "TaxYearLabel";
            if (_taxYears.Count > 0 && CboPayrollYear.SelectedIndex < 0)
                CboPayrollYear.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads the roster, then re-reads the details of the person who was selected before the
        /// reload.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadStaffListAsync();
            if (_selectedStaff != null)
                await LoadPersonDetailsAsync(_selectedStaff);
        }

        private async void BtnAddPersonnel_Click(object sender, RoutedEventArgs e)
        {
            // Personal tab visible here — same gate as the Personnel window's user manager.
            var dlg = new Dialogs.AddPersonnelDialog(_service, true, _currentUser) { Owner = this };
            // After a creation the roster reloads, and the new person is selected if they pass the
            // current filter and search; the selection handler then loads their details.
            if (dlg.ShowDialog() == true && dlg.Created != null)
            {
                SetStatus($"Added {dlg.Created.Name}. Refreshing roster…");
                await LoadStaffListAsync();
                var match = LstStaff.Items.OfType<StaffMember>().FirstOrDefault(s => s.Id == dlg.Created.Id);
                if (match != null) LstStaff.SelectedItem = match;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ── Helpers ────────────────────────────────────────────────────

        private void SetStatus(string message) => Dispatcher.Invoke(() => TxtStatus.Text = message);

        /// <summary>
        /// Trims and maps blank to null: "  abc " gives "abc", and "   " gives null. Every optional
        /// field goes through it before saving.
        /// </summary>
        private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
