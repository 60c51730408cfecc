using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A tenant's diary settings: who may edit which days, and the default sections.
/// </summary>
[Table("diary_settings")]
public sealed class DiarySettings : BaseModel
{
    [PrimaryKey("tenant_id", false)]
    public Guid TenantId { get; set; }

    /// <summary>
    /// TodayOnly, TodayAndYesterday or AnyPastDay.
    /// </summary>
    [Column("edit_window")]
    public string? EditWindow { get; set; }

    /// <summary>
    /// Users who may edit any day.
    /// </summary>
    [Column("admin_user_ids")]
    public List<Guid>? AdminUserIds { get; set; }

    /// <summary>
    /// JSON map of section key to on/off, inherited by targets with no sections of their own.
    /// </summary>
    [Column("default_sections")]
    public string? DefaultSectionsJson { get; set; }
}
