/*
 * Runs a modal WPF editor for one staff member's pay package. It loads an existing PayPackageRow,
 * or blank defaults, together with an EmployeePayrollSetup that holds director status, how the
 * travel allowance is taxed and the import settings. The constructor fills the controls while
 * _loading is true so change handlers don't treat that as user input, then refreshes panel
 * visibility, the confirmation labels and the monthly preview. Each user choice on the director,
 * logbook or gross-includes-travel controls, or a help panel's standard button, replaces _setup
 * with a copy marked as reviewed. Saving checks the text fields, builds Result, copies _setup to
 * SetupResult and only then sets DialogResult to true.
 */
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services.Payroll;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syderio.Modules.Personnel.Views.Dialogs;

public partial class PayPackageEditorDialog : Window
{
    /// <summary>
    /// Stays null until a save passes every check, so callers should read it only after the dialog
    /// returns true.
    /// </summary>
    public PayPackageRow? Result { get; private set; }

    /// <summary>
    /// Null means a new package is being created; otherwise it supplies the initial field values
    /// and the Id that saving keeps.
    /// </summary>
    private readonly PayPackageRow? _existing;
    private readonly Guid _staffId;
    /// <summary>
    /// Replaced as a whole with a copy on every change through a with expression rather than edited
    /// in place.
    /// </summary>
    private EmployeePayrollSetup _setup;
    /// <summary>
    /// Starts true so that handlers firing while the constructor sets controls leave _setup alone;
    /// SetDirector also raises it briefly.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Only assigned on save, so it reflects every review flag gathered while the dialog was open.
    /// </summary>
    public EmployeePayrollSetup SetupResult { get; private set; }

    public PayPackageEditorDialog(Guid staffId, PayPackageRow? existing = null,
        EmployeePayrollSetup? setup = null, PayrollRulebook? rulebook = null, int taxYear = 0)
    {
        InitializeComponent();
        _staffId = staffId;
        _existing = existing;
        // A caller's setup always wins. Without one, a new package gets NewPackage defaults and an
        // existing row gets DefaultFor defaults.
        _setup = setup ?? (existing is null
            ? EmployeePayrollSetup.NewPackage(staffId)
            : EmployeePayrollSetup.DefaultFor(staffId));

        // A directors' fees row without a setup predates it: treat it as a resident non-executive director.
        if (setup is null && existing?.IsDirectorsFees == true)
            _setup = _setup with { Director = DirectorKind.NonExecutiveResident };

        // Zero means no tax year was given, and it is worked out from today: from March onward it
        // is the next calendar year, so in March of year Y it is Y+1, while in February it is
        // still Y.
        if (taxYear == 0)
            taxYear = DateTime.Today.Month >= 3 ? DateTime.Today.Year + 1 : DateTime.Today.Year;

        // Must run before the state labels are refreshed, because the help panels' standard
        // buttons act on the same _setup.
        BuildHelp(rulebook, taxYear);

        if (existing != null)
        {
            TxtTitle.Text = "Edit Pay Package";

            // An unparsable stored date leaves the picker empty, and saving then refuses to go on
            // until a date is chosen.
            if (DateTime.TryParse(existing.EffectiveFrom, out var d))
                DpEffectiveFrom.SelectedDate = d;

            TxtAnnualGross.Text = existing.AnnualGrossSalary.ToString("F2", CultureInfo.InvariantCulture);
            TxtPension.Text = existing.PensionMonthly.ToString("F2", CultureInfo.InvariantCulture);
            TxtCarAllowance.Text = existing.CarAllowanceMonthly.ToString("F2", CultureInfo.InvariantCulture);
            TxtNontaxAllowance.Text = existing.NontaxAllowanceMonthly.ToString("F2", CultureInfo.InvariantCulture);
            TxtMedicalAid.Text = existing.MedicalAidMonthly.ToString("F2", CultureInfo.InvariantCulture);
            // Counts are written without a format string; amounts use two decimals in the
            // invariant culture so they parse back with the same culture on save.
            TxtMedMainBenef.Text = existing.MedicalMainBeneficiaries.ToString();
            TxtMedDependants.Text = existing.MedicalDependants.ToString();
            // A null override shows as an empty box, which saving reads back as null.
            TxtMedOverride.Text = existing.MedicalCreditAnnualOverride?.ToString("F2", CultureInfo.InvariantCulture) ?? "";
            ChkDirectorsFees.IsChecked = existing.IsDirectorsFees;
            ChkBonusEnabled.IsChecked = existing.BonusEnabled;
            SelectMonth(CboBonusMonth, existing.BonusMonth);
            TxtBonusAmount.Text = existing.BonusAmountOverride?.ToString("F2", CultureInfo.InvariantCulture) ?? "";
            ChkExtraBonusEnabled.IsChecked = existing.ExtraBonusEnabled;
            // A row with no extra-bonus month falls back to 12.
            SelectMonth(CboExtraBonusMonth, existing.ExtraBonusMonth ?? 12);
            TxtExtraBonusAmount.Text = existing.ExtraBonusAmount?.ToString("F2", CultureInfo.InvariantCulture) ?? "";
        }
        else
        {
            DpEffectiveFrom.SelectedDate = DateTime.Today;
        }

        // First throws if no item's Tag equals the enum name, so the combo must have an item for
        // every DirectorKind value.
        CboDirector.SelectedItem = CboDirector.Items.Cast<ComboBoxItem>()
            .First(i => (string)i.Tag == _setup.Director.ToString());
        // Replaces the tick set from the row above, so the director kind in the setup decides
        // whether the directors' fees mode is on.
        ChkDirectorsFees.IsChecked = _setup.Director == DirectorKind.NonExecutiveResident;
        ChkTravel80.IsChecked = _setup.TravelBusinessUse80;

        PanelImport.Visibility = _setup.ImportedFromWorkbook ? Visibility.Visible : Visibility.Collapsed;
        // Index 0 means the gross includes the travel allowance and index 1 means it does not; the
        // selection handler reads the same mapping.
        CboGrossIncludesTravel.SelectedIndex = _setup.GrossIncludesTravel ? 0 : 1;

        // Cleared before the refresh calls so that later user edits are recorded in _setup.
        _loading = false;

        UpdatePayeVisibility();
        UpdateBonusMonthVisibility();
        UpdateExtraBonusVisibility();
        UpdateFloPayState();
        UpdateMonthlyPreview();
    }

