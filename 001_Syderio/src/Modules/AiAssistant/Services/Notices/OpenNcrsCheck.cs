/*
 * Builds a notice listing the user's NCRs that were created before a cutoff three days back and
 * are still in raised, response or corrective status, by querying diary_ncrs through a
 * PostgREST-style REST path. Sign-in state and an authenticated HttpClient come from delegates
 * that either wrap a SupabaseClient or are supplied directly. CheckAsync checks sign-in and email
 * first, then requests up to 50 matching rows, oldest first. A non-success status or a non-array
 * body gives Failed, an empty array gives Clear, and otherwise up to ten rows are formatted into a
 * Found note. Exceptions, including JSON parse errors, are logged and become Failed.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services.Notices;

/// <summary>
/// Queries Supabase for diary_ncrs rows where author_email matches the
/// signed-in user and status is still awaiting their response. Surfaces the
/// oldest ones and a count.
/// </summary>
public sealed class OpenNcrsCheck : IFloCheck
{
    public string Key => FloNoticeKeys.OpenNcrs;
    public string Label => "NCRs awaiting your response";
    public string Description => "Tell me when there are NCRs older than 3 days that still need a contractor response or corrective-action review.";

    private readonly Func<bool> _isSignedIn;
    private readonly Func<HttpClient> _createHttp;
    private readonly string _userEmail;

    public OpenNcrsCheck(SupabaseClient supabase, string userEmail)
    {
        // A null supabase reads as not signed in, so CheckAsync reports Failed instead of
        // throwing.
        _isSignedIn = () => supabase?.IsSignedIn == true;
        // A null client, or a null returned by CreateAuthenticatedHttp, throws here; the throw is
        // caught in CheckAsync and reported as a read failure.
        _createHttp = () =>
            supabase?.CreateAuthenticatedHttp()
            ?? throw new InvalidOperationException("The NCR service is unavailable.");
        _userEmail = userEmail;
    }

    internal OpenNcrsCheck(
        Func<bool> isSignedIn,
        Func<HttpClient> createHttp,
        string userEmail)
    {
        // Null delegates are rejected at construction. The email is only checked when CheckAsync
        // runs.
        _isSignedIn = isSignedIn ?? throw new ArgumentNullException(nameof(isSignedIn));
        _createHttp = createHttp ?? throw new ArgumentNullException(nameof(createHttp));
        _userEmail = userEmail;
    }

    public async Task<FloCheckOutcome> CheckAsync()
    {
        try
        {
            if (!_isSignedIn())
                return FloCheckOutcome.Failed("Flo is not signed in, so open NCRs were not checked.");
            if (string.IsNullOrWhiteSpace(_userEmail))
                return FloCheckOutcome.Failed("The signed-in email address is unavailable, so open NCRs were not checked.");

            // 3-day SLA: only NCRs created before the cutoff date surface.
            var cutoffDate = DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Uri.EscapeDataString keeps characters such as '+' or '@' in the address from
            // altering the query string. The cutoff holds only the UTC date part of now minus
            // three days, and limit=50 caps how many rows can come back.
            var path =
                "/rest/v1/diary_ncrs" +
                $"?author_email=eq.{Uri.EscapeDataString(_userEmail)}" +
                "&status=in.(raised,response,corrective)" +
                "&deleted_at=is.null" +
                $"&created_at=lt.{cutoffDate}" +
                "&select=local_ref,subject,status,created_at" +
                "&order=created_at.asc" +
                "&limit=50";

            // Each run gets a new client from the delegate and disposes it, along with the
            // response, when the method exits.
            using var http = _createHttp();
            using var resp = await http.GetAsync(path);
            if (!resp.IsSuccessStatusCode)
                return FloCheckOutcome.Failed(
                    $"The NCR source returned HTTP {(int)resp.StatusCode}, so open NCRs were not checked.");

            // The whole body is read as a string before parsing. Malformed JSON throws and ends up
            // in the catch as a Failed outcome.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return FloCheckOutcome.Failed(
                    "The NCR source returned an unexpected response, so open NCRs were not checked.");
            if (doc.RootElement.GetArrayLength() == 0)
                return FloCheckOutcome.Clear();

            // Because of limit=50, the count shown in the title and note never exceeds 50.
            var total = doc.RootElement.GetArrayLength();
            var sample = new List<string>();
            // Because the query sorts by created_at ascending, these are the ten oldest matching
            // NCRs.
            foreach (var row in doc.RootElement.EnumerateArray().Take(10))
            {
                // A missing or JSON-null field falls back to "?" or an empty string. A field
                // holding a non-string value makes GetString throw, which is caught below and
                // reported as Failed.
                var refStr = row.TryGetProperty("local_ref", out var lr) ? (lr.GetString() ?? "?") : "?";
                var subject = row.TryGetProperty("subject", out var s) ? (s.GetString() ?? "") : "";
                var status = row.TryGetProperty("status", out var st) ? (st.GetString() ?? "") : "";
                // DateTime.TryParse converts a timestamp that carries an offset into local time,
                // so the printed date is the local date of creation.
                var when = row.TryGetProperty("created_at", out var ca) && DateTime.TryParse(ca.GetString(), out var ct)
                    ? ct.ToString("yyyy-MM-dd")
                    : "?";
                sample.Add($"• {refStr} — {subject}  ({status}, raised {when})");
            }

            // Example: 13 rows returns ten sample lines plus "…and 3 more.".
            var more = total > 10 ? $"\n…and {total - 10} more." : "";
            var title = $"NCRs awaiting your response — {total}";
            // Holds the same text as FloNoticeKeys.AdminProject, so these notices land on the same
            // project as the timesheet ones.
            var project = "Admin";
            var note =
                $"You have {total} NCR{(total == 1 ? "" : "s")} sitting open for more than 3 days:" +
                $"\n{string.Join("\n", sample)}{more}" +
                $"\n\nOpen the Diary tab → pick the site → NCRs tab.";

            return FloCheckOutcome.Found(new FloCheckResult(title, project, note));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[FloNotices] OpenNcrsCheck failed: {ex.Message}");
            return FloCheckOutcome.Failed($"The NCR source could not be read ({ex.Message}).");
        }
    }
}
