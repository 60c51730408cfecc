// Stands in for the Supabase C# client's SupabaseOptions (package "Supabase", not served by any registry).
namespace Supabase;

/// <summary>
/// Settings handed to <see cref="Client"/> when it is made.
/// </summary>
public sealed class SupabaseOptions
{
    /// <summary>
    /// Whether a realtime socket is opened at start. This stand-in has no realtime channel, so a
    /// caller asking for it gets none.
    /// </summary>
    public bool AutoConnectRealtime { get; set; }

    /// <summary>
    /// Whether the client refreshes its own session. This stand-in refreshes only when asked to
    /// (SetSession with a forced refresh); the program keeps its own refresh timer.
    /// </summary>
    public bool AutoRefreshToken { get; set; }

    /// <summary>
    /// The handler every request of this client goes through. Null means an ordinary HTTPS handler.
    /// </summary>
    public HttpMessageHandler? HttpHandler { get; set; }
}
