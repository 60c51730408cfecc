/*
 * Maps one row of the diary_activity_status table through the Supabase Postgrest model base. Each
 * row ties a diary entry to a programme activity within a tenant and holds that activity's
 * progress, location, finish state and photo data.
 */
using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// State of one programme activity within a diary entry.
/// </summary>
[Table("diary_activity_status")]
public sealed class DiaryActivityStatus : BaseModel
{
    /// <summary>
    /// The false flag keeps Id out of inserted rows, so the database has to supply it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")]
    public Guid TenantId { get; set; }

    [Column("diary_entry_id")]
    public Guid DiaryEntryId { get; set; }

    [Column("programme_activity_id")]
    public Guid ProgrammeActivityId { get; set; }

    [Column("scope_note")]
    public string? ScopeNote { get; set; }

    [Column("status")]
    public string Status { get; set; } = "not_started";

    [Column("location")]
    public string? Location { get; set; }

    [Column("practically_finished")]
    public bool PracticallyFinished { get; set; }

    [Column("finished_at")]
    public DateTime? FinishedAt { get; set; }

    /// <summary>
    /// A JSON object column, read as string keys with untyped values; it may be null.
    /// </summary>
    [Column("photos")]
    public Dictionary<string, object?>? Photos { get; set; }

    [Column("created_at")]
    public DateTime? CreatedAt { get; set; }

    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}
