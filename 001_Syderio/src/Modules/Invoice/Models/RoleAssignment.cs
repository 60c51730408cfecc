/*
 * Maps a row of syderio_role_assignments and exposes the stored role string as the AppRole enum
 * through the Role property.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Syderio.Modules.Invoice.Models;

[Table("syderio_role_assignments")]
public class RoleAssignment : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")] public Guid TenantId { get; set; }
    [Column("user_id")] public Guid UserId { get; set; }

    /// <summary>
    /// Both JSON serializers skip Role, so only RoleString reaches the role column.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public AppRole Role
    {
        // Matching is exact and case-sensitive: "Admin" or an unknown string reads as Staff.
        // Writing Staff or any unlisted enum value stores "staff".
        get => RoleString switch { "admin" => AppRole.Admin, "finance" => AppRole.Finance, "pm" => AppRole.Pm, _ => AppRole.Staff };
        set => RoleString = value switch { AppRole.Admin => "admin", AppRole.Finance => "finance", AppRole.Pm => "pm", _ => "staff" };
    }

    [Column("role")] public string RoleString { get; set; } = "staff";

    [Column("project_id")] public Guid? ProjectId { get; set; }

    [Column("granted_by")] public Guid? GrantedBy { get; set; }
    [Column("granted_at")] public DateTime GrantedAt { get; set; }
    [Column("revoked_at")] public DateTime? RevokedAt { get; set; }
}
