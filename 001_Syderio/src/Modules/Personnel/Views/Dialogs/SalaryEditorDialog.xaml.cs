/*
 * Edits or creates a salary record for one staff member and derives its hourly cost rate as annual
 * cost divided by working hours per year. The constructor fills the fields from an existing row.
 * Changes to the annual cost text refresh a live rate preview through UpdateComputedRate, which
 * does nothing until _ready is set. Save repeats the same checks and parses the optional monthly
 * gross and benefits. It then decides whether the hours count as an override and puts a new
 * StaffSalaryRow in Result before closing with a true dialog result; cancel closes with false.
 */
using Syderio.Modules.Personnel.Models;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Globalization;

namespace Syderio.Modules.Personnel.Views.Dialogs;

public partial class SalaryEditorDialog : Window
{
    private readonly StaffSalaryRow? _existing;
    private readonly Guid            _staffId;
    /// <summary>
    /// Stays false while InitializeComponent builds the window, so a text change raised during that
    /// setup does not touch controls that may not be assigned yet.
    /// </summary>
    private          bool            _ready = false;

    /// <summary>
    /// Null until Save succeeds; it is always a new row, so the one passed in stays unchanged.
    /// </summary>
    public StaffSalaryRow? Result { get; private set; }

    public SalaryEditorDialog(Guid staffId, StaffSalaryRow? existing = null)
    {
        InitializeComponent();
        _ready    = true;
        _staffId  = staffId;
        _existing = existing;

        if (existing is not null)
        {
            TxtTitle.Text = "Edit Salary Record";
            if (DateTime.TryParse(existing.EffectiveFrom, out var d))
                DpEffectiveFrom.SelectedDate = d;
            TxtAnnualCost.Text   = existing.TotalAnnualCost.ToString("F2", CultureInfo.InvariantCulture);
            // Shows the override when one exists, else the hours last used, keeping any decimals,
            // so 1787.5 shows as "1787.5".
            TxtHours.Text        = (existing.WorkingHoursPerYearOverride
                                   ?? existing.WorkingHoursPerYearUsed)
                                   .ToString(CultureInfo.InvariantCulture);
            TxtMonthlyGross.Text = existing.MonthlyGross?.ToString("F2", CultureInfo.InvariantCulture) ?? "";
            TxtBenefits.Text     = existing.Benefits?.ToString("F2", CultureInfo.InvariantCulture) ?? "";
            TxtNotes.Text        = existing.Notes ?? "";
            // Setting the annual cost above raised its change handler before the hours were filled
            // in, so the rate is recomputed now that both are set.
            UpdateComputedRate();
        }
        else
        {
            DpEffectiveFrom.SelectedDate = DateTime.Today;
        }
    }

    private void TxtAnnualCost_TextChanged(object sender, TextChangedEventArgs e) =>
        UpdateComputedRate();

    /// <summary>
    /// Shows the dash when either value is missing, unparseable or not above zero. Otherwise, for
    /// example, 420000 over 1800 hours shows R 233.33 / hour, rounded only for display and grouped
    /// by the current culture.
    /// </summary>
    private void UpdateComputedRate()
    {
        if (!_ready) return;
        if (!decimal.TryParse(TxtAnnualCost.Text.Trim(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var cost) || cost <= 0)
        { TxtComputedRate.Text = "—"; return; }

        if (!decimal.TryParse(TxtHours.Text.Trim(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var hours) || hours <= 0)
        { TxtComputedRate.Text = "—"; return; }

        var rate = cost / hours;
        TxtComputedRate.Text = $"R {rate:N2} / hour";
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (!DpEffectiveFrom.SelectedDate.HasValue)
        {
            MessageBox.Show("Please select an effective date.", "Missing date",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!decimal.TryParse(TxtAnnualCost.Text.Trim(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var annualCost) || annualCost <= 0)
        {
            MessageBox.Show("Please enter a valid annual cost (e.g. 420000).",
                "Invalid amount", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!decimal.TryParse(TxtHours.Text.Trim(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var hours) || hours <= 0)
        {
            MessageBox.Show("Please enter a valid working-hours-per-year (e.g. 1800).",
                "Invalid hours", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Monthly gross and benefits are optional: blank or unparseable text is stored as null
        // without a warning, unlike the required fields above.
        decimal? monthlyGross = null;
        if (!string.IsNullOrWhiteSpace(TxtMonthlyGross.Text) &&
            decimal.TryParse(TxtMonthlyGross.Text.Trim(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var mg))
            monthlyGross = mg;

        decimal? benefits = null;
        if (!string.IsNullOrWhiteSpace(TxtBenefits.Text) &&
            decimal.TryParse(TxtBenefits.Text.Trim(),
                System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var b))
            benefits = b;

        // A new record always stores the hours as an override. An edited one stores them when it
        // already had an override or when they differ from the hours used before; retyping 1800
        // where 1800 was used keeps the override null.
        bool hasHoursOverride = _existing is null ||
            _existing.WorkingHoursPerYearOverride is not null ||
            hours != _existing.WorkingHoursPerYearUsed;

        // An edited row keeps its Id while a new one gets Guid.Empty. The cost rate uses the same
        // division as the preview but keeps full decimal precision, so 420000 / 1800 is stored as
        // 233.333… rather than 233.33.
        Result = new StaffSalaryRow
        {
            Id                            = _existing?.Id ?? Guid.Empty,
            StaffId                       = _staffId,
            EffectiveFrom                 = DpEffectiveFrom.SelectedDate.Value.ToString("yyyy-MM-dd"),
            TotalAnnualCost               = annualCost,
            WorkingHoursPerYearOverride   = hasHoursOverride ? hours : null,
            WorkingHoursPerYearUsed       = hours,
            CostRatePerHour               = annualCost / hours,
            MonthlyGross                  = monthlyGross,
            Benefits                      = benefits,
            Notes                         = string.IsNullOrWhiteSpace(TxtNotes.Text) ? null : TxtNotes.Text.Trim()
        };

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
