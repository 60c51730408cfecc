using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Syderio.Services
{
    /// <summary>How a failed call should TELL a person. The AI surface needs to tell
    /// someone their allowance has gone — and to say it is resetting, never that they
    /// are punished — so it has to tell that case apart from any other failure.</summary>
    public enum SyderioApiErrorKind
    {
        /// <summary>No session, or the token was refused twice. Sign in.</summary>
        NotSignedIn,

        /// <summary>The server rejected the payload as too large (HTTP 413). Not transient, not a limit.</summary>
        TooLarge,

        /// <summary>HTTP 429 — the allowance is spent and resets.</summary>
        LimitReached,

        /// <summary>The service could not be reached or failed. Transient.</summary>
        ServiceFailed,

        /// <summary>The server rejected the request as malformed (HTTP 400).</summary>
        BadRequest,

        /// <summary>The caller may not do this — eg the AI switch is off — and retrying does not help.</summary>
        NotAllowed,
    }

    /// <summary>Supplies the access token the API client sends.</summary>
    public interface ISyderioTokenSource
    {
        /// <summary>
        /// The token is read on every call, so a refresh takes effect on the next request.
        /// </summary>
        string CurrentAccessToken { get; }
        Task EnsureFreshTokenAsync();
        /// <summary>
        /// Refreshes even when the token still looks valid, for example after the server refuses
        /// it.
        /// </summary>
        Task ForceRefreshTokenAsync();
    }
}
