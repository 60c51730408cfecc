// Stands in for the Supabase C# client's Gotrue User (package "gotrue-csharp", not served by any
// registry): the signed-in account as the auth server describes it.
using Newtonsoft.Json;

namespace Supabase.Gotrue;

public class User
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    /// <summary>What the account was given at sign-up, e.g. full_name.</summary>
    [JsonProperty("user_metadata")]
    public Dictionary<string, object> UserMetadata { get; set; } = new();
}
