using System;
using System.Windows;
using System.Windows.Input;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Picks one of the project's invoices for a pending subby invoice. The caller does the
/// link with <see cref="SelectedInvoiceId"/>.
/// </summary>
public partial class LinkExistingPayoutDialog : Window
{
    private readonly InvoiceService _invoiceService;
    private readonly Guid _projectId;

    /// <summary>The chosen invoice, set only when the dialog closes with Link.</summary>
    public Guid? SelectedInvoiceId { get; private set; }

    public LinkExistingPayoutDialog(InvoiceService invoiceService, Guid projectId)
    {
        InitializeComponent();
        _invoiceService = invoiceService;
        _projectId = projectId;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            InvoiceGrid.ItemsSource = await _invoiceService.ListAsync(_projectId);
        }
        catch (Exception ex)
        {
            Logger.Warn($"LinkExistingPayoutDialog load failed: {ex.Message}");
            MessageBox.Show("Could not load invoices: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnLink_Click(object sender, RoutedEventArgs e)
    {
        if (InvoiceGrid.SelectedItem is not Models.Invoice invoice)
        {
            MessageBox.Show("Pick an invoice first.", "Link to invoice",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedInvoiceId = invoice.Id;
        DialogResult = true;
        Close();
    }

    private void InvoiceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (InvoiceGrid.SelectedItem is not null) BtnLink_Click(sender, e);
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
