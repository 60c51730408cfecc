/*
 * Tab listing subconsultant payouts still to be paid, with a grid filtered by radio buttons and
 * three totals. Each reload refreshes the invoice-number lookup and fetches payouts for the chosen
 * filter. It then wraps each payout as a ToPayRow with project and invoice text and recomputes the
 * totals. Marking a row paid records today's date through PayoutService and reloads. Load and
 * total failures are only logged.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Helpers;

namespace Syderio.Modules.Invoice.Views.Tabs;

/// <summary>
/// "Subbies to Pay" tab in Invoice & Payments.
/// Lists outgoing SubConsultantPayout records, filtered by:
///   Due now
///   Coming up
///   All
///
/// Mark paid — marks the payout as paid today and reloads the list.
/// </summary>
public partial class SubbiesToPayTab : UserControl
{
    private readonly PayoutService _payoutService;
    private readonly ProjectNameLookup _projectLookup;
    private readonly InvoiceNumberLookup _invoiceLookup;
    /// <summary>
    /// Set once as the grid's ItemsSource; reloads clear and refill it rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<ToPayRow> _rows = new();

    public SubbiesToPayTab(
        PayoutService payoutService,
        ProjectNameLookup projectLookup,
        InvoiceNumberLookup invoiceLookup)
    {
        InitializeComponent();
        _payoutService = payoutService;
        _projectLookup = projectLookup;
        _invoiceLookup = invoiceLookup;
        PayoutGrid.ItemsSource = _rows;
        Loaded += async (_, _) => await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        try
        {
            // Refreshed before rows are built so GetDisplay resolves invoices linked since the
            // last load.
            await _invoiceLookup.RefreshAsync();

            // Any state other than one of the two named buttons being checked falls back to All.
            var filter = RbDueNow.IsChecked == true ? PayoutFilter.DueNow
                       : RbComingUp.IsChecked == true ? PayoutFilter.ComingUp
                       : PayoutFilter.All;

            var list = await _payoutService.ListForToPayTabAsync(filter);
            _rows.Clear();
            foreach (var p in list)
            {
                _rows.Add(new ToPayRow(
                    p,
                    _projectLookup.GetName(p.ProjectId),
                    _invoiceLookup.GetDisplay(p.InvoiceId)));
            }

            await UpdateSummariesAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn("SubbiesToPayTab reload failed: " + ex.Message);
        }
    }

    private async Task UpdateSummariesAsync()
    {
        try
        {
            // Totals come from their own queries, independent of the filter shown in the grid. The
            // All total joins these two lists rather than using PayoutFilter.All: one payout of R
            // 1,000 due now and one of R 500 coming up gives "R 1,500.00  (2)".
            var dueNow = await _payoutService.ListForToPayTabAsync(PayoutFilter.DueNow);
            var comingUp = await _payoutService.ListForToPayTabAsync(PayoutFilter.ComingUp);
            DueNowSummary.Text = $"R {dueNow.Sum(p => p.AmountInclVat):N2}  ({dueNow.Count})";
            ComingUpSummary.Text = $"R {comingUp.Sum(p => p.AmountInclVat):N2}  ({comingUp.Count})";
            var all = dueNow.Concat(comingUp).ToList();
            AllSummary.Text = $"R {all.Sum(p => p.AmountInclVat):N2}  ({all.Count})";
        }
        catch (Exception ex)
        {
            Logger.Warn("SubbiesToPayTab summary failed: " + ex.Message);
        }
    }

    private async void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores radio events raised before the control has loaded, such as while XAML sets a
        // default checked button; the Loaded handler does the first load.
        if (!IsLoaded) return;
        await ReloadAsync();
    }

    private async void BtnMarkPaid_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold the row; any other sender is ignored.
        if (sender is not Button btn || btn.Tag is not ToPayRow row) return;
        if (MessageBox.Show(
                $"Mark payout to {row.Source.VendorName} (R {row.Source.AmountInclVat:N2}) as paid today?",
                "Mark subby paid",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _payoutService.MarkPaidAsync(row.Source.Id, DateTime.Today);
            // ReloadAsync logs its own failures, so only MarkPaidAsync errors reach the message
            // box.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Mark paid failed: " + ex.Message);
        }
    }
}

/// <summary>
/// Grid row pairing a payout with display strings resolved when it is built; they change only when
/// the tab reloads.
/// </summary>
public sealed class ToPayRow
{
    public SubConsultantPayout Source { get; }
    public string ProjectName { get; }
    public string LinkedInvoiceText { get; }

    public ToPayRow(SubConsultantPayout source, string projectName, string linkedInvoiceText)
    {
        Source = source;
        ProjectName = projectName;
        LinkedInvoiceText = linkedInvoiceText;
    }
}
