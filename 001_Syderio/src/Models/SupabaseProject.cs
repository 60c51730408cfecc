using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Models;

/// <summary>A row of the cloud projects table.</summary>
[Table("projects")]
public class SupabaseProject : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("name")] public string Name { get; set; } = "";
}
