// Stands in for the Supabase C# client's PostgrestException (package "postgrest-csharp", not served
// by any registry): a PostgREST request the server refused.
namespace Supabase.Postgrest.Exceptions;

public sealed class PostgrestException : Exception
{
    /// <summary>The message is the HTTP status and the server's reply body, which names the error.</summary>
    internal PostgrestException(int statusCode, string body)
        : base($"{statusCode} {body}".Trim())
    {
    }
}
