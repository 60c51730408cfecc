/*
 * Maps the project_meta table, keyed by project_id so each project has at most one row. Each row
 * holds the project's appointment total, its confirmation state, six stage fee amounts and its
 * review markers.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace Syderio.Modules.Invoice.Models;

[Table("project_meta")]
public class ProjectMeta : BaseModel
{
    [Column("tenant_id")] public Guid TenantId { get; set; }

    /// <summary>
    /// The false flag leaves project_id out of insert payloads.
    /// </summary>
    [PrimaryKey("project_id", false)]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// These amounts are nullable, so an unset value stays distinct from zero.
    /// </summary>
    [Column("total_appointment_amount")] public decimal? TotalAppointmentAmount { get; set; }
    /// <summary>
    /// This is a plain bool, so an object built in code starts false, and nothing here updates it
    /// when ConfirmedBy or ConfirmedAt change.
    /// </summary>
    [Column("imported_unconfirmed")] public bool ImportedUnconfirmed { get; set; }
    [Column("confirmed_by")] public Guid? ConfirmedBy { get; set; }
    [Column("confirmed_at")] public DateTime? ConfirmedAt { get; set; }
    [Column("created_at")] public DateTime CreatedAt { get; set; }
    [Column("updated_at")] public DateTime UpdatedAt { get; set; }

    // Tier configuration. All nullable.
    [Column("fees_stage_1")] public decimal? FeesStage1 { get; set; }
    [Column("fees_stage_2")] public decimal? FeesStage2 { get; set; }
    [Column("fees_stage_3")] public decimal? FeesStage3 { get; set; }
    [Column("fees_stage_4")] public decimal? FeesStage4 { get; set; }
    [Column("fees_stage_5")] public decimal? FeesStage5 { get; set; }
    [Column("fees_stage_6")] public decimal? FeesStage6 { get; set; }
    [Column("supervision_amount")] public decimal? SupervisionAmount { get; set; }
    [Column("disbursements_amount")] public decimal? DisbursementsAmount { get; set; }
    /// <summary>
    /// Nothing in this class ties CurrentStage to the six fee columns or limits its range.
    /// </summary>
    [Column("current_stage")] public int? CurrentStage { get; set; }

    // Review state.
    [Column("last_review_at")] public DateTime? LastReviewAt { get; set; }
    [Column("last_reviewed_at_stage")] public int? LastReviewedAtStage { get; set; }
    [Column("review_dismissed_until")] public DateTime? ReviewDismissedUntil { get; set; }
}
