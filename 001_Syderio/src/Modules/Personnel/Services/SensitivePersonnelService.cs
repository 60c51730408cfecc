using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syderio.Helpers;
using Syderio.Modules.Personnel.Models;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// Data access for the staff-records module — staff list + add, salary history,
/// rate (chargeout) history, plus per-staff "my record" / document / avatar helpers.
/// Talks to the existing `staff`, `staff_salary_history`, and `staff_rate_history` tables
/// via authenticated PostgREST with the active tenant filter (manual TenantContext.Require()
/// filters).
/// </summary>
public sealed class SensitivePersonnelService
{
    private readonly SupabaseClient _supabase;

    // The ACTIVE tenant — returns whichever business is in focus.
    private static Guid Tenant => TenantContext.ReadFilter;

    public SensitivePersonnelService(SupabaseClient supabase) { _supabase = supabase; }

    // ---- Staff ---------------------------------------------------------

    public async Task<List<StaffMember>> ListStaffAsync()
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var url = $"/rest/v1/staff?tenant_id=eq.{Tenant}" +
                  "&select=id,name,email,department,job_title,active,phone,avatar_path,employee_code&order=name.asc";
        var resp = await http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
        {
            Logger.Warn($"Personnel: staff list failed {(int)resp.StatusCode}");
            return new List<StaffMember>();
        }
        return JsonSerializer.Deserialize<List<StaffMember>>(await resp.Content.ReadAsStringAsync(), JsonOpts)
               ?? new List<StaffMember>();
    }

    /// <summary>Inserts a staff row. Surfaces the real database error (a bare 4xx used to
    /// show as the useless invalid argument), and if the schema predates this application
    /// version (the staff.phone column is missing) saves without phone.</summary>
    public async Task<StaffMember> InsertStaffAsync(
        string name, string? email, string? department, string? jobTitle,
        string? phone, string companyEntity, string? employeeCode = null)
    {
        // The name is always sent and active is forced true; every other field is left out when
        // blank, so the database default or null applies.
        var payload = new Dictionary<string, object> { ["tenant_id"] = TenantContext.Require().ToString(), ["name"] = name.Trim(), ["active"] = true };
        if (!string.IsNullOrWhiteSpace(email)) payload["email"] = email.Trim();
        if (!string.IsNullOrWhiteSpace(department)) payload["department"] = department.Trim();
        if (!string.IsNullOrWhiteSpace(jobTitle)) payload["job_title"] = jobTitle.Trim();
        if (!string.IsNullOrWhiteSpace(companyEntity)) payload["company_entity"] = companyEntity.Trim();
        // Codes are stored upper-case, the same casing NextEmployeeCodeAsync builds its prefix in,
        // so the like-filter and the number scan find them.
        if (!string.IsNullOrWhiteSpace(employeeCode)) payload["employee_code"] = employeeCode.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(phone)) payload["phone"] = phone.Trim();

        using var http = _supabase.CreateAuthenticatedHttp();
        // return=representation makes PostgREST send the inserted row back as a one-element JSON
        // array, which is read at the end.
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var url = "/rest/v1/staff";

        var content = new StringContent(JsonSerializer.Serialize(payload, JsonOpts), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync(url, content);
        // The retry only runs when phone was actually sent. Otherwise there is nothing to drop and
        // the first error is reported below.
        if (!resp.IsSuccessStatusCode && payload.ContainsKey("phone"))
        {
            // An older schema without the phone column — keep the add working.
            var err = await resp.Content.ReadAsStringAsync();
            // Both checks are needed: the error must name the "phone" field and also read like a
            // column problem. A different failure that merely mentions phone is not retried.
            if (err.Contains("\"phone\"", StringComparison.OrdinalIgnoreCase) &&
                (err.Contains("does not exist", StringComparison.OrdinalIgnoreCase) ||
                 err.Contains("column", StringComparison.OrdinalIgnoreCase)))
            {
                Logger.Warn("Personnel: staff.phone column missing — retrying without phone");
                // The same payload is reused minus phone, so the second POST differs from the
                // first only in that field.
                payload.Remove("phone");
                content = new StringContent(JsonSerializer.Serialize(payload, JsonOpts), Encoding.UTF8, "application/json");
                resp = await http.PostAsync(url, content);
            }
        }
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            // 23505 is PostgreSQL's unique-violation code. An employee_code clash is reported
            // first; any other duplicate is reported as a name clash.
            if (err.Contains("23505") || err.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
            {
                if (err.Contains("employee_code", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        $"Employee code '{employeeCode}' is already in use — change it and try again.");
                throw new InvalidOperationException(
                    $"A staff member named '{name}' already exists.");
            }
            // The raw error body is cut to 200 characters so a long database message stays
            // readable in the UI.
            throw new InvalidOperationException($"Could not add staff member ({(int)resp.StatusCode}): {Truncate(err, 200)}");
        }

        var json = await resp.Content.ReadAsStringAsync();
        // The representation is an array, and the inserted row is its first element.
        return JsonSerializer.Deserialize<List<StaffMember>>(json, JsonOpts)![0];
    }

    /// <summary>Suggests the next staff code from the surname's first three letters
    /// (REX001) by finding the highest code already in use for that prefix. The owner may
    /// overtype it.</summary>
    public async Task<string> NextEmployeeCodeAsync(string fullName)
    {
        var name = (fullName ?? "").Trim();
        var surname = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the last space-separated word counts as the surname, and only its letters are kept.
        // "Jan de Rex-Smith" gives "REXSMITH", which becomes the prefix "REX".
        var pickKey = new string((surname.Length > 0 ? surname[^1] : "")
            .Where(char.IsLetter).ToArray()).ToUpperInvariant();
        // Pads a short surname key with X so the prefix always has three letters: "Li" becomes
        // "LIX", and a name with no letters becomes "XXX".
        if (pickKey.Length < 3) pickKey = (pickKey + "XXX")[..3];
        var prefix = pickKey[..3];
        var nextNumber = 1;
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/staff?tenant_id=eq.{Tenant}" +
                      $"&employee_code=like.{prefix}*&select=employee_code";
            var resp = await http.GetAsync(url);
            if (resp.IsSuccessStatusCode)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                foreach (var row in doc.RootElement.EnumerateArray())
                {
                    var code = row.GetProperty("employee_code").GetString() ?? "";
                    // Everything after the three-letter prefix must parse as an integer; codes
                    // like "REXA1" are skipped. Because of the n >= nextNumber test, the result is
                    // one past the highest number seen, not one past the count: existing REX001
                    // and REX007 give 8.
                    if (code.Length > 3 && int.TryParse(code[3..], out var n) && n >= nextNumber)
                        nextNumber = n + 1;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Personnel: employee-code lookup failed — " + ex.Message);
        }
        // D3 pads to at least three digits, so 8 becomes "REX008"; 1000 prints as "REX1000". If
        // the lookup fails or finds nothing, the suggestion is always prefix + 001.
        return $"{prefix}{nextNumber:D3}";
    }

    /// <summary>
    /// Null or empty input is returned unchanged. A 250-character string comes back as its first
    /// 200 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) => !string.IsNullOrEmpty(s) && s.Length > max ? s[..max] + "…" : s;

    // ---- Salary history (edit mode) ----------------------------------

    public async Task<List<StaffSalaryRow>> ListSalaryAsync(Guid staffId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var url =
            $"/rest/v1/staff_salary_history" +
            $"?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}&order=effective_from.desc";
        var resp = await http.GetAsync(url);
        if (!resp.IsSuccessStatusCode) return new List<StaffSalaryRow>();
        return JsonSerializer.Deserialize<List<StaffSalaryRow>>(await resp.Content.ReadAsStringAsync(), JsonOpts)
               ?? new List<StaffSalaryRow>();
    }

    /// <summary>UPSERT a salary row. Edits go through PATCH (row.Id is set);
    /// adds go through POST with `on_conflict=staff_id,effective_from` so the
    /// (staff_id, effective_from) unique index makes it a natural UPSERT. Stamps changed_by
    /// so every save leaves an attribution trail in the database itself.</summary>
    public async Task<StaffSalaryRow> UpsertSalaryAsync(StaffSalaryRow row, string changedBy)
    {
        // The caller's row object is stamped in place with who changed it and when (UTC), before
        // either path serialises it.
        row.ChangedBy = changedBy;
        row.ChangedAt = DateTime.UtcNow;
        // An empty Id marks a row not yet saved, so it is inserted. Any other Id patches that
        // existing row.
        if (row.Id == Guid.Empty)
            return await InsertSalaryAsync(row);
        return await PatchSalaryAsync(row);
    }

    private async Task<StaffSalaryRow> InsertSalaryAsync(StaffSalaryRow row)
    {
        // UPSERT on the natural key (staff_id, effective_from) so re-saving the same
        // effective date updates rather than fails.
        var body = new
        {
            // The row's tenant is the ACTIVE tenant.
            tenant_id = TenantContext.Require().ToString(),
            staff_id = row.StaffId.ToString(),
            effective_from = row.EffectiveFrom,
            total_annual_cost = row.TotalAnnualCost,
            working_hours_per_year_override = row.WorkingHoursPerYearOverride,
            working_hours_per_year_used = row.WorkingHoursPerYearUsed,
            cost_rate_per_hour = row.CostRatePerHour,
            monthly_gross = row.MonthlyGross,
            benefits = row.Benefits,
            notes = row.Notes,
            changed_by = row.ChangedBy,
            changed_at = row.ChangedAt?.ToString("o"),
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation,resolution=merge-duplicates");
        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // on_conflict names the (staff_id, effective_from) key that a repeated effective date
        // collides on.
        var resp = await http.PostAsync(
            "/rest/v1/staff_salary_history?on_conflict=staff_id,effective_from", content);
        // Any non-success status throws HttpRequestException to the caller; nothing is logged
        // here.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<StaffSalaryRow>>(json, JsonOpts)![0];
    }

    private async Task<StaffSalaryRow> PatchSalaryAsync(StaffSalaryRow row)
    {
        // tenant_id and staff_id are left out of the patch body, so an edit can never move a row
        // to another staff member or tenant.
        var body = new
        {
            effective_from = row.EffectiveFrom,
            total_annual_cost = row.TotalAnnualCost,
            working_hours_per_year_override = row.WorkingHoursPerYearOverride,
            working_hours_per_year_used = row.WorkingHoursPerYearUsed,
            cost_rate_per_hour = row.CostRatePerHour,
            monthly_gross = row.MonthlyGross,
            benefits = row.Benefits,
            notes = row.Notes,
            changed_by = row.ChangedBy,
            changed_at = row.ChangedAt?.ToString("o"),
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // The row is addressed only by its id.
        var resp = await http.PatchAsync($"/rest/v1/staff_salary_history?id=eq.{row.Id}", content);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<StaffSalaryRow>>(json, JsonOpts)![0];
    }

    public async Task DeleteSalaryAsync(Guid rowId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        (await http.DeleteAsync($"/rest/v1/staff_salary_history?id=eq.{rowId}")).EnsureSuccessStatusCode();
    }

    // ---- Rate history ---------------------------------------------------

    public async Task<List<StaffRateRow>> ListRatesAsync(Guid staffId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var url =
            $"/rest/v1/staff_rate_history" +
            $"?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}&order=effective_from.desc";
        var resp = await http.GetAsync(url);
        if (!resp.IsSuccessStatusCode) return new List<StaffRateRow>();
        return JsonSerializer.Deserialize<List<StaffRateRow>>(await resp.Content.ReadAsStringAsync(), JsonOpts)
               ?? new List<StaffRateRow>();
    }

    public async Task<StaffRateRow> UpsertRateAsync(StaffRateRow row, string changedBy)
    {
        row.ChangedBy = changedBy;
        row.ChangedAt = DateTime.UtcNow;
        // Same rule as salary rows: an empty Id inserts, otherwise the existing row is patched.
        if (row.Id == Guid.Empty) return await InsertRateAsync(row);
        return await PatchRateAsync(row);
    }

    private async Task<StaffRateRow> InsertRateAsync(StaffRateRow row)
    {
        var body = new
        {
            tenant_id = TenantContext.Require().ToString(), // the ACTIVE tenant
            staff_id = row.StaffId.ToString(),
            effective_from = row.EffectiveFrom,
            chargeout_rate_per_hour = row.ChargeoutRatePerHour,
            notes = row.SourceNotes,
            changed_by = row.ChangedBy,
            changed_at = row.ChangedAt?.ToString("o"),
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation,resolution=merge-duplicates");
        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // Rate rows share the (staff_id, effective_from) conflict key with salary rows.
        var resp = await http.PostAsync(
            "/rest/v1/staff_rate_history?on_conflict=staff_id,effective_from", content);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<StaffRateRow>>(json, JsonOpts)![0];
    }

    private async Task<StaffRateRow> PatchRateAsync(StaffRateRow row)
    {
        // As with salary rows, the owning staff and tenant are not part of an edit.
        var body = new
        {
            effective_from = row.EffectiveFrom,
            chargeout_rate_per_hour = row.ChargeoutRatePerHour,
            notes = row.SourceNotes,
            changed_by = row.ChangedBy,
            changed_at = row.ChangedAt?.ToString("o"),
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"/rest/v1/staff_rate_history?id=eq.{row.Id}", content);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<StaffRateRow>>(json, JsonOpts)![0];
    }

    public async Task DeleteRateAsync(Guid rowId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        (await http.DeleteAsync($"/rest/v1/staff_rate_history?id=eq.{rowId}")).EnsureSuccessStatusCode();
    }

    // ---- My own record / avatar / documents ------------

    /// <summary>
    /// For the detail drawer. Fetches staff.company_entity (entity comes from the `staff`
    /// row, not from `staff_identity`) plus the confidential identity columns on
    /// `staff_identity`. Empty fields stay null — the drawer abbreviates / shows the
    /// "employee hasn't filled this in" placeholder.
    /// </summary>
    public async Task<StaffMember> GetStaffDetailsAsync(Guid staffId)
    {
        // If the staff read fails, the result still carries the requested Id. The identity fields
        // are then filled onto this bare object.
        var member = new StaffMember { Id = staffId };
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();

            // staff: company_entity.
            var staffResp = await http.GetAsync(
                $"/rest/v1/staff?id=eq.{staffId}&tenant_id=eq.{Tenant}&select=id,company_entity");
            if (staffResp.IsSuccessStatusCode)
            {
                var list = JsonSerializer.Deserialize<List<StaffMember>>(
                    await staffResp.Content.ReadAsStringAsync(), JsonOpts);
                // A successful staff read replaces the placeholder entirely. The select asks for
                // only id and company_entity, so other StaffMember fields stay at their defaults.
                if (list?.Count > 0) member = list[0];
            }

            // staff_identity: confidential columns.
            var identityResp = await http.GetAsync(
                $"/rest/v1/staff_identity?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}" +
                "&select=id_number,tax_number,passport_number,passport_country,date_of_birth");
            if (identityResp.IsSuccessStatusCode)
            {
                var list = JsonSerializer.Deserialize<List<StaffIdentityDto>>(
                    await identityResp.Content.ReadAsStringAsync(), JsonOpts);
                // Only the first identity row is used. When no row exists, every identity field
                // stays null, which the drawer shows as not filled in.
                if (list?.Count > 0)
                {
                    member.IdNumber = list[0].IdNumber;
                    member.TaxNumber = list[0].TaxNumber;
                    member.PassportNumber = list[0].PassportNumber;
                    member.PassportCountry = list[0].PassportCountry;
                    member.DateOfBirth = list[0].DateOfBirth;
                }
            }
            else Logger.Warn($"Personnel: staff_identity read {(int)identityResp.StatusCode}");

            // Start date — in its own statement so a database where the start-date column has
            // not been added yet still returns everything above.
            member.EmploymentStartDate = await ReadEmploymentStartAsync(http, staffId);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, not its message, and whatever was gathered before
            // the failure is still returned.
            Logger.Warn("Personnel: staff details read failed — " + ex.GetType().Name);
        }
        return member;
    }

    /// <summary>
    /// The start date is fetched in a separate request. A failure here, such as an unknown column,
    /// returns null without affecting the identity fields already read.
    /// </summary>
    private static async Task<string?> ReadEmploymentStartAsync(HttpClient http, Guid staffId)
    {
        try
        {
            var resp = await http.GetAsync(
                $"/rest/v1/staff_identity?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}" +
                "&select=employment_start_date");
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Returns the first string value found. A JSON null or a missing property falls
            // through to null.
            foreach (var el in doc.RootElement.EnumerateArray())
                if (el.TryGetProperty("employment_start_date", out var d) &&
                    d.ValueKind == System.Text.Json.JsonValueKind.String)
                    return d.GetString();
        }
        catch (Exception ex)
        {
            Logger.Warn("Personnel: start date read failed — " + ex.GetType().Name);
        }
        return null;
    }

    /// <summary>Saves the employment start date. Returns a message when the save could not
    /// be made (a missing database column when the schema is older than this build).</summary>
    public async Task<(bool Ok, string? Error)> SaveEmploymentStartAsync(Guid staffId, string isoDate)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // resolution=merge-duplicates together with on_conflict=staff_id turns this POST into
            // insert-or-update keyed on staff_id. return=minimal means no body comes back.
            http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");
            var content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["staff_id"] = staffId,
                ["tenant_id"] = TenantContext.Require(),
                ["employment_start_date"] = isoDate,
            }, JsonOpts), Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("/rest/v1/staff_identity?on_conflict=staff_id", content);
            if (resp.IsSuccessStatusCode) return (true, null);
            Logger.Warn($"Personnel: start date save {(int)resp.StatusCode}");
            // Any 400 is reported as the column not existing yet. Other statuses get a generic
            // refusal message that includes the code.
            return (false, resp.StatusCode == System.Net.HttpStatusCode.BadRequest
                ? "The start date field is not in the database yet (round 8 database change still to be approved)."
                : $"The database refused the save ({(int)resp.StatusCode}).");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>Records the employee's bank account type on their banking record.</summary>
    public async Task SaveBankAccountTypeAsync(Guid staffId, string label)
    {
        // Writes only account_type and updated_at, creating the banking row when absent. Unlike
        // the field savers below, a failure throws.
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer",
            "return=minimal,resolution=merge-duplicates");
        var content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["tenant_id"] = TenantContext.Require().ToString(),
            ["staff_id"] = staffId.ToString(),
            ["account_type"] = label,
            ["updated_at"] = DateTime.UtcNow.ToString("o"),
        }), Encoding.UTF8, "application/json");
        (await http.PostAsync("/rest/v1/staff_banking?on_conflict=staff_id", content))
            .EnsureSuccessStatusCode();
    }

    /// <summary>Saves one banking-details field — bank name, branch code,
    /// account number, account holder or account type — creating the banking row if absent.
    /// A refused save reports a readable message instead of the raw database error.</summary>
    // Single-field banking/address saves live in one place so the two cannot drift.
    public Task<string?> SaveBankingFieldAsync(Guid staffId, string column, string value) =>
        UpsertOneAsync("staff_banking", BankingColumns, staffId, column, value);

    public Task<string?> SaveAddressFieldAsync(Guid staffId, string column, string value) =>
        UpsertOneAsync("staff_address", AddressColumns, staffId, column, value);

    private async Task<string?> UpsertOneAsync(string table, HashSet<string> allowed,
        Guid staffId, string column, string value)
    {
        // The column name becomes a JSON key in the request, so only names in the table's
        // allow-list are accepted. Anything else is refused before any request is made.
        if (!allowed.Contains(column)) return "That field cannot be saved here.";
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");
            // One field per call, plus the tenant, staff key and a fresh UTC updated_at, so other
            // columns on an existing row are left as they are.
            var row = new Dictionary<string, object?>
            {
                ["tenant_id"] = TenantContext.Require().ToString(),
                ["staff_id"] = staffId.ToString(),
                [column] = value,
                ["updated_at"] = DateTime.UtcNow.ToString("o"),
            };
            var resp = await http.PostAsync($"/rest/v1/{table}?on_conflict=staff_id",
                new StringContent(JsonSerializer.Serialize(row), Encoding.UTF8, "application/json"));
            if (resp.IsSuccessStatusCode) return null;
            Logger.Warn($"Personnel: {table} save {(int)resp.StatusCode}");
            return $"The database refused the save ({(int)resp.StatusCode}).";
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// The columns UpsertOneAsync accepts for staff_banking.
    /// </summary>
    private static readonly HashSet<string> BankingColumns = new()
    {
        "bank_name", "branch_code", "account_number", "account_holder", "account_type"
    };
    /// <summary>
    /// The columns UpsertOneAsync accepts for staff_address. Province and country are written only
    /// by UpsertAddressAsync.
    /// </summary>
    private static readonly HashSet<string> AddressColumns = new()
    {
        "street_address", "suburb", "city", "postal_code"
    };

    /// <summary>Saves the editable staff details (phone number, email address)
    /// in the detail drawer. PATCH /rest/v1/staff?id=eq.{staffId} where `{column}` is the
    /// provided value; returns null on success or a user-readable error string on failure.</summary>
    private static readonly HashSet<string> StaffColumns = new()
    {
        "phone", "email"
    };

    public async Task<string?> SaveStaffFieldAsync(Guid staffId, string column, string value)
    {
        // Only phone and email can be changed through this method. The check runs before any
        // request.
        if (!StaffColumns.Contains(column)) return "That field cannot be saved here.";
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // return=representation is what lets the body below show whether any row was really
            // updated.
            http.DefaultRequestHeaders.Add("Prefer", "return=representation");
            var row = new Dictionary<string, object?> { [column] = value };
            var resp = await http.PatchAsync(
                $"/rest/v1/staff?id=eq.{staffId}&tenant_id=eq.{TenantContext.Require()}",
                new StringContent(JsonSerializer.Serialize(row), Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode)
                return $"The database refused the save ({(int)resp.StatusCode}).";
            // Supabase returns the updated rows: an empty list means nothing was changed —
            // only the owner may change these fields (so the task is reported as such).
            var returned = await resp.Content.ReadAsStringAsync();
            // A successful status with an empty array means the filter matched no row the caller
            // may update. That is reported as an ownership refusal, not as success.
            return returned.Trim() == "[]"
                ? "Only the owner can change a phone number or email address."
                : null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    // ---- Personal details (staff_identity) -----------------------------------

    /// <summary>Writes the confidential identity fields (from "Add staff member" or
    /// edit mode). Each is sent only when not null. Also writes company entity and employee
    /// code directly to `staff` since that's where they live.
    /// Failures are logged, never thrown — the staff row was already created (or already
    /// exists) and the user shouldn't see a hard error for a non-mandatory detail.</summary>
    public async Task PatchPersonalDetailsAsync(
        Guid staffId,
        string? taxNumber,
        string? idNumber,
        string? dateOfBirth,
        string? passportNumber,
        string? companyEntity,
        string? employeeCode = null,
        string? passportCountry = null)
    {
        var identityBody = new Dictionary<string, object?>();
        // Null means "leave unchanged" and the key is omitted. An empty string is sent and
        // overwrites the stored value.
        if (taxNumber is not null) identityBody["tax_number"] = taxNumber;
        if (idNumber is not null) identityBody["id_number"] = idNumber;
        if (dateOfBirth is not null) identityBody["date_of_birth"] = dateOfBirth;
        if (passportNumber is not null) identityBody["passport_number"] = passportNumber;
        if (passportCountry is not null) identityBody["passport_country"] = passportCountry;

        var staffBody = new Dictionary<string, object?>();
        if (companyEntity is not null) staffBody["company_entity"] = companyEntity;
        if (employeeCode is not null) staffBody["employee_code"] = employeeCode.Trim().ToUpperInvariant();

        try
        {
            // The tenant is fixed once, so the identity upsert and the staff patch use the same
            // value.
            var tenant = TenantContext.Require();
            // When no identity field was supplied, no identity request is made at all. The keys
            // added next do not count toward this check.
            if (identityBody.Count > 0)
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");
                // Key and tenant are added after the count check, so they alone never trigger a
                // write.
                identityBody["staff_id"] = staffId;
                identityBody["tenant_id"] = tenant;
                var content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(identityBody, JsonOpts),
                    Encoding.UTF8, "application/json");
                var resp = await http.PostAsync(
                    "/rest/v1/staff_identity?on_conflict=staff_id", content);
                // A failed identity save is logged and the staff patch still runs.
                if (!resp.IsSuccessStatusCode)
                    Logger.Warn($"Personnel: staff_identity save {(int)resp.StatusCode}");
            }
            if (staffBody.Count > 0)
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
                var content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(staffBody, JsonOpts),
                    Encoding.UTF8, "application/json");
                var resp = await http.PatchAsync(
                    $"/rest/v1/staff?id=eq.{staffId}&tenant_id=eq.{tenant}", content);
                if (!resp.IsSuccessStatusCode)
                    Logger.Warn($"Personnel: personal-details PATCH {(int)resp.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, so identity values never reach the log.
            Logger.Warn("Personnel: personal-details save failed — " + ex.GetType().Name);
        }
    }

    /// <summary>Address from staff_address.</summary>
    public async Task<StaffAddressRow?> GetAddressAsync(Guid staffId)
    {
        // Any failure, thrown or returned as a status, yields null. Callers cannot tell "no
        // address" from "read failed".
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/staff_address?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var list = System.Text.Json.JsonSerializer.Deserialize<List<StaffAddressRow>>(
                await resp.Content.ReadAsStringAsync(), JsonOpts);
            return list?.Count > 0 ? list[0] : null;
        }
        catch { return null; }
    }

    public async Task UpsertAddressAsync(StaffAddressRow row)
    {
        // Every address column is sent. Null members are serialised as JSON null and overwrite the
        // stored values.
        var body = new
        {
            tenant_id = TenantContext.Require().ToString(),
            staff_id = row.StaffId.ToString(),
            street_address = row.StreetAddress,
            suburb = row.Suburb,
            city = row.City,
            province = row.Province,
            postal_code = row.PostalCode,
            country = row.Country,
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");
        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/staff_address?on_conflict=staff_id", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Emergency contact.</summary>
    public async Task<StaffEmergencyContactRow?> GetEmergencyContactAsync(Guid staffId)
    {
        // As with the address, a failure and a missing row both return null.
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/staff_emergency_contact?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var list = System.Text.Json.JsonSerializer.Deserialize<List<StaffEmergencyContactRow>>(
                await resp.Content.ReadAsStringAsync(), JsonOpts);
            return list?.Count > 0 ? list[0] : null;
        }
        catch { return null; }
    }

    public async Task UpsertEmergencyContactAsync(StaffEmergencyContactRow row)
    {
        // Sends the full contact. Null members overwrite stored values with null.
        var body = new
        {
            tenant_id = TenantContext.Require().ToString(),
            staff_id = row.StaffId.ToString(),
            contact_name = row.ContactName,
            relationship = row.Relationship,
            phone_number = row.PhoneNumber,
            email_address = row.EmailAddress,
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");
        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/staff_emergency_contact?on_conflict=staff_id", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Detailed banking (staff_banking).</summary>
    public async Task<StaffBankingRow?> GetBankingAsync(Guid staffId)
    {
        // Unlike the address and contact readers, this one has no try/catch, so network errors
        // propagate to the caller.
        using var http = _supabase.CreateAuthenticatedHttp();
        var url = $"/rest/v1/staff_banking?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}";
        var resp = await http.GetAsync(url);
        if (!resp.IsSuccessStatusCode) return null;
        var list = System.Text.Json.JsonSerializer.Deserialize<List<StaffBankingRow>>(
            await resp.Content.ReadAsStringAsync(), JsonOpts);
        return list?.Count > 0 ? list[0] : null;
    }

    public async Task UpsertBankingAsync(StaffBankingRow row)
    {
        // A whole-row banking save. Null members overwrite the stored values, unlike the
        // single-field saver.
        var body = new
        {
            tenant_id = TenantContext.Require().ToString(),
            staff_id = row.StaffId.ToString(),
            bank_name = row.BankName,
            branch_code = row.BranchCode,
            account_number = row.AccountNumber,
            account_type = row.AccountType,
            account_holder = row.AccountHolder,
            updated_at = DateTime.UtcNow.ToString("o"),
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation,resolution=merge-duplicates");
        var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/staff_banking?on_conflict=staff_id", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Staff → self flow: looks up the staff row whose profile_id equals the
    /// currently-authenticated Supabase UID. Returns null when the user has no linked staff
    /// record (e.g. they log in but admin hasn't created their staff row yet).</summary>
    public async Task<StaffMember?> GetMyStaffRecordAsync()
    {
        // With no signed-in user, null is returned without any request.
        var uid = _supabase.CurrentUser?.Id;
        if (string.IsNullOrEmpty(uid)) return null;
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Matches on profile_id, the link between a login and a staff row, within the active
            // tenant. If several rows match, the first is returned.
            var url = $"/rest/v1/staff?profile_id=eq.{uid}&tenant_id=eq.{Tenant}" +
                      "&select=id,name,email,department,job_title,active,phone,avatar_path,employee_code";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var list = JsonSerializer.Deserialize<List<StaffMember>>(
                await resp.Content.ReadAsStringAsync(), JsonOpts);
            return list?.Count > 0 ? list[0] : null;
        }
        catch (Exception ex)
        {
            Logger.Warn("Personnel: GetMyStaffRecordAsync failed — " + ex.Message);
            return null;
        }
    }

    /// <summary>Central staff lookup the detail drawer needs. One spot
    /// rather than the drawer assembling its own HTTP code.</summary>
    public async Task<StaffMember?> GetStaffByIdAsync(Guid staffId)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/staff?id=eq.{staffId}&tenant_id=eq.{Tenant}" +
                      "&select=id,name,email,department,job_title,active,phone,avatar_path,employee_code";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            var list = JsonSerializer.Deserialize<List<StaffMember>>(
                await resp.Content.ReadAsStringAsync(), JsonOpts);
            return list?.Count > 0 ? list[0] : null;
        }
        catch (Exception ex)
        {
            Logger.Warn("Personnel: GetStaffByIdAsync failed — " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Newest documents come first. Any failure yields an empty list, not an exception.
    /// </summary>
    public async Task<List<StaffDocumentRow>> ListDocumentsAsync(Guid staffId)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/staff_documents" +
                      $"?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}" +
                      "&select=id,staff_id,category,title,storage_path,mime_type,file_size_bytes,created_at&order=created_at.desc";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return new List<StaffDocumentRow>();
            return JsonSerializer.Deserialize<List<StaffDocumentRow>>(
                await resp.Content.ReadAsStringAsync(), JsonOpts) ?? new List<StaffDocumentRow>();
        }
        catch (Exception ex)
        {
            Logger.Warn("Personnel: ListDocumentsAsync failed — " + ex.Message);
            return new List<StaffDocumentRow>();
        }
    }

    /// <summary>Full upload pipeline for a staff document. Puts the bytes
    /// into the `personnel-docs` Storage bucket at `{tenant_id}/{staff_id}/{doc_id}{ext}`
    /// (doc_id is a fresh GUID so repeated uploads of the same filename don't overwrite)
    /// then POSTs a `staff_documents` metadata row. Returns the saved metadata row.</summary>
    public async Task<StaffDocumentRow> UploadDocumentAsync(
        Guid staffId, string category, string originalFilename,
        string mimeType, byte[] bytes)
    {
        // A fresh id per upload, so two files with the same name get different storage paths.
        var docId = Guid.NewGuid();
        var ext = Path.GetExtension(originalFilename);
        // GetExtension can return null for null input; this normalises it to an empty string so
        // the path has no extension.
        if (string.IsNullOrWhiteSpace(ext)) ext = "";
        // Path layout is tenant/staff/docId+ext, for example "{tenant}/{staff}/{docId}.pdf".
        var storagePath = $"{TenantContext.Require()}/{staffId}/{docId}{ext}";

        // The bytes are stored before the metadata row. If the metadata insert below fails, the
        // uploaded object remains in the bucket.
        await UploadToBucketAsync("personnel-docs", storagePath, bytes, mimeType);

        var body = new Dictionary<string, object?>
        {
            ["tenant_id"] = TenantContext.Require().ToString(),
            ["staff_id"] = staffId.ToString(),
            ["category"] = string.IsNullOrWhiteSpace(category) ? "other" : category,
            ["title"] = originalFilename,
            ["storage_path"] = storagePath,
            ["mime_type"] = mimeType,
            ["file_size_bytes"] = (long)bytes.Length,
        };

        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var content = new StringContent(
            JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/staff_documents", content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Document metadata save failed ({(int)resp.StatusCode}): {Truncate(err, 200)}");
        }
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<StaffDocumentRow>>(json, JsonOpts)![0];
    }

    /// <summary>Downloads a staff document to a temp file and returns its
    /// absolute path, or null on any failure. The caller hands the file to the OS shell
    /// so Windows opens it with the registered app (PDF reader, image viewer, etc.).
    /// Filename is sanitised before being written to the temp dir so a malicious document
    /// title can't escape it.</summary>
    public async Task<string?> DownloadDocumentToTempAsync(string storagePath, string originalFilename)
    {
        var bytes = await DownloadFromBucketAsync("personnel-docs", storagePath);
        // An empty download is treated the same as a failed one.
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "syderio_personnel");
            Directory.CreateDirectory(tempDir);
            // Invalid filename characters are removed by splitting on them and joining the pieces.
            // On Windows, "a/b:c.pdf" becomes "abc.pdf". Directory separators are among the
            // removed characters, so the file always lands inside tempDir.
            var safeName = string.Concat(originalFilename.Split(Path.GetInvalidFileNameChars()));
            // If nothing is left after cleaning, the last segment of the storage path is used, for
            // example "{docId}.pdf".
            if (string.IsNullOrWhiteSpace(safeName))
                safeName = Path.GetFileName(storagePath);
            var dest = Path.Combine(tempDir, safeName);
            // A document with the same cleaned name overwrites the earlier temp copy.
            await File.WriteAllBytesAsync(dest, bytes);
            return dest;
        }
        catch (Exception ex)
        {
            Logger.Warn("Personnel: DownloadDocumentToTempAsync failed — " + ex.Message);
            return null;
        }
    }

    /// <summary>Same upload pipeline as documents but into the
    /// `staff-avatars` bucket and writing the path to `staff.avatar_path` instead of a
    /// documents row. `ext` is the source filename's extension (e.g. ".jpg") — the caller
    /// keeps the original so we don't have to guess from mime_type alone.</summary>
    public async Task<string> UploadAvatarAsync(Guid staffId, byte[] bytes, string ext, string mimeType)
    {
        // Accepts the extension with or without its dot: "jpg" becomes ".jpg".
        if (!ext.StartsWith('.')) ext = "." + ext;
        // The avatar path has no per-upload id, so a new avatar with the same extension replaces
        // the old object (x-upsert allows this). A different extension leaves the old file in
        // place.
        var storagePath = $"{TenantContext.Require()}/{staffId}{ext}";

        await UploadToBucketAsync("staff-avatars", storagePath, bytes, mimeType);

        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        var body = new { avatar_path = storagePath };
        var content = new StringContent(
            JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
        // The staff row is patched only after the upload succeeds, so avatar_path never points at
        // a file that failed to upload.
        var resp = await http.PatchAsync(
            $"/rest/v1/staff?id=eq.{staffId}&tenant_id=eq.{TenantContext.Require()}", content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Avatar path save failed ({(int)resp.StatusCode}): {Truncate(err, 200)}");
        }
        return storagePath;
    }

    /// <summary>Pulls avatar bytes down from Supabase Storage so the UI
    /// can wrap them in a BitmapImage without exposing the bucket URL. The bucket is
    /// private; the authenticated client fetches the tenant's avatars.</summary>
    public async Task<byte[]?> GetAvatarBytesAsync(string? avatarPath)
    {
        // A staff member with no avatar returns null without a request.
        if (string.IsNullOrWhiteSpace(avatarPath)) return null;
        return await DownloadFromBucketAsync("staff-avatars", avatarPath);
    }

    // ---- Per-business visibility setting -------------------------------------

    /// <summary>Reads tenant_settings.staff_see_own_warnings via GET. Returns the current
    /// setting, defaulting to false on any failure — safer to hide than to accidentally
    /// expose disciplinary records to staff before the per-business opt-in is explicit.</summary>
    public async Task<bool> GetStaffSeeOwnWarningsAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var url = $"/rest/v1/tenant_settings?tenant_id=eq.{Tenant}" +
                      "&select=staff_see_own_warnings&limit=1";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return false;
            var list = JsonSerializer.Deserialize<List<SeeOwnWarningsDto>>(
                await resp.Content.ReadAsStringAsync(), JsonOpts);
            // No settings row for the tenant counts as false.
            return list?.Count > 0 && list[0].StaffSeeOwnWarnings;
        }
        catch { return false; }
    }

    /// <summary>PATCH tenant_settings.staff_see_own_warnings. Throws on HTTP failure so the
    /// caller can show a user-facing error.</summary>
    public async Task SetStaffSeeOwnWarningsAsync(bool value)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        var body = new { staff_see_own_warnings = value };
        var content = new StringContent(
            JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
        // PATCH only updates an existing tenant_settings row. If none exists, no row is created.
        var resp = await http.PatchAsync(
            $"/rest/v1/tenant_settings?tenant_id=eq.{TenantContext.Require()}", content);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Could not save the warnings-visibility setting ({(int)resp.StatusCode}): {Truncate(err, 200)}");
        }
    }

    // ---- Storage bucket helpers (POST/GET via authenticated SupabaseClient) -------

    private async Task UploadToBucketAsync(string bucket, string path, byte[] bytes, string? mime)
    {
        // Supabase Storage API (classic object endpoint, compatible with any project):
        // POST /storage/v1/object/{bucket}/{path} with x-upsert to allow re-upload.
        using var http = _supabase.CreateAuthenticatedHttp();
        // x-upsert lets the same path be written again. The avatar replacement relies on this.
        http.DefaultRequestHeaders.Add("x-upsert", "true");
        using var content = new ByteArrayContent(bytes);
        try
        {
            // Media-type parameters are removed: "image/png; charset=x" becomes "image/png".
            var safeMime = string.IsNullOrWhiteSpace(mime) ? "application/octet-stream"
                : mime.Split(';')[0].Trim();
            // MediaTypeHeaderValue throws on a malformed type. The catch falls back to
            // application/octet-stream, so the upload still proceeds.
            content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue(safeMime);
        }
        catch { content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream"); }

        // The path is put into the URL as given, slashes included, so the tenant/staff folders
        // become folders in the bucket.
        var resp = await http.PostAsync($"/storage/v1/object/{bucket}/{path}", content);
        // Upload failures throw, with the storage error cut to 200 characters.
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Upload to {bucket} failed ({(int)resp.StatusCode}): {Truncate(err, 200)}");
        }
    }

    private async Task<byte[]?> DownloadFromBucketAsync(string bucket, string path)
    {
        // A blank path returns null without contacting storage.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            using var resp = await http.GetAsync($"/storage/v1/object/{bucket}/{path}");
            if (!resp.IsSuccessStatusCode)
            {
                // The storage path appears in the log, so download failures can be traced to a
                // specific object.
                Logger.Warn($"Personnel: download {bucket}/{path} failed ({(int)resp.StatusCode}).");
                return null;
            }
            // The whole object is read into memory.
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            Logger.Warn($"Personnel: DownloadFromBucketAsync({bucket}/{path}): {ex.Message}");
            return null;
        }
    }

    // ---- JSON helpers ---------------------------------------------------------

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        // Default snake_case naming policy so `display_name` ↔ DisplayName works without
        // a JsonPropertyName attribute on every model property.
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Tiny internal DTO for the staff_identity lookup — only the columns the
    /// drawer prefill needs.</summary>
    private sealed record StaffIdentityDto
    {
        /// <summary>
        /// Property names map through the snake_case policy in JsonOpts, for example IdNumber to
        /// id_number.
        /// </summary>
        public string? IdNumber { get; init; }
        public string? TaxNumber { get; init; }
        public string? PassportNumber { get; init; }
        public string? PassportCountry { get; init; }
        /// <summary>
        /// The date of birth is kept as the string the database returns; it is not parsed.
        /// </summary>
        public string? DateOfBirth { get; init; }
    }

    private sealed record SeeOwnWarningsDto
    {
        /// <summary>
        /// A missing or null column value deserialises to false.
        /// </summary>
        public bool StaffSeeOwnWarnings { get; init; }
    }
}
