/*
 * Reads and writes the payroll setup tables through a PostgREST-style REST API: tax-year
 * constants, tax brackets, CPI rows and per-staff pay packages. Every call opens its own
 * authenticated HttpClient from the shared client and disposes it when done. Reads filter on the
 * tenant from TenantContext.ReadFilter, while writes stamp and filter with
 * TenantContext.Require(). Tax years, brackets and CPI are saved by deleting the tenant's rows for
 * the year and then posting the replacements. Pay packages are upserted on (staff_id,
 * effective_from) and retried with optional columns dropped when the server rejects them.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Syderio.Modules.Personnel.Models;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// CRUD for tax-year constants (<c>payroll_tax_year</c>), bracket rows, CPI uplifts, and
/// per-staff pay packages. Pairs with <see cref="PayrollTaxService"/> (the calculator
/// itself) — that one READS these tables; this one WRITES them. Kept separate so the
/// engine stays read-only/safe and admin screens don't accidentally inherit privileged
/// calculation code paths.
/// </summary>
public sealed class PayrollAdminService
{
    /// <summary>
    /// Source of authenticated HttpClient instances; no HTTP client is kept between calls.
    /// </summary>
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Used only in GET query strings; write paths call TenantContext.Require() directly instead.
    /// </summary>
    private static Guid Tenant => Syderio.Services.TenantContext.ReadFilter;

    /// <summary>
    /// Used only for deserializing responses; SnakeCaseLower maps columns such as tax_year onto
    /// TaxYear. Write payloads are serialized without these options because their property names
    /// already match the column names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    };

    public PayrollAdminService(SupabaseClient supabase) => _supabase = supabase;

    // ----- Tax year constants -----

    public async Task<List<TaxYearRow>> ListTaxYearsAsync()
    {
        // Any exception is logged and yields an empty list, so callers cannot tell a failure apart
        // from a tenant with no years.
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Newest tax year comes first.
            var resp = await http.GetAsync($"/rest/v1/payroll_tax_year?tenant_id=eq.{Tenant}&order=tax_year.desc");
            if (!resp.IsSuccessStatusCode) return new List<TaxYearRow>();
            return JsonSerializer.Deserialize<List<TaxYearRow>>(await resp.Content.ReadAsStringAsync(), JsonOpts)
                ?? new List<TaxYearRow>();
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("Payroll admin: list tax years — " + ex.Message);
            return new List<TaxYearRow>();
        }
    }

    /// <summary>
    /// Returns null for a non-success status or when no row matches; transport exceptions are not
    /// caught here.
    /// </summary>
    public async Task<TaxYearRow?> GetTaxYearAsync(int year)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var resp = await http.GetAsync($"/rest/v1/payroll_tax_year?tenant_id=eq.{Tenant}&tax_year=eq.{year}&limit=1");
        if (!resp.IsSuccessStatusCode) return null;
        var list = JsonSerializer.Deserialize<List<TaxYearRow>>(await resp.Content.ReadAsStringAsync(), JsonOpts);
        // limit=1 means at most one row comes back; an empty or null list maps to null.
        return list is { Count: > 0 } ? list[0] : null;
    }

    /// <summary>
    /// The row is keyed only by tenant and TaxYear, and every listed column is written from the
    /// row. If the DELETE succeeds and the POST then throws, the year is left with no row until it
    /// is saved again.
    /// </summary>
    public async Task UpsertTaxYearAsync(TaxYearRow row)
    {
        var payload = new
        {
            tenant_id = TenantContext.Require().ToString(),
            tax_year = row.TaxYear,
            primary_rebate = row.PrimaryRebate,
            secondary_rebate = row.SecondaryRebate,
            tertiary_rebate = row.TertiaryRebate,
            uif_rate = row.UifRate,
            uif_monthly_ceiling = row.UifMonthlyCeiling,
            sdl_rate = row.SdlRate,
            medical_credit_main = row.MedicalCreditMain,
            medical_credit_dependant = row.MedicalCreditDependant,
        };
        // Delete-then-insert: the row for (tenant_id, tax_year) is replaced as a whole.
        using (var del = _supabase.CreateAuthenticatedHttp())
        {
            var r = await del.DeleteAsync($"/rest/v1/payroll_tax_year?tenant_id=eq.{TenantContext.Require()}&tax_year=eq.{row.TaxYear}");
            r.EnsureSuccessStatusCode();
        }
        using var http = _supabase.CreateAuthenticatedHttp();
        // return=minimal asks the server not to echo the inserted row back, so the response body
        // is not read.
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/payroll_tax_year", content);
        resp.EnsureSuccessStatusCode();
    }

    // ----- Brackets -----

    public async Task<List<BracketRow>> GetBracketsAsync(int year)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var resp = await http.GetAsync($"/rest/v1/payroll_tax_bracket?tenant_id=eq.{Tenant}&tax_year=eq.{year}&order=income_from.asc");
        // Unlike the other reads, a failed status throws HttpRequestException instead of returning
        // an empty result.
        resp.EnsureSuccessStatusCode();
        var list = JsonSerializer.Deserialize<List<BracketRow>>(await resp.Content.ReadAsStringAsync(), JsonOpts)
            ?? new List<BracketRow>();
        // Overwrites TaxYear on every returned row with the requested year, so callers can rely on
        // it whatever the response carried.
        foreach (var b in list) b.TaxYear = year;
        return list;
    }

    /// <summary>
    /// Replace all brackets for a year — the admin screen treats the bracket table as a
    /// single editable block, then saves the whole thing in one shot. Simpler than
    /// per-row editing for the small/static data set and keeps SARS-published totals
    /// together regardless of tweak order.
    /// </summary>
    public async Task ReplaceAllBracketsAsync(int year, IReadOnlyList<BracketRow> rows)
    {
        // The delete runs before the empty check. An empty rows list therefore clears the year's
        // brackets instead of leaving them unchanged.
        using (var del = _supabase.CreateAuthenticatedHttp())
        {
            var r = await del.DeleteAsync($"/rest/v1/payroll_tax_bracket?tenant_id=eq.{TenantContext.Require()}&tax_year=eq.{year}");
            r.EnsureSuccessStatusCode();
        }
        // Nothing is posted for zero rows, which avoids an empty-array insert.
        if (rows.Count == 0) return;
        // Every bracket is sent in one JSON array, so all rows go in a single POST request. The
        // objects are boxed to object so the list serializes as a plain array.
        var payload = rows.Select(r => (object)new
        {
            tenant_id = TenantContext.Require().ToString(),
            tax_year = year,
            income_from = r.IncomeFrom,
            income_to = r.IncomeTo,
            base_tax = r.BaseTax,
            marginal_rate = r.MarginalRate,
        }).ToList();
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/payroll_tax_bracket", content);
        resp.EnsureSuccessStatusCode();
    }

    // ----- CPI -----

    public async Task<CpiRow?> GetCpiAsync(int year)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var resp = await http.GetAsync($"/rest/v1/payroll_cpi?tenant_id=eq.{Tenant}&tax_year=eq.{year}&limit=1");
        if (!resp.IsSuccessStatusCode) return null;
        var list = JsonSerializer.Deserialize<List<CpiRow>>(await resp.Content.ReadAsStringAsync(), JsonOpts);
        return list is { Count: > 0 } ? list[0] : null;
    }

    /// <summary>
    /// Same delete-then-insert pattern as the tax-year upsert. The previous Notes value is replaced
    /// along with the percentage.
    /// </summary>
    public async Task UpsertCpiAsync(CpiRow row)
    {
        var payload = new { tenant_id = TenantContext.Require().ToString(), tax_year = row.TaxYear, cpi_pct = row.CpiPct, notes = row.Notes };
        using (var del = _supabase.CreateAuthenticatedHttp())
        {
            var r = await del.DeleteAsync($"/rest/v1/payroll_cpi?tenant_id=eq.{TenantContext.Require()}&tax_year=eq.{row.TaxYear}");
            r.EnsureSuccessStatusCode();
        }
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/payroll_cpi", content);
        resp.EnsureSuccessStatusCode();
    }

    // ----- Staff pay packages -----

    public async Task<List<PayPackageRow>> ListPackagesAsync(Guid staffId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        // Order newest first so the screen can just take [0] as the active package.
        var resp = await http.GetAsync($"/rest/v1/staff_pay_package?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}&order=effective_from.desc");
        // A failed status returns an empty list, which the screen will treat as having no active
        // package.
        if (!resp.IsSuccessStatusCode) return new List<PayPackageRow>();
        return JsonSerializer.Deserialize<List<PayPackageRow>>(await resp.Content.ReadAsStringAsync(), JsonOpts)
            ?? new List<PayPackageRow>();
    }

    public async Task UpsertPackageAsync(PayPackageRow row)
    {
        // Build the payload with a mutable dict instead of an anonymous type so we
        // can drop columns the database hasn't been migrated to. The extra-bonus
        // columns (extra_bonus_*) plus bonus_amount_override may be missing from the
        // schema — without this fallback, every save fails with "Could not find the column".
        var fullPayload = new Dictionary<string, object?>
        {
            ["tenant_id"] = TenantContext.Require().ToString(),
            ["staff_id"] = row.StaffId.ToString(),
            ["effective_from"] = row.EffectiveFrom,
            ["annual_gross_salary"] = row.AnnualGrossSalary,
            ["pension_monthly"] = row.PensionMonthly,
            ["car_allowance_monthly"] = row.CarAllowanceMonthly,
            ["nontax_allowance_monthly"] = row.NontaxAllowanceMonthly,
            ["medical_aid_monthly"] = row.MedicalAidMonthly,
            ["medical_main_beneficiaries"] = row.MedicalMainBeneficiaries,
            ["medical_dependants"] = row.MedicalDependants,
            ["medical_credit_annual_override"] = row.MedicalCreditAnnualOverride,
            ["bonus_enabled"] = row.BonusEnabled,
            ["bonus_month"] = row.BonusMonth,
            ["bonus_amount_override"] = row.BonusAmountOverride,
            ["extra_bonus_enabled"] = row.ExtraBonusEnabled,
            ["extra_bonus_month"] = row.ExtraBonusMonth,
            ["extra_bonus_amount"] = row.ExtraBonusAmount,
            ["is_directors_fees"] = row.IsDirectorsFees,
        };

        using var http = _supabase.CreateAuthenticatedHttp();
        // With on_conflict below, merge-duplicates turns the POST into an insert-or-update.
        // Because the header sits on this client, every retry in this method carries it too.
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");
        // Same staff_id + effective_from = update in place; new effective_from = new row.

        async Task<HttpResponseMessage> Post(Dictionary<string, object?> payload)
        {
            // Serializes the current state of the dictionary, so any columns removed before a
            // retry are absent from the request body.
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return await http.PostAsync("/rest/v1/staff_pay_package?on_conflict=staff_id,effective_from", content);
        }

        // The first attempt sends every column.
        var resp = await Post(fullPayload);
        if (!resp.IsSuccessStatusCode)
        {
            // For each known optional column named in the latest PostgREST error,
            // drop it from the payload and retry.
            var fallbackColumns = new[] { "extra_bonus_amount", "extra_bonus_month", "extra_bonus_enabled",
                                          "bonus_amount_override" };
            // Suppose the error body names extra_bonus_month. At i=0 extra_bonus_amount is not
            // mentioned, so the loop continues. At i=1 the column matches, is removed and the POST
            // is retried. If that retry fails, i is reset and the scan restarts against the new
            // error body. Removed keys fail the ContainsKey test, so there are at most four
            // retries.
            for (var i = 0; i < fallbackColumns.Length; i++)
            {
                var col = fallbackColumns[i];
                // Reads the latest response, so each pass checks the error returned by the most
                // recent POST.
                var bodyText = await resp.Content.ReadAsStringAsync();
                if (!fullPayload.ContainsKey(col) || !bodyText.Contains(col, StringComparison.OrdinalIgnoreCase)) continue;
                Syderio.Helpers.Logger.Warn($"Payroll: staff_pay_package.{col} column missing — saving without it. " +
                    "Architecture needs to add the column.");
                fullPayload.Remove(col);
                resp = await Post(fullPayload);
                if (resp.IsSuccessStatusCode) break;
                // Set to -1 so the loop's increment restarts the scan at index 0 against the new
                // response.
                i = -1;
            }
        }
        // Throws when the final response still failed, including any error that does not name one
        // of the optional columns.
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeletePackageAsync(Guid id)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        // Deletes a single package by its id alone; a failed status throws.
        var resp = await http.DeleteAsync($"/rest/v1/staff_pay_package?id=eq.{id}");
        resp.EnsureSuccessStatusCode();
    }
}
