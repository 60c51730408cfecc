using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Models;

/// <summary>
/// A row of the tenant's cloud project list, as the invoice pickers read it.
/// </summary>
[Table("projects")]
public class SupabaseProject : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("tenant_id")] public Guid TenantId { get; set; }
    [Column("name")] public string Name { get; set; } = "";
}
