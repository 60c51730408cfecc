// Stands in for the Supabase C# client's Gotrue auth client (package "gotrue-csharp", not served by
// any registry): sign-in, sign-up, session and account changes against /auth/v1.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Gotrue.Exceptions;

namespace Supabase.Gotrue;

public class GotrueClient
{
    private readonly SupabaseConnection _connection;

    internal GotrueClient(SupabaseConnection connection)
    {
        _connection = connection;
    }

    /// <summary>The signed-in user, or null before a sign-in.</summary>
    public User? CurrentUser { get; private set; }

    /// <summary>
    /// Signs in with email and password (POST /auth/v1/token?grant_type=password). A refusal throws
    /// GotrueException.
    /// </summary>
    public async Task<Session?> SignIn(string email, string password)
    {
        JObject reply = await PostAsync("/auth/v1/token?grant_type=password", new JObject
        {
            ["email"] = email,
            ["password"] = password,
        }).ConfigureAwait(false);
        return Adopt(reply);
    }

    /// <summary>
    /// Creates an account (POST /auth/v1/signup). When the project asks new accounts to confirm
    /// their email, the server sends back only the user and this returns null.
    /// </summary>
    public async Task<Session?> SignUp(string email, string password)
    {
        JObject reply = await PostAsync("/auth/v1/signup", new JObject
        {
            ["email"] = email,
            ["password"] = password,
        }).ConfigureAwait(false);
        return Adopt(reply);
    }

    /// <summary>
    /// Takes up a token pair got elsewhere. The user is read from GET /auth/v1/user with the access
    /// token; with forceAccessTokenRefresh the pair is first traded for a new one.
    /// </summary>
    public async Task<Session> SetSession(string accessToken, string refreshToken, bool forceAccessTokenRefresh)
    {
        if (forceAccessTokenRefresh)
        {
            JObject refreshed = await PostAsync("/auth/v1/token?grant_type=refresh_token",
                new JObject { ["refresh_token"] = refreshToken }).ConfigureAwait(false);
            return Adopt(refreshed) ?? throw new InvalidOperationException("The refresh gave back no session.");
        }
        var reply = await _connection.SendAsync(HttpMethod.Get, "/auth/v1/user", null, bearer: accessToken).ConfigureAwait(false);
        if (reply.Status < 200 || reply.Status > 299)
        {
            throw GotrueException.FromReply(reply.Status, reply.Body);
        }
        _connection.AccessToken = accessToken;
        CurrentUser = SupabaseConnection.ParseJson(reply.Body).ToObject<User>();
        return new Session { AccessToken = accessToken, RefreshToken = refreshToken };
    }

    /// <summary>Changes the signed-in account (PUT /auth/v1/user) and returns it as it now stands.</summary>
    public async Task<User?> Update(UserAttributes attributes)
    {
        if (string.IsNullOrEmpty(_connection.AccessToken))
        {
            throw new InvalidOperationException("No user is signed in.");
        }
        var body = new JObject();
        if (attributes.Password != null)
        {
            body["password"] = attributes.Password;
        }
        var reply = await _connection.SendAsync(HttpMethod.Put, "/auth/v1/user", Json(body)).ConfigureAwait(false);
        if (reply.Status < 200 || reply.Status > 299)
        {
            throw GotrueException.FromReply(reply.Status, reply.Body);
        }
        CurrentUser = SupabaseConnection.ParseJson(reply.Body).ToObject<User>();
        return CurrentUser;
    }

    private async Task<JObject> PostAsync(string pathAndQuery, JObject body)
    {
        var reply = await _connection.SendAsync(HttpMethod.Post, pathAndQuery, Json(body), asUser: false).ConfigureAwait(false);
        if (reply.Status < 200 || reply.Status > 299)
        {
            throw GotrueException.FromReply(reply.Status, reply.Body);
        }
        return (JObject)SupabaseConnection.ParseJson(reply.Body);
    }

    /// <summary>
    /// Makes a token reply the current session and its user the current user. A reply without an
    /// access token (an account waiting for email confirmation) gives no session.
    /// </summary>
    private Session? Adopt(JObject reply)
    {
        string? access = reply.Value<string>("access_token");
        if (string.IsNullOrEmpty(access))
        {
            return null;
        }
        _connection.AccessToken = access;
        CurrentUser = reply["user"]?.ToObject<User>();
        return new Session { AccessToken = access, RefreshToken = reply.Value<string>("refresh_token") };
    }

    private static HttpContent Json(JObject body) =>
        new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
}
