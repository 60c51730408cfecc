using Syderio.Modules.Invoice.Services;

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
                inner = (4611686018427387903L - paidDay); // long.MaxValue / 2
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
