/*
 * Holds a number with an optional consuming invoice id and a reason.
 */
using System;

namespace Syderio.Modules.Invoice.Services;

public sealed class LostNumber
{
    public int     Number             { get; set; }
    public Guid?   ConsumingInvoiceId { get; set; }
    public string  Reason             { get; set; } = "";
}
