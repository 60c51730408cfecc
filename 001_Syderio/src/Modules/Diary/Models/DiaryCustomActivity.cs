using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// Ad-hoc "Other Works" activity logged on a diary entry, outside the programme.
/// </summary>
[Table("diary_custom_activity")]
public sealed class DiaryCustomActivity : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("diary_entry_id")]
    public Guid DiaryEntryId { get; set; }

    [Column("name")]
    public string Name { get; set; } = "";

    [Column("status")]
    public string Status { get; set; } = "not_started";

    [Column("scope_note")]
    public string? ScopeNote { get; set; }

    [Column("location")]
    public string? Location { get; set; }

    [Column("practically_finished")]
    public bool PracticallyFinished { get; set; }
}
