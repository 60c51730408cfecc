// Stands in for the Supabase C# client's Gotrue UserAttributes (package "gotrue-csharp", not served
// by any registry): the changes asked of the signed-in account.
namespace Supabase.Gotrue;

public class UserAttributes
{
    /// <summary>The new password, sent as "password" to PUT /auth/v1/user.</summary>
    public string? Password { get; set; }
}
