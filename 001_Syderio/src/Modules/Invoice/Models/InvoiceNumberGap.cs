/*
 * Maps a row of the invoice_number_gaps table, holding one gap number per row for a tenant.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Invoice.Models;

[Table("invoice_number_gaps")]
public class InvoiceNumberGap : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")] public Guid TenantId { get; set; }
    [Column("gap_number")] public int GapNumber { get; set; }
    [Column("reserved_at")] public DateTime ReservedAt { get; set; }
    [Column("reserved_by")] public Guid? ReservedBy { get; set; }
    /// <summary>
    /// This is non-nullable, so a row built in code without it carries DateTime.MinValue.
    /// </summary>
    [Column("cancelled_at")] public DateTime CancelledAt { get; set; }
    [Column("consumed_by_invoice_id")] public Guid? ConsumedByInvoiceId { get; set; }
}