    private void BuildHelp(PayrollRulebook? rulebook, int taxYear)
    {
        var director = new RuleHelpPanel(
            ruleId: "payroll.directors.paye_uif_sdl",
            fallback: "Most people are employees. An executive director on a salary is also an employee: "
                 + "PAYE, UIF and SDL apply. A non-executive director living in South Africa who is paid "
                 + "fees is not an employee: no PAYE, UIF or SDL. A non-resident non-executive director: "
                 + "PAYE and SDL, no UIF. The standard setting is Employee.",
            rulebook: rulebook, taxYear: taxYear,
            offerStandard: true);
        // Choosing the standard director setting means Employee, and it counts as an answer, so
        // the review flag is set too.
        director.StandardRequested += (_, _) =>
        {
            SetDirector(DirectorKind.None);
            _setup = _setup with { DirectorReviewed = true };
            UpdateFloPayState();
        };
        HelpDirector.Content = director;

        var travel = new RuleHelpPanel(
            ruleId: "payroll.travel.inclusion_rate",
            fallback: "A travel allowance is partly taxed: 80% of it is added to taxable pay. If the "
                 + "employer is satisfied that at least 80% of the car's use is for business (a logbook "
                 + "is kept), only 20% is taxed. The standard setting is unticked (80% taxed).",
            rulebook: rulebook, taxYear: taxYear,
            offerStandard: true);
        // The standard travel answer is the 80% inclusion, and setting the tick also counts as
        // having answered the logbook question.
        travel.StandardRequested += (_, _) =>
        {
            ChkTravel80.IsChecked = false;
            _setup = _setup with { TravelBusinessUse80 = false, TravelReviewed = true };
            UpdateFloPayState();
        };
        HelpTravel.Content = travel;

        var import = new RuleHelpPanel(
            ruleId: "payroll.travel.inclusion_rate",
            fallback: "The Salarisse workbook kept the car allowance inside the monthly gross. FloPay keeps "
                 + "them apart. The standard setting assumes yes: the gross includes the allowance, so "
                 + "FloPay takes the allowance out of it to find the salary.",
            rulebook: rulebook, taxYear: taxYear,
            offerStandard: true);
        import.StandardRequested += (_, _) =>
        {
            // Changing the index would fire the selection handler, but _setup is set again right
            // after with the same values plus ImportReviewed, so the end state is the same either
            // way.
            CboGrossIncludesTravel.SelectedIndex = 0;
            _setup = _setup with { GrossIncludesTravel = true, ImportReviewed = true };
            UpdateFloPayState();
        };
        HelpImport.Content = import;
    }

