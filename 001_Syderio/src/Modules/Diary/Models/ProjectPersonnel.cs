using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A contact on a project: internal staff or an outside party.
/// </summary>
[Table("project_personnel")]
public sealed class ProjectPersonnel : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")]
    public Guid TenantId { get; set; }

    [Column("project_id")]
    public Guid ProjectId { get; set; }

    [Column("name")]
    public string Name { get; set; } = "";

    [Column("role")]
    public string? Role { get; set; }

    [Column("email")]
    public string? Email { get; set; }

    [Column("phone")]
    public string? Phone { get; set; }

    [Column("is_internal_staff")]
    public bool IsInternalStaff { get; set; }

    [Column("staff_id")]
    public Guid? StaffId { get; set; }
}
