/*
 * Builds a read-only display row that copies an invoice's number, date and amount excluding VAT,
 * and turns its payment state into one status string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;

namespace Syderio.Modules.Invoice.Views.Tabs;

/// <summary>Simple display row for invoices.</summary>
public sealed class InvoiceRowSimple
{
    public int      InvoiceNumber  { get; }
    public DateTime DateInvoiced   { get; }
    public decimal  AmountExclVat  { get; }
    public string   StatusText     { get; }

    public InvoiceRowSimple(Models.Invoice src)
    {
        InvoiceNumber = src.InvoiceNumber;
        DateInvoiced  = src.DateInvoiced;
        AmountExclVat = src.AmountExclVat;
        // A paid invoice shows its pay date as day/month/two-digit year; otherwise the whole days
        // from invoicing to today are shown, so an invoice dated ten days before today gives
        // "Unpaid 10d".
        StatusText    = src.DatePaid is not null
            ? $"Paid {src.DatePaid:dd/MM/yy}"
            : $"Unpaid {(DateTime.Today - src.DateInvoiced).Days}d";
    }
}
