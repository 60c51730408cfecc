/*
 * Maps a sub_consultant_payouts row: a vendor's amount against a project, optionally linked to an
 * invoice by InvoiceId. It carries the same VAT fields, dates and file paths as Invoice.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace Syderio.Modules.Invoice.Models;

[Table("sub_consultant_payouts")]
public class SubConsultantPayout : BaseModel
{
    /// <summary>
    /// With the false flag, id is left out of inserts and comes from the database.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")] public Guid TenantId { get; set; }
    [Column("project_id")] public Guid ProjectId { get; set; }
    [Column("invoice_id")] public Guid? InvoiceId { get; set; }
    /// <summary>
    /// A payout built in code starts with an empty string here rather than null.
    /// </summary>
    [Column("vendor_name")] public string VendorName { get; set; } = "";
    [Column("amount_excl_vat")] public decimal AmountExclVat { get; set; }
    [Column("amount_incl_vat")] public decimal AmountInclVat { get; set; }
    /// <summary>
    /// Defaults to 0.15 like Invoice; a loaded row keeps its stored rate.
    /// </summary>
    [Column("vat_rate")] public decimal VatRate { get; set; } = 0.15m;
    [Column("date_received")] public DateTime DateReceived { get; set; }
    [Column("date_paid")] public DateTime? DatePaid { get; set; }
    [Column("notes")] public string? Notes { get; set; }
    [Column("pdf_onedrive_path")] public string? PdfOneDrivePath { get; set; }
    [Column("thumbnail_storage_path")] public string? ThumbnailStoragePath { get; set; }
    [Column("created_by")] public Guid CreatedBy { get; set; }
    [Column("created_at")] public DateTime CreatedAt { get; set; }
    [Column("updated_at")] public DateTime UpdatedAt { get; set; }
    [Column("deleted_at")] public DateTime? DeletedAt { get; set; }
}
