/*
 * Row models for a project chargeout view: per-person and total rows carry preformatted text that
 * defaults to a dash, and a simple invoice row copies an invoice's number, date and amount and
 * builds a status string.
 */
using System;

namespace Syderio.Modules.Invoice.Views.Tabs;

public sealed class PersonProjectRow
{
    public string Name { get; set; } = "";
    public string CostRateText { get; set; } = "—";
    public double Hours { get; set; }
    public string CostText { get; set; } = "—";
    public string ChargeoutRateText { get; set; } = "—";
    public string ChargeoutText { get; set; } = "—";
}

public sealed class PeopleTotalsRow
{
    public string Name => "TOTAL";
    public string Empty => "";
    public string HoursText { get; set; } = "—";
    public string CostText { get; set; } = "—";
    public string ChargeoutText { get; set; } = "—";
}

public sealed class InvoiceRowSimple
{
    public InvoiceRowSimple(Syderio.Modules.Invoice.Models.Invoice src)
    {
        InvoiceNumber = src.InvoiceNumber;
        DateInvoiced = src.DateInvoiced;
        AmountExclVat = src.AmountExclVat;

        if (src.DatePaid is null)
        {
            // Whole days since invoicing, e.g. invoiced ten days ago gives "Unpaid 10d"; since
            // Days is an integer, the "0.#" format never shows a fraction, and a future invoice
            // date yields a negative count.
            double unpaid = (double)(DateTime.Today - src.DateInvoiced).Days;
            StatusText = $"Unpaid {unpaid:0.#}d";
        }
        else
        {
            // Paid invoices show the payment date instead, e.g. "Paid 05/03/24".
            StatusText = $"Paid {src.DatePaid:dd/MM/yy}";
        }
    }

    public int InvoiceNumber { get; }
    public DateTime DateInvoiced { get; }
    public decimal AmountExclVat { get; }
    public string StatusText { get; }
}
