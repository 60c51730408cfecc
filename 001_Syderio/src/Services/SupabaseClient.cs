/*
 * Manages the user's sign-in session against a Supabase GoTrue auth backend. It signs users in by
 * email or phone and signs them up. At launch it restores a session from a refresh token kept in
 * the local settings database, and it signs users out. Every path that obtains a session sets the
 * access token, refresh token and expiry fields, decodes identity claims from the JWT, persists
 * the refresh token, and arms a one-shot timer that refreshes ahead of expiry. Most auth calls go
 * straight to the GoTrue HTTP endpoints so that status codes such as 429 can be told apart. A
 * generation counter and a persisted signed-out marker stop a refresh that finishes after sign-out
 * from bringing the session back.
 */
using Syderio.Data;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Supabase;
using Supabase.Gotrue;
using Supabase.Postgrest;
using Syderio.Helpers;

namespace Syderio.Services
{
    /// <summary>
    /// Disposing stops the refresh timer and the refresh semaphore; the settings database passed to
    /// the constructor is not disposed here.
    /// </summary>
    public sealed class SupabaseClient : IDisposable, ISyderioTokenSource
    {
        public const string SupabaseUrl = "https://sync-backend.example";
        public const string SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY";
        /// <summary>
        /// Settings key holding the latest refresh token; an empty or whitespace value is treated
        /// by RestoreSessionDetailedAsync as no saved session.
        /// </summary>
        private const string RefreshTokenKey = "Supabase.RefreshToken";
        /// <summary>
        /// Settings key for the name typed at the last sign-in, read and written only through
        /// LastSignInName.
        /// </summary>
        private const string LastSignInNameKey = "SignIn.LastName";

        /// <summary>
        /// When set, every HttpClient built here and the SDK client share this handler. The
        /// HttpClients are created with disposeHandler false, so disposing one leaves the handler
        /// usable for later requests.
        /// </summary>
        internal HttpMessageHandler HttpHandlerOverride { get; set; }

        /// <summary>
        /// Bumped by SignOutAsync; DoHttpRefreshAsync reads it before its request and again after,
        /// and discards the new session if the value changed.
        /// </summary>
        private int _sessionGeneration;
        private readonly SyderioDatabase _db;
        private Supabase.Client _client;
        private string _accessToken;
        private string _refreshToken;
        /// <summary>
        /// DateTime.MinValue while no session exists; otherwise the UTC time the access token is
        /// expected to expire, computed from expires_in (or an assumed 3600 seconds) when the
        /// tokens were stored.
        /// </summary>
        private DateTime _accessTokenExpiresAtUtc = DateTime.MinValue;
        /// <summary>
        /// Identity claims decoded from the access token's JWT payload, used by CurrentUser and
        /// CurrentPhone when the SDK holds no user of its own.
        /// </summary>
        private Guid? _cachedUserId;
        private string _cachedUserEmail;
        private string _cachedUserPhone;
        /// <summary>
        /// One-shot timer for the proactive refresh; it is replaced or disposed only while holding
        /// _refreshLock.
        /// </summary>
        private System.Threading.Timer _refreshTimer;
        private readonly object _refreshLock = new();
        /// <summary>
        /// Serialises the refresh done by EnsureFreshTokenAsync; the timer callback and session
        /// restore call DoHttpRefreshAsync without taking it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _refreshSem = new(1, 1);

