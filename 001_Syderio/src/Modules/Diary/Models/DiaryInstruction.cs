using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A site instruction: verbal, formal SI or agreement.
/// </summary>
[Table("diary_instructions")]
public sealed class DiaryInstruction : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("target_id")]
    public Guid TargetId { get; set; }

    [Column("type")]
    public string Type { get; set; } = "verbal";

    [Column("status")]
    public string Status { get; set; } = "recorded";

    [Column("subject")]
    public string Subject { get; set; } = "";

    [Column("body")]
    public string Body { get; set; } = "";

    [Column("location")]
    public string Location { get; set; } = "";

    [Column("issued_on_site_date")]
    public DateTime IssuedOnSiteDate { get; set; }

    [Column("contractor_recipient")]
    public string ContractorRecipient { get; set; } = "";

    [Column("re_recipient_email")]
    public string? ReRecipientEmail { get; set; }

    [Column("local_ref")]
    public string LocalRef { get; set; } = "";

    [Column("formal_ref")]
    public string? FormalRef { get; set; }
}
