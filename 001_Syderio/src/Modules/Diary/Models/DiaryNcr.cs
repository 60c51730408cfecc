using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A non-conformance report raised on a target and its response, corrective action and close-out.
/// </summary>
[Table("diary_ncrs")]
public sealed class DiaryNcr : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("status")]
    public string Status { get; set; } = "raised";

    [Column("subject")]
    public string Subject { get; set; } = "";

    [Column("description")]
    public string Description { get; set; } = "";

    [Column("category")]
    public string? Category { get; set; }

    [Column("local_ref")]
    public string LocalRef { get; set; } = "";

    [Column("formal_ref")]
    public string? FormalRef { get; set; }

    [Column("raised_at")]
    public DateTime RaisedAt { get; set; }

    [Column("contractor_response")]
    public string? ContractorResponse { get; set; }

    [Column("contractor_response_at")]
    public DateTime? ContractorResponseAt { get; set; }

    [Column("corrective_action")]
    public string? CorrectiveAction { get; set; }

    [Column("corrective_action_at")]
    public DateTime? CorrectiveActionAt { get; set; }

    [Column("closed_verified_at")]
    public DateTime? ClosedVerifiedAt { get; set; }
}
