// Stands in for the Supabase C# client's Gotrue Session (package "gotrue-csharp", not served by any
// registry): the token pair of a signed-in user.
namespace Supabase.Gotrue;

public class Session
{
    /// <summary>The JWT sent as the bearer of the user's requests.</summary>
    public string? AccessToken { get; set; }

    /// <summary>Traded at /auth/v1/token?grant_type=refresh_token for a new pair.</summary>
    public string? RefreshToken { get; set; }
}
