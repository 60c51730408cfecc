using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// One task of a project's programme, as imported from MS Project.
/// </summary>
[Table("project_programme_activities")]
public sealed class ProjectProgrammeActivity : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")]
    public Guid TenantId { get; set; }

    [Column("programme_id")]
    public Guid ProgrammeId { get; set; }

    /// <summary>
    /// The task's UID in the source file.
    /// </summary>
    [Column("activity_id")]
    public string ActivityId { get; set; } = "";

    [Column("name")]
    public string Name { get; set; } = "";

    [Column("start_date")]
    public DateTime StartDate { get; set; }

    [Column("finish_date")]
    public DateTime FinishDate { get; set; }

    [Column("is_critical")]
    public bool IsCritical { get; set; }

    [Column("is_milestone")]
    public bool IsMilestone { get; set; }

    [Column("predecessors_raw")]
    public string? PredecessorsRaw { get; set; }

    [Column("duration_days")]
    public int? DurationDays { get; set; }

    [Column("wbs_code")]
    public string? WbsCode { get; set; }
}
