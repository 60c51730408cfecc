/*
 * Asks for a required reason and description before an invoice is cancelled, and hands both back
 * through properties once the user confirms.
 */
using System.Windows;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Prompts the user for a cancellation reason + free-text description.
/// Both fields are required.
/// </summary>
public partial class CancelInvoiceDialog : Window
{
    public string Reason { get; private set; }
    public string Description { get; private set; }

    public CancelInvoiceDialog(int invoiceNumber)
    {
        InitializeComponent();
        HeaderText.Text = $"Cancel invoice #{invoiceNumber}";
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Both values are trimmed, so whitespace-only input fails validation. On failure the window
    /// stays open with focus on the empty field, and Reason and Description are assigned only when
    /// both checks pass.
    /// </summary>
    private void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        var reason = ReasonBox.Text?.Trim() ?? "";
        var description = DescriptionBox.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(reason))
        {
            MessageBox.Show("Reason is required.", "Cancel Invoice",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ReasonBox.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(description))
        {
            MessageBox.Show("Description is required.", "Cancel Invoice",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            DescriptionBox.Focus();
            return;
        }

        Reason = reason;
        Description = description;
        DialogResult = true;
        Close();
    }
}
