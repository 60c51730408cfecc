// Stands in for the Supabase C# client's Supabase.Client (package "Supabase", not served by any
// registry): one object holding the auth, PostgREST and storage parts for one Supabase project.
using Supabase.Gotrue;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;

namespace Supabase;

public class Client
{
    private readonly SupabaseConnection _connection;

    /// <summary>
    /// A client for the project at supabaseUrl, sending supabaseKey (the anon key) with every
    /// request.
    /// </summary>
    public Client(string supabaseUrl, string supabaseKey, SupabaseOptions? options = null)
    {
        _connection = new SupabaseConnection(supabaseUrl, supabaseKey, options?.HttpHandler);
        Auth = new GotrueClient(_connection);
        Storage = new global::Supabase.Storage.StorageClient(_connection);
    }

    /// <summary>Sign-in, sign-up and the signed-in user (/auth/v1).</summary>
    public GotrueClient Auth { get; }

    /// <summary>Files in storage buckets (/storage/v1).</summary>
    public global::Supabase.Storage.StorageClient Storage { get; }

    /// <summary>
    /// Gets the client ready. No session is stored between runs by this stand-in and it opens no
    /// realtime socket, so there is nothing to load or connect: the client is ready at once.
    /// </summary>
    public Task<Client> InitializeAsync()
    {
        return Task.FromResult(this);
    }

    /// <summary>A query on the table named by T's [Table] attribute (/rest/v1/table).</summary>
    public Table<T> From<T>() where T : BaseModel, new()
    {
        return new Table<T>(_connection);
    }
}
