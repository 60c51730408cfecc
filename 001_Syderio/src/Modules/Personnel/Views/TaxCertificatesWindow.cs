/*
 * Shows the EMP501 reconciliation and the per-employee certificates for one company, tax year and
 * period, and lets the user enter payments made to SARS and certificate numbers. Loaded fetches
 * the FloPay context, fills the company list and calls BuildAsync. BuildAsync asks
 * TaxCertificateService for a CertificateSet, and Render rebuilds the body and refills the two
 * dictionaries of input boxes. Save, Export and Mark final all read those boxes over the stored
 * tax-year record, save it and then rebuild. Any change to company, year or period clears the
 * boxes and the set, so values typed for one selection can never be written into another
 * selection's record.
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
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;
using Microsoft.Win32;

namespace Syderio.Modules.Personnel.Views;

/// <summary>
/// Tax certificates (EMP501 and IRP5/IT3(a)): the EMP501 reconciliation (EMP201s vs money actually paid to SARS),
/// one IRP5 certificate per employee built from the FINALISED payslips, the payments banked so far and the SARS
/// certificate numbers. The Export writes the e@syFile import file in the SARS PAYE BRS layout; once certificates
/// are final each person sees their own in My Profile.
/// </summary>
public sealed class TaxCertificatesWindow : Window
{
    private readonly SupabaseClient _supabase;
    private readonly TaxCertificateService _svc;
    /// <summary>
    /// Null until the Loaded handler's first context load succeeds; every action that needs it
    /// checks for null first.
    /// </summary>
    private FloPayContext? _ctx;
    /// <summary>
    /// Holds the last successful build. It is cleared when the selection changes, so Export and
    /// Mark final do nothing until Load is clicked again.
    /// </summary>
    private TaxCertificateService.CertificateSet? _set;

    private readonly ComboBox _company;
    private readonly TextBox _year;
    private readonly ComboBox _period;
    private readonly CheckBox _live;
    private readonly StackPanel _body;
    private readonly TextBlock _status;
    /// <summary>
    /// Keyed by the month period string of each EMP501 row. Render refills it and ReadBoxes reads
    /// it back.
    /// </summary>
    private readonly Dictionary<string, TextBox> _paidBoxes = new();
    /// <summary>
    /// Keyed by StaffId, so two people with the same name each keep their own box.
    /// </summary>
    private readonly Dictionary<Guid, TextBox> _numberBoxes = new();
    /// <summary>
    /// A single panel is reused across renders. Render clears the body and then adds this panel
    /// back each time.
    /// </summary>
    private readonly MissingDetailsPanel _missingPanel = new() { Margin = new Thickness(0, 0, 0, 8) };

    public TaxCertificatesWindow(SupabaseClient supabase)
    {
        _supabase = supabase;
        _svc = new TaxCertificateService(supabase);
        Title = "Tax certificates (EMP501 / IRP5)";
        Width = 1040; Height = 820; MinWidth = 820; MinHeight = 520;
        Background = Brush("#1E1E2E"); Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // A year ending February: before 1 March the open one is the year that just ran; from March the new one is open.
        var today = DateTime.Today;
        // In month 4 of year N the open year is N+1; in month 2 it is still N.
        var taxYear = today.Month >= 3 ? today.Year + 1 : today.Year;
        _year = new TextBox { Text = taxYear.ToString(CultureInfo.InvariantCulture), Width = 60, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(4, 3, 4, 3) };
        _company = new ComboBox { Width = 110, Margin = new Thickness(0, 0, 10, 0) };
        _period = new ComboBox { Width = 200, Margin = new Thickness(0, 0, 10, 0) };
        _period.Items.Add(new ComboBoxItem { Content = "Interim: March to August", Tag = PayrollRulebook.InterimPeriodMonth });
        _period.Items.Add(new ComboBoxItem { Content = "Annual: March to February", Tag = PayrollRulebook.AnnualPeriodMonth });
        _period.SelectedIndex = today.Month is >= 9 and <= 11 ? 0 : 1;   // September to November the interim is due; otherwise the annual one

        _live = new CheckBox { Content = "LIVE submission (untick for a TEST file)", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _status = new TextBlock { Foreground = Brush("#9CA3AF"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        _body = new StackPanel { Margin = new Thickness(20, 10, 20, 10) };

        var header = new StackPanel { Background = Brush("#2A2A3E") };
        header.Children.Add(new TextBlock { Text = "🧾  Tax certificates", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(20, 14, 20, 2) });
        header.Children.Add(new TextBlock { Text = "EMP501 reconciliation and IRP5 / IT3(a) certificates from the FINALISED payslips. Interim covers March to August (due 31 October); annual covers March to February (due 31 May).", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#9CA3AF"), FontSize = 12, Margin = new Thickness(20, 0, 20, 8) });

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 20, 12) };
        bar.Children.Add(Label("Company")); bar.Children.Add(_company);
        bar.Children.Add(Label("Tax year ending Feb")); bar.Children.Add(_year);
        bar.Children.Add(_period);
        // Only Load rebuilds. The three selection handlers below just discard what is shown.
        var load = MakeButton("Load", "#7C3AED"); load.Click += async (_, _) => await BuildAsync();
        _company.SelectionChanged += (_, _) => SelectionChangedSinceLoad();
        _year.TextChanged += (_, _) => SelectionChangedSinceLoad();
        _period.SelectionChanged += (_, _) => SelectionChangedSinceLoad();
        bar.Children.Add(load);
        header.Children.Add(bar);
        DockPanel.SetDock(header, Dock.Top);

        var footer = new DockPanel { Background = Brush("#2A2A3E"), LastChildFill = true };
        var close = MakeButton("Close", "#4A4A5E"); close.Click += (_, _) => Close();
        var finalise = MakeButton("Mark certificates final", "#B45309"); finalise.Click += async (_, _) => await MarkFinalAsync();
        var export = MakeButton("Export e@syFile file…", "#2563EB"); export.Click += async (_, _) => await ExportAsync();
        var save = MakeButton("Save", "#7C3AED"); save.Click += async (_, _) => await SaveAsync();
        // Each control docked Right sits left of the one added before it. Close therefore ends up
        // rightmost, followed by finalise, export and save.
        foreach (var b in new UIElement[] { close, finalise, export, save })
        {
            DockPanel.SetDock(b, Dock.Right);
            footer.Children.Add(b);
        }
        DockPanel.SetDock(_live, Dock.Right);
        footer.Children.Add(_live);
        // With LastChildFill, the status text is added last so it takes the space left over on the
        // footer's left.
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);

        var dock = new DockPanel();
        dock.Children.Add(header);
        dock.Children.Add(footer);
        // The scroll viewer is added after header and footer, so it fills the space between them.
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body });
        Content = dock;

        // When a missing detail is approved, this callback reloads the whole context before
        // rebuilding, so the list no longer shows it.
        MissingDetailsHost.Wire(_missingPanel, this, _supabase, async () =>
        {
            try
            {
                _ctx = await FloPayContext.LoadAsync(_supabase);   // a detail just approved, so it is no longer missing
                await BuildAsync();
            }
            catch (Exception ex) { _status.Text = $"Could not reload: {ex.Message}"; }
        });

        Closed += (_, _) => PayslipTempFiles.Cleanup(TimeSpan.Zero);

        // Setting SelectedIndex fires SelectionChanged and writes the "click Load" status. The
        // BuildAsync call right after replaces that status.
        Loaded += async (_, _) =>
        {
            _status.Text = "Loading…";
            try
            {
                _ctx = await FloPayContext.LoadAsync(_supabase);
                foreach (var co in _ctx.Companies)
                    _company.Items.Add(new ComboBoxItem { Content = co, Tag = co });
                _company.SelectedIndex = 0;
                await BuildAsync();
            }
            catch (Exception ex) { _status.Text = $"Could not load: {ex.Message}"; }
        };
    }

    /// <summary>
    /// An empty string when no company is selected.
    /// </summary>
    private string Company => (_company.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
    /// <summary>
    /// Falls back to the annual period if the selected item has no int tag.
    /// </summary>
    private int PeriodMonth => _period.SelectedItem is ComboBoxItem { Tag: int m } ? m : PayrollRulebook.AnnualPeriodMonth;
    /// <summary>
    /// Text that cannot be parsed gives 0, which BuildAsync treats as no valid year.
    /// </summary>
    private int TaxYearValue => int.TryParse(_year.Text.Trim(), out var y) ? y : 0;

    /// <summary>
    /// Reads the stored record for the current selection every time it is used. It dereferences
    /// _ctx without a check, so callers must first make sure the context has loaded.
    /// </summary>
    private TaxYearCertificates State => _ctx!.Setup.TaxYear(Company, TaxYearValue, PeriodMonth);

    /// <summary>The shown boxes belong to the earlier selection, so they are dropped until the next Load.</summary>
    private void SelectionChangedSinceLoad()
    {
        _set = null;
        _paidBoxes.Clear();
        _numberBoxes.Clear();
        _body.Children.Clear();
        _status.Text = "Selection changed: click Load.";
    }

    private async Task BuildAsync()
    {
        // A year typed as "abc" gives 0 here, so the method returns and leaves the previous status
        // text in place.
        if (_ctx == null || TaxYearValue < 2010) return;   // nothing to build before the context has loaded or without a valid year
        _status.Text = "Building certificates…";
        try
        {
            // _set is replaced only when the build succeeds. On an exception the previous set and
            // body stay on screen.
            _set = await _svc.BuildAsync(_ctx, Company, TaxYearValue, PeriodMonth);
            Render();
            _status.Text = $"{_set.Certificates.Count} certificate(s) from finalised payslips."
                + (State.Final ? " These certificates are FINAL." : "");
        }
        catch (Exception ex) { _status.Text = "Could not build: " + ex.Message; }
    }

    private void Render()
    {
        var set = _set!;
        _body.Children.Clear();
        _paidBoxes.Clear();
        _numberBoxes.Clear();
        // Read once here. It decides whether every certificate-number box in this render is
        // read-only.
        var final = State.Final;

        if (_ctx!.StoredIn == FloPaySetupStore.Location.ThisComputer)
            _body.Children.Add(Note("⚠ Payments to SARS, certificate numbers and the final mark are saved on THIS COMPUTER only until the FloPay cloud tables are added.", "#FBBF24"));
        foreach (var w in set.Warnings)
            _body.Children.Add(Note("⚠ " + w, "#FBBF24"));
        _missingPanel.Rulebook = _ctx.Rulebook;
        _missingPanel.TaxYear = set.TaxYear;
        // The panel lists details still missing for exactly the people who have a certificate in
        // this set.
        _missingPanel.Show(_ctx.MissingDetailsFor(set.Certificates.Select(c => c.Employee.StaffId)));
        _body.Children.Add(_missingPanel);
        // settings not yet confirmed for this company and these people
        var unknowns = _ctx.Unknowns([Company], set.Certificates.Select(c => c.Employee.StaffId));
        // Unknowns are scoped to the selected company and to the staff on these certificates.
        if (unknowns.Count > 0)
            _body.Children.Add(Note($"⚠ {unknowns.Count} FloPay setting(s) still unconfirmed for {Company}: "
                + string.Join(" ", unknowns.Select(u => u.Message)), "#FBBF24"));

        _body.Children.Add(SectionTitle($"EMP501 reconciliation · {Company} · {PayrollRulebook.TaxYearLabel(set.TaxYear)} · {(set.PeriodMonth == PayrollRulebook.InterimPeriodMonth ? "interim" : "annual")}"));
        var grid = new Grid();
        string[] headers = { "Month", "PAYE", "SDL", "UIF (ee + er)", "EMP201 total", "Paid to SARS", "Difference" };
        foreach (var _ in headers) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Appends one auto-height row and places the cells in consecutive columns. It advances the
        // captured row counter.
        void Row(params UIElement[] cells)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cells.Length; i++) { Grid.SetRow(cells[i], row); Grid.SetColumn(cells[i], i); grid.Children.Add(cells[i]); }
            row++;
        }
        Row(headers.Select(h => Cell(h, "#9CA3AF", true)).ToArray());
        foreach (var m in set.Emp501.Months)
        {
            var paid = new TextBox
            {
                Text = m.PaidToSars?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                Background = Brush("#3A3A5E"), Foreground = Brushes.White, Margin = new Thickness(2),
                Padding = new Thickness(4, 2, 4, 2), TextAlignment = TextAlignment.Right, CaretBrush = Brushes.White
            };
            // The box is registered under its period so ReadBoxes can write the typed value back
            // to the same month.
            _paidBoxes[m.Period] = paid;
            // With a difference: green when it is zero, amber otherwise. Without one: amber if an
            // EMP201 total exists, grey if not. For example, a null difference with a total of
            // 1500 shows amber "not entered".
            var diffColour = m.Difference is { } d ? (d == 0m ? "#10B981" : "#FBBF24") : (m.Emp201Total > 0m ? "#FBBF24" : "#6B7280");
            Row(Cell(m.Period, "#E5E7EB"), Money(m.Paye), Money(m.Sdl), Money(m.Uif), Money(m.Emp201Total),
                paid, Cell(m.Difference is { } dd ? dd.ToString("#,##0.00", CultureInfo.InvariantCulture) : (m.Emp201Total > 0m ? "not entered" : ""), diffColour));
        }
        var t = set.Emp501;
        // Totals across all months. This row shows the paid total as text, not as an editable box.
        Row(Cell("Total", "#E5E7EB", true), Money(t.Paye, true), Money(t.Sdl, true), Money(t.Uif, true), Money(t.Emp201Total, true), Money(t.Paid, true), Cell("", "#E5E7EB"));
        // The three certificate figures are added together and shown under the EMP201 total
        // column, for comparison against the declared total.
        Row(Cell("Certificates", "#9CA3AF"), Money(t.CertificatePaye), Money(t.CertificateSdl), Money(t.CertificateUif), Money(t.CertificatePaye + t.CertificateSdl + t.CertificateUif), Cell(""), Cell(""));
        _body.Children.Add(grid);
        // Either a single confirmation line, or every flag on its own warning line.
        _body.Children.Add(t.Reconciled
            ? Note("✓ Reconciled: payments match the EMP201s and the certificates match the payslips.", "#10B981")
            : Note("⚠ " + string.Join("\n⚠ ", t.Flags), "#FBBF24"));

        _body.Children.Add(SectionTitle($"Certificates ({set.Certificates.Count})"));
        foreach (var c in set.Certificates)
        {
            var card = new Border
            {
                Background = Brush("#2A2A3E"), CornerRadius = new CornerRadius(5), Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var inner = new StackPanel();
            var head = new DockPanel();
            var view = MakeButton("View PDF", "#4A4A5E"); view.Margin = new Thickness(8, 0, 0, 0);
            // Each loop iteration has its own c, so every button opens its own certificate.
            view.Click += async (_, _) => await ViewAsync(c);
            DockPanel.SetDock(view, Dock.Right);
            head.Children.Add(view);
            head.Children.Add(new TextBlock
            {
                Text = $"{c.Employee.DisplayName} · {c.Type}{(c.ReasonCode is { } r ? $" (reason {r:00})" : "")}"
                       + $" · taxable income R{c.Amount(3699):N0} · PAYE R{c.Amount(4102):N2} · UIF R{c.Amount(4141):N2} · SDL R{c.Amount(4142):N2}",
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            inner.Children.Add(head);
            var numberRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            numberRow.Children.Add(Label("Certificate number"));
            var numberBox = new TextBox
            {
                Text = c.CertificateNumber, Width = 280, IsReadOnly = final, FontFamily = new FontFamily("Consolas"),
                Background = Brush(final ? "#2A2A3E" : "#3A3A5E"), Foreground = Brushes.White, Padding = new Thickness(4, 2, 4, 2),
                CaretBrush = Brushes.White,
                ToolTip = "PAYE reference + transaction year + period month + unique part (30 characters). Never reuse a number."
            };
            _numberBoxes[c.Employee.StaffId] = numberBox;
            numberRow.Children.Add(numberBox);
            inner.Children.Add(numberRow);
            inner.Children.Add(new TextBlock
            {
                Text = "Codes: " + string.Join("  ", c.Codes.Select(kv => $"{kv.Key} {(TaxCertificateBuilder.CentCodes.Contains(kv.Key) ? kv.Value.ToString("0.00", CultureInfo.InvariantCulture) : kv.Value.ToString("0", CultureInfo.InvariantCulture))}")),
                Foreground = Brush("#D1D5DB"), FontSize = 11, FontFamily = new FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            if (c.Missing.Count > 0)
                inner.Children.Add(Note("⚠ Missing for SARS: " + string.Join(", ", c.Missing) + ".", "#FBBF24"));
            foreach (var n in c.Notes)
                inner.Children.Add(Note("• " + n, "#9CA3AF"));
            card.Child = inner;
            _body.Children.Add(card);
        }
        // Appended after the reconciliation grid, so the grid still shows when there are no
        // certificates.
        if (set.Certificates.Count == 0)
            _body.Children.Add(Note("No finalised payslips for this company in this period.", "#9CA3AF"));
    }

    /// <summary>The paid-to-SARS and certificate-number boxes, written over the saved record.</summary>
    private TaxYearCertificates ReadBoxes()
    {
        // Starts from the saved record, so periods and staff not on screen keep their stored
        // values.
        var current = State;
        var paid = new Dictionary<string, decimal>(current.PaidToSars);
        foreach (var (period, box) in _paidBoxes)
        {
            // An emptied box removes the month's payment. Spaces are stripped and commas are
            // accepted as thousands separators, so "1 234.50" and "1,234.50" both give 1234.50.
            if (string.IsNullOrWhiteSpace(box.Text)) paid.Remove(period);
            else if (decimal.TryParse(box.Text.Trim().Replace(" ", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
                paid[period] = v;   // a value that will not read as a number keeps what was there
        }
        // keyed by the person, not their name, so a rename or a second person of the same name cannot repoint the number
        var numbers = new Dictionary<string, string>(current.CertificateNumbers);
        // A blank box never clears a stored number. Typed numbers are trimmed and upper-cased.
        foreach (var (staffId, box) in _numberBoxes)
            if (!string.IsNullOrWhiteSpace(box.Text))
                numbers[staffId.ToString()] = box.Text.Trim().ToUpperInvariant();
        // Returns a copy of the record; nothing is stored until SaveAsync runs.
        return current with { PaidToSars = paid, CertificateNumbers = numbers };
    }

    /// <summary>
    /// MarkFinalAsync passes a prepared record here. Otherwise the current boxes are read over the
    /// stored record.
    /// </summary>
    private async Task<bool> SaveAsync(TaxYearCertificates? state = null)
    {
        if (_ctx == null) return false;
        try
        {
            var store = new FloPaySetupStore(_supabase);
            // The context's setup is replaced first, so the rebuild below reads the new tax-year
            // record.
            _ctx.Setup = _ctx.Setup.WithTaxYear(state ?? ReadBoxes());
            await store.SaveAsync(_ctx.Setup);
            _status.Text = store.LastLocation == FloPaySetupStore.Location.Cloud ? "Saved." : "Saved on this computer only.";
            // Rebuilding recreates every box. Boxes held before this call no longer appear on
            // screen.
            await BuildAsync();   // re-render from what was saved
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save:\n" + ex.Message, "Tax certificates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>Writes the e@syFile import file in the SARS layout, warning first about anything it would be rejected for.</summary>
    private async Task ExportAsync()
    {
        if (_set == null || _ctx == null) return;
        if (!await SaveAsync()) return;   // the numbers in the boxes go in the file, so they go in the record first
        // The save awaited above can let the user change the selection meanwhile, and that clears
        // _set.
        if (_set == null) return;
        // The set used here comes from the rebuild that ran inside SaveAsync.
        var export = EasyFileExport.Build(new EasyFileEmployer
        {
            Company = _ctx.Setup.Company(Company), TransactionYear = TaxYearValue, PeriodMonth = PeriodMonth,
            Live = _live.IsChecked == true
        }, _set.Certificates);
        // Export goes ahead when the file is ready, or when the user explicitly answers Yes; No is
        // the default. With 30 problems, 25 are listed followed by "…and 5 more".
        if (!export.Ready
            && MessageBox.Show(this, "e@syFile will reject this file until these are fixed:\n\n• "
                + string.Join("\n• ", export.Problems.Take(25))
                + (export.Problems.Count > 25 ? $"\n• …and {export.Problems.Count - 25} more" : "")
                + "\n\nSave the file anyway?", "Export e@syFile file", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        var dlg = new SaveFileDialog
        {
            Filter = "e@syFile import file (*.csv)|*.csv",
            FileName = $"{Company} EMP501 {PayrollRulebook.TaxYearLabel(TaxYearValue).Replace("/", "-")} "
                       + $"{(PeriodMonth == PayrollRulebook.InterimPeriodMonth ? "interim" : "annual")} {(_live.IsChecked == true ? "LIVE" : "TEST")}.csv",
            InitialDirectory = Directory.Exists(PersonnelFolder) ? PersonnelFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlg.ShowDialog(this) != true) return;
        // UTF-8 without a byte-order mark.
        try { File.WriteAllText(dlg.FileName, export.Csv, new UTF8Encoding(false)); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not write the file:\n" + ex.Message, "Export e@syFile file", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Lists the layout points that export reports still need checking against a TEST import.
        MessageBox.Show(this, $"Saved {Path.GetFileName(dlg.FileName)}.\n\nLayout built to SARS PAYE BRS – PAYE Employer Reconciliation V21.2 (Oct 2022). Still to verify with a TEST import into e@syFile:\n\n• "
            + string.Join("\n• ", export.LayoutToVerify), "e@syFile file saved", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The personnel folder on the company drive is offered as the default location for the export.
    /// </summary>
    private static string PersonnelFolder
        => Path.Combine(CompanyDrive.Current.RootWithSlash, "Sensitive", "Personnel");

    /// <summary>
    /// The check before certificates become visible to staff. Whatever is still missing is listed before confirming,
    /// and the numbers are locked afterwards, because a SARS certificate number cannot be reused.
    /// </summary>
    private async Task MarkFinalAsync()
    {
        if (_set == null || _ctx == null) return;
        // Read before any checks, so the record that ends up saved holds what is on screen now.
        var typed = ReadBoxes();
        var problems = new List<string>();
        // Gathers every warning the user should see before confirming: missing certificate fields,
        // reconciliation flags, unconfirmed settings, and details submitted but not yet approved.
        problems.AddRange(_set.Certificates.SelectMany(c => c.Missing.Select(m => c.Employee.DisplayName + ": " + m)));
        problems.AddRange(_set.Emp501.Flags);
        problems.AddRange(_ctx.Unknowns([Company], _set.Certificates.Select(c => c.Employee.StaffId)).Select(u => u.Message));
        problems.AddRange(_ctx.MissingDetailsFor(_set.Certificates.Select(c => c.Employee.StaffId))
            .Where(m => m.Pending != null).Select(m => $"{m.Name}: {m.FieldLabel} submitted, not approved yet."));
        // Groups certificates by the number in their box, or by their own number when no box
        // exists. Two blank boxes both group under the empty string, so they also block this step.
        var duplicates = _set.Certificates.GroupBy(c => _numberBoxes.TryGetValue(c.Employee.StaffId, out var b) ? b.Text.Trim() : c.CertificateNumber)
            .Where(g => g.Count() > 1).ToList();
        if (duplicates.Count > 0)
        {
            MessageBox.Show(this, "Two certificates have the same number. Every certificate number must be unique.",
                "Tax certificates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var warning = $"Mark the {_set.Certificates.Count} {Company} certificate(s) for {PayrollRulebook.TaxYearLabel(TaxYearValue)} "
                      + $"({(PeriodMonth == PayrollRulebook.InterimPeriodMonth ? "interim" : "annual")}) as FINAL?\n\n"
                      + "Each person will then see their own certificate in My Profile, and the certificate numbers can no longer change.";
        // At most 15 problems are listed. Problems warn the user but do not block; only duplicate
        // numbers stop the process.
        if (problems.Count > 0)
            warning += $"\n\n{problems.Count} thing(s) are not right yet:\n• " + string.Join("\n• ", problems.Take(15))
                       + (problems.Count > 15 ? $"\n• …and {problems.Count - 15} more" : "");
        if (MessageBox.Show(this, warning, "Mark certificates final", MessageBoxButton.YesNo,
                problems.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // TryAdd leaves typed and stored numbers alone and only fills in people who have none,
        // using the certificate's own number.
        var numbers = new Dictionary<string, string>(typed.CertificateNumbers);
        foreach (var c in _set.Certificates)
            numbers.TryAdd(c.Employee.StaffId.ToString(), c.CertificateNumber);   // keep any number already issued for this person
        if (!await SaveAsync(typed with { CertificateNumbers = numbers, Final = true, FinalisedAtUtc = DateTime.UtcNow }))
            return;   // nothing is marked final unless what is on screen is what was saved
        // Falls back to the company code when no trading name is set.
        var companyName = _ctx.Setup.Company(Company).Details.TradingName ?? Company;
        // Publishing runs only after the final record has been saved. The result decides which
        // message is shown.
        var published = await _svc.PublishFinalAsync(_set, companyName);
        MessageBox.Show(this, published
            ? "Certificates marked final. Each person can now see their own in My Profile."
            : "Certificates marked final in FloPay. They are NOT yet visible to staff: the cloud table for tax certificates still has to be added (proposal waiting for review).",
            "Tax certificates", MessageBoxButton.OK,
            published ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>Opens the certificate as a PDF, with the number currently in its box.</summary>
    private async Task ViewAsync(TaxCertificate c)
    {
        // Also falls back to the company code when the context has not loaded.
        var companyName = _ctx?.Setup.Company(Company).Details.TradingName ?? Company;
        // The record copy carries the unsaved typed number. A blank box keeps the certificate's
        // own number.
        if (_numberBoxes.TryGetValue(c.Employee.StaffId, out var box) && !string.IsNullOrWhiteSpace(box.Text))
            c = c with { CertificateNumber = box.Text.Trim() };
        // View buttons exist only after Render, so _set is set whenever this runs.
        var path = await Irp5Pdf.RenderToTempAsync(Irp5Pdf.ToStored(c, companyName, _set!.CodeNames));
        if (path == null)
        {
            MessageBox.Show(this, "Could not render the certificate PDF.", "Tax certificates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // With shell execute, the PDF opens in whatever program is registered for it.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private static TextBlock SectionTitle(string t) => new()
    { Text = t, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) };

    private static TextBlock Label(string t) => new()
    { Text = t, Foreground = Brush("#9CA3AF"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// Coloured, wrapping text used for every warning and note line in the body.
    /// </summary>
    private static TextBlock Note(string t, string colour) => new()
    { Text = t, Foreground = Brush(colour), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    private static TextBlock Cell(string t, string colour = "#E5E7EB", bool bold = false) => new()
    { Text = t, Foreground = Brush(colour), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(4, 3, 4, 3), FontSize = 12 };

    /// <summary>
    /// Formats with thousands separators in the invariant culture, so 12345.6 shows as "12,345.60".
    /// </summary>
    private static TextBlock Money(decimal v, bool bold = false) => new()
    { Text = v.ToString("#,##0.00", CultureInfo.InvariantCulture), TextAlignment = TextAlignment.Right, Foreground = Brush("#E5E7EB"),
      FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(4, 3, 4, 3), FontSize = 12 };

    private static Button MakeButton(string text, string bg) => new()
    { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 10, 12, 10), Background = Brush(bg), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };

    /// <summary>
    /// Turns a hex colour string into a brush. The cast expects the converter to return a
    /// SolidColorBrush for these strings.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
