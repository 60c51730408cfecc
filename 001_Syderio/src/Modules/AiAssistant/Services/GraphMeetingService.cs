/*
 * Signs a user in to Microsoft 365 with the OAuth device-code flow and then creates calendar
 * events through Microsoft Graph. BeginDeviceLoginAsync gets a code for the user to enter.
 * CompleteDeviceLoginAsync polls until sign-in finishes and stores the refresh token in the
 * database settings. CreateEventAsync then calls GetAccessTokenAsync, which trades that token for
 * an access token and may replace the stored one. All state lives in the settings table, and each
 * request builds its own HttpClient. Failures come back as result values rather than exceptions,
 * except cancellation while polling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services
{

    public sealed class GraphMeetingService
    {
        /// <summary>
        /// Settings keys read and written through the database; the refresh-token key is what makes
        /// the service count as connected.
        /// </summary>
        private const string ClientIdKey = "M365.ClientId";
        private const string TenantKey = "M365.Tenant";
        private const string RefreshKey = "M365.RefreshToken";
        private const string DefaultClientId = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// offline_access is what makes the token endpoint issue a refresh token, which the rest of
        /// the class depends on.
        /// </summary>
        private const string Scopes = "offline_access Calendars.ReadWrite";

        private readonly SyderioDatabase _db;
        public GraphMeetingService(SyderioDatabase db) { _db = db; }

        /// <summary>
        /// Trims the stored value and falls back to the default when the setting is missing or
        /// blank.
        /// </summary>
        public string ClientId => ((_db.GetSetting(ClientIdKey) ?? "").Trim() is { Length: > 0 } c) ? c : DefaultClientId;
        /// <summary>
        /// Used as a path segment in every login URL, so a blank or missing setting falls back to
        /// the "organizations" endpoint.
        /// </summary>
        public string Tenant   => ((_db.GetSetting(TenantKey)   ?? "").Trim() is { Length: > 0 } t) ? t : "organizations";
        private string RefreshToken => _db.GetSetting(RefreshKey) ?? "";

        public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);
        /// <summary>
        /// Connected means a non-blank refresh token is stored; Disconnect and an invalid_grant
        /// refresh both clear it.
        /// </summary>
        public bool IsConnected  => IsConfigured && !string.IsNullOrWhiteSpace(RefreshToken);

        /// <summary>
        /// A null tenant leaves the stored tenant unchanged, while an empty one stores "" so Tenant
        /// falls back to its default; a null client ID is stored as "" for the same reason.
        /// </summary>
        public void SaveClientId(string clientId, string? tenant = null)
        {
            _db.SetSetting(ClientIdKey, (clientId ?? "").Trim());
            if (tenant != null) _db.SetSetting(TenantKey, tenant.Trim());
        }
        public void Disconnect() => _db.SetSetting(RefreshKey, "");

        /// <summary>
        /// Each call gets a new client with a 60-second timeout, and callers dispose it through
        /// using.
        /// </summary>
        private static HttpClient Http() => new() { Timeout = TimeSpan.FromSeconds(60) };

        // ── step 1 of sign-in ───────────────────────────────────────────────
        public sealed record DeviceCode(string UserCode, string VerificationUri, string Message, string DeviceCodeValue, int Interval, int ExpiresIn);

        /// <summary>
        /// user_code and device_code are required, so GetProperty throws if either is absent and
        /// the catch turns that into an error. The other fields get defaults: the standard
        /// verification URL, a 5-second interval and a 900-second expiry.
        /// </summary>
        public async Task<(DeviceCode? code, string? error)> BeginDeviceLoginAsync()
        {
            if (!IsConfigured) return (null, "No Microsoft 365 Client ID is set yet — paste it in first.");
            try
            {
                using var http = Http();
                var body = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = ClientId,
                    ["scope"] = Scopes,
                });
                var resp = await http.PostAsync($"https://login.microsoftonline.com/{Tenant}/oauth2/v2.0/devicecode", body);
                string json = await resp.Content.ReadAsStringAsync();
                // Prefers the server's own error text and only falls back to a generic message
                // with the HTTP status.
                if (!resp.IsSuccessStatusCode)
                    return (null, ExtractError(json) ?? $"Microsoft sign-in error ({(int)resp.StatusCode}). Check the Client ID is correct and the app allows public-client flows.");
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                return (new DeviceCode(
                    r.GetProperty("user_code").GetString() ?? "",
                    r.TryGetProperty("verification_uri", out var vu) ? vu.GetString() ?? "https://microsoft.com/devicelogin" : "https://microsoft.com/devicelogin",
                    r.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "",
                    r.GetProperty("device_code").GetString() ?? "",
                    r.TryGetProperty("interval", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : 5,
                    r.TryGetProperty("expires_in", out var ex) && ex.ValueKind == JsonValueKind.Number ? ex.GetInt32() : 900), null);
            }
            catch (Exception ex) { return (null, ex.Message); }
        }

        /// <summary>Step 2 — poll until the user finishes signing in (or it expires / they cancel).</summary>
        public async Task<(bool ok, string? error)> CompleteDeviceLoginAsync(DeviceCode code, CancellationToken ct)
        {
            // Clamps the lifetime to 60–900 seconds: an ExpiresIn of 1800 gives a 900-second
            // deadline, and 30 gives 60.
            DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Min(Math.Max(code.ExpiresIn, 60), 900));
            // Never polls faster than every 3 seconds, even if the server suggests less.
            int interval = Math.Max(3, code.Interval);
            using var http = Http();
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                // Waits before each poll, including the first. Cancellation here throws out of the
                // method instead of returning a tuple.
                await Task.Delay(TimeSpan.FromSeconds(interval), ct);
                var body = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                    ["client_id"] = ClientId,
                    ["device_code"] = code.DeviceCodeValue,
                });
                HttpResponseMessage resp;
                string json;
                // Cancellation is rethrown so the caller sees it; any other transport failure ends
                // the login with its message.
                try { resp = await http.PostAsync($"https://login.microsoftonline.com/{Tenant}/oauth2/v2.0/token", body, ct); json = await resp.Content.ReadAsStringAsync(); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { return (false, ex.Message); }

                using var doc = TryParseJson(json);
                // A non-JSON body cannot be read for an error code, so only the status code is
                // reported.
                if (doc == null) return (false, $"Microsoft sign-in error ({(int)resp.StatusCode}).");
                var r = doc.RootElement;
                if (resp.IsSuccessStatusCode)
                {
                    string rt = r.TryGetProperty("refresh_token", out var t) ? t.GetString() ?? "" : "";
                    // Success without a refresh token is treated as failure, because
                    // GetAccessTokenAsync needs that token for every later call.
                    if (string.IsNullOrWhiteSpace(rt)) return (false, "Signed in, but Microsoft didn't return a refresh token. The app registration needs the offline_access permission + public-client flows allowed.");
                    _db.SetSetting(RefreshKey, rt);
                    return (true, null);
                }
                string err = r.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                switch (err)
                {
                    case "authorization_pending": continue;                 // keep waiting
                    // Backoff is cumulative: an interval of 5 becomes 10 after one slow_down and
                    // 15 after two.
                    case "slow_down": interval += 5; continue;
                    // Any other error, such as a declined or expired code, ends polling at once.
                    default: return (false, ExtractError(json) ?? err);
                }
            }
            return (false, "Sign-in timed out — please try again.");
        }

        /// <summary>
        /// Returns null when not connected or on any failure, so CreateEventAsync treats every null
        /// as "not signed in".
        /// </summary>
        private async Task<string?> GetAccessTokenAsync(CancellationToken ct)
        {
            if (!IsConnected) return null;
            try
            {
                using var http = Http();
                var body = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = ClientId,
                    ["refresh_token"] = RefreshToken,
                    ["scope"] = Scopes,
                });
                var resp = await http.PostAsync($"https://login.microsoftonline.com/{Tenant}/oauth2/v2.0/token", body, ct);
                string json = await resp.Content.ReadAsStringAsync();
                // Non-JSON bodies make Parse throw, which the catch below logs and turns into
                // null.
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                // Only invalid_grant clears the stored token, which forces a new sign-in; other
                // failures keep it so a later call can retry.
                if (!resp.IsSuccessStatusCode) { Logger.Warn("[Graph] refresh failed: " + (ExtractError(json) ?? json)); if (json.Contains("invalid_grant")) _db.SetSetting(RefreshKey, ""); return null; }
                // Stores a replacement refresh token when one is returned, so the next refresh
                // uses the newest token.
                if (r.TryGetProperty("refresh_token", out var t) && !string.IsNullOrWhiteSpace(t.GetString()))
                    _db.SetSetting(RefreshKey, t.GetString()!);
                return r.TryGetProperty("access_token", out var a) ? a.GetString() : null;
            }
            catch (Exception ex) { Logger.Warn("[Graph] token: " + ex.Message); return null; }
        }

        public sealed record MeetingResult(bool Ok, string? JoinUrl, string? Error);

        public async Task<MeetingResult> CreateEventAsync(string subject, DateTime startLocal, int durationMinutes,
                                                          IEnumerable<string> attendeeEmails, string bodyText,
                                                          string? location, int reminderMinutes, bool createTeamsLink,
                                                          bool allowNoAttendees = false,
                                                          CancellationToken ct = default)
        {
            var validEmails = attendeeEmails.Where(a => !string.IsNullOrWhiteSpace(a) && a.Contains('@')).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Returns before any token or network call, unless the caller explicitly allows an
            // event with no attendees.
            if (validEmails.Length == 0 && !allowNoAttendees) return new MeetingResult(false, null, "No valid attendee email addresses were supplied. Nothing was sent.");

            string? token = await GetAccessTokenAsync(ct);
            if (token == null) return new MeetingResult(false, null, "I'm not signed in to Microsoft 365 (or the sign-in expired) — connect it again.");

            // Start and end are sent as local wall-clock times tagged with the machine's time-zone
            // ID, with no UTC conversion.
            string tz = TimeZoneInfo.Local.Id;
            // Duration is at least 15 minutes, so a request for 10 minutes ends 15 minutes after
            // the start.
            DateTime end = startLocal.AddMinutes(Math.Max(15, durationMinutes));
            var attendees = validEmails.Select(a => new { emailAddress = new { address = a.Trim() }, type = "required" }).ToArray();

            var payload = new Dictionary<string, object?>
            {
                ["subject"] = subject,
                ["body"] = new { contentType = "HTML", content = System.Net.WebUtility.HtmlEncode(bodyText ?? "").Replace("\n", "<br>") },
                ["start"] = new { dateTime = startLocal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), timeZone = tz },
                ["end"] = new { dateTime = end.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), timeZone = tz },
                ["attendees"] = attendees,
                ["isReminderOn"] = reminderMinutes > 0,
            };
            if (reminderMinutes > 0) payload["reminderMinutesBeforeStart"] = reminderMinutes;
            if (!string.IsNullOrWhiteSpace(location)) payload["location"] = new { displayName = location };
            // Asks Graph to create a Teams meeting; the join URL is read from the response below.
            if (createTeamsLink) { payload["isOnlineMeeting"] = true; payload["onlineMeetingProvider"] = "teamsForBusiness"; }

            try
            {
                using var http = Http();
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
                var resp = await http.PostAsync("https://graph.microsoft.com/v1.0/me/events", content, ct);
                string json = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return new MeetingResult(false, null, ExtractError(json) ?? $"Microsoft Graph error ({(int)resp.StatusCode}).");
                using var doc = JsonDocument.Parse(json);
                // The join URL is present only when an online meeting was created; otherwise the
                // result is still Ok with a null link.
                string? join = doc.RootElement.TryGetProperty("onlineMeeting", out var om) && om.ValueKind == JsonValueKind.Object && om.TryGetProperty("joinUrl", out var ju) ? ju.GetString() : null;
                return new MeetingResult(true, join, null);
            }
            catch (Exception ex) { return new MeetingResult(false, null, ex.Message); }
        }

        /// <summary>
        /// Returns null for malformed JSON, and the caller disposes any document it gets.
        /// </summary>
        private static JsonDocument? TryParseJson(string json)
        {
            try { return JsonDocument.Parse(json); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Handles two error shapes: identity-endpoint bodies with error_description (first line
        /// only) or a string error, and Graph bodies whose error object holds a message. Yields
        /// null when nothing matches or the body is not JSON, so callers use their own fallback
        /// text.
        /// </summary>
        private static string? ExtractError(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                if (r.TryGetProperty("error_description", out var d)) return d.GetString()?.Split('\n')[0];
                if (r.TryGetProperty("error", out var e))
                {
                    if (e.ValueKind == JsonValueKind.String) return e.GetString();
                    if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var em)) return em.GetString();
                }
            }
            catch { }
            return null;
        }
    }
}
