using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A site the diary is kept for, created lazily for a project on its first entry.
/// </summary>
[Table("diary_targets")]
public sealed class DiaryTarget : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("project_id")]
    public Guid? ProjectId { get; set; }

    [Column("name")]
    public string Name { get; set; } = "";

    [Column("short_name")]
    public string? ShortName { get; set; }

    /// <summary>
    /// The project's folder on disk; photos and the programme are filed under it.
    /// </summary>
    [Column("save_path")]
    public string? SavePath { get; set; }
}
