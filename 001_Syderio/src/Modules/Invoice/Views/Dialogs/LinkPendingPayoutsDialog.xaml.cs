using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Shown after a new invoice is saved when the project has pending subby invoices: the
/// ticked ones are linked to the new invoice.
/// </summary>
public partial class LinkPendingPayoutsDialog : Window
{
    /// <summary>A pending payout with its tick box.</summary>
    public sealed class PendingRow
    {
        public SubConsultantPayout Source { get; init; } = null!;
        public bool IsSelected { get; set; } = true;
    }

    private readonly PayoutService _payoutService;
    private readonly Guid _invoiceId;
    private readonly List<PendingRow> _rows;

    public LinkPendingPayoutsDialog(PayoutService payoutService, Guid invoiceId, int invoiceNumber,
        List<SubConsultantPayout> pending)
    {
        InitializeComponent();
        _payoutService = payoutService;
        _invoiceId = invoiceId;
        _rows = pending.Select(p => new PendingRow { Source = p }).ToList();
        HeaderText.Text = $"This project has {_rows.Count} pending subby invoice(s). Link the ticked ones to invoice #{invoiceNumber}?";
        PayoutGrid.ItemsSource = _rows;
    }

    private async void BtnLink_Click(object sender, RoutedEventArgs e)
    {
        PayoutGrid.CommitEdit();
        BtnLink.IsEnabled = false;
        BtnSkip.IsEnabled = false;
        try
        {
            // Linked one by one; a failure stops at that payout and the earlier links stay.
            foreach (var row in _rows.Where(r => r.IsSelected))
                await _payoutService.LinkToInvoiceAsync(row.Source.Id, _invoiceId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Logger.Warn($"LinkPendingPayoutsDialog link failed: {ex.Message}");
            MessageBox.Show("Link failed: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            BtnLink.IsEnabled = true;
            BtnSkip.IsEnabled = true;
        }
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
