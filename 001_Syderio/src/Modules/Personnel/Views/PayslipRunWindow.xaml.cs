/*
 * Shows the payslips for one chosen month and lets the user generate drafts, finalise them, open a
 * PDF and export UIF declarations per employer entity. On load, staff names are fetched first,
 * then the FloPay context, then the period's payslips. That order matters because ReloadAsync
 * names rows from `_staffNames`, and UpdateFloPayPanels reads `_ctx`. ReloadAsync refreshes
 * `_rows`, which the unknowns list, the missing-details panel, the EMP201 summary and the UIF
 * export all read. When `_ctx` fails to load it is null; the panels then report that the setup is
 * unavailable, and the UIF export refuses to run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Services.Payroll;

namespace Syderio.Modules.Personnel.Views;

public partial class PayslipRunWindow : Window
{
    private readonly PayslipService _payslips;
    private readonly SensitivePersonnelService _people;
    private readonly string _companyName;
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Staff id to display name. It names the grid rows, and BtnGenerate_Click uses it as the list
    /// of staff to draft for, whether or not they already have a payslip.
    /// </summary>
    private Dictionary<Guid, string> _staffNames = new();
    /// <summary>
    /// The payslips from the most recent ReloadAsync, sorted by name. Every summary and export in
    /// this window works from this list rather than querying again.
    /// </summary>
    private List<PayslipRow> _rows = new();
    /// <summary>
    /// One panel instance, hosted and wired once in the constructor and refreshed by
    /// UpdateFloPayPanels.
    /// </summary>
    private readonly MissingDetailsPanel _missingPanel = new();

    /// <summary>Staff plus their setups and the employer — what rulebook issues are judged against.</summary>
    private FloPayContext? _ctx;

    public PayslipRunWindow(SupabaseClient supabase)
    {
        InitializeComponent();
        _supabase = supabase;
        _payslips = new PayslipService(supabase);
        _people = new SensitivePersonnelService(supabase);
        // Falls back to an empty company name when the current application is not an App.
        _companyName = (Application.Current as App)?.CompanyName ?? "";

        var today = DateTime.Now;
        // Period_Changed returns early while IsLoaded is false, so setting the month and year here
        // does not start a reload before the staff names exist.
        SelectMonth(today.Month);
        TxtYear.Text = today.Year.ToString(CultureInfo.InvariantCulture);
        HostMissingDetails.Content = _missingPanel;
        // After a missing detail is edited, the context is reloaded before the rows, so the panels
        // are recomputed against the new setup.
        MissingDetailsHost.Wire(_missingPanel, this, supabase, async () =>
        {
            await LoadFloPayAsync();
            await ReloadAsync();
        });
        // Names come first so rows get readable names, and the context before the reload because
        // the panels need it.
        Loaded += async (_, _) =>
        {
            await LoadStaffNamesAsync();
            await LoadFloPayAsync();
            await ReloadAsync();
        };
        // Reclaim any leftover PDF temp files.
        Closed += (_, _) => PayslipTempFiles.Cleanup();
    }

    /// <summary>
    /// A load failure is logged and leaves `_ctx` null instead of throwing, so the window still
    /// opens with the setup-dependent checks degraded.
    /// </summary>
    private async Task LoadFloPayAsync()
    {
        try
        {
            _ctx = await FloPayContext.LoadAsync(_supabase);
        }
        catch (Exception ex)
        {
            _ctx = null;
            Logger.Warn($"PayslipRun: FloPay setup could not load ({ex.Message})");
        }
    }

    /// <summary>
    /// The employee's company for EMP201 grouping: the scope stored on the payslip, falling back
    /// to the staff member's record (needed to force one onto drafts that predate scoping).
    /// </summary>
    private string? CompanyOf(PayslipRow r)
    {
        // The payslip's own stored scope wins. The staff record is consulted only when the payslip
        // has none. For example, a draft with no scope for a person whose record says a given
        // company is grouped under that company.
        var scope = FloPayContext.CompanyFromBreakdown(r.Breakdown);
        if (scope == null)
        {
            if (_ctx == null) return null;
            scope = _ctx.People.FirstOrDefault(p => p.Staff.Id == r.StaffId)?.Company;
        }
        return scope;
    }

    /// <summary>
    /// With no context, one synthetic "Setup" item is returned so the unknowns panel still warns
    /// that nothing was checked.
    /// </summary>
    private List<FloPayUnknown> PeriodUnknowns()
    {
        if (_ctx == null)
            return
            [
                new FloPayUnknown("FloPay", "Setup",
                    "The FloPay setup could not be loaded, so registrations and director types are unchecked."),
            ];
        if (_rows.Count == 0) return [];
        // Blank companies are dropped and duplicates merged case-insensitively, so each company is
        // checked once.
        var companies = _rows.Select(CompanyOf).Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)!;
        return _ctx.Unknowns(companies, _rows.Select(r => r.StaffId));
    }

    /// <summary>Who this period cannot be computed properly for, across the listed payslips.</summary>
    private List<MissingDetail> PeriodMissingDetails()
        => _ctx != null && _rows.Count > 0
            ? _ctx.MissingDetailsFor(_rows.Select(r => r.StaffId).Distinct())
            : [];

    /// <summary>
    /// Rebuilds the missing-details panel, the unknowns banner and the EMP201 text for the period
    /// currently listed in `_rows`.
    /// </summary>
    private void UpdateFloPayPanels(string period, int year, int month)
    {
        _missingPanel.Rulebook = _ctx?.Rulebook;
        _missingPanel.TaxYear = PayslipService.TaxYearForPeriod(year, month);
        _missingPanel.Show(PeriodMissingDetails());

        var unknowns = PeriodUnknowns();
        PnlUnknowns.Visibility = unknowns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtUnknownsTitle.Text = $"⚠ {unknowns.Count} thing(s) to confirm before relying on {period} (FloPay Setup and the pay package editor):";
        TxtUnknowns.Text = string.Join("\n", unknowns.Select(u => "• " + u.Message));

        // Rows for which ToRunEmployee returns null are left out of the EMP201 totals and counted
        // in `uncompanied` below.
        var emp = _rows
            .Select(r => FloPayContext.ToRunEmployee(r, CompanyOf(r)))
            .Where(x => x != null)
            .Select(x => x!)
            .ToList();
        var uncompanied = _rows.Count - emp.Count;
        if (emp.Count == 0)
        {
            TxtEmp201.Text = "No payslips with a company for this period yet.";
        }
        else
        {
            var sb = new StringBuilder();
            // Negative widths left-align and positive widths right-align, with N2 giving two
            // decimals and group separators, so the header and each entity line share column
            // widths.
            sb.AppendLine($"{"Company",-8} {"People",6} {"PAYE",13} {"SDL",11} {"UIF ee",11} {"UIF er",11} {"Total due",13}");
            foreach (var s in PayrollReturns.Emp201(emp, year, month))
                sb.AppendLine($"{s.Entity,-8} {s.Employees,6} {s.Paye,13:N2} {s.Sdl,11:N2} {s.UifEmployee,11:N2} {s.UifEmployer,11:N2} {s.TotalDue,13:N2}");
            if (uncompanied > 0)
                sb.AppendLine($"{uncompanied} payslip(s) have no company and are not in this summary.");
            sb.Append("ETI is not calculated, so nothing is deducted for it.");
            TxtEmp201.Text = sb.ToString();
        }
        // Only unknowns whose scope names one of the context's companies (case-insensitive) are
        // repeated under EMP201. With no context, none are.
        var returnUnknowns = unknowns.Where(u => _ctx != null && _ctx.Companies.Contains(u.Scope, StringComparer.OrdinalIgnoreCase)).ToList();
        TxtEmp201Unknowns.Visibility = returnUnknowns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtEmp201Unknowns.Text = "⚠ These EMP201 figures rest on unconfirmed settings: "
            + string.Join(" ", returnUnknowns.Select(u => u.Message));
    }

    /// <summary>Non-blocking warning before finalising while FloPay settings are unconfirmed.</summary>
    private bool ConfirmFinaliseWithUnknowns(string what)
    {
        // Combines setup unknowns with per-person missing details. A detail with a pending
        // submission reads as "submitted, not approved yet" instead of its plain message.
        var warnings = PeriodUnknowns().Select(u => u.Message)
            .Concat(PeriodMissingDetails().Select(m => m.Name + ": " +
                (m.Pending == null ? m.Message : $"{m.FieldLabel} submitted, not approved yet.")))
            .ToList();
        if (warnings.Count == 0) return true;
        // At most 15 are listed. For example, 18 warnings show 15 bullets plus "…and 3 more". The
        // first bullet comes from the message template, because the join only puts bullets between
        // items.
        var listed = string.Join("\n• ", warnings.Take(15));
        var more = warnings.Count > 15 ? $"\n• …and {warnings.Count - 15} more" : "";
        // The default button is No, so pressing Enter does not finalise.
        var r = MessageBox.Show(this,
            $"{what} while {warnings.Count} setting(s) or staff detail(s) are still unconfirmed or missing:\n\n• {listed}{more}\n\nThe payslips were calculated with the standard settings shown. Finalise anyway?",
            "Finalise with unconfirmed settings?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return r == MessageBoxResult.Yes;
    }

    // ---- selectors ----

    private void SelectMonth(int month)
    {
        // Matches items by their numeric Tag rather than by position.
        foreach (ComboBoxItem it in CboMonth.Items)
        {
            if (it.Tag is string s && int.TryParse(s, out var m) && m == month)
            {
                CboMonth.SelectedItem = it;
                return;
            }
        }
        // Falls back to position, which assumes the items are in calendar order starting at index
        // 0.
        CboMonth.SelectedIndex = month - 1;
    }

    private int SelectedMonth()
    {
        // Returns January when nothing is selected or the Tag does not parse.
        if (CboMonth.SelectedItem is ComboBoxItem it && it.Tag is string s && int.TryParse(s, out var m))
            return m;
        return 1;
    }

    private bool TryGetPeriod(out int year, out int month, out string period)
    {
        month = SelectedMonth();
        year = 0;
        period = "";
        // Only years 2000 to 2100 are accepted. On failure the outputs stay at year 0 and an empty
        // period. For example, year "2026" and month 3 give "2026-03".
        if (!int.TryParse(TxtYear.Text.Trim(), out year) || year < 2000 || year > 2100)
            return false;
        period = $"{year:D4}-{month:D2}";   // zero-padded payroll_period ⇒ lexical list order == chronological
        return true;
    }

    // ---- data ----

    private async Task LoadStaffNamesAsync()
    {
        var staff = await _people.ListStaffAsync();
        // ToDictionary throws if two staff share an id, which would stop the load sequence.
        _staffNames = staff.ToDictionary(s => s.Id, s => s.Name);
    }

    private void Period_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // The task is discarded, so an exception from this reload is not observed here.
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // An invalid year empties the grid but leaves `_rows` as it was.
        if (!TryGetPeriod(out _, out _, out var period))
        {
            GridPayslips.ItemsSource = null;
            TxtEmpty.Visibility = Visibility.Visible;
            return;
        }
        var rows = await _payslips.ListForPeriodAsync(period);
        foreach (var r in rows)
            r.StaffName = _staffNames.TryGetValue(r.StaffId, out var n) ? n : r.StaffId.ToString("N")[..8];
        rows = rows.OrderBy(r => r.StaffName, StringComparer.OrdinalIgnoreCase).ToList();
        _rows = rows;
        GridPayslips.ItemsSource = rows;
        TxtEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SetStatus($"{rows.Count} payslip(s) for {period}.");
        // The period is parsed again only to get the numeric year and month that the panels need.
        if (TryGetPeriod(out var pyear, out var pmonth, out _))
            UpdateFloPayPanels(period, pyear, pmonth);
    }

    // ---- actions ----

    private async void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetPeriod(out var year, out var month, out var period))
        {
            MessageBox.Show("Enter a valid year (e.g. 2026).", "Invalid period", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetBusy(true, "Generating drafts…");
        try
        {
            // Names are fetched here if the initial load produced none.
            if (_staffNames.Count == 0) await LoadStaffNamesAsync();
            int made = 0, skipped = 0;
            // The SortedSet merges identical warnings raised for several staff and lists them in
            // ordinal order.
            var notes = new SortedSet<string>(StringComparer.Ordinal);
            // Drafts are computed one staff member at a time. If any call throws, the catch ends
            // the whole run, and drafts already upserted stay saved.
            foreach (var (id, name) in _staffNames)
            {
                var staff = await _people.GetStaffDetailsAsync(id);
                // Both the employee setup and the employer entity are null when the FloPay context
                // is unavailable.
                var setup = _ctx?.Setup.Employee(id);
                var entity = _ctx?.EmployerFor(staff.CompanyEntity);
                var row = await _payslips.ComputeDraftAsync(id, year, month, staff, setup, entity);
                // LastWarnings is read straight after each compute, so it belongs to this staff
                // member's draft.
                if (row != null)
                {
                    foreach (var w in _payslips.LastWarnings)
                        // Missing date of birth carries the staff member's name; the others are
                        // about the package or the FloPay setup, not a person.
                        notes.Add(w.StartsWith("Date of birth unknown", StringComparison.Ordinal) ? $"{name}: {w}" : w);
                }
                // A null draft is counted as skipped, and the status text gives the reasons for
                // it.
                if (row == null) { skipped++; continue; }
                await _payslips.UpsertDraftAsync(row);
                made++;
            }
            // ReloadAsync sets its own status, so the generate summary is written afterwards to
            // remain visible.
            await ReloadAsync();
            SetStatus($"Generated {made} draft(s) for {period}" +
                      (skipped > 0 ? $" — {skipped} skipped (no pay package or tax year not set up)." : "."));
            if (notes.Count > 0)
                MessageBox.Show("Drafts were calculated with SARS rules. Please check:\n\n• " + string.Join("\n• ", notes),
                    "Payslip run notes", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not generate payslips: " + ex.Message, "Generate failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and failure alike, so the buttons are always re-enabled.
            SetBusy(false, null);
        }
    }

    private async void BtnFinaliseAll_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetPeriod(out _, out _, out var period)) return;
        // When something is unconfirmed, the warning dialog replaces the plain confirmation
        // instead of adding to it.
        if (PeriodUnknowns().Count > 0 || PeriodMissingDetails().Count > 0)
        {
            if (!ConfirmFinaliseWithUnknowns($"You are finalising all draft payslips for {period}")) return;
        }
        else if (MessageBox.Show($"Finalise all draft payslips for {period}? Staff will then be able to see their own.",
            "Finalise payslips", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // The reload comes before the status for the same reason as in generate: ReloadAsync
            // would overwrite it.
            await _payslips.FinalisePeriodAsync(period);
            await ReloadAsync();
            SetStatus($"Finalised payslips for {period}.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not finalise: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnFinaliseOne_Click(object sender, RoutedEventArgs e)
    {
        // The row arrives through the button's Tag. Any other sender is ignored.
        if (sender is not Button { Tag: PayslipRow row }) return;
        // ConfirmFinaliseWithUnknowns returns true without a dialog when nothing is unconfirmed,
        // so a single payslip is finalised without a question in that case.
        if (!ConfirmFinaliseWithUnknowns($"You are finalising {row.StaffName}'s payslip")) return;
        try
        {
            await _payslips.FinaliseAsync(row.Id);
            await ReloadAsync();
            SetStatus($"Finalised {row.StaffName}'s payslip.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not finalise: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnViewPdf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PayslipRow row }) return;
        SetStatus("Rendering PDF…");
        try
        {
            // Header needs name, position, EE No and tax — EE No is staff-only and not set on the
            // grid projection, so fetch the full record rather than hand PayslipPdf a stub.
            var staff = await _people.GetStaffByIdAsync(row.StaffId) ?? new StaffMember { Id = row.StaffId, Name = row.StaffName ?? "" };
            var path = await PayslipPdf.RenderToTempAsync(_companyName, staff, row);
            if (path == null)
            {
                MessageBox.Show("Could not render the payslip PDF.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetStatus("");
                return;
            }
            // Shell execution opens the temporary PDF with whatever application is registered for
            // it. The temporary files are removed on window close.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            SetStatus("");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("");
        }
    }

    private async void BtnReload_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    // ---- UIF declaration ----

    private static string PersonnelFolder =>
        Path.Combine(CompanyDrive.Current.RootWithSlash, "Sensitive", "Personnel");

    /// <summary>
    /// Builds the UIF electronic declaration for every entity with finalised payslips this
    /// period, and writes one file per entity. The creator settings come from FloPay Setup.
    /// </summary>
    private async void BtnExportUif_Click(object sender, RoutedEventArgs e)
    {
        // Builds declarations only from finalised rows that are already loaded, one file per
        // entity.
        if (!TryGetPeriod(out var year, out var month, out var period)) return;
        if (_ctx == null)
        {
            MessageBox.Show(this, "The FloPay setup could not be loaded.", "UIF declaration",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var finalised = _rows.Where(r => r.IsFinalised).ToList();
        if (finalised.Count == 0)
        {
            MessageBox.Show(this, $"There are no finalised payslips for {period}. Finalise the payslips first; the UIF declaration is made from them.",
                "UIF declaration", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A test file and a live file are kept apart by the builder, so ask.
        var live = MessageBox.Show(this,
            "Is this the LIVE declaration?\n\nYes = LIVE (stored by the UIF)\nNo = TEST (checked by the UIF but not stored)",
            "UIF declaration", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
        // Cancel aborts. The default No means Enter produces a TEST file.
        if (live == MessageBoxResult.Cancel) return;

        SetBusy(true, "Preparing the UIF declaration…");
        try
        {
            // The ceiling comes from the financial-year rulebook that covers this period.
            decimal ceiling = 17_712m, rate = 0.01m;
            // The fallback ceiling and rate are kept when there is no rulebook or it yields no
            // year for this period.
            var year2 = _ctx.Rulebook?.BuildTaxYear(PayslipService.TaxYearForPeriod(year, month)).Year;
            if (year2 != null)
            {
                ceiling = year2.UifMonthlyCeiling;
                rate = year2.UifRate;
            }

            // Keyed by staff id so each payslip finds its person; duplicate ids would throw here.
            var people = _ctx.People.ToDictionary(p => p.Staff.Id);
            var declared = new List<PayrollRunEmployee>();
            foreach (var row in finalised)
            {
                var emp = FloPayContext.ToRunEmployee(row, CompanyOf(row));
                // Payslips that cannot become a run employee are skipped and counted in noCompany
                // below.
                if (emp == null)
                    continue;
                people.TryGetValue(row.StaffId, out var p);
                // The declaration stores branch + account for payment and UIF refunds.
                var banking = await _people.GetBankingAsync(row.StaffId);
                // The staff record's name is preferred over the grid name when splitting into
                // first names and surname.
                var (first, surname) = TaxCertificateService.SplitName(p?.Staff.Name ?? row.StaffName);
                // The `with` expression keeps the run figures and adds the identity, UIF and bank
                // fields. UifRemuneration is derived back from the employee UIF: for example, UIF
                // of 150 at a rate of 0.01 gives 15,000, and it is left null when either value is
                // zero.
                declared.Add(emp with
                {
                    EmployeeRef = p?.Staff.EmployeeCode ?? row.StaffId.ToString("N")[..8],
                    Surname = surname,
                    FirstNames = first,
                    IdNumber = p?.Details.IdNumber,
                    PassportNumber = p?.Details.PassportNumber,
                    DateOfBirth = p?.DateOfBirth,
                    // Remuneration base, UIF on it and the monthly ceiling must agree (UIF-177).
                    UifRemuneration = emp.Line.UifEmployee > 0 && rate > 0 ? emp.Line.UifEmployee / rate : null,
                    UifMonthlyCeiling = ceiling,
                    BankBranchCode = banking?.BranchCode,
                    BankAccountNumber = banking?.AccountNumber,
                    BankAccountType = CertificateEmployee.BankTypeFrom(banking?.AccountType),
                });
            }

            // The difference counts finalised payslips left out of every declaration.
            var noCompany = finalised.Count - declared.Count;
            // Busy is cleared before the loop of modal dialogs. The catch clears it again in case
            // the failure came earlier.
            SetBusy(false, null);

            // One declaration per entity: the UIF reference is per employer.
            foreach (var entity in declared.Select(l => l.Entity)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c))
            {
                // Entities are distinct case-insensitively and processed in sorted order. Each
                // call receives the whole declared list together with its entity and the LIVE/TEST
                // choice.
                var setup = _ctx.Setup.Company(entity);
                var file = PayrollReturns.UifDeclaration(declared, entity, year, month, FloPayDefaults.ToUifCreator(setup, live == MessageBoxResult.Yes));
                // A declaration that is not ready can still be saved if the user agrees. Declining
                // moves on to the next entity.
                if (!file.Ready)
                {
                    var r = MessageBox.Show(this,
                        $"{entity}: the UIF will reject this declaration until these are fixed:\n\n• " + string.Join("\n• ", file.Problems)
                        + "\n\n(Department of Labour UIF reference and contact details: FloPay Setup.)\n\nSave the file anyway?",
                        "UIF declaration", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (r != MessageBoxResult.Yes) continue;
                }

                // Starts in the company drive's Sensitive\Personnel folder when it exists,
                // otherwise in Documents. The file name is suggested by the builder.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = $"Save the {entity} UIF declaration for {period}",
                    FileName = file.FileName,
                    Filter = "UIF declaration (*.*)|*.*",
                    InitialDirectory = Directory.Exists(PersonnelFolder)
                        ? PersonnelFolder
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };
                // Cancelling the save skips only this entity.
                if (dlg.ShowDialog(this) != true) continue;
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(dlg.FileName, file.Content, new UTF8Encoding(false));
                MessageBox.Show(this,
                    $"Saved {Path.GetFileName(dlg.FileName)}: {file.Employees} employee(s), {(live == MessageBoxResult.Yes ? "LIVE" : "TEST")}.\n\n" +
                    "The name must stay <last 8 digits of the UIF reference>.<file number>; raise the file number for a second file in the same month.\n" +
                    (file.Notes.Count > 0 ? $"\nNotes:\n• " + string.Join("\n• ", file.Notes) + "\n" : "") +
                    "\nLayout: Department of Labour UIF Electronic Declaration Specifications E03 (SARS-coded format). Not yet confirmed with a first uFiling upload: send a TEST file first.",
                    "UIF declaration saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Reported only in the status line, after all entities are done.
            if (noCompany > 0)
                SetStatus($"{noCompany} finalised payslip(s) have no company and are not in any UIF declaration.");
        }
        catch (Exception ex)
        {
            SetBusy(false, null);
            MessageBox.Show(this, $"Could not make the UIF declaration:\n{ex.Message}", "UIF declaration", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void SetStatus(string message) => TxtStatus.Text = message;

    /// <summary>
    /// Only Generate and Finalise All are disabled. A null message leaves the current status text
    /// unchanged.
    /// </summary>
    private void SetBusy(bool busy, string? message)
    {
        TxtBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BtnGenerate.IsEnabled = !busy;
        BtnFinaliseAll.IsEnabled = !busy;
        if (message != null) SetStatus(message);
    }
}
