/*
 * Keeps requests to change a staff member's personal, address, banking and identity details in a
 * staff_detail_submissions table, reached through Supabase's REST API. An employee's submission
 * withdraws their existing pending request for each field, posts a new pending row per valid
 * field, then emails the approver and, where needed, a confirmation to the address on file. An
 * approver's approval writes the normalised value through SensitivePersonnelService, reads it
 * back, and marks the row approved only when the two match; a rejection only changes the status.
 * Most reads log failures and return an empty list or null, while writes report an error message,
 * with null meaning success.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// Pending and decided staff detail changes, per staff member.
/// </summary>
public sealed class StaffDetailSubmissionService
{
    /// <summary>
    /// The one client this service holds; each call creates its own HTTP client from it and
    /// disposes it when that call ends.
    /// </summary>
    private readonly SupabaseClient _supabase;

    public StaffDetailSubmissionService(SupabaseClient supabase) => _supabase = supabase;
    
    /// <summary>
    /// Tenant used as a filter in read and lookup query strings; inserts and upserts take their
    /// tenant from TenantContext.Require() instead.
    /// </summary>
    private static Guid Tenant => TenantContext.ReadFilter;

    // ---------- reads ----------

    /// <summary>Everything waiting for a decision, for one person or the whole business.</summary>
    public async Task<List<PendingDetail>> ListPendingAsync(Guid? staffId = null)
    {
        // Returned as it stands on a non-success status, so callers cannot tell "nothing pending"
        // apart from a failed read.
        var rows = new List<PendingDetail>();
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // The staff filter is added only when staffId has a value, so null lists every pending
            // request for the tenant; rows come back oldest first.
            var r = await http.GetAsync($"/rest/v1/staff_detail_submissions?tenant_id=eq.{Tenant}&status=eq.pending" +
                                        $"{(staffId is Guid s ? $"&staff_id=eq.{s}" : "")}" +
                                        "&select=id,staff_id,field,value,submitted_at&order=submitted_at.asc");
            if (!r.IsSuccessStatusCode) return rows;

            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Rows whose stored field name DetailChanges.FromDb does not map to a ChangeField
                // are skipped; a missing value becomes an empty string, and a missing or
                // unparsable submitted_at falls back to the current time.
                var change = DetailChanges.FromDb(e.TryGetProperty("field", out var f) ? f.GetString() : null);
                if (change is null) continue;
                rows.Add(new PendingDetail(
                    e.GetProperty("id").GetGuid(), e.GetProperty("staff_id").GetGuid(), change.Value,
                    e.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "",
                    e.TryGetProperty("submitted_at", out var at) && at.TryGetDateTime(out var d) ? d.ToUniversalTime() : DateTime.UtcNow));
            }
        }
        catch (Exception ex) { Logger.Warn("Personnel: submissions read failed — " + ex.GetType().Name); }
        // If an exception is thrown partway through the loop, the rows already added are still
        // returned.
        return rows;
    }

    /// <summary>Bank changes this business approved recently.</summary>
    public async Task<List<(Guid StaffId, DateTime ApprovedAt)>> ListRecentBankApprovalsAsync(int days = 45)
    {
        var rows = new List<(Guid, DateTime)>();
        try
        {
            // Cut-off as an ISO 8601 round-trip string, escaped because it goes into the query
            // string; with the default 45 days it is 45 days before now.
            var since = DateTime.UtcNow.AddDays(-days).ToString("o");
            // Comma-separated database names of every change field that DetailChanges.IsBank marks
            // as banking, used in the PostgREST in.(...) filter below.
            var bank = string.Join(",", DetailChanges.DbNames.Where(kv => DetailChanges.IsBank(kv.Key)).Select(kv => kv.Value));
            using var http = _supabase.CreateAuthenticatedHttp();
            var r = await http.GetAsync($"/rest/v1/staff_detail_submissions?tenant_id=eq.{Tenant}&status=eq.approved" +
                                        $"&field=in.({bank})&decided_at=gte.{Uri.EscapeDataString(since)}&select=staff_id,decided_at");
            if (!r.IsSuccessStatusCode) return rows;

            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // Rows without a parsable decided_at are left out rather than given a default time.
            foreach (var e in doc.RootElement.EnumerateArray())
                if (e.TryGetProperty("decided_at", out var at) && at.TryGetDateTime(out var d))
                    rows.Add((e.GetProperty("staff_id").GetGuid(), d.ToUniversalTime()));
        }
        catch (Exception ex) { Logger.Warn("Personnel: bank approvals read failed — " + ex.GetType().Name); }
        return rows;
    }

    // ---------- submit (employee) ----------

    public const string NotOnYet = "Sending details for approval is not switched on yet (the database change still has to be approved).";

    /// <summary>Send a set of detail changes for a decision. Each field replaces its own pending
    /// request. Nothing here touches the live details — only an approval does.</summary>
    public async Task<SubmitResult> SubmitAsync(StaffMember me,
        IReadOnlyList<(ChangeField Field, string Value)> requests, MailjetService? mail = null)
    {
        // Keyed by field, so when the same field appears twice in requests, a later problem
        // replaces an earlier one.
        var problems = new Dictionary<ChangeField, string>();
        var sent = new List<(ChangeField, string)>();

        // Existing pending requests on the same fields are withdrawn first, so an employee who
        // corrects a typo does not leave two competing requests behind.
        var pending = await ListPendingAsync(me.Id);

        foreach (var (field, raw) in requests)
        {
            // Invalid input is recorded against its field and skipped before anything is withdrawn
            // or posted, so its existing pending request stays in place.
            var (value, error, _) = DetailChanges.Normalise(field, raw);
            if (error is not null) { problems[field] = error; continue; }
            try
            {
                // Each older pending request for this field is marked withdrawn before the new one
                // is inserted, so only the newest request for a field is left pending.
                foreach (var old in pending.Where(p => p.Change == field))
                    await SetStatusAsync(old.Id, "withdrawn");

                using var http = _supabase.CreateAuthenticatedHttp();
                // return=minimal stops PostgREST from echoing the inserted row; success is judged
                // by the status code alone.
                http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
                var body = new Dictionary<string, object?>
                {
                    ["tenant_id"] = TenantContext.Require(),
                    ["staff_id"] = me.Id,
                    ["field"] = DetailChanges.DbNames[field],
                    ["value"] = value,
                    ["status"] = "pending",
                };
                var r = await http.PostAsync("/rest/v1/staff_detail_submissions",
                    new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
                if (r.IsSuccessStatusCode) sent.Add((field, value));
                else
                {
                    Logger.Warn($"Personnel: submission save {(int)r.StatusCode}");
                    // A 400 or 404 is read as the submissions table not being available yet and
                    // gives NotOnYet; any other code is reported with its number, for example 403
                    // gives "The database refused it (403)."
                    problems[field] = (int)r.StatusCode is 400 or 404
                        ? NotOnYet : $"The database refused it ({(int)r.StatusCode}).";
                }
            }
            catch (Exception ex) { problems[field] = ex.Message; }
        }

        // Emails go out only when at least one field was stored; otherwise EmailNote is empty.
        var emailNote = sent.Count == 0 ? "" : await NotifyAsync(me, sent, mail);
        return new SubmitResult(problems, sent.Count, emailNote);
    }

    /// <summary>
    /// Problems maps each field that failed to its message, Sent counts the stored requests, and
    /// EmailNote is the sentence NotifyAsync built.
    /// </summary>
    public sealed record SubmitResult(IReadOnlyDictionary<ChangeField, string> Problems, int Sent, string EmailNote);

    /// <summary>Email the chosen approver, and a confirmation to the address already on file
    /// (the old one, if this change is the address being changed).</summary>
    private async Task<string> NotifyAsync(StaffMember me, IReadOnlyList<(ChangeField, string)> sent, MailjetService? mail)
    {
        var notes = new List<string>();
        // When the caller passes no mail service, one is created here and disposed in the finally
        // block; a service passed in by the caller is left open.
        var owned = mail is null;
        mail ??= new MailjetService();
        try
        {
            var approver = await GetApproverAsync();
            // Matches only when an approver came back with a non-empty email; a null result or an
            // empty address gives the "could not be looked up" note.
            if (approver is { Email.Length: > 0 } a)
            {
                var mail1 = DetailChanges.ApproverEmail(a.Email, a.Name, me.Name, sent);
                // SendAsync's true or false result picks which note the employee sees.
                notes.Add(await mail.SendAsync(mail1.ToEmail, mail1.ToName, mail1.Subject, mail1.Html, mail1.Text)
                    ? $"{a.Name} was emailed to approve it." : "The approver could not be emailed; please tell them yourself.");
            }
            else notes.Add("The approver could not be looked up; please tell the office yourself.");

            // DetailChanges decides from the sent fields whether the employee also gets a
            // confirmation.
            if (DetailChanges.NeedsEmployeeConfirmation(sent.Select(s => s.Item1)))
            {
                // Read from the live staff row, which submitting never changes, so during an email
                // change this is still the old address.
                var onFile = await EmailOnFileAsync(me.Id);
                if (!string.IsNullOrWhiteSpace(onFile))
                {
                    var mail2 = DetailChanges.EmployeeConfirmation(onFile!, me.Name, sent);
                    notes.Add(await mail.SendAsync(mail2.ToEmail, mail2.ToName, mail2.Subject, mail2.Html, mail2.Text)
                        ? "A confirmation went to the email address already on file." : "The confirmation to your email address on file could not be sent.");
                }
                else notes.Add("There is no email address on file for a confirmation.");
            }
        }
        catch (Exception ex)
        {
            // Catches failures from both emails, including EmailOnFileAsync, which has no handler
            // of its own; notes gathered before the failure are kept and this note is appended.
            Logger.Warn("Personnel: change notice failed — " + ex.GetType().Name);
            notes.Add("The emails could not be sent.");
        }
        finally { if (owned) mail.Dispose(); }
        // Joined into one string for SubmitResult.EmailNote, for example "Sam was emailed to
        // approve it. A confirmation went to the email address already on file."
        return string.Join(" ", notes);
    }

    /// <summary>Who this employee's requests go to.</summary>
    public async Task<(string Name, string Email)?> GetApproverAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // RPC called with an empty JSON object; the database function chooses the approver,
            // and this code reads only the name and email it returns.
            var r = await http.PostAsync("/rest/v1/rpc/detail_change_approver",
                new StringContent("{}", Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            // Returns the first row at once; an empty array falls through to null, just as a
            // failed call does.
            foreach (var e in doc.RootElement.EnumerateArray())
                return (e.GetProperty("name").GetString() ?? "",
                        e.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "");
        }
        catch (Exception ex) { Logger.Warn("Personnel: approver lookup failed — " + ex.GetType().Name); }
        return null;
    }

    /// <summary>Who may be picked as approver — owners and people like payroll, read straight
    /// from the database.</summary>
    public async Task<List<ApproverCandidate>> ListApproverCandidatesAsync()
    {
        var rows = new List<ApproverCandidate>();
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // staff_id, name, is_owner, has_sensitive_hr and active must all be present, because
            // GetProperty throws when one is missing; email is optional and becomes null when
            // absent.
            var r = await http.PostAsync("/rest/v1/rpc/detail_change_approver_candidates",
                new StringContent("{}", Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode) return rows;

            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            foreach (var e in doc.RootElement.EnumerateArray())
                rows.Add(new ApproverCandidate(
                    e.GetProperty("staff_id").GetGuid(),
                    e.GetProperty("name").GetString() ?? "",
                    e.TryGetProperty("email", out var em) ? em.GetString() : null,
                    e.GetProperty("is_owner").GetBoolean(),
                    e.GetProperty("has_sensitive_hr").GetBoolean(),
                    e.GetProperty("active").GetBoolean()));
        }
        catch (Exception ex) { Logger.Warn("Personnel: approver candidates failed — " + ex.GetType().Name); }
        return rows;
    }

    /// <summary>
    /// Reads the tenant's approver setting, returning the first row's approver_staff_id when it is
    /// a string; no row or a JSON null gives null.
    /// </summary>
    public async Task<Guid?> GetSavedApproverAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var r = await http.GetAsync($"/rest/v1/staff_detail_settings?tenant_id=eq.{Tenant}&select=approver_staff_id");
            if (!r.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            foreach (var e in doc.RootElement.EnumerateArray())
                if (e.TryGetProperty("approver_staff_id", out var v) && v.ValueKind == JsonValueKind.String)
                    return v.GetGuid();
        }
        catch (Exception ex) { Logger.Warn("Personnel: approver setting read failed — " + ex.GetType().Name); }
        return null;
    }

    public async Task<string?> SaveApproverAsync(Guid staffId)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Together with on_conflict=tenant_id, merge-duplicates turns the POST into an upsert,
            // so each tenant keeps one settings row that every save replaces.
            http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");
            var body = new Dictionary<string, object?>
            {
                ["tenant_id"] = TenantContext.Require(),
                ["approver_staff_id"] = staffId,
                ["updated_at"] = DateTime.UtcNow.ToString("o"),
            };
            var r = await http.PostAsync("/rest/v1/staff_detail_settings?on_conflict=tenant_id",
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            // Null means saved; a 404 is read as the settings table not being available yet; any
            // other status is reported with its code.
            return r.IsSuccessStatusCode ? null
                : r.StatusCode == System.Net.HttpStatusCode.NotFound ? NotOnYet
                : $"The database refused it ({(int)r.StatusCode}).";
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>The address actually on file, for the employee's own confirmation. After this
    /// change lands that address is the old one — which is why it is kept.</summary>
    private async Task<string?> EmailOnFileAsync(Guid staffId)
    {
        // No try block here; exceptions go up to NotifyAsync's catch.
        using var http = _supabase.CreateAuthenticatedHttp();
        var r = await http.GetAsync($"/rest/v1/staff?id=eq.{staffId}&tenant_id=eq.{Tenant}&select=email");
        if (!r.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        // The first row with a string email wins; a null or missing email gives null, which
        // NotifyAsync reports as no address on file.
        foreach (var e in doc.RootElement.EnumerateArray())
            if (e.TryGetProperty("email", out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
        return null;
    }

    // ---------- decisions ----------

    /// <summary>What the database currently holds, so an approval can be confirmed afterwards.</summary>
    public static async Task<string?> CurrentValueAsync(SensitivePersonnelService people, Guid staffId, ChangeField field) =>
        field switch
        {
            ChangeField.BankName => (await people.GetBankingAsync(staffId))?.BankName,
            ChangeField.BranchCode => (await people.GetBankingAsync(staffId))?.BranchCode,
            ChangeField.AccountNumber => (await people.GetBankingAsync(staffId))?.AccountNumber,
            ChangeField.AccountHolder => (await people.GetBankingAsync(staffId))?.AccountHolder,
            ChangeField.BankAccountType => (await people.GetBankingAsync(staffId))?.AccountType,
            ChangeField.StreetAddress => (await people.GetAddressAsync(staffId))?.StreetAddress,
            ChangeField.Suburb => (await people.GetAddressAsync(staffId))?.Suburb,
            ChangeField.City => (await people.GetAddressAsync(staffId))?.City,
            ChangeField.PostalCode => (await people.GetAddressAsync(staffId))?.PostalCode,
            ChangeField.Phone => (await people.GetStaffByIdAsync(staffId))?.Phone,
            ChangeField.Email => (await people.GetStaffByIdAsync(staffId))?.Email,
            _ => (await people.GetStaffDetailsAsync(staffId)) is { } d ? field switch
            {
                ChangeField.IdNumber => d.IdNumber,
                ChangeField.PassportNumber => d.PassportNumber,
                ChangeField.PassportCountry => d.PassportCountry,
                ChangeField.TaxNumber => d.TaxNumber,
                ChangeField.DateOfBirth => d.DateOfBirth,
                ChangeField.EmploymentStart => d.EmploymentStartDate,
                _ => null,
            } : null,
        };

    /// <summary>
    /// Runs the stored value through Normalise again, so a value that no longer passes is refused
    /// with that error and the request stays pending.
    /// </summary>
    public async Task<string?> ApproveAsync(PendingDetail p, SensitivePersonnelService people)
    {
        var (value, error, _) = DetailChanges.Normalise(p.Change, p.Value);
        if (error is not null) return error;
        try
        {
            // Each setter returns null on success or an error message; EmploymentStart takes the
            // message from Item2 of its tuple, and a field with no branch gets a fixed refusal.
            var ok = p.Change switch
            {
                ChangeField.BankName => await people.SaveBankingFieldAsync(p.StaffId, "bank_name", value),
                ChangeField.BranchCode => await people.SaveBankingFieldAsync(p.StaffId, "branch_code", value),
                ChangeField.AccountNumber => await people.SaveBankingFieldAsync(p.StaffId, "account_number", value),
                ChangeField.AccountHolder => await people.SaveBankingFieldAsync(p.StaffId, "account_holder", value),
                ChangeField.BankAccountType => await people.SaveBankingFieldAsync(p.StaffId, "account_type", value),
                ChangeField.StreetAddress => await people.SaveAddressFieldAsync(p.StaffId, "street_address", value),
                ChangeField.Suburb => await people.SaveAddressFieldAsync(p.StaffId, "suburb", value),
                ChangeField.City => await people.SaveAddressFieldAsync(p.StaffId, "city", value),
                ChangeField.PostalCode => await people.SaveAddressFieldAsync(p.StaffId, "postal_code", value),
                ChangeField.Phone => await people.SaveStaffFieldAsync(p.StaffId, "phone", value),
                ChangeField.Email => await people.SaveStaffFieldAsync(p.StaffId, "email", value),
                ChangeField.EmploymentStart => (await people.SaveEmploymentStartAsync(p.StaffId, value)).Item2,
                ChangeField.TaxNumber or ChangeField.IdNumber or ChangeField.PassportNumber
                    or ChangeField.PassportCountry or ChangeField.DateOfBirth =>
                    await SaveIdentityAsync(people, p.StaffId, tax: p.Change == ChangeField.TaxNumber ? value : null,
                        id: p.Change == ChangeField.IdNumber ? value : null, passport: p.Change == ChangeField.PassportNumber ? value : null,
                        country: p.Change == ChangeField.PassportCountry ? value : null, dob: p.Change == ChangeField.DateOfBirth ? value : null),
                _ => "This detail cannot be approved here.",
            };
            // A non-null result means the save failed; the request is left pending.
            if (ok is not null) return ok;

            // Confirm what the database actually holds before marking this approved.
            var now = await CurrentValueAsync(people, p.StaffId, p.Change);
            // Ordinal comparison with the normalised value: if the store reformats it, for example
            // adding spaces to an account number, the two differ and this returns a message while
            // the request stays pending, even though the save has already run.
            if (!string.Equals(now, value, StringComparison.Ordinal))
                return "The new value could not be confirmed in the database after saving.";

            // The status is updated only after the read-back matches, so a stored value comes
            // first and "approved" second.
            return await SetStatusAsync(p.Id, "approved") ? null : "Saved, but the request could not be marked approved.";
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Identity fields go through the register's personal-details patch rather than the
    /// generic field setters; only one is ever populated per call.</summary>
    private static async Task<string?> SaveIdentityAsync(SensitivePersonnelService people, Guid staffId,
        string? tax = null, string? id = null, string? passport = null, string? country = null, string? dob = null)
    {
        // PatchPersonalDetailsAsync takes tax, id, date of birth, passport, two arguments always
        // passed as null here, then country, so the date of birth comes before the passport
        // number. This method always returns null; ApproveAsync judges success by reading the
        // value back.
        await people.PatchPersonalDetailsAsync(staffId, tax, id, dob, passport, null, null, country);
        return null;
    }

    /// <summary>
    /// A rejection writes no detail; it only sets the status and decided_at through SetStatusAsync.
    /// </summary>
    public async Task<string?> RejectAsync(PendingDetail p) =>
        await SetStatusAsync(p.Id, "rejected") ? null : "The request could not be marked rejected.";

    /// <summary>
    /// Shared by withdraw, approve and reject: it sets the status and stamps decided_at with the
    /// current UTC time, which is the time ListRecentBankApprovalsAsync filters on. It has no try
    /// block, so exceptions reach the caller's handler, or the caller of RejectAsync, which has
    /// none.
    /// </summary>
    private async Task<bool> SetStatusAsync(Guid id, string status)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        var body = new Dictionary<string, object?> { ["status"] = status, ["decided_at"] = DateTime.UtcNow.ToString("o") };
        var r = await http.PatchAsync($"/rest/v1/staff_detail_submissions?id=eq.{id}",
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        // A failed update is logged with the status being set and the HTTP code, then reported as
        // false.
        if (!r.IsSuccessStatusCode) Logger.Warn($"Personnel: submission {status} {(int)r.StatusCode}");
        return r.IsSuccessStatusCode;
    }
}
