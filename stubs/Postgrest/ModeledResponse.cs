// Stands in for the Supabase C# client's ModeledResponse (package "postgrest-csharp", not served by
// any registry): the rows a query or write returned, read into models.
using Supabase.Postgrest.Models;

namespace Supabase.Postgrest.Responses;

public sealed class ModeledResponse<T> where T : BaseModel, new()
{
    internal ModeledResponse(List<T> models)
    {
        Models = models;
    }

    /// <summary>The returned rows, in the order the server sent them.</summary>
    public List<T> Models { get; }
}
