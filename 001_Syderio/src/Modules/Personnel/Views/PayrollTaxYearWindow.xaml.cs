/*
 * Lets a user view, create and edit per-year payroll tax settings: rebates, UIF and SDL figures,
 * medical credits, a CPI entry and a table of PAYE brackets. The year list loads when the window
 * opens, and picking a year fetches that year's row, brackets and CPI together and copies them
 * into the text boxes and grid. Save reads the boxes back, rejecting bad or negative numbers, then
 * writes the year row, replaces the whole bracket set and writes the CPI row. A new year is seeded
 * from the first listed year and then reloaded and selected. The _loading flag and a stale-result
 * check stop overlapping loads from overwriting each other.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views;

public partial class PayrollTaxYearWindow : Window
{
    /// <summary>
    /// Every fetch and write goes through this one service, built from the client passed to the
    /// constructor.
    /// </summary>
    private readonly PayrollAdminService _admin;
    /// <summary>
    /// The grid is bound to this collection, so rows added or removed here show up at once; it is
    /// replaced on every year load.
    /// </summary>
    private ObservableCollection<BracketRow> _brackets = new();
    private List<TaxYearRow> _taxYears = new();
    /// <summary>
    /// Last row fetched or saved; ReadScalars reuses its Id so a save targets the same record.
    /// </summary>
    private TaxYearRow? _currentYear;
    /// <summary>
    /// True while the year combo is being refilled, so CboYear_SelectionChanged ignores the
    /// selection changes that refilling causes.
    /// </summary>
    private bool _loading;

    public PayrollTaxYearWindow(SupabaseClient supabase)
    {
        InitializeComponent();
        _admin = new PayrollAdminService(supabase);
        GridBrackets.ItemsSource = _brackets;
        // Keeps the Delete button enabled only while a bracket row is selected.
        GridBrackets.SelectionChanged += (_, _) => UpdateBracketButtons();
        // Years are fetched only once the window is shown, so the constructor itself does no
        // network work.
        Loaded += async (_, _) => await LoadYearsAsync();
    }

    // ----------------------------------------------------------------
    // Load year list
    // ----------------------------------------------------------------

    private async Task LoadYearsAsync()
    {
        SetStatus("Loading tax years…");
        try
        {
            _taxYears = await _admin.ListTaxYearsAsync();
            // Setting ItemsSource and SelectedIndex both raise SelectionChanged; the flag mutes
            // them so the first year is loaded only once, by the explicit call below.
            _loading = true;
            CboYear.ItemsSource = _taxYears;
            CboYear.DisplayMemberPath = "TaxYearLabel";
            if (_taxYears.Count > 0)
                CboYear.SelectedIndex = 0;
            _loading = false;

            // An empty list leaves the fields and grid untouched and only prompts the user to
            // create a year.
            if (_taxYears.Count > 0)
                await LoadYearDataAsync(_taxYears[0].TaxYear);
            else
                SetStatus("No tax years configured — click '+ New year' to add one.");
        }
        catch (Exception ex)
        {
            SetStatus($"Error loading tax years: {ex.Message}");
        }
    }

    // ----------------------------------------------------------------
    // Year selector changed
    // ----------------------------------------------------------------

    private async void CboYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (CboYear.SelectedItem is TaxYearRow selected)
            await LoadYearDataAsync(selected.TaxYear);
    }

    // ----------------------------------------------------------------
    // Load data for one specific tax year
    // ----------------------------------------------------------------

    private async Task LoadYearDataAsync(int year)
    {
        SetStatus($"Loading {year}…");
        // Save stays off until the fields hold the new year's values, so year B can't be saved
        // with year A's numbers still on screen.
        BtnSaveAll.IsEnabled = false;
        try
        {
            // The three requests are started before any is awaited, so they run at the same time.
            var yearTask    = _admin.GetTaxYearAsync(year);
            var bracketTask = _admin.GetBracketsAsync(year);
            var cpiTask     = _admin.GetCpiAsync(year);

            // If any of the three fails, WhenAll throws and the catch shows the error; after it,
            // reading .Result does not block.
            await Task.WhenAll(yearTask, bracketTask, cpiTask);

            // A later selection supersedes this load, so its results are dropped.
            if (CboYear.SelectedItem is not TaxYearRow sel || sel.TaxYear != year) return;

            // A null row is allowed: PopulateScalars then fills in default values instead.
            _currentYear = yearTask.Result;
            PopulateScalars(_currentYear);

            // A fresh collection is built, so the grid must be pointed at it again; otherwise it
            // would keep showing, and editing, the old year's rows.
            _brackets = new ObservableCollection<BracketRow>(bracketTask.Result);
            GridBrackets.ItemsSource = _brackets;

            PopulateCpi(cpiTask.Result);

            BtnSaveAll.IsEnabled = true;
            // Example: one bracket gives "1 PAYE bracket", three give "3 PAYE brackets".
            SetStatus($"Tax year {year} loaded — {_brackets.Count} PAYE bracket{(_brackets.Count == 1 ? "" : "s")}.");
        }
        catch (Exception ex)
        {
            SetStatus($"Error loading year {year}: {ex.Message}");
        }
    }

    // ----------------------------------------------------------------
    // UI population helpers
    // ----------------------------------------------------------------

    private void PopulateScalars(TaxYearRow? row)
    {
        // With no stored row the rebates are blank, and Save will reject them until they are
        // filled in.
        if (row is null)
        {
            TxtPrimaryRebate.Text   = "";
            TxtSecondaryRebate.Text = "";
            TxtTertiaryRebate.Text  = "";
            TxtUifRate.Text         = "0.01";
            TxtUifCeiling.Text      = "17712";
            TxtSdlRate.Text         = "0.01";
            TxtMedCreditMain.Text   = "376";
            TxtMedCreditDep.Text    = "254";
            return;
        }

        // Invariant culture keeps the text readable by TryParse: in a comma-decimal culture 17712
        // would show as "17712,00", which the invariant parser, allowing thousands separators,
        // would read as 1771200.
        TxtPrimaryRebate.Text   = row.PrimaryRebate.ToString("F2",     System.Globalization.CultureInfo.InvariantCulture);
        TxtSecondaryRebate.Text = row.SecondaryRebate.ToString("F2",   System.Globalization.CultureInfo.InvariantCulture);
        TxtTertiaryRebate.Text  = row.TertiaryRebate.ToString("F2",    System.Globalization.CultureInfo.InvariantCulture);
        // Rates use "G" rather than "F2" so small fractions keep all their digits, e.g. 0.0125
        // stays "0.0125" instead of becoming "0.01".
        TxtUifRate.Text         = row.UifRate.ToString("G",            System.Globalization.CultureInfo.InvariantCulture);
        TxtUifCeiling.Text      = row.UifMonthlyCeiling.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        TxtSdlRate.Text         = row.SdlRate.ToString("G",            System.Globalization.CultureInfo.InvariantCulture);
        TxtMedCreditMain.Text   = row.MedicalCreditMain.ToString("F2",      System.Globalization.CultureInfo.InvariantCulture);
        TxtMedCreditDep.Text    = row.MedicalCreditDependant.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void PopulateCpi(CpiRow? cpi)
    {
        // With no CPI row for the year, both CPI boxes are cleared rather than keeping the
        // previous year's values.
        TxtCpiRate.Text  = cpi is not null ? cpi.CpiPct.ToString("G", System.Globalization.CultureInfo.InvariantCulture) : "";
        TxtCpiNotes.Text = cpi?.Notes ?? "";
    }

    // ----------------------------------------------------------------
    // Validate and read scalar fields
    // ----------------------------------------------------------------

    private TaxYearRow? ReadScalars(int year)
    {
        // Fields are checked top to bottom; the first unreadable or negative one shows a message
        // and returns null, so nothing is saved.
        if (!TryParse(TxtPrimaryRebate.Text,   out var pr) || pr < 0)   { ShowFieldError("Primary rebate");    return null; }
        if (!TryParse(TxtSecondaryRebate.Text, out var sr) || sr < 0)   { ShowFieldError("Secondary rebate");  return null; }
        if (!TryParse(TxtTertiaryRebate.Text,  out var tr) || tr < 0)   { ShowFieldError("Tertiary rebate");   return null; }
        if (!TryParse(TxtUifRate.Text,         out var uifR) || uifR < 0) { ShowFieldError("UIF rate");         return null; }
        if (!TryParse(TxtUifCeiling.Text,      out var uifC) || uifC < 0) { ShowFieldError("UIF ceiling");      return null; }
        if (!TryParse(TxtSdlRate.Text,         out var sdlR) || sdlR < 0) { ShowFieldError("SDL rate");         return null; }
        if (!TryParse(TxtMedCreditMain.Text,   out var medM) || medM < 0) { ShowFieldError("Medical credit (main)"); return null; }
        if (!TryParse(TxtMedCreditDep.Text,    out var medD) || medD < 0) { ShowFieldError("Medical credit (dep.)");  return null; }

        // Builds a new row rather than changing _currentYear, so a failed save leaves the loaded
        // values untouched.
        return new TaxYearRow
        {
            Id                     = _currentYear?.Id ?? Guid.Empty,
            TaxYear                = year,
            PrimaryRebate          = pr,
            SecondaryRebate        = sr,
            TertiaryRebate         = tr,
            UifRate                = uifR,
            UifMonthlyCeiling      = uifC,
            SdlRate                = sdlR,
            MedicalCreditMain      = medM,
            MedicalCreditDependant = medD
        };
    }

    // ----------------------------------------------------------------
    // Validate and read CPI fields
    // ----------------------------------------------------------------

    private CpiRow? ReadCpi(int year)
    {
        TryParse(TxtCpiRate.Text, out var cpi); // errors are ignored; cpi defaults to 0

        // Notes that are blank or only whitespace are stored as null, and other notes are trimmed.
        return new CpiRow
        {
            TaxYear  = year,
            CpiPct   = cpi,
            Notes    = string.IsNullOrWhiteSpace(TxtCpiNotes.Text) ? null : TxtCpiNotes.Text.Trim()
        };
    }

    // ----------------------------------------------------------------
    // Bracket row editor
    // ----------------------------------------------------------------

    private void BtnAddBracket_Click(object sender, RoutedEventArgs e)
    {
        // Each new bracket starts where the last one ends: if the last IncomeTo is 500000, the new
        // row spans 500000 to 600000; with an empty grid it spans 0 to 100000.
        var last = _brackets.LastOrDefault();
        _brackets.Add(new BracketRow
        {
            TaxYear      = _currentYear?.TaxYear ?? 0,
            IncomeFrom   = last?.IncomeTo ?? 0,
            IncomeTo     = (last?.IncomeTo ?? 0) + 100_000m,
            BaseTax      = 0,
            MarginalRate = 0
        });
        // Scrolls the grid so the newly added row, at the bottom, is visible.
        GridBrackets.ScrollIntoView(_brackets.Last());
    }

    private void BtnDeleteBracket_Click(object sender, RoutedEventArgs e)
    {
        // Removes only the selected row; nothing is stored until Save replaces the whole set.
        if (GridBrackets.SelectedItem is BracketRow selected)
            _brackets.Remove(selected);
        UpdateBracketButtons();
    }

    private void UpdateBracketButtons()
    {
        BtnDeleteBracket.IsEnabled = GridBrackets.SelectedItem is not null;
    }

    // ----------------------------------------------------------------
    // New tax year button
    // ----------------------------------------------------------------

    private async void BtnNewYear_Click(object sender, RoutedEventArgs e)
    {
        // Simple inline dialog — ask for year number via a quick prompt window.
        var win = new Window
        {
            Title = "New tax year",
            Width = 320,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#1E1E2E")!
        };

        // The prompt is built in code: a label, a year text box and a right-aligned Create/Cancel
        // row.
        var panel = new StackPanel { Margin = new Thickness(20) };
        var lbl = new TextBlock
        {
            Text = "Tax year (e.g. 2028 for the 2027-28 year)",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var txt = new TextBox
        {
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#3A3A5E")!,
            Foreground = System.Windows.Media.Brushes.White,
            BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#4B4B6E")!,
            FontSize = 14,
            Padding = new Thickness(8, 6, 8, 6),
            CaretBrush = System.Windows.Media.Brushes.White
        };
        var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var btnOk = new Button
        {
            Content = "Create",
            Padding = new Thickness(18, 7, 18, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#7C3AED")!,
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            IsDefault = true
        };
        var btnCancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(18, 7, 18, 7),
            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#3A3A5E")!,
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            IsCancel = true
        };
        // Setting DialogResult closes the modal window and becomes the return value of ShowDialog.
        btnOk.Click     += (_, _) => { win.DialogResult = true;  };
        btnCancel.Click += (_, _) => { win.DialogResult = false; };
        btnPanel.Children.Add(btnOk);
        btnPanel.Children.Add(btnCancel);
        panel.Children.Add(lbl);
        panel.Children.Add(txt);
        panel.Children.Add(btnPanel);
        win.Content = panel;

        // Cancel, Escape or closing the window all give a result other than true, so nothing is
        // created.
        if (win.ShowDialog() is not true) return;

        // The year must be a whole number from 2020 to 2050 inclusive; "2028" passes, while "2019"
        // or "28-29" are rejected.
        if (!int.TryParse(txt.Text.Trim(), out int newYear) || newYear < 2020 || newYear > 2050)
        {
            MessageBox.Show("Please enter a valid year between 2020 and 2050.", "Invalid year",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Duplicates are checked only against the list fetched when the window last loaded its
        // years.
        if (_taxYears.Any(y => y.TaxYear == newYear))
        {
            MessageBox.Show($"Tax year {newYear} already exists.", "Invalid year",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetStatus($"Creating tax year {newYear}…");
        // Disabled while creating so a second click can't start a parallel create; the finally
        // block turns it back on.
        BtnNewYear.IsEnabled = false;
        try
        {
            // Seed new year from the most-recent existing year (if any).
            var seed = _taxYears.FirstOrDefault();
            List<BracketRow> seedBrackets;
            TaxYearRow newRow;

            if (seed is not null)
            {
                // Copies the seed year's scalar values and its bracket table so the new year
                // starts filled in.
                seedBrackets = await _admin.GetBracketsAsync(seed.TaxYear);
                newRow = new TaxYearRow
                {
                    TaxYear                = newYear,
                    PrimaryRebate          = seed.PrimaryRebate,
                    SecondaryRebate        = seed.SecondaryRebate,
                    TertiaryRebate         = seed.TertiaryRebate,
                    UifRate                = seed.UifRate,
                    UifMonthlyCeiling      = seed.UifMonthlyCeiling,
                    SdlRate                = seed.SdlRate,
                    MedicalCreditMain      = seed.MedicalCreditMain,
                    MedicalCreditDependant = seed.MedicalCreditDependant
                };
            }
            else
            {
                seedBrackets = [];
                // With no year to copy, the rebates start at zero and the other fields take the
                // same defaults PopulateScalars shows for a missing row.
                newRow = new TaxYearRow { TaxYear = newYear, PrimaryRebate = 0, SecondaryRebate = 0, TertiaryRebate = 0, UifRate = 0.01m, UifMonthlyCeiling = 17_712, SdlRate = 0.01m, MedicalCreditMain = 376, MedicalCreditDependant = 254 };
            }

            // The year row is written first, then its brackets.
            await _admin.UpsertTaxYearAsync(newRow);
            await _admin.ReplaceAllBracketsAsync(newYear, seedBrackets);
        }
        catch (Exception ex)
        {
            SetStatus($"Error creating year: {ex.Message}");
            MessageBox.Show($"Could not create tax year:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returns before the reload, so the dropdown keeps its current contents; the finally
            // block still re-enables the button.
            return;
        }
        finally
        {
            BtnNewYear.IsEnabled = true;
        }

        // Reload dropdown and select the new year.
        await LoadYearsAsync();
        // LoadYearsAsync has already loaded the first year; selecting the new one fires
        // SelectionChanged (with _loading now false), which loads it. If it is already first, no
        // change fires and its data is already shown.
        var created = _taxYears.FirstOrDefault(y => y.TaxYear == newYear);
        if (created is not null)
            CboYear.SelectedItem = created;
    }

    // ----------------------------------------------------------------
    // Save all
    // ----------------------------------------------------------------

    private async void BtnSaveAll_Click(object sender, RoutedEventArgs e)
    {
        // The year comes from the combo's current selection, not from _currentYear.
        if (CboYear.SelectedItem is not TaxYearRow selectedRow) return;
        var year = selectedRow.TaxYear;

        // Commit any pending DataGrid edits
        GridBrackets.CommitEdit(DataGridEditingUnit.Row, true);

        // Validation runs before the button is disabled, so an invalid field leaves the window
        // ready to retry.
        var scalars = ReadScalars(year);
        if (scalars is null) return;

        BtnSaveAll.IsEnabled = false;
        SetStatus("Saving…");
        try
        {
            var cpiRow = ReadCpi(year);

            await _admin.UpsertTaxYearAsync(scalars);
            // The stored brackets are replaced by a snapshot of the grid, so rows deleted in the
            // grid vanish from storage on save.
            await _admin.ReplaceAllBracketsAsync(year, _brackets.ToList());
            await _admin.UpsertCpiAsync(cpiRow);

            // Tracks the saved values so the next save reuses the same Id.
            _currentYear = scalars;
            SetStatus($"Tax year {year} saved — {_brackets.Count} bracket{(_brackets.Count == 1 ? "" : "s")}.");
        }
        catch (Exception ex)
        {
            // Both the status bar and a message box show the error; whatever was written before
            // the failing call stays written.
            SetStatus($"Error saving: {ex.Message}");
            MessageBox.Show($"Could not save tax tables:\n{ex.Message}", "Save failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnSaveAll.IsEnabled = true;
        }
    }

    // ----------------------------------------------------------------
    // Close
    // ----------------------------------------------------------------

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ----------------------------------------------------------------
    // Utilities
    // ----------------------------------------------------------------

    private void SetStatus(string msg) =>
        Dispatcher.Invoke(() => TxtStatus.Text = msg);

    /// <summary>
    /// Trims the text and parses it in invariant culture with NumberStyles.Any, so "1,000.50" gives
    /// 1000.5 and "(5)" gives -5, which callers then reject as negative.
    /// </summary>
    private static bool TryParse(string text, out decimal value) =>
        decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    private void ShowFieldError(string fieldName) =>
        MessageBox.Show($"Please enter a valid number for '{fieldName}'.", "Invalid value",
            MessageBoxButton.OK, MessageBoxImage.Warning);
}
