namespace Syderio.Services;

/// <summary>
/// Maps a Supabase auth user id (a GUID) to the employee's full name.
///
/// The user id exists for every Supabase account and never changes, so it is the
/// key rather than an email address. The resolution chain is:
///
///     sign-in entry (Supabase email)  ->  user id  ->  this map  ->  full name
/// </summary>
public static class PlannerUserMap
{
    /// <summary>
    /// Keys are fixed account ids; a lookup for any id not listed returns null instead of throwing.
    /// </summary>
    private static readonly Dictionary<Guid, string> _map = new()
    {
        [Guid.Parse("93e4cddf-7622-4e6f-8c05-41ba3df68d85")] = "Adam Morgan",
        [Guid.Parse("d801e172-8924-4b08-b681-0c6e380bd538")] = "Bella Morgan",
        [Guid.Parse("c9ef9699-3620-4d04-bef3-e4732f038998")] = "Caleb Hale",
        [Guid.Parse("9359b95d-c67a-4255-bdcc-40ba2096333b")] = "Dana Reyes",
        [Guid.Parse("c748d795-1358-4e63-8595-e06638a0c813")] = "Ethan Lindqvist",
        [Guid.Parse("590005ad-ea70-44c5-8faa-e25a9efac03a")] = "Felix Okafor",
        [Guid.Parse("7e4320c8-cb12-4997-b52a-25cfd22f921a")] = "Gina Hale",
        [Guid.Parse("85eb6a44-a689-488b-8013-de8c4e509d08")] = "Hugo Morgan",
    };

    /// The employee name for a Supabase user id, or null if that account isn't
    /// one we know.
    public static string? LookupEmployee(Guid supabaseUserId)
        => _map.TryGetValue(supabaseUserId, out var name) ? name : null;

    /// All the names this map knows, for any caller that needs the reverse view.
    public static IReadOnlyCollection<string> AllKnownNames => _map.Values;
}
