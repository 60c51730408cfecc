/*
 * Queues proposed edits to gated project fields as rows in a remote table, lists the rows still
 * pending, and records approve or reject decisions, all through authenticated REST calls.
 * ProposeAsync posts a pending row and, only after that succeeds, looks up the project's active PM
 * role holders and their staff emails and sends each a notification. The email counts are returned
 * alongside the insert result. Each public method returns early when the app's client is missing
 * or signed out, and failures become return values or logged warnings instead of exceptions.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Pending-changes queue (050) for PM-gated fields. A non-owner uses this instead of writing a PM-gated field directly.
/// Mirrors TimesheetSyncService's plain-PostgREST style.
/// </summary>
public static class FloPendingChangesService
{
    /// <summary>
    /// Evaluated on every access, so a client attached to the App later is still found; null when
    /// the current application isn't an App or has no client.
    /// </summary>
    private static SupabaseClient? Sb => (Application.Current as App)?.Supabase;

    /// <summary>Insert a 'pending' row + best-effort PM email nudge. Never throws — returns false with Error on hard failure.</summary>
    public static async Task<PendingChangeProposalOutcome> ProposeAsync(
        Guid projectId, string projectName, string field, string? oldValue, string? newValue, string? note)
    {
        // Read once so the sign-in check and the later calls use the same client instance.
        var sb = Sb;
        if (sb is null || !sb.IsSignedIn)
            return new PendingChangeProposalOutcome(false, "offline", 0, 0, false);

        // The current user's name, or "someone" if none is available; it is stored on the row and
        // quoted in the email.
        var proposedBy = (Application.Current as App)?.TimesheetSync?.UserName ?? "someone";
        // Shared by the row and the email, so a null new value appears as an empty string in both.
        var safeNewValue = newValue ?? "";

        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            // Property names become the column names; null old value and note are stored as empty
            // strings, and every new row starts as "pending".
            var json = JsonSerializer.Serialize(new
            {
                project_id = projectId.ToString(),
                project_name = projectName,
                proposed_by = proposedBy,
                field,
                old_value = oldValue ?? "",
                new_value = safeNewValue,
                note = note ?? "",
                status = "pending"
            });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await http.PostAsync("/rest/v1/flo_pending_changes", content);
            // A rejected insert returns its status code and trimmed body, e.g. "(409) {...}", and
            // no email is sent.
            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                return new PendingChangeProposalOutcome(false, $"({(int)res.StatusCode}) {Trunc(body)}", 0, 0, false);
            }

            // Email failures never turn a successful insert into a failure; they only show in the
            // counts and CheckCompleted.
            var nudge = await NudgePmByEmailAsync(projectId, projectName, proposedBy, field, safeNewValue);
            return new PendingChangeProposalOutcome(
                true,
                "",
                nudge.EmailAddressesFound,
                nudge.EmailsAccepted,
                nudge.CheckCompleted);
        }
        catch (Exception ex) { return new PendingChangeProposalOutcome(false, ex.Message, 0, 0, false); }
    }

    /// <summary>Pending rows across ALL projects, oldest first, for the owner's approve UI.</summary>
    public static async Task<List<PendingChange>> ListPendingAsync()
    {
        // Also returned empty when offline, on a non-success response, or after a caught
        // exception.
        var list = new List<PendingChange>();
        var sb = Sb;
        if (sb is null || !sb.IsSignedIn) return list;
        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            // Oldest proposal first because of the ascending created_at order; only the columns
            // PendingChange needs are selected.
            var res = await http.GetAsync(
                "/rest/v1/flo_pending_changes?status=eq.pending&select=id,project_id,project_name,proposed_by,field,old_value,new_value,note,created_at&order=created_at.asc");
            if (!res.IsSuccessStatusCode) return list;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            foreach (var o in doc.RootElement.EnumerateArray())
            {
                // Fields go through S, so a missing or non-string value such as a null note
                // becomes "".
                list.Add(new PendingChange(
                    S(o, "id"), S(o, "project_id"), S(o, "project_name"), S(o, "proposed_by"),
                    S(o, "field"), S(o, "old_value"), S(o, "new_value"), S(o, "note"), S(o, "created_at")));
            }
        }
        catch (Exception ex) { Logger.Warn("[FloPending] List: " + ex.Message); }
        return list;
    }

    /// <summary>Approve or reject a pending row, recording who decided and when.</summary>
    public static async Task<string> DecideAsync(string id, bool approve)
    {
        var sb = Sb;
        if (sb is null || !sb.IsSignedIn) return "offline";
        // Stored as decided_by; "owner" is used when no user name is available.
        var who = (Application.Current as App)?.TimesheetSync?.UserName ?? "owner";
        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            // Only the decision columns are patched. decided_at uses the "o" round-trip UTC
            // format.
            var body = JsonSerializer.Serialize(new
            {
                status = approve ? "approved" : "rejected",
                decided_by = who,
                decided_at = DateTime.UtcNow.ToString("o")
            });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            // The id is URL-escaped and null becomes empty, giving a filter of id=eq.<escaped id>.
            var res = await http.PatchAsync($"/rest/v1/flo_pending_changes?id=eq.{Uri.EscapeDataString(id ?? "")}", content);
            // Callers get "ok", "offline", "(status) body" or an exception message.
            if (res.IsSuccessStatusCode) return "ok";
            var t = await res.Content.ReadAsStringAsync();
            return $"({(int)res.StatusCode}) {Trunc(t)}";
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Email the project's PM a short nudge via Mailjet (best-effort; skipped if no PM/email).</summary>
    private static async Task<PmNudgeOutcome> NudgePmByEmailAsync(
        Guid projectId, string projectName, string proposedBy, string field, string newValue)
    {
        // Only the null check is made here; ProposeAsync has already confirmed sign-in before
        // calling.
        var sb = Sb;
        if (sb is null) return new PmNudgeOutcome(0, 0, false);
        try
        {
            using var http = sb.CreateAuthenticatedHttp();
            // Active PMs only: role pm with no revoked_at.
            var pres = await http.GetAsync(
                $"/rest/v1/syderio_role_assignments?project_id=eq.{projectId}&role=eq.pm&revoked_at=is.null&select=user_id");
            if (!pres.IsSuccessStatusCode) return new PmNudgeOutcome(0, 0, false);

            var ids = new List<string>();
            using (var pdoc = JsonDocument.Parse(await pres.Content.ReadAsStringAsync()))
                foreach (var r in pdoc.RootElement.EnumerateArray())
                    if (r.TryGetProperty("user_id", out var u) && u.GetString() is { } g) ids.Add(g);
            // No PM means nothing to send, but the check still counts as completed.
            if (ids.Count == 0) return new PmNudgeOutcome(0, 0, true);

            var inList = string.Join(",", ids);
            // One request fetches every PM's staff row using the in.(a,b) filter on profile_id.
            var sres = await http.GetAsync($"/rest/v1/staff?profile_id=in.({inList})&select=name,email");
            if (!sres.IsSuccessStatusCode) return new PmNudgeOutcome(0, 0, false);

            int addressesFound = 0;
            int emailsAccepted = 0;
            var sjson = await sres.Content.ReadAsStringAsync();
            using var sdoc = JsonDocument.Parse(sjson);
            using var mailjet = new MailjetService();
            foreach (var pm in sdoc.RootElement.EnumerateArray())
            {
                // A missing or null name greets "there"; a blank email skips the row without
                // counting it.
                var email = pm.TryGetProperty("email", out var ev) ? ev.GetString() : null;
                var pmName = pm.TryGetProperty("name", out var nv) ? nv.GetString() ?? "there" : "there";
                if (string.IsNullOrWhiteSpace(email)) continue;
                // Counted before sending, so found minus accepted gives the sends that failed or
                // were refused.
                addressesFound++;

                var subject = $"Syderio: a change to approve on {projectName}";
                var body = $"Hi {pmName},\n\n{proposedBy} proposed a change on \"{projectName}\":\n" +
                           $"  {field} → {newValue}\n\n" +
                           "Open Syderio → Flo → \"Approve proposed changes\" to confirm or reject it.\n\n— Flo";
                // Caught per recipient, so one failed send doesn't stop the remaining PMs from
                // being emailed.
                try
                {
                    // The HTML part is the plain text HTML-encoded with newlines turned into <br>,
                    // so markup in names or values shows as text.
                    if (await mailjet.SendAsync(email!, pmName, subject, "<p>" + WebUtility.HtmlEncode(body).Replace("\n", "<br>") + "</p>", body))
                        emailsAccepted++;
                }
                catch (Exception ex) { Logger.Warn("[FloPending] email: " + ex.Message); }
            }
            return new PmNudgeOutcome(addressesFound, emailsAccepted, true);
        }
        catch (Exception ex) { Logger.Warn("[FloPending] NudgePm: " + ex.Message); return new PmNudgeOutcome(0, 0, false); }
    }

    /// <summary>
    /// Returns "" for a missing key, null, number or any other non-string kind, so the record
    /// fields are never null.
    /// </summary>
    private static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// For example, a 200-character body becomes its first 160 characters plus "…".
    /// </summary>
    private static string Trunc(string s) => s.Length <= 160 ? s : s[..160] + "…";

    /// <summary>
    /// CheckCompleted is true only when both the role lookup and the staff lookup succeeded.
    /// </summary>
    private sealed record PmNudgeOutcome(int EmailAddressesFound, int EmailsAccepted, bool CheckCompleted);
}
