using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// One author's diary entry for a target and date: free text plus structured fields.
/// </summary>
[Table("diary_entries")]
public sealed class DiaryEntry : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("body")]
    public string? Body { get; set; }

    /// <summary>
    /// Free-form JSON object of the entry's sections, keyed by section name.
    /// </summary>
    [Column("fields")]
    public Dictionary<string, object?> Fields { get; set; } = new();

    [Column("created_at")]
    public DateTime? CreatedAt { get; set; }

    [Column("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}
