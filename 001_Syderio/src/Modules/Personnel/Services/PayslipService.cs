/*
 * Reads, computes and stores payslip rows in the staff_payslips table through the Supabase REST
 * API. The three list methods filter by the read tenant and parse the JSON array with ParseList
 * and the Get helpers; any failure gives an empty list. ComputeDraftAsync asks PayrollDataService
 * for a whole tax year, takes the requested calendar month, adds pension from the current package
 * and builds a draft row with a JSON breakdown. It also sets LastWarnings, which the next compute
 * overwrites. UpsertDraftAsync saves such a row, and the finalise methods later set status to
 * finalised for one id or for a period's drafts.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syderio.Helpers;
using Syderio.Services;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services.Payroll;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// Persistence + calculation glue for the FloPay payslip.
///
/// The calculation itself lives in <see cref="PayrollDataService"/>; this service turns its
/// result into a payslip row and stores it. Nothing here talks to SARS.
/// </summary>
public sealed class PayslipService
{
    private readonly SupabaseClient _supabase;
    private readonly PayrollDataService _payroll;
    /// <summary>
    /// Reads filter on TenantContext.ReadFilter and writes go through TenantContext.Require. Both
    /// properties are evaluated on every access, so they follow the current tenant context rather
    /// than one captured at construction.
    /// </summary>
    private static Guid Tenant => TenantContext.ReadFilter;
    private static Guid WriteTenant => TenantContext.Require();

    /// <summary>Warnings from the most recent compute, e.g. "SARS 2026 table not captured, used 2025".</summary>
    public IReadOnlyList<string> LastWarnings { get; private set; } = Array.Empty<string>();

    public PayslipService(SupabaseClient supabase)
    {
        _supabase = supabase;
        // The payroll service shares this client. Its LastTaxTableSource is read in
        // ComputeDraftAsync, so it describes the most recent ComputeAsync made through this
        // instance.
        _payroll  = new PayrollDataService(supabase);
    }

    /// <summary>SARS tax year → assessment code for a given month, e.g. 2025-04 => 2026 (paye.tax_year).</summary>
    public static int TaxYearForPeriod(int year, int month) => month >= 3 ? year + 1 : year;

    // ─────────────────────────────────────────────────────────────────────────
    // Read
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<List<PayslipRow>> ListForStaffAsync(Guid staffId)
    {
        // Any non-success status or exception yields an empty list, so callers cannot tell "no
        // payslips" from a failed request. Only exceptions are logged.
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // staffId is a Guid, so it needs no escaping. Ordering by period text is chronological
            // because periods are zero-padded "yyyy-MM".
            var url =
                $"/rest/v1/staff_payslips?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}" +
                "&select=id,staff_id,period,gross,paye,uif_employee,pension,other_deductions,net_pay,breakdown,status,pdf_path,generated_at" +
                "&order=period.desc";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return new List<PayslipRow>();
            var json = await resp.Content.ReadAsStringAsync();
            return ParseList(json);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Payslip: ListForStaffAsync failed — {ex.Message}");
            return new List<PayslipRow>();
        }
    }

    public async Task<List<PayslipRow>> ListForPeriodAsync(string period)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // A null period is sent as an empty string, which matches no ordinary "yyyy-MM" row.
            var url =
                $"/rest/v1/staff_payslips?period=eq.{Uri.EscapeDataString(period ?? "")}&tenant_id=eq.{Tenant}" +
                "&select=id,staff_id,period,gross,paye,uif_employee,pension,other_deductions,net_pay,breakdown,status,pdf_path,generated_at";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return new List<PayslipRow>();
            var json = await resp.Content.ReadAsStringAsync();
            return ParseList(json);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Payslip: ListForPeriodAsync failed — {ex.Message}");
            return new List<PayslipRow>();
        }
    }

    /// <summary>Finalised, posted payslips across a period range (e.g. "the tax year 2025-03 → 2026-02").</summary>
    public async Task<List<PayslipRow>> ListFinalisedBetweenAsync(string fromPeriod, string toPeriod)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Both bounds are inclusive and compare as text. This works because periods are
            // zero-padded. For example, "2025-03" to "2026-02" takes in "2025-11" and "2026-01"
            // but not "2026-03".
            var url =
                $"/rest/v1/staff_payslips?period=gte.{Uri.EscapeDataString(fromPeriod ?? "")}&period=lte.{Uri.EscapeDataString(toPeriod ?? "")}&status=eq.finalised&tenant_id=eq.{Tenant}" +
                "&select=id,staff_id,period,gross,paye,uif_employee,pension,other_deductions,net_pay,breakdown,status,pdf_path,generated_at";
            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return new List<PayslipRow>();
            var json = await resp.Content.ReadAsStringAsync();
            return ParseList(json);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Payslip: ListFinalisedBetweenAsync failed — {ex.Message}");
            return new List<PayslipRow>();
        }
    }

    /// <summary>
    /// Expects an array root; any other body makes EnumerateArray throw, and the calling method's
    /// catch turns that into an empty list. Missing or mistyped fields become Guid.Empty, null
    /// amounts, a "draft" status or a default GeneratedAt rather than errors.
    /// </summary>
    private static List<PayslipRow> ParseList(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<PayslipRow>();
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            var p = new PayslipRow
            {
                Id                = GetGuid(el, "id"),
                StaffId           = GetGuid(el, "staff_id"),
                Period            = GetString(el, "period") ?? "",
                Gross             = GetDecimal(el, "gross"),
                Paye              = GetDecimal(el, "paye"),
                UifEmployee       = GetDecimal(el, "uif_employee"),
                Pension           = GetDecimal(el, "pension"),
                OtherDeductions   = GetDecimal(el, "other_deductions"),
                NetPay            = GetDecimal(el, "net_pay"),
                Status            = GetString(el, "status") ?? "draft",
                PdfPath           = GetString(el, "pdf_path"),
                GeneratedAt       = GetDateTime(el, "generated_at"),
            };
            // The breakdown is kept as raw JSON text so UpsertDraftAsync can write it back
            // unchanged. A JSON null leaves Breakdown unset.
            if (el.TryGetProperty("breakdown", out var bd) && bd.ValueKind != JsonValueKind.Null)
            {
                p.Breakdown = bd.GetRawText();
            }
            list.Add(p);
        }
        return list;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Compute a draft for a staff member + period
    // ─────────────────────────────────────────────────────────────────────────

    public async Task<PayslipRow?> ComputeDraftAsync(Guid staffId, int year, int month, StaffMember? staff = null, EmployeePayrollSetup? setup = null, PayrollEmployer? employer = null)
    {
        // March starts the next assessment year: 2025-03 gives 2026 and 2025-02 gives 2025.
        var taxYear = TaxYearForPeriod(year, month);

        // The FloPay setup wins when present; the staff record backs the date of birth and the company.
        DateOnly? dateOfBirth = staff is null ? null : PayrollPersonFacts.DateOfBirthFrom(staff.DateOfBirth, staff.IdNumber);
        // With a setup, ToFacts builds the facts. Without one, a staff record alone supplies only
        // date of birth and company. With neither, null facts go to the engine.
        PayrollPersonFacts? facts = setup != null
            ? FloPayDefaults.ToFacts(setup, dateOfBirth, staff?.CompanyEntity)
            : staff is null ? null : new()
            {
                DateOfBirth = dateOfBirth,
                Entity      = staff.CompanyEntity,
            };

        var result = await _payroll.ComputeAsync(staffId, taxYear, facts: facts, employer: employer);
        // Set before the null check, so a null result clears LastWarnings to empty instead of
        // leaving the previous compute's warnings.
        LastWarnings = result?.Warnings ?? Array.Empty<string>();
        if (result == null) return null;

        // The engine returns the whole tax year; only the matching calendar month is used. If that
        // month is absent the result is null, with LastWarnings already updated.
        var month1 = result.Months.FirstOrDefault(m => m.CalendarMonth == month);
        if (month1 == null) return null;

        // Pension isn't on the payroll result, it comes off the package; read it once.
        var package = await _payroll.GetCurrentPackageAsync(staffId);
        var pensionMonthly = package?.PensionMonthly ?? 0m;

        // Gross and PAYE both include the bonus. A negative non-tax allowance becomes a positive
        // deduction: -350 gives other 350, while +200 gives 0 and only shows in the breakdown as
        // nontax_adjustment.
        var grossTotal = month1.GrossSalary + month1.Bonus;
        var payeTotal  = month1.PayeSalary + month1.PayeBonus;
        var other      = month1.NonTaxAllowance < 0 ? -month1.NonTaxAllowance : 0m;

        // Serialised with default options, so the keys stay exactly as written here. annual_paye
        // joins regular and bonus tax. annual_pension is monthly times 12, so 1,500 gives 18,000.
        // medical_credit_monthly is the annual credit divided by 12.
        var breakdown = new
        {
            tax_year         = taxYear,
            calendar_month   = month,
            company          = staff?.CompanyEntity ?? employer?.Code,
            gross_salary     = month1.GrossSalary,
            bonus            = month1.Bonus,
            nontax_adjustment = month1.NonTaxAllowance,
            paye_salary      = month1.PayeSalary,
            paye_bonus       = month1.PayeBonus,
            uif_employee     = month1.UifEmployee,
            uif_employer     = month1.UifEmployer,
            sdl              = month1.Sdl,
            pension          = pensionMonthly,
            net_pay          = month1.NetPay,
            cost_to_company  = month1.CostToCompany,
            car_allowance    = package?.CarAllowanceMonthly ?? 0m,
            medical_aid      = package?.MedicalAidMonthly ?? 0m,
            // The engine's own annual basis, so the drawer can show the SARS arithmetic
            // a tax practitioner would re-perform line by line.
            annual_gross     = result.AnnualGross,
            annual_paye      = result.AnnualPaye + result.AnnualBonusTax,
            annual_pension   = pensionMonthly * 12m,
            annual_medical   = (package?.MedicalAidMonthly ?? 0m) * 12m,
            medical_credit_monthly = result.MedicalCreditAnnual / 12m,
            director         = setup?.Director.ToString(),
            rule_mode        = result.Mode.ToString(),
            source           = _payroll.LastTaxTableSource,
            warnings         = result.Warnings,
        };

        // Period is zero-padded, so year 2025 and month 4 give "2025-04". Id, PdfPath and
        // GeneratedAt stay at their defaults in this draft.
        return new PayslipRow
        {
            StaffId         = staffId,
            Period          = $"{year:D4}-{month:D2}",
            Gross           = grossTotal,
            Paye            = payeTotal,
            UifEmployee     = month1.UifEmployee,
            Pension         = pensionMonthly,
            OtherDeductions = other,
            NetPay          = month1.NetPay,
            Breakdown       = JsonSerializer.Serialize(breakdown),
            Status          = "draft",
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Write
    // ─────────────────────────────────────────────────────────────────────────

    public async Task UpsertDraftAsync(PayslipRow row)
    {
        // Null values such as generated_by with no signed-in user are dropped when the JSON is
        // built below. A blank status is saved as "draft".
        var body = new Dictionary<string, object?>
        {
            ["tenant_id"]        = WriteTenant.ToString(),
            ["staff_id"]         = row.StaffId.ToString(),
            ["period"]           = row.Period,
            ["gross"]            = row.Gross,
            ["paye"]             = row.Paye,
            ["uif_employee"]     = row.UifEmployee,
            ["pension"]          = row.Pension,
            ["other_deductions"] = row.OtherDeductions,
            ["net_pay"]          = row.NetPay,
            ["status"]           = string.IsNullOrWhiteSpace(row.Status) ? "draft" : row.Status,
            ["generated_by"]     = _supabase.CurrentUser?.Id,
        };

        using var http = _supabase.CreateAuthenticatedHttp();
        // With on_conflict set to tenant_id,staff_id,period, merge-duplicates turns the POST into
        // an upsert. Recomputing a period updates that staff member's existing row instead of
        // adding a second. return=minimal asks for no body back.
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal,resolution=merge-duplicates");

        // Breakdown is JSONB — inject the raw JSON by hand so the serialiser does not
        // double-quote it.
        var sb = new StringBuilder();
        // Each value is serialised on its own and the keys are written as they are. The breakdown
        // is appended verbatim, so it must already be valid JSON or the request is rejected.
        sb.Append('{');
        var first = true;
        foreach (var kv in body)
        {
            if (kv.Value is null) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"').Append(kv.Key).Append("\":");
            sb.Append(JsonSerializer.Serialize(kv.Value));
        }
        // A blank breakdown leaves the column out of the request entirely.
        if (!string.IsNullOrWhiteSpace(row.Breakdown))
        {
            if (!first) sb.Append(',');
            sb.Append("\"breakdown\":").Append(row.Breakdown);
        }
        sb.Append('}');

        var content = new StringContent(sb.ToString(), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/staff_payslips?on_conflict=tenant_id,staff_id,period", content);
        // Unlike the reads, a failed save throws. The message carries the status code and at most
        // the first 200 characters of the response body.
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Payslip save failed ({(int)resp.StatusCode}): {Trunc(errBody)}");
        }
    }

    /// <summary>
    /// Finalises by id within the write tenant whatever the row's current status. A non-success
    /// response throws through EnsureSuccessStatusCode.
    /// </summary>
    public async Task FinaliseAsync(Guid payslipId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        // JsonOpts uses lower snake case, which leaves "status" unchanged.
        var body = JsonSerializer.Serialize(new { status = "finalised" }, JsonOpts);
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"/rest/v1/staff_payslips?id=eq.{payslipId}&tenant_id=eq.{WriteTenant}", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Only rows still in draft for that period are patched, so rows that are already finalised are
    /// not rewritten.
    /// </summary>
    public async Task FinalisePeriodAsync(string period)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        http.DefaultRequestHeaders.Add("Prefer", "return=minimal");
        var body = JsonSerializer.Serialize(new { status = "finalised" }, JsonOpts);
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await http.PatchAsync($"/rest/v1/staff_payslips?period=eq.{Uri.EscapeDataString(period ?? "")}&status=eq.draft&tenant_id=eq.{WriteTenant}", content);
        resp.EnsureSuccessStatusCode();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Static JSON helpers
    // ─────────────────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling              = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// A JSON null or an unparsable string gives Guid.Empty.
    /// </summary>
    private static Guid GetGuid(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && Guid.TryParse(v.GetString(), out var g) ? g : Guid.Empty;
    private static string? GetString(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Only JSON numbers count. A numeric string gives null here, because these helpers do not use
    /// JsonOpts.
    /// </summary>
    private static decimal? GetDecimal(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
    /// <summary>
    /// A missing or unparsable timestamp gives default(DateTime).
    /// </summary>
    private static DateTime GetDateTime(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && DateTime.TryParse(v.GetString(), out var d) ? d : default;
    /// <summary>
    /// A 450-character body becomes its first 200 characters plus an ellipsis, 201 characters in
    /// all.
    /// </summary>
    private static string Trunc(string s) => s.Length > 200 ? s[..200] + "…" : s;
}
