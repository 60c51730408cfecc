/*
 * Collects an effective date, a positive hourly chargeout rate and optional notes for one staff
 * member. The form starts blank with today's date, or is prefilled from an existing row. Save
 * checks the inputs and puts a new StaffRateRow in Result before closing with a true dialog
 * result, so callers should read Result only after a true return. Cancel closes with false and
 * leaves Result null.
 */
using Syderio.Modules.Personnel.Models;
using System.Windows;
using System;
using System.Globalization;

namespace Syderio.Modules.Personnel.Views.Dialogs;

public partial class RateEditorDialog : Window
{
    private readonly StaffRateRow? _existing;
    private readonly Guid          _staffId;

    /// <summary>
    /// Stays null until Save passes its checks; it is always a new object, so the row passed in is
    /// left unchanged.
    /// </summary>
    public StaffRateRow? Result { get; private set; }

    public RateEditorDialog(Guid staffId, StaffRateRow? existing = null)
    {
        InitializeComponent();
        _staffId  = staffId;
        _existing = existing;

        if (existing is not null)
        {
            TxtTitle.Text = "Edit Chargeout Rate";
            // If the stored date text does not parse, the picker stays empty and Save then asks
            // for a date.
            if (DateTime.TryParse(existing.EffectiveFrom, out var d))
                DpEffectiveFrom.SelectedDate = d;
            TxtRate.Text  = existing.ChargeoutRatePerHour.ToString("F2", CultureInfo.InvariantCulture);
            TxtNotes.Text = existing.SourceNotes ?? "";
        }
        else
        {
            DpEffectiveFrom.SelectedDate = DateTime.Today;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (!DpEffectiveFrom.SelectedDate.HasValue)
        {
            MessageBox.Show("Please select an effective date.", "Missing date",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Thousands separators are not allowed, so a comma such as in "850,00" is rejected rather
        // than read as 85000.
        if (!decimal.TryParse(TxtRate.Text.Trim(),
                System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var rate) || rate <= 0)
        {
            MessageBox.Show("Please enter a valid hourly rate (e.g. 850.00).", "Invalid rate",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An edited row keeps its Id while a new one gets Guid.Empty; the date is written as
        // yyyy-MM-dd text and blank notes become null.
        Result = new StaffRateRow
        {
            Id                     = _existing?.Id ?? Guid.Empty,
            StaffId                = _staffId,
            EffectiveFrom          = DpEffectiveFrom.SelectedDate.Value.ToString("yyyy-MM-dd"),
            ChargeoutRatePerHour   = rate,
            SourceNotes            = string.IsNullOrWhiteSpace(TxtNotes.Text) ? null : TxtNotes.Text.Trim()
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