    private void SetDirector(DirectorKind kind)
    {
        // Suppresses CboDirector_SelectionChanged while the combo is moved by code, so the handler
        // doesn't rewrite _setup halfway through this update.
        _loading = true;
        CboDirector.SelectedItem = CboDirector.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == kind.ToString());
        _loading = false;
        _setup = _setup with { Director = kind };
        // Setting this tick fires ChkDirectorsFees_Changed, which hides or shows the PAYE panel
        // and refreshes the preview.
        ChkDirectorsFees.IsChecked = kind == DirectorKind.NonExecutiveResident;
    }

    private void CboDirector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CboDirector.SelectedItem is not ComboBoxItem item) return;
        // Tags must be exact DirectorKind names; Enum.Parse throws on anything else.
        var kind = Enum.Parse<DirectorKind>((string)item.Tag);
        _setup = _setup with { Director = kind, DirectorReviewed = true };
        // Only a resident non-executive director is paid as directors' fees; any other kind keeps
        // the PAYE fields visible.
        ChkDirectorsFees.IsChecked = kind == DirectorKind.NonExecutiveResident;
        UpdateFloPayState();
    }

    private void ChkTravel80_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _setup = _setup with
        {
            TravelBusinessUse80 = ChkTravel80.IsChecked ?? false,
            TravelReviewed = true
        };
        UpdateFloPayState();
    }

    private void CboGrossIncludesTravel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _setup = _setup with
        {
            GrossIncludesTravel = CboGrossIncludesTravel.SelectedIndex == 0,
            ImportReviewed = true
        };
        UpdateFloPayState();
        // The preview splits the monthly amount differently depending on whether the gross
        // includes travel, so it is redone here.
        UpdateMonthlyPreview();
    }

    private void UpdateFloPayState()
    {
        if (TxtDirectorState is null) return; // controls not built yet

        // A green tick marks an answered question and an amber warning marks a default still in
        // use.
        TxtDirectorState.Text = _setup.DirectorReviewed
            ? "✓ Confirmed"
            : "⚠ Standard setting (Employee), not confirmed";
        TxtDirectorState.Foreground = _setup.DirectorReviewed ? Green : Yellow;

        // The business-use flag flips the taxed share: true means 20% is taxed, false means 80%.
        TxtTravelState.Text = _setup.TravelReviewed
            ? "✓ Confirmed: " + (_setup.TravelBusinessUse80 ? "20%" : "80%") + " of the allowance is taxed"
            : "⚠ Standard setting: " + (_setup.TravelBusinessUse80 ? "20%" : "80%")
              + " of the allowance is taxed, logbook question not answered";
        TxtTravelState.Foreground = _setup.TravelReviewed ? Green : Yellow;

        TxtImportState.Text = _setup.ImportReviewed
            ? "✓ Confirmed"
            : "⚠ Assumed yes (FloPay splits the allowance out of the gross); please confirm";
        TxtImportState.Foreground = _setup.ImportReviewed ? Green : Yellow;

        // The same amount field holds either gross with travel or salary without it, so its label
        // follows the import setting.
        LblAnnualGross.Text = _setup.GrossIncludesTravel
            ? "Annual gross, including the travel allowance (R)"
            : "Annual salary, excluding the travel allowance (R)";
        UpdatePayeVisibility();
    }

    // ── Directors Fees toggle ─────────────────────────────────────────────────

    private void ChkDirectorsFees_Changed(object sender, RoutedEventArgs e)
    {
        // Has no _loading check, so it also runs during construction; both methods it calls
        // tolerate controls that don't exist yet.
        UpdatePayeVisibility();
        UpdateMonthlyPreview();
    }

    private void ChkBonusEnabled_Changed(object sender, RoutedEventArgs e)
        => UpdateBonusMonthVisibility();

    private void ChkExtraBonusEnabled_Changed(object sender, RoutedEventArgs e)
        => UpdateExtraBonusVisibility();

    private void TxtAnnualGross_TextChanged(object sender, TextChangedEventArgs e)
        => UpdateMonthlyPreview();

    private void UpdatePayeVisibility()
    {
        if (PanelPayeFields is null) return;
        // In directors' fees mode the PAYE inputs are hidden, and saving ignores them.
        bool isDirector = ChkDirectorsFees.IsChecked == true;
        PanelPayeFields.Visibility = isDirector ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateBonusMonthVisibility()
    {
        bool enabled = ChkBonusEnabled.IsChecked == true;
        PanelBonusMonth.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateExtraBonusVisibility()
    {
        bool enabled = ChkExtraBonusEnabled.IsChecked == true;
        PanelExtraBonus.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateMonthlyPreview()
    {
        // Any of these may still be null while InitializeComponent is raising early change events.
        if (TxtMonthlyPreview is null || TxtAnnualGross is null || TxtCarAllowance is null) return;
        // NumberStyles.Any with the invariant culture accepts thousands separators, so "480,000"
        // reads as 480000.
        if (!decimal.TryParse(TxtAnnualGross.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var annual)
            || annual <= 0)
        {
            TxtMonthlyPreview.Text = "—";
            return;
        }

        // A blank or invalid allowance leaves travel at zero, which gives the plain monthly line.
        TryParseDecimal(TxtCarAllowance.Text, out var travel);
        var monthly = annual / 12m;

        // With annual 480000 and travel 5000, monthly is 40000. If the gross includes travel, this
        // shows salary 35000 plus travel 5000; if not, it shows 45000 made up of salary 40000 and
        // travel 5000.
        TxtMonthlyPreview.Text = travel <= 0
            ? $"R {monthly:N2} / month"
            : _setup.GrossIncludesTravel
                ? $"R {monthly:N2} / month (salary R {monthly - travel:N2} + travel R {travel:N2})"
                : $"R {monthly + travel:N2} / month (salary R {monthly:N2} + travel R {travel:N2})";
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static void SelectMonth(ComboBox combo, int month)
    {
        // Items without a numeric string Tag are skipped.
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string tag && int.TryParse(tag, out int m) && m == month)
            {
                combo.SelectedItem = item;
                return;
            }
        }
        // With no matching tag the last item is chosen, so the month list must end with December
        // for that to hold; on an empty combo this clears the selection.
        combo.SelectedIndex = combo.Items.Count - 1;  // default December
    }

    private static int SelectedMonth(ComboBox combo)
    {
        // No selection or a non-numeric tag gives 12, matching the fallback in SelectMonth.
        if (combo.SelectedItem is ComboBoxItem item && item.Tag is string tag
            && int.TryParse(tag, out int m))
            return m;
        return 12;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in screen order and stop at the first failure, leaving the dialog open with
        // Result unchanged.
        if (DpEffectiveFrom.SelectedDate is null)
        {
            MessageBox.Show("Please select an effective date.", "Missing date",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!decimal.TryParse(TxtAnnualGross.Text.Trim(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out decimal annualGross) || annualGross <= 0)
        {
            MessageBox.Show("Please enter a valid annual gross salary (e.g. 480000).", "Invalid amount",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool isDirector = ChkDirectorsFees.IsChecked == true;

        // These defaults are what a directors' fees package stores, since the PAYE inputs are not
        // read in that mode.
        decimal pension = 0, carAllowance = 0, nontaxAllowance = 0, medicalAid = 0;
        int medPeople = 2, medDependants = 0;
        decimal? medOverride = null;

        if (!isDirector)
        {
            if (!TryParseDecimal(TxtPension.Text, out pension)) pension = 0;
            if (!TryParseDecimal(TxtCarAllowance.Text, out carAllowance)) carAllowance = 0;
            if (!TryParseDecimal(TxtNontaxAllowance.Text, out nontaxAllowance)) nontaxAllowance = 0;
            if (!TryParseDecimal(TxtMedicalAid.Text, out medicalAid)) medicalAid = 0;
            // A blank, invalid or negative count of main beneficiaries falls back to 2; dependants
            // fall back to 0.
            if (!int.TryParse(TxtMedMainBenef.Text.Trim(), out medPeople) || medPeople < 0) medPeople = 2;
            if (!int.TryParse(TxtMedDependants.Text.Trim(), out medDependants) || medDependants < 0) medDependants = 0;

            // A blank override means none (null), while text that isn't a number blocks the save
            // instead of being quietly dropped.
            if (!string.IsNullOrWhiteSpace(TxtMedOverride.Text))
            {
                if (decimal.TryParse(TxtMedOverride.Text.Trim(), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out decimal ov))
                    medOverride = ov;
                else
                {
                    MessageBox.Show("Medical credit override must be a number, or leave it blank.", "Invalid value",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
        }

        // Bonuses are never stored for directors' fees, even if the boxes were ticked before
        // switching modes.
        bool bonusEnabled = !isDirector && ChkBonusEnabled.IsChecked == true;
        decimal? bonusAmount = null;
        if (bonusEnabled && !string.IsNullOrWhiteSpace(TxtBonusAmount.Text))
        {
            // Zero is accepted but negatives are not; a blank amount leaves the override null.
            if (!TryParseDecimal(TxtBonusAmount.Text, out decimal ba) || ba < 0)
            {
                MessageBox.Show("13th-cheque amount must be a positive number, or leave it blank for a full month's gross.",
                    "Invalid 13th cheque", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            bonusAmount = ba;
        }

        bool extraBonusEnabled = !isDirector && ChkExtraBonusEnabled.IsChecked == true;
        decimal? extraBonusAmount = null;
        if (extraBonusEnabled)
        {
            // Unlike the 13th cheque, the extra bonus needs an amount above zero when it is
            // ticked.
            if (string.IsNullOrWhiteSpace(TxtExtraBonusAmount.Text)
                || !TryParseDecimal(TxtExtraBonusAmount.Text, out decimal ebAmt) || ebAmt <= 0)
            {
                MessageBox.Show("Bonus amount must be a positive number. Untick 'Pay an additional bonus' if not paying one.",
                    "Invalid bonus", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            extraBonusAmount = ebAmt;
        }

        // A new package keeps Guid.Empty as its Id. Disabled bonuses store month 12 and a null
        // amount, whatever the combos show.
        Result = new PayPackageRow
        {
            Id = _existing?.Id ?? Guid.Empty,
            StaffId = _staffId,
            EffectiveFrom = DpEffectiveFrom.SelectedDate.Value.ToString("yyyy-MM-dd"),
            AnnualGrossSalary = annualGross,
            PensionMonthly = pension,
            CarAllowanceMonthly = carAllowance,
            NontaxAllowanceMonthly = nontaxAllowance,
            MedicalAidMonthly = medicalAid,
            MedicalMainBeneficiaries = medPeople,
            MedicalDependants = medDependants,
            MedicalCreditAnnualOverride = medOverride,
            BonusEnabled = bonusEnabled,
            BonusMonth = bonusEnabled ? SelectedMonth(CboBonusMonth) : 12,
            BonusAmountOverride = bonusEnabled ? bonusAmount : null,
            ExtraBonusEnabled = extraBonusEnabled,
            ExtraBonusMonth = extraBonusEnabled ? SelectedMonth(CboExtraBonusMonth) : 12,
            ExtraBonusAmount = extraBonusEnabled ? extraBonusAmount : null,
            IsDirectorsFees = isDirector
        };

        // Copied only here, so a cancelled dialog leaves SetupResult unset.
        SetupResult = _setup;

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // False tells the caller to ignore Result and SetupResult.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Trims first and parses in the invariant culture, the same way the constructor formats
    /// amounts.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
        => decimal.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);

    // The amber and green used for the "needs your confirmation" states.
    private static readonly Brush Yellow = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));
    /// <summary>
    /// Both brushes are static, so every dialog instance shares the same two objects.
    /// </summary>
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81));
}
