/*
 * Maps a row of the invoices table for the Supabase Postgrest client, with each property bound to
 * the column named in its attribute. The converters read DatePaid and DateInvoiced from it through
 * InvoiceRow to derive the status text and badge colour.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace Syderio.Modules.Invoice.Models;

[Table("invoices")]
public class Invoice : BaseModel
{
    /// <summary>
    /// The false flag keeps id out of insert payloads, so the database supplies it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")] public Guid TenantId { get; set; }
    [Column("project_id")] public Guid ProjectId { get; set; }
    [Column("invoice_number")] public int InvoiceNumber { get; set; }
    [Column("date_invoiced")] public DateTime DateInvoiced { get; set; }
    /// <summary>
    /// Both amounts are stored as given, and nothing here keeps them consistent with VatRate.
    /// </summary>
    [Column("amount_excl_vat")] public decimal AmountExclVat { get; set; }
    [Column("amount_incl_vat")] public decimal AmountInclVat { get; set; }
    /// <summary>
    /// 0.15 only applies to an invoice built in code; a loaded row carries its stored rate.
    /// </summary>
    [Column("vat_rate")] public decimal VatRate { get; set; } = 0.15m;
    [Column("date_paid")] public DateTime? DatePaid { get; set; }
    [Column("paid_amount")] public decimal? PaidAmount { get; set; }
    [Column("paid_amount_difference_note")] public string? PaidAmountDifferenceNote { get; set; }
    [Column("notes")] public string? Notes { get; set; }
    [Column("client_name")] public string? ClientName { get; set; }
    [Column("pdf_onedrive_path")] public string? PdfOneDrivePath { get; set; }
    [Column("pdf_path")] public string? PdfPath { get; set; }
    [Column("thumbnail_storage_path")] public string? ThumbnailStoragePath { get; set; }
    [Column("created_by")] public Guid CreatedBy { get; set; }
    [Column("created_at")] public DateTime CreatedAt { get; set; }
    [Column("updated_at")] public DateTime UpdatedAt { get; set; }
    [Column("deleted_at")] public DateTime? DeletedAt { get; set; }

    [Column("cancelled_at")] public DateTime? CancelledAt { get; set; }
    [Column("cancelled_by")] public Guid? CancelledBy { get; set; }
    [Column("cancellation_reason")] public string? CancellationReason { get; set; }
    [Column("cancellation_description")] public string? CancellationDescription { get; set; }
}
