using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// One uploaded version of a project's programme.
/// </summary>
[Table("project_programme")]
public sealed class ProjectProgramme : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")]
    public Guid TenantId { get; set; }

    [Column("version")]
    public int Version { get; set; }
}
