/*
 * Maps one row of the diary_approvals table through the Supabase Postgrest model base. A row holds
 * an approval request raised by an author against a target within a tenant. Separate nullable time
 * and user pairs record the inspection and the decision, and optional references link the row to
 * its originating entry and a formal reference.
 */
using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A Diary approval request and its inspection and decision.
/// </summary>
[Table("diary_approvals")]
public sealed class DiaryApproval : BaseModel
{
    /// <summary>
    /// The false flag keeps Id out of inserted rows, so the database has to supply it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")]
    public Guid TenantId { get; set; }

    [Column("target_id")]
    public Guid TargetId { get; set; }

    [Column("author_id")]
    public Guid AuthorId { get; set; }

    /// <summary>
    /// A new instance starts as "requested" until the caller sets another status.
    /// </summary>
    [Column("status")]
    public string Status { get; set; } = "requested";

    /// <summary>
    /// Subject, Description and LocalRef default to empty strings, so a new instance never carries
    /// null in them.
    /// </summary>
    [Column("subject")]
    public string Subject { get; set; } = "";

    [Column("description")]
    public string Description { get; set; } = "";

    [Column("requested_at")]
    public DateTime RequestedAt { get; set; }

    [Column("location")]
    public string? Location { get; set; }

    [Column("local_ref")]
    public string LocalRef { get; set; } = "";

    /// <summary>
    /// This starts as an empty dictionary, so a new instance can be filled without a null check.
    /// </summary>
    [Column("fields")]
    public Dictionary<string, object?> Fields { get; set; } = new();

    [Column("originating_entry_id")]
    public Guid? OriginatingEntryId { get; set; }

    [Column("formal_ref")]
    public string? FormalRef { get; set; }

    [Column("inspected_at")]
    public DateTime? InspectedAt { get; set; }

    [Column("inspected_by")]
    public Guid? InspectedBy { get; set; }

    [Column("decided_at")]
    public DateTime? DecidedAt { get; set; }

    /// <summary>
    /// DecidedAt and DecidedBy are both null until a decision is stored.
    /// </summary>
    [Column("decided_by")]
    public Guid? DecidedBy { get; set; }

    [Column("conditions")]
    public string? Conditions { get; set; }

    [Column("created_at")]
    public DateTime? CreatedAt { get; set; }

    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }

    [Column("deleted_at")]
    public DateTime? DeletedAt { get; set; }

    [Column("mirrored_at")]
    public DateTime? MirroredAt { get; set; }
}
