using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Invoice.Views.Dialogs;

namespace Syderio.Modules.Invoice.Views.Tabs;

// DataGrid row wrapper. Plain Invoice has typed properties for all columns,
// but the Project name lives in a sibling dictionary keyed by ProjectId. The
// wrapper carries the resolved project name so the grid can bind directly.
public sealed class InvoiceRow
{
    public Syderio.Modules.Invoice.Models.Invoice Source { get; }
    public string ProjectName { get; }

    public InvoiceRow(Syderio.Modules.Invoice.Models.Invoice src, string projectName)
    {
        Source = src;
        ProjectName = projectName;
    }

    // Resolved display name from the client field and the project name.
    public string ClientName => ClientNameHelper.Resolve(Source.ClientName, ProjectName);

    public int    InvoiceNumber => Source.InvoiceNumber;
    public System.DateTime DateInvoiced => Source.DateInvoiced;
    public decimal AmountExclVat => Source.AmountExclVat;
    public decimal AmountInclVat => Source.AmountInclVat;
    public System.DateTime? DatePaid => Source.DatePaid;

    /// <summary>
    /// Any CancelledAt value marks the row cancelled, even if DatePaid is also set.
    /// </summary>
    public bool IsCancelled => Source.CancelledAt.HasValue;

    // Status bucket for sort: 0=Paid, 1=Pending, 2=Overdue, 3=Cancelled.
    public int StatusBucket
    {
        get
        {
            // Cancelled is checked first, so a paid invoice that was later cancelled lands in
            // bucket 3.
            if (IsCancelled) return 3;
            if (Source.DatePaid.HasValue) return 0;
            // Ageing is measured from DateTime.Today, so a row can move from Pending to Overdue
            // between sorts. An invoice dated 29 days ago is bucket 1, and one dated 30 days ago
            // is bucket 2.
            var days = (System.DateTime.Today - Source.DateInvoiced).Days;
            return days < 30 ? 1 : 2;
        }
    }

    // Synthetic sort key combining bucket + a secondary date.
    //
    // For PAID rows the day-epoch is inverted (MAX - day) so an ascending sort
    // places the most-recent paid day first. Rows without a paid date fall
    // through to invoice date.
    //
    // For PENDING and OVERDUE the plain invoice date is used, oldest first.
    // Cancelled rows use an inverted invoice date.
    public long StatusSortKey
    {
        get
        {
            long bucketOffset = (long)StatusBucket * 1_000_000_000_000L;
            long inner;
            if (StatusBucket == 0)
            {
                // Paid: invert so newest-paid sorts first under primary ASC.
                long paidDay = DatePaid.HasValue ? ToDayEpoch(DatePaid.Value) : ToDayEpoch(DateInvoiced);
                inner = (999_999_999_999L - paidDay); // stays below one bucket step
            }
            else if (StatusBucket == 3)
            {
                // Cancelled: invert on invoice date.
                long cancelDay = ToDayEpoch(DateInvoiced);
                inner = (4611686018427387903L - cancelDay);
            }
            else
            {
                // Pending / Overdue: plain invoice date, oldest-first.
                inner = ToDayEpoch(DateInvoiced);
            }
            return bucketOffset + inner;
        }
    }

    private static long ToDayEpoch(System.DateTime d) =>
        (long)(d.Date - new System.DateTime(1970, 1, 1)).TotalDays;
}

/// <summary>
/// "Invoices" tab: the invoice register the user may see, newest-paid and oldest-unpaid
/// first, with new invoice, payment reconciliation and (double-click) edit.
/// </summary>
public partial class InvoicesTab : UserControl
{
    private readonly InvoiceService _invoiceService;
    private readonly InvoiceCounterService _counter;
    private readonly PermissionsService _permissions;
    private readonly ProjectNameLookup _projectLookup;
    private readonly PayoutService _payoutService;
    private readonly ObservableCollection<InvoiceRow> _rows = new();

    public InvoicesTab(
        InvoiceService invoiceService,
        InvoiceCounterService counter,
        PermissionsService permissions,
        ProjectNameLookup projectLookup,
        PayoutService payoutService)
    {
        InitializeComponent();
        _invoiceService = invoiceService;
        _counter = counter;
        _permissions = permissions;
        _projectLookup = projectLookup;
        _payoutService = payoutService;
        InvoiceGrid.ItemsSource = _rows;

        BtnNewInvoice.IsEnabled = _permissions.CanViewAnyInvoice;
        BtnReconcile.Visibility = _permissions.IsAdmin || _permissions.IsFinance
            ? Visibility.Visible : Visibility.Collapsed;

        Loaded += async (_, _) => await ReloadAsync();
    }

    public async System.Threading.Tasks.Task ReloadAsync()
    {
        try
        {
            var invoices = await _invoiceService.ListAsync(includeCancelled: true);
            // Rows are cleared only after the fetch returns, so a failed fetch leaves the
            // previous rows on screen. Only invoices on projects the user may work on are shown.
            _rows.Clear();
            foreach (var inv in invoices
                         .Where(i => _permissions.CanCreateOnProject(i.ProjectId))
                         .Select(i => new InvoiceRow(i, _projectLookup.GetName(i.ProjectId)))
                         .OrderBy(r => r.StatusSortKey))
                _rows.Add(inv);
            FooterText.Text = $"{_rows.Count} invoice(s)";
        }
        catch (System.Exception ex)
        {
            Logger.Warn("InvoicesTab reload failed: " + ex.Message);
            FooterText.Text = "Could not load invoices: " + ex.Message;
        }
    }

    /// <summary>Client names already on the register, offered by the invoice dialogs.</summary>
    private System.Collections.Generic.List<string> KnownClients() =>
        _rows.Select(r => r.ClientName).ToList();

    private async void BtnNewInvoice_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NewInvoiceDialog(_invoiceService, _counter, _payoutService, KnownClients())
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() == true) await ReloadAsync();
    }

    private async void BtnReconcile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PaymentReconcileDialog(_invoiceService, _projectLookup) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) await ReloadAsync();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void InvoiceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (InvoiceGrid.SelectedItem is not InvoiceRow row) return;
        var dlg = new EditInvoiceDialog(_invoiceService, row.Source, KnownClients())
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() == true) await ReloadAsync();
    }
}
