/*
 * Records payment of one invoice through three panels: the paid date, the amount received with an
 * optional note when it differs from the invoice total, and a readback to confirm. Each Next
 * handler validates its panel and copies the value into a private field, and the confirm step
 * writes only those stored fields. ShowStep shows the panel for the given step and collapses the
 * other two. Confirming saves the invoice through the service, invokes the optional callback and
 * closes with a true result.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs;

using Invoice = Syderio.Modules.Invoice.Models.Invoice;

public partial class MarkPaidWizard : Window
{
    private readonly InvoiceService _service;
    private readonly Invoice _invoice;
    private readonly Action<Invoice> _onPaid;

    private DateTime _datePaid;
    private decimal _paidAmount;
    private string? _diffNote;

    public MarkPaidWizard(InvoiceService service, Invoice invoice, Action<Invoice>? onPaid = null)
    {
        InitializeComponent();
        _service = service;
        _invoice = invoice;
        _onPaid = onPaid;
        Step1Date.SelectedDate = DateTime.Today;
        Step2InvNumber.Text = "#" + invoice.InvoiceNumber;
        Step2OriginalIncl.Text = invoice.AmountInclVat.ToString("N2", CultureInfo.InvariantCulture);
        // The amount box starts at the full total, so leaving it unchanged records full payment
        // and shows no difference note.
        Step2PaidAmount.Text = invoice.AmountInclVat.ToString("N2", CultureInfo.InvariantCulture);
        Step2PaidAmount.TextChanged += OnAmountChanged;
        ShowStep(1);
    }

    private void OnAmountChanged(object sender, TextChangedEventArgs e)
    {
        if (!decimal.TryParse(Step2PaidAmount.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amt))
        { Step2DiffNoteLabel.Visibility = Visibility.Collapsed; Step2DiffNote.Visibility = Visibility.Collapsed; return; }
        // A difference of up to one cent counts as a match: against 1000.00, an entry of 1000.01
        // keeps the note hidden and 1000.02 shows it.
        if (Math.Abs(amt - _invoice.AmountInclVat) > 0.01m)
        { Step2DiffNoteLabel.Visibility = Visibility.Visible; Step2DiffNote.Visibility = Visibility.Visible; }
        else
        { Step2DiffNoteLabel.Visibility = Visibility.Collapsed; Step2DiffNote.Visibility = Visibility.Collapsed; }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Step1Next_Click(object sender, RoutedEventArgs e)
    {
        if (!Step1Date.SelectedDate.HasValue) { MessageBox.Show("Pick a date."); return; }
        _datePaid = Step1Date.SelectedDate.Value;
        ShowStep(2);
    }
    private void Step2Back_Click(object sender, RoutedEventArgs e) => ShowStep(1);
    private void Step3Back_Click(object sender, RoutedEventArgs e) => ShowStep(2);

    private void Step2Next_Click(object sender, RoutedEventArgs e)
    {
        // The regex refuses any comma not followed by exactly three digits. "1,000.50" passes, but
        // "12,5" is refused because invariant parsing would read it as 125.
        if (!decimal.TryParse(Step2PaidAmount.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amt)
            || Regex.IsMatch(Step2PaidAmount.Text, @",(?!\d{3}(?!\d))") || amt <= 0)
        { MessageBox.Show("Invalid amount."); return; }
        _paidAmount = amt;
        // A note is kept only while the amount still differs, so a note typed for an earlier
        // amount is dropped once the amounts match again.
        if (Math.Abs(amt - _invoice.AmountInclVat) > 0.01m)
            _diffNote = string.IsNullOrWhiteSpace(Step2DiffNote.Text) ? null : Step2DiffNote.Text.Trim();
        else
            _diffNote = null;

        Step3Readback.Text =
            $"Invoice #{_invoice.InvoiceNumber}\n" +
            $"Date paid: {_datePaid:dd/MM/yyyy}\n" +
            $"Amount received: R {_paidAmount:N2}\n" +
            (_diffNote != null ? $"Difference note: {_diffNote}\n"
                               : (Math.Abs(_paidAmount - _invoice.AmountInclVat) > 0.01m
                                   ? $"Difference: R {(_paidAmount - _invoice.AmountInclVat):N2} (no note)\n"
                                   : "Difference: none\n"));
        ShowStep(3);
    }

    private async void Step3Confirm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // These fields are set on the caller's invoice object before the save, so they stay
            // set even if UpdateAsync throws and the dialog stays open.
            _invoice.DatePaid = _datePaid;
            _invoice.PaidAmount = _paidAmount;
            _invoice.PaidAmountDifferenceNote = _diffNote;
            await _service.UpdateAsync(_invoice);
            _onPaid?.Invoke(_invoice);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { MessageBox.Show("Save failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void ShowStep(int n)
    {
        Step1Panel.Visibility = n == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2Panel.Visibility = n == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = n == 3 ? Visibility.Visible : Visibility.Collapsed;
    }
}
