using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// Whether one of the project's people was on site for a diary entry.
/// </summary>
[Table("diary_personnel")]
public sealed class DiaryPersonnel : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("diary_entry_id")]
    public Guid DiaryEntryId { get; set; }

    [Column("project_personnel_id")]
    public Guid ProjectPersonnelId { get; set; }

    [Column("was_present")]
    public bool WasPresent { get; set; }

    [Column("reason")]
    public string? Reason { get; set; }
}
