/*
 * Shows every pending sub-consultant payout across projects in one grid, filtered by a
 * project-name box, with per-row link, edit, delete and mark-paid actions. ReloadAsync fetches the
 * pending list from PayoutService, wraps each payout in a PayoutRow carrying its resolved project
 * name, sorts newest first and stores the result in _allRows. ApplyFilter then copies the matching
 * subset into the bound collection. Each action that changes data goes through PayoutService or a
 * dialog and, on success, calls ReloadAsync so the grid shows the stored state. Row buttons find
 * their payout through the button's Tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Invoice.Views.Dialogs;

namespace Syderio.Modules.Invoice.Views.Tabs;

/// <summary>Lightweight row wrapper for the cross-project subby view.
/// We carry the project name on the row so the grid can display it
/// without a per-cell lookup.</summary>
public sealed class PayoutRow
{
    /// <summary>
    /// The payout this row displays; the forwarding properties read from it, and row actions use
    /// its Id and ProjectId.
    /// </summary>
    public SubConsultantPayout Source { get; }
    /// <summary>
    /// Resolved once when the row is built in ReloadAsync, and it is the text the project filter
    /// matches against.
    /// </summary>
    public string ProjectName { get; }

    public PayoutRow(SubConsultantPayout src, string projectName)
    {
        Source = src;
        ProjectName = projectName;
    }

    // Forwarders so XAML bindings stay readable
    public DateTime   DateReceived  => Source.DateReceived;
    public string     VendorName    => Source.VendorName;
    public decimal    AmountExclVat => Source.AmountExclVat;
    public decimal    AmountInclVat => Source.AmountInclVat;
}

public partial class PendingSubbiesTab : UserControl
{
    private readonly PayoutService _payoutService;
    private readonly InvoiceService _invoiceService;
    private readonly ProjectNameLookup _projectLookup;
    private readonly PermissionsService _permissions;

    /// <summary>
    /// Bound to the grid and refilled from _allRows on each filter change; it keeps the order of
    /// _allRows and is not sorted here.
    /// </summary>
    private readonly ObservableCollection<PayoutRow> _rows = new();
    /// <summary>
    /// Full date-descending result of the last successful reload; it is replaced as a whole and
    /// never edited in place.
    /// </summary>
    private List<PayoutRow> _allRows = new();

    public PendingSubbiesTab(PayoutService payoutService, InvoiceService invoiceService,
                             ProjectNameLookup projectLookup, PermissionsService permissions)
    {
        InitializeComponent();
        _payoutService  = payoutService;
        _invoiceService = invoiceService;
        _projectLookup  = projectLookup;
        _permissions    = permissions;

        PayoutGrid.ItemsSource = _rows;
        // The add button is shown only when the permissions service reports CanViewAnyInvoice; the
        // per-row buttons are not gated here.
        BtnAddPayout.Visibility = permissions.CanViewAnyInvoice
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Data is fetched on Loaded, so the grid stays empty until the control is shown, and it
        // reloads again whenever Loaded fires.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        try
        {
            // On any failure the exception is only logged, and both lists keep their previous
            // contents.
            var list = await _payoutService.ListAllPendingAsync();
            _allRows = list
                .Select(p => new PayoutRow(p, _projectLookup.GetName(p.ProjectId)))
                .OrderByDescending(r => r.DateReceived)
                .ToList();
            ApplyFilter();
        }
        catch (Exception ex) { Logger.Warn($"PendingSubbiesTab reload failed: {ex.Message}"); }
    }

    private void ApplyFilter()
    {
        // Surrounding whitespace is trimmed, and an empty or whitespace-only box shows all rows.
        // For example, "  ridge " becomes "ridge" and matches a project named "Oakridge", ignoring
        // case.
        var needle = ProjectFilterBox.Text?.Trim();
        _rows.Clear();
        IEnumerable<PayoutRow> filtered = _allRows;
        if (!string.IsNullOrEmpty(needle))
            filtered = filtered.Where(r =>
                r.ProjectName.Contains(needle, StringComparison.OrdinalIgnoreCase));
        foreach (var r in filtered) _rows.Add(r);
    }

    private void ProjectFilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void BtnAddPayout_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AddPayoutDialog(_payoutService, null) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) await ReloadAsync();
    }

    private async void BtnLink_Click(object sender, RoutedEventArgs e)
    {
        // Row button handlers rely on each button's Tag holding its PayoutRow; any other sender or
        // Tag is ignored.
        if (sender is not Button btn || btn.Tag is not PayoutRow row) return;
        var dlg = new LinkExistingPayoutDialog(_invoiceService, row.Source.ProjectId) { Owner = Window.GetWindow(this) };
        // The link is made only when the dialog confirms and returns an invoice id; the dialog is
        // given the payout's ProjectId.
        if (dlg.ShowDialog() == true && dlg.SelectedInvoiceId.HasValue)
        {
            try
            {
                await _payoutService.LinkToInvoiceAsync(row.Source.Id, dlg.SelectedInvoiceId.Value);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Link failed: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not PayoutRow row) return;
        var dlg = new AddPayoutDialog(_payoutService, row.Source) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) await ReloadAsync();
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not PayoutRow row) return;
        // The amount is formatted with two decimals, so 1234.5 displays as R 1,234.50 under an
        // English culture.
        var confirm = MessageBox.Show(
            $"Delete subby invoice from {row.VendorName} (R {row.AmountInclVat:N2})?\n\n" +
            "This is a soft delete — the row is hidden but kept in the database.",
            "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            await _payoutService.SoftDeleteAsync(row.Source.Id);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Delete failed: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnMarkPaid_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not PayoutRow row) return;
        var confirm = MessageBox.Show(
            $"Mark payout to {row.Source.VendorName} (R {row.Source.AmountInclVat:N2}) as paid today?",
            "Mark subby paid", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            // DateTime.Today gives the local calendar date with a zero time part.
            await _payoutService.MarkPaidAsync(row.Source.Id, DateTime.Today);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Mark paid failed: " + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
