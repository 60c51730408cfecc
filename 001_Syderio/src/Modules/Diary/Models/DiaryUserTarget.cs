using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// One user's pin on a diary target.
/// </summary>
[Table("diary_user_targets")]
public sealed class DiaryUserTarget : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("target_id")]
    public Guid TargetId { get; set; }

    [Column("display_order")]
    public int SortOrder { get; set; }

    [Column("last_visited_at")]
    public DateTime? LastVisitedAt { get; set; }

    /// <summary>
    /// Set when the site is unpinned; the row is kept so a re-pin restores it.
    /// </summary>
    [Column("removed_at")]
    public DateTime? RemovedAt { get; set; }
}