        public SupabaseClient(SyderioDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Throws until InitializeAsync has created the SDK client.
        /// </summary>
        public Supabase.Client Client =>
            _client ?? throw new InvalidOperationException("SupabaseClient not initialised");

        /// <summary>
        /// True whenever an access token is held, whether or not it has expired; expiry is handled
        /// by EnsureFreshTokenAsync and the refresh timer.
        /// </summary>
        public bool IsSignedIn => !string.IsNullOrEmpty(_accessToken);

        public Supabase.Gotrue.User CurrentUser
        {
            get
            {
                // The SDK's own user wins; the cached claims are the fallback for when the SDK has
                // none, for instance after a SetSession call that failed and was only logged.
                var sdk = _client?.Auth?.CurrentUser;
                if (sdk != null)
                {
                    return sdk;
                }
                if (_cachedUserId.HasValue)
                {
                    // Only Id and Email are filled; Email becomes an empty string when the token
                    // carried no email claim.
                    return new Supabase.Gotrue.User
                    {
                        Id = _cachedUserId.Value.ToString(),
                        Email = _cachedUserEmail ?? "",
                    };
                }
                return null;
            }
        }

        public string CurrentAccessToken => _accessToken;

        public string CurrentPhone
        {
            get
            {
                // A blank or whitespace-only phone claim is reported as null.
                if (!string.IsNullOrWhiteSpace(_cachedUserPhone))
                {
                    return _cachedUserPhone;
                }
                return null;
            }
        }

        /// <summary>
        /// Clears the in-memory session and stops the refresh timer; the SDK's session and the
        /// signed-out marker are left alone. Passing true also blanks the persisted refresh token
        /// so the next launch has nothing to restore.
        /// </summary>
        private void ClearLocalSession(bool clearStoredRefreshToken)
        {
            // Disposed under the same lock ArmRefreshTimer uses, so the two never swap the timer
            // field at the same time.
            lock (_refreshLock)
            {
                _refreshTimer?.Dispose();
                _refreshTimer = null;
            }
            _accessToken = null;
            _refreshToken = null;
            _cachedUserId = null;
            _cachedUserEmail = null;
            _cachedUserPhone = null;
            _accessTokenExpiresAtUtc = DateTime.MinValue;
            if (clearStoredRefreshToken)
            {
                _db.SetSetting(RefreshTokenKey, "");
            }
        }

        /// <summary>
        /// The caller owns the returned client. The bearer header is fixed when the client is
        /// built, so a client kept across a token refresh keeps sending the token it was created
        /// with.
        /// </summary>
        public HttpClient CreateAuthenticatedHttp()
        {
            HttpClient http = HttpHandlerOverride == null
                ? new HttpClient()
                : new HttpClient(HttpHandlerOverride, disposeHandler: false);
            http.BaseAddress = new Uri(SupabaseUrl);
            http.DefaultRequestHeaders.Add("apikey", SupabaseAnonKey);
            // Read once so the emptiness check and the header use the same token even if a refresh
            // replaces the field meanwhile.
            string tok = _accessToken;
            if (!string.IsNullOrEmpty(tok))
            {
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", tok);
            }
            return http;
        }

        /// <summary>
        /// Refreshes only when a refresh token exists and the access token is within 90 seconds of
        /// expiry. Errors are logged rather than thrown, and the refresh outcome is not inspected,
        /// so returning normally does not prove a new token arrived.
        /// </summary>
        public async System.Threading.Tasks.Task EnsureFreshTokenAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_refreshToken))
                {
                    return;
                }
                // Fast path without the semaphore: with an expiry at time T, calls before T minus
                // 90 seconds return at once.
                if (DateTime.UtcNow < _accessTokenExpiresAtUtc.AddSeconds(-90))
                {
                    return;
                }
                await _refreshSem.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Checked again after waiting: a caller that queued behind another refresh
                    // sees the new expiry and skips a second request.
                    if (DateTime.UtcNow < _accessTokenExpiresAtUtc.AddSeconds(-90))
                    {
                        return;
                    }
                    // Re-read inside the semaphore, since a sign-out may have cleared the field
                    // while this caller waited.
                    string rt = _refreshToken;
                    if (!string.IsNullOrEmpty(rt))
                    {
                        await DoHttpRefreshAsync(rt).ConfigureAwait(false);
                    }
                }
                finally
                {
                    _refreshSem.Release();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("EnsureFreshTokenAsync failed: " + ex.Message);
            }
        }

        public async System.Threading.Tasks.Task ForceRefreshTokenAsync()
        {
            // Snapshots taken before the expiry is zeroed, so that afterwards the code can tell
            // whether a new token arrived.
            string before = _accessToken;
            var prev = _accessTokenExpiresAtUtc;
            _accessTokenExpiresAtUtc = DateTime.MinValue;
            await EnsureFreshTokenAsync().ConfigureAwait(false);
            // When the access token is unchanged, the earlier expiry is put back, so a call that
            // yields no new token leaves the stored expiry as it was.
            if (string.Equals(before, _accessToken, StringComparison.Ordinal))
            {
                _accessTokenExpiresAtUtc = prev;
            }
        }

        public async System.Threading.Tasks.Task InitializeAsync()
        {
            // The SDK's own token refresh and realtime connection are turned off; refreshing is
            // done here through DoHttpRefreshAsync and the timer, and the SDK gets the same
            // handler override as the raw HTTP calls.
            var options = new SupabaseOptions
            {
                AutoConnectRealtime = false,
                AutoRefreshToken = false,
                HttpHandler = HttpHandlerOverride,
            };
            // SignInAsync, SignUpAsync and ChangePasswordAsync use this client directly, so
            // InitializeAsync must have run before them.
            _client = new Supabase.Client(SupabaseUrl, SupabaseAnonKey, options);
            await _client.InitializeAsync();
        }

        public async System.Threading.Tasks.Task<bool> RestoreSessionAsync()
        {
            // Collapses the detailed result: NoToken, Invalid and TransientFailure all give false.
            return await RestoreSessionDetailedAsync() == SessionRestoreResult.Restored;
        }

        /// <summary>
        /// How a single refresh call ended. Ok stored a new session. Invalid means the server
        /// rejected the token with 400, 401 or 403. Transient covers other non-success statuses and
        /// replies with empty tokens. SignedOut means a sign-out happened while the call was in
        /// flight.
        /// </summary>
        private enum RefreshOutcome
        {
            Ok,
            Invalid,
            Transient,
            SignedOut,
        }

        /// <summary>
        /// Result of a launch-time restore: only Invalid means the saved token was thrown away,
        /// while TransientFailure keeps it for a later attempt.
        /// </summary>
        public enum SessionRestoreResult
        {
            Restored,
            NoToken,
            Invalid,
            TransientFailure,
        }

        /// <summary>
        /// Tries the saved refresh token up to three times, waiting 0, 5 and 15 seconds before the
        /// attempts. A run that stays transient therefore takes at least 20 seconds plus the
        /// request times.
        /// </summary>
        public async System.Threading.Tasks.Task<SessionRestoreResult> RestoreSessionDetailedAsync()
        {
            // After a deliberate sign-out nothing is restored, and any refresh token still stored
            // is blanked.
            if (WasSignedOutByUser)
            {
                if (!string.IsNullOrWhiteSpace(_db.GetSetting(RefreshTokenKey)))
                {
                    _db.SetSetting(RefreshTokenKey, "");
                }
                return SessionRestoreResult.NoToken;
            }
            string saved = _db.GetSetting(RefreshTokenKey);
            if (string.IsNullOrWhiteSpace(saved))
            {
                return SessionRestoreResult.NoToken;
            }
            int[] delaysMs = new int[] { 0, 5000, 15000 };
            foreach (int d in delaysMs)
            {
                if (d > 0)
                {
                    await System.Threading.Tasks.Task.Delay(d);
                }
                try
                {
                    // The same saved value is sent on every attempt; the stored token only changes
                    // inside DoHttpRefreshAsync when a call succeeds.
                    RefreshOutcome outcome = await DoHttpRefreshAsync(saved);
                    switch (outcome)
                    {
                        case RefreshOutcome.Ok:
                            return SessionRestoreResult.Restored;
                        case RefreshOutcome.Invalid:
                            // A rejected token is removed from settings, so later launches report
                            // NoToken instead of retrying it.
                            ClearLocalSession(clearStoredRefreshToken: true);
                            return SessionRestoreResult.Invalid;
                        case RefreshOutcome.SignedOut:
                            // A sign-out raced this restore, so it is reported as having no
                            // session.
                            return SessionRestoreResult.NoToken;
                        default:
                            // Transient: 429 rate-limit / timeout / 5xx. Retry
                            // after a longer backoff.
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // No internet (or the call timed out): keep the saved
                    // token so the next launch - with internet back - signs
                    // the user straight in.
                    Logger.Warn("Supabase session restore: network unavailable ("
                        + ex.Message + ") — keeping saved session for next attempt.");
                    // A thrown exception stops retrying at once, unlike a transient HTTP status,
                    // which goes on to the next delay; the stored token is left in place.
                    ClearLocalSession(clearStoredRefreshToken: false);
                    return SessionRestoreResult.TransientFailure;
                }
            }
            // All retries exhausted on a transient condition - keep
            // the saved token for next launch.
            Logger.Warn("Supabase session restore: still rate-limited/unavailable "
                + "after retries — keeping saved session.");
            // Clears in-memory state only; the stored token stays for the next launch.
            ClearLocalSession(clearStoredRefreshToken: false);
            return SessionRestoreResult.TransientFailure;
        }

        /// <summary>Anonymous HTTPS client for the auth endpoints, sharing the
        /// injected handler when one was set.</summary>
        private HttpClient NewAuthHttp(TimeSpan timeout)
        {
            HttpClient http = HttpHandlerOverride == null
                ? new HttpClient()
                : new HttpClient(HttpHandlerOverride, disposeHandler: false);
            // Each auth call picks its own timeout: 100 seconds for refresh, 60 for phone sign-in
            // and password reset, 30 for the reset email and 8 for server sign-out.
            http.Timeout = timeout;
            http.DefaultRequestHeaders.Add("apikey", SupabaseAnonKey);
            return http;
        }

        /// <summary>HTTP-level refresh so we can distinguish 429/transient and
        /// network failures (which the SDK swallows). Stores refresh_token,
        /// arms the proactive timer.</summary>
        private async System.Threading.Tasks.Task<RefreshOutcome> DoHttpRefreshAsync(string refreshToken)
        {
            // If a sign-out happens while this request is in flight, the new session
            // must be discarded so the signed-out computer remains signed out.
            int generation = System.Threading.Volatile.Read(ref _sessionGeneration);
            using (HttpClient http = NewAuthHttp(TimeSpan.FromSeconds(100)))
            {
                // Body is a JSON object with a single refresh_token field, serialised so the token
                // is JSON-escaped.
                string body = JsonSerializer.Serialize(new { refresh_token = refreshToken });
                using (var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"))
                using (var resp = await http.PostAsync("https://sync-backend.example/auth/v1/token?grant_type=refresh_token", content))
                {
                    // Example: a revoked token answered with 401 yields Invalid, while 429 or 503
                    // yields Transient and leaves the current session fields untouched.
                    if (!resp.IsSuccessStatusCode)
                    {
                        int code = (int)resp.StatusCode;
                        Logger.Warn($"Supabase refresh rejected ({code}).");
                        return (code == 400 || code == 401 || code == 403)
                            ? RefreshOutcome.Invalid
                            : RefreshOutcome.Transient;
                    }
                    string raw = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(raw);
                    JsonElement root = doc.RootElement;
                    string access = root.TryGetProperty("access_token", out var a) ? (a.GetString() ?? "") : "";
                    string newRefresh = root.TryGetProperty("refresh_token", out var r) ? (r.GetString() ?? "") : "";
                    // Defaults to 3600 seconds when the reply has no expires_in; a value that is
                    // not a 32-bit integer throws, and the exception reaches the caller.
                    int expiresInSec = root.TryGetProperty("expires_in", out var ex) ? ex.GetInt32() : 3600;
                    // Both tokens are required; storing a partial reply would leave either no
                    // bearer token or nothing to refresh with.
                    if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(newRefresh))
                    {
                        Logger.Warn("Supabase refresh returned empty tokens.");
                        return RefreshOutcome.Transient;
                    }
                    // Second half of the generation check: if SignOutAsync ran during the await,
                    // or the marker is set, nothing below is stored and the signed-out state
                    // holds.
                    if (System.Threading.Volatile.Read(ref _sessionGeneration) != generation || WasSignedOutByUser)
                    {
                        Logger.Info("Supabase refresh finished after sign-out; the new session was discarded.");
                        return RefreshOutcome.SignedOut;
                    }
                    _accessToken = access;
                    _refreshToken = newRefresh;
                    _accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresInSec);
                    CacheIdentityFromJwt(access);
                    // The stored refresh token is overwritten with the one from this reply, which
                    // is what the next launch will send.
                    _db.SetSetting(RefreshTokenKey, newRefresh);
                    try
                    {
                        // Also align the SDK's internal Auth session so its
                        // PostgREST/Storage calls carry the new JWT.
                        await _client.Auth.SetSession(access, newRefresh, false);
                    }
                    catch (Exception sdkEx)
                    {
                        Logger.Warn("SDK SetSession ignored (self-managed fallback active): " + sdkEx.Message);
                    }
                    // Example: an expires_in of 3600 arms the timer for 3300 seconds.
                    ArmRefreshTimer(expiresInSec);
                    return RefreshOutcome.Ok;
                }
            }
        }

        private void ArmRefreshTimer(int expiresInSeconds)
        {
            // Refresh a few minutes ahead of expiry, never sooner than 30s;
            // a failed refresh re-arms the timer for a retry.
            int dueInSec = Math.Max(30, expiresInSeconds - 300);
            lock (_refreshLock)
            {
                _refreshTimer?.Dispose();
                // The callback is an async lambda run from a timer thread; exceptions from the
                // refresh are caught and logged inside it.
                _refreshTimer = new System.Threading.Timer(async _ =>
                {
                    bool refreshed = false;
                    try
                    {
                        // Read once so the later comparison can tell whether another refresh
                        // replaced the token meanwhile.
                        string rt = _refreshToken;
                        if (!string.IsNullOrEmpty(rt))
                        {
                            RefreshOutcome o = await DoHttpRefreshAsync(rt);
                            refreshed = o == RefreshOutcome.Ok;
                            // A rejected refresh token ends the session, unless another refresh
                            // has already replaced it in the meantime.
                            if (o == RefreshOutcome.Invalid
                                && string.Equals(rt, _refreshToken, StringComparison.Ordinal))
                            {
                                ClearLocalSession(clearStoredRefreshToken: true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Proactive refresh threw: " + ex.Message);
                    }
                    // No retry once the session is gone: an Invalid result clears the token above,
                    // and a sign-out clears it and sets the marker.
                    if (!refreshed && !string.IsNullOrEmpty(_refreshToken) && !WasSignedOutByUser)
                    {
                        Logger.Warn("Proactive token refresh failed; retrying in 60s.");
                        // 360 minus the 300-second lead gives 60 seconds.
                        ArmRefreshTimer(360); // → fires ~in 60s
                    }
                }, null,
                   TimeSpan.FromSeconds(dueInSec),
                   System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Reads claims from the payload, the second dot-separated JWT segment, and overwrites only
        /// the cached claims that are present, so a claim missing from a new token keeps its
        /// earlier value. Decode errors are logged, not thrown.
        /// </summary>
        private void CacheIdentityFromJwt(string accessToken)
        {
            try
            {
                string[] parts = accessToken.Split('.');
                if (parts.Length < 2)
                {
                    return;
                }
                string payload = parts[1];
                // Base64url to standard Base64: '-' and '_' become '+' and '/'.
                payload = payload.Replace('-', '+').Replace('_', '/');
                // Padding is restored from the length: a 22-character payload (22 mod 4 = 2) gets
                // two '=' and a 23-character one gets one. A remainder of 1 is not valid Base64
                // and ends in the logged failure below.
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }
                byte[] jsonBytes = Convert.FromBase64String(payload);
                using var doc = JsonDocument.Parse(jsonBytes);
                JsonElement root = doc.RootElement;
                // The sub claim counts only when it parses as a Guid; otherwise the earlier cached
                // id stays.
                if (root.TryGetProperty("sub", out var sub) &&
                    Guid.TryParse(sub.GetString(), out var uid))
                {
                    _cachedUserId = uid;
                }
                if (root.TryGetProperty("email", out var email))
                {
                    // A non-string email claim makes GetString throw; this is caught below, and
                    // the phone claim is then left unread.
                    _cachedUserEmail = email.GetString();
                }
                // Phone is taken only when it is a JSON string, so a null phone claim is skipped
                // rather than throwing.
                if (root.TryGetProperty("phone", out var phone) &&
                    phone.ValueKind == JsonValueKind.String)
                {
                    _cachedUserPhone = phone.GetString();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("JWT identity decode failed: " + ex.Message);
            }
        }

        public async System.Threading.Tasks.Task<(bool success, string errorMessage)>
            SignInAsync(string email, string password)
        {
            try
            {
                // Needs InitializeAsync to have created _client; the SDK manages this session, and
                // the fields below mirror it for the HTTP paths.
                Supabase.Gotrue.Session session = await _client.Auth.SignIn(email, password);

                if (session == null || string.IsNullOrEmpty(session.AccessToken))
                {
                    // A failed attempt also blanks the stored refresh token, ending any session
                    // saved earlier.
                    ClearLocalSession(clearStoredRefreshToken: true);
                    return (false, "Sign-in failed — no session returned.");
                }

                _accessToken = session.AccessToken;
                _refreshToken = session.RefreshToken;
                // The SDK session's own expiry is not read here; one hour is assumed, and the
                // timer below then refreshes after 3300 seconds.
                _accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(3600);
                CacheIdentityFromJwt(session.AccessToken);

                if (!string.IsNullOrEmpty(session.RefreshToken))
                {
                    _db.SetSetting(RefreshTokenKey, session.RefreshToken);
                }
                MarkSignedIn();

                ArmRefreshTimer(3600);

                return (true, null);
            }
            catch (Exception ex)
            {
                ClearLocalSession(clearStoredRefreshToken: true);
                string msg = ex.Message ?? "";
                // Rate limiting is recognised only from the exception text, by "429" or "rate
                // limit" in any case.
                if (msg.Contains("429") ||
                    msg.Contains("rate limit", StringComparison.OrdinalIgnoreCase))
                {
                    return (false,
                        "Too many sign-in attempts from your office in a short time — this is a "
                      + "temporary block, NOT a wrong password. Wait 5 minutes and try again.");
                }
                return (false, msg);
            }
        }

        public async System.Threading.Tasks.Task<(bool success, string errorMessage)>
            SignInWithPhoneAsync(string e164Phone, string password)
        {
            try
            {
                using var http = NewAuthHttp(TimeSpan.FromSeconds(60));
                string body = BuildPhonePasswordGrantBody(e164Phone, password);
                using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync("https://sync-backend.example/auth/v1/token?grant_type=password", content);
                // The body is read before the status check so a failure can be described with the
                // server's own error fields.
                string raw = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    // Any rejected attempt ends the local session, saved token included.
                    ClearLocalSession(clearStoredRefreshToken: true);
                    int code = (int)resp.StatusCode;
                    if (code == 429)
                    {
                        return (false, "Too many sign-in attempts in a short time. "
                            + "This is a temporary block, NOT a wrong password. Wait 5 minutes and try again.");
                    }
                    // Surface the SERVER'S OWN words. "Invalid login credentials"
                    // and "Phone logins are disabled" demand very different fixes.
                    return (false, (code + " " + DescribeAuthError(raw)).Trim());
                }
                using var doc = JsonDocument.Parse(raw);
                JsonElement root = doc.RootElement;
                string access = root.TryGetProperty("access_token", out var a) ? (a.GetString() ?? "") : "";
                string refresh = root.TryGetProperty("refresh_token", out var r) ? (r.GetString() ?? "") : "";
                // Falls back to 3600 seconds when expires_in is missing or is not a 32-bit
                // integer.
                int expiresInSec = root.TryGetProperty("expires_in", out var ex)
                    && ex.TryGetInt32(out int secs) ? secs : 3600;
                if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
                {
                    ClearLocalSession(clearStoredRefreshToken: true);
                    return (false, "Sign-in failed, no session returned.");
                }
                _accessToken = access;
                _refreshToken = refresh;
                _accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresInSec);
                CacheIdentityFromJwt(access);
                _db.SetSetting(RefreshTokenKey, refresh);
                // Clears the signed-out marker so later launches may restore this session again.
                MarkSignedIn();
                try
                {
                    await _client.Auth.SetSession(access, refresh, false);
                }
                catch (Exception sdkEx)
                {
                    Logger.Warn("SDK SetSession ignored after phone sign-in (self-managed fallback active): " + sdkEx.Message);
                }
                ArmRefreshTimer(expiresInSec);
                return (true, null);
            }
            catch (Exception ex)
            {
                ClearLocalSession(clearStoredRefreshToken: true);
                return (false, ex.Message);
            }
        }

        /// <summary>Builds the JSON body for the phone + password grant.</summary>
        internal static string BuildPhonePasswordGrantBody(string e164Phone, string password)
        {
            // The anonymous type's property names become the JSON keys, giving an object with
            // phone and password fields.
            return JsonSerializer.Serialize(new { phone = e164Phone, password });
        }

        /// <summary>GoTrue's own error code and message for an auth failure, as
        /// one readable string. Empty when the body is absent or not JSON.</summary>
        internal static string DescribeAuthError(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    return "";
                }
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // Local helper: a field counts only when it is present and is a JSON string;
                // anything else reads as empty.
                string Field(string name)
                {
                    return root.TryGetProperty(name, out var v)
                        && v.ValueKind == JsonValueKind.String
                        ? (v.GetString() ?? "") : "";
                }
                // The code falls back from error_code to error, and the message from msg to
                // error_description to message.
                string code = Field("error_code");
                if (code.Length == 0)
                {
                    code = Field("error");
                }
                string msg = Field("msg");
                if (msg.Length == 0)
                {
                    msg = Field("error_description");
                }
                if (msg.Length == 0)
                {
                    msg = Field("message");
                }
                // Trim drops the joining space when one part is empty. Example: an error_code of
                // invalid_credentials with msg "Invalid login credentials" gives
                // "invalid_credentials Invalid login credentials", and a caller prefixing status
                // 400 shows "400 invalid_credentials Invalid login credentials".
                return (code + " " + msg).Trim();
            }
            catch (JsonException)
            {
                // A body that is not JSON, such as an HTML error page, describes as empty, so
                // callers show only the status code.
                return "";
            }
        }

        /// <summary>
        /// Returns success with needsEmailConfirmation true when the SDK creates the account but
        /// hands back no session; only a session with an access token signs the user in here,
        /// mirrored into the fields the same way as SignInAsync.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool success, bool needsEmailConfirmation,
                                                   string errorMessage)>
            SignUpAsync(string email, string password)
        {
            try
            {
                Supabase.Gotrue.Session session = await _client.Auth.SignUp(email, password);

                if (session != null && !string.IsNullOrEmpty(session.AccessToken))
                {
                    _accessToken = session.AccessToken;
                    _refreshToken = session.RefreshToken;
                    _accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(3600);
                    CacheIdentityFromJwt(session.AccessToken);
                    if (!string.IsNullOrEmpty(session.RefreshToken))
                    {
                        _db.SetSetting(RefreshTokenKey, session.RefreshToken);
                    }
                    MarkSignedIn();
                    ArmRefreshTimer(3600);
                    return (true, false, null);
                }

                return (true, true, null);
            }
            catch (Exception ex)
            {
                // Unlike sign-in, a failed sign-up leaves any existing local session and stored
                // token untouched.
                return (false, false, ex.Message);
            }
        }

        // ---- Sign-in remembrance ------------------------------------------
        // A user who pressed Sign Out meant it: arriving at the sign-in
        // window they should have to type their details and press Connect, not
        // be signed straight back in. So once someone has deliberately left,
        // only an explicit sign-in clears the marker; launching the app
        // re-uses the saved refresh token otherwise.
        public bool WasSignedOutByUser
        {
            // Only the text "true", in any case, counts as signed out; any error reading the
            // setting counts as not signed out.
            get
            {
                try
                {
                    return string.Equals(_db.GetSetting(SignedOutByUserKey), "true",
                        StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>The name, phone number or email typed at the last sign-in,
        /// offered again the next time so it need not be retyped.</summary>
        public string LastSignInName
        {
            get
            {
                try { return _db.GetSetting(LastSignInNameKey); }
                catch { return null; }
            }
            set
            {
                // Stored trimmed, with null stored as an empty string; write errors are ignored.
                try { _db.SetSetting(LastSignInNameKey, value?.Trim() ?? ""); }
                catch { }
            }
        }

        /// <summary>
        /// Called by each explicit sign-in path and by the completed password reset; the proactive
        /// refresh does not touch the marker.
        /// </summary>
        private void MarkSignedIn()
        {
            try { _db.SetSetting(SignedOutByUserKey, ""); }
            catch (Exception ex)
            {
                Logger.Warn("Could not clear the signed-out marker: " + ex.Message);
            }
        }

        /// <summary>
        /// Signs out locally first and tells the server afterwards, so the local outcome never
        /// waits on the server's answer.
        /// </summary>
        public async System.Threading.Tasks.Task SignOutAsync()
        {
            // Invalidate work that may complete after the local sign-out.
            System.Threading.Interlocked.Increment(ref _sessionGeneration);
            // Captured before ClearLocalSession nulls the field, for the server logout call.
            string tokenForServer = _accessToken;
            ClearLocalSession(clearStoredRefreshToken: true);
            // With the marker set, RestoreSessionDetailedAsync returns NoToken and blanks any
            // stored token on later launches until an explicit sign-in clears it.
            try { _db.SetSetting(SignedOutByUserKey, "true"); }
            catch (Exception ex)
            {
                Logger.Warn("Could not store the signed-out marker: " + ex.Message);
            }

            // Tell the server too. Scope "local" ends only this session, so
            // the user's other computers stay signed in; the server call never
            // blocks sign-out.
            if (!string.IsNullOrEmpty(tokenForServer))
            {
                try
                {
                    // An eight-second timeout bounds how long the server call can hold up the end
                    // of sign-out.
                    using var http = NewAuthHttp(TimeSpan.FromSeconds(8));
                    using var req = new HttpRequestMessage(HttpMethod.Post,
                        "https://sync-backend.example/auth/v1/logout?scope=local");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenForServer);
                    using var resp = await http.SendAsync(req);
                    if (!resp.IsSuccessStatusCode)
                    {
                        Logger.Info($"Server sign-out answered {(int)resp.StatusCode}; "
                            + "this computer is signed out anyway.");
                    }
                }
                catch (Exception ex)
                {
                    // No connection, a slow server or a stale token must never
                    // leave the user signed in: the local part above has
                    // already happened and is what actually reaches them.
                    Logger.Info("Server sign-out not reached; this computer is signed out anyway: "
                        + ex.Message);
                }
            }

            Logger.Info("Signed out of Syderio on this computer.");
        }

        // Where the reset email hands its link to, when no page catches it.
        internal const string PasswordResetLandingUrl = "https://reset-landing.example/";

        /// <summary>
        /// Settings key for the deliberate sign-out marker: "true" after SignOutAsync, empty after
        /// any explicit sign-in.
        /// </summary>
        internal const string SignedOutByUserKey = "Supabase.SignedOutByUser";

        /// <summary>
        /// Emails a "Reset Your Password" link pointed at
        /// <see cref="PasswordResetLandingUrl"/>.
        ///
        /// Sent through the GoTrue endpoint rather than the SDK's recover method
        /// so the link's redirect target can be given with the request.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool success, string errorMessage)>
            RequestPasswordResetAsync(string email)
        {
            try
            {
                using var http = NewAuthHttp(TimeSpan.FromSeconds(30));
                // A null email throws here and comes back as the exception message; surrounding
                // spaces are trimmed before sending.
                string body = System.Text.Json.JsonSerializer.Serialize(new { email = email.Trim() });
                using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                // The landing address is escaped so that its ':' and '/' characters travel as one
                // query value.
                string url = "https://sync-backend.example/auth/v1/recover?redirect_to="
                    + System.Uri.EscapeDataString(PasswordResetLandingUrl);
                using var resp = await http.PostAsync(url, content);
                if (resp.IsSuccessStatusCode)
                {
                    return (true, null);
                }
                int code = (int)resp.StatusCode;
                if (code == 429)
                {
                    return (false, "Too many reset emails were asked for in a short time. Wait a few minutes and try again.");
                }
                // The server's own words, because "could not reset" tells the
                // user nothing they can act on.
                string raw = await resp.Content.ReadAsStringAsync();
                return (false, (code + " " + DescribeAuthError(raw)).Trim());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Signs in with the link or code from the email and then sets the new
        /// password, through two calls:
        ///
        ///   POST /auth/v1/verify  {type:"recovery", token, email}
        ///   PUT  /auth/v1/user    {password}   (bearer: the access token)
        ///
        /// The recovery token cannot set a password by itself; it only proves
        /// the email arrived. Doing it over HTTP means the user needs no old password.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool success, string errorMessage)>
            CompletePasswordResetAsync(string email, string linkOrCode, string newPassword)
        {
            // Parses the pasted text; null means nothing usable was found, and the user is asked
            // again without any request being sent.
            ResetProof? proof = PasswordResetProof.Read(linkOrCode);
            if (proof == null)
            {
                return (false, "Paste the reset link from the email, the address it opened, or the code in it.");
            }
            try
            {
                using var http = NewAuthHttp(TimeSpan.FromSeconds(60));
                HttpResponseMessage vResp;
                if (proof.Value.Kind == ResetProofKind.Session)
                {
                    // The email's own link already carried a live session. It is
                    // traded for the usual refresh token and the ORDINARY path
                    // is then taken, so the user still ends up really signed in.
                    using var rBody = new StringContent(
                        System.Text.Json.JsonSerializer.Serialize(new { refresh_token = proof.Value.Refresh }),
                        System.Text.Encoding.UTF8, "application/json");
                    vResp = await http.PostAsync(
                        "https://sync-backend.example/auth/v1/token?grant_type=refresh_token",
                        rBody);
                }
                else
                {
                    // A link yields a token_hash verify body, while a typed code is sent together
                    // with the trimmed email it was mailed to.
                    object vPayload = !proof.Value.IsCode
                        ? (object)new { type = "recovery", token_hash = proof.Value.Value }
                        : (object)new { type = "recovery", email = email.Trim(), token = proof.Value.Value };
                    using var vBody = new StringContent(
                        System.Text.Json.JsonSerializer.Serialize(vPayload), System.Text.Encoding.UTF8, "application/json");
                    vResp = await http.PostAsync("https://sync-backend.example/auth/v1/verify", vBody);
                }
                // The refresh and verify replies are parsed alike, for access_token, refresh_token
                // and expires_in.
                using (vResp)
                {
                    string raw = await vResp.Content.ReadAsStringAsync();
                    if (!vResp.IsSuccessStatusCode)
                    {
                        return (false, "The reset link or code was not accepted. It may have been used or be too old; ask for a new one. "
                            + $"({(int)vResp.StatusCode} {DescribeAuthError(raw)})".Replace("( ", "(").Trim());
                    }
                    using var doc = System.Text.Json.JsonDocument.Parse(raw);
                    var root = doc.RootElement;
                    string accessToken = root.TryGetProperty("access_token", out var at) ? (at.GetString() ?? "") : "";
                    string refreshToken = root.TryGetProperty("refresh_token", out var rt) ? (rt.GetString() ?? "") : "";
                    int expiresInSec = root.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out int s) ? s : 3600;
                    if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
                    {
                        return (false, "The reset was accepted but no session came back. Ask for a new reset email.");
                    }

                    // The new password is set with the freshly obtained access token as bearer.
                    // The session fields are committed only after this succeeds, so a refused
                    // password leaves the earlier local session as it was.
                    using var pBody = new StringContent(
                        System.Text.Json.JsonSerializer.Serialize(new { password = newPassword }),
                        System.Text.Encoding.UTF8, "application/json");
                    using var pReq = new HttpRequestMessage(HttpMethod.Put,
                        "https://sync-backend.example/auth/v1/user") { Content = pBody };
                    pReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    using var pResp = await http.SendAsync(pReq);
                    if (!pResp.IsSuccessStatusCode)
                    {
                        string pRaw = await pResp.Content.ReadAsStringAsync();
                        return (false, $"The new password was not accepted: {(int)pResp.StatusCode} {DescribeAuthError(pRaw)}".Trim());
                    }

                    _accessToken = accessToken;
                    _refreshToken = refreshToken;
                    _accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresInSec);
                    CacheIdentityFromJwt(accessToken);
                    _db.SetSetting(RefreshTokenKey, refreshToken);
                    MarkSignedIn();
                    try
                    {
                        // This path checks _client, so it also completes before InitializeAsync;
                        // the SDK's session is then simply not set.
                        if (_client != null)
                        {
                            await _client.Auth.SetSession(accessToken, refreshToken, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("SDK SetSession ignored after password reset: " + ex.Message);
                    }
                    ArmRefreshTimer(expiresInSec);
                    return (true, null);
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Goes through the SDK, so it acts on the session the SDK holds; the HTTP paths keep that
        /// aligned with SetSession, and a failure of that alignment was only logged.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool success, string errorMessage)>
            ChangePasswordAsync(string newPassword)
        {
            try
            {
                var attrs = new Supabase.Gotrue.UserAttributes
                {
                    Password = newPassword,
                };
                await _client.Auth.Update(attrs);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Stops the refresh timer under its lock and disposes the semaphore; the settings database
        /// and any handler override are not disposed.
        /// </summary>
        public void Dispose()
        {
            lock (_refreshLock)
            {
                _refreshTimer?.Dispose();
                _refreshTimer = null;
            }
            _refreshSem.Dispose();
        }
    }
}
