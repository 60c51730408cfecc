// Stands in for the Supabase C# client's BaseModel (package "postgrest-csharp", not served by any
// registry): the base of every class that maps a table's rows.
namespace Supabase.Postgrest.Models;

/// <summary>
/// A row of the table named by the class's [Table] attribute, with its columns on the properties
/// marked [Column] and [PrimaryKey].
/// </summary>
public abstract class BaseModel
{
}
