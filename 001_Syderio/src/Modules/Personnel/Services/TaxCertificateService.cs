using System.Net.Http;
using System.Text;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// IRP5/IT3 certificates and the EMP501 reconciliation, built from FloPay's
/// finalised monthly payslips.  <see cref="BuildAsync"/> reads a tax year's
/// payslips for one company, assembles each employee's details and hands
/// <see cref="TaxCertificateBuilder"/> the lot; final certificates can then
/// be published for employee self-service.
/// </summary>
public sealed class TaxCertificateService
{
    private readonly SupabaseClient _supabase;
    private readonly PayslipService _payslips;
    private static Guid Tenant => TenantContext.ReadFilter;
    private readonly SensitivePersonnelService _people;
    public TaxCertificateService(SupabaseClient supabase)
    {
        _supabase = supabase;
        _payslips = new PayslipService(supabase);
        _people = new SensitivePersonnelService(supabase);
    }

    // -------- Build --------

    public sealed record CertificateSet(
        string Company,
        int TaxYear,
        int PeriodMonth,
        IReadOnlyList<TaxCertificate> Certificates,
        Emp501Summary Emp501,
        IReadOnlyDictionary<int, string> CodeNames,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// The certificates for one company and tax year, from the finalised
    /// payslips, at the month the submission period closes on.
    /// </summary>
    public async Task<CertificateSet> BuildAsync(FloPayContext ctx, string company,
        int taxYear, int periodMonth)
    {
        var warnings = new List<string>();
        var window = TaxCertificateBuilder.Months(taxYear, periodMonth);
        // Only the first and last months of the window bound the query, so the window must be in
        // date order.
        var finalised = await _payslips.ListFinalisedBetweenAsync(window[0], window[^1]);
        var people = ctx.People.ToDictionary(p => p.Staff.Id);

        // A payslip's company is the one recorded in its breakdown, falling
        // back to the employee's FloPay company.
        static string? CompanyOf(PayslipRow r, Dictionary<Guid, FloPayContext.Person> people) =>
            FloPayContext.CompanyFromBreakdown(r.Breakdown)
            ?? (people.TryGetValue(r.StaffId, out var p) ? p.Company : null);

        // Matching is case-insensitive; payslips whose company resolves to null never match and
        // drop out silently, unlike unreadable breakdowns, which are counted in the warnings.
        var mine = finalised.Where(r => string.Equals(
            CompanyOf(r, people), company, StringComparison.OrdinalIgnoreCase)).ToList();

        // Payslips whose breakdown can't be read are left out, and said so.
        var unread = mine.Where(r => PayslipMonth.FromBreakdown(r.Period, r.Breakdown) is null).ToList();
        if (unread.Count > 0)
            warnings.Add($"{unread.Count} finalised payslip(s) have no readable breakdown and are left out.");

        var setup = ctx.Setup;
        var state = setup.TaxYear(company, taxYear, periodMonth);
        var payeRef = setup.Company(company).Paye.Reference ?? "";

        // The rule book's tax year supplies the directors' rules; its IRP5
        // code names fall back to the built-in ones.
        var year = ctx.Rulebook?.BuildTaxYear(taxYear).Year;
        var codes = ctx.Rulebook?.Irp5Codes(taxYear);
        // An empty code list from the rule book is treated like no rule book, so names always has
        // the built-in descriptions at least.
        var names = codes is { Count: > 0 } ? codes : TaxCertificateBuilder.BuiltInDescriptions;

        var certs = new List<TaxCertificate>();
        foreach (var group in mine.GroupBy(r => r.StaffId))
        {
            var slips = group.Select(r => PayslipMonth.FromBreakdown(r.Period, r.Breakdown))
                .Where(m => m is not null).Select(m => m!).ToList();
            if (slips.Count == 0) continue;
            var emp = await EmployeeAsync(group.Key, people.GetValueOrDefault(group.Key),
                setup.Employee(group.Key));
            // A staff member with no stored certificate number gets null here, and the builder
            // receives that null rather than a generated number.
            state.CertificateNumbers.TryGetValue(group.Key.ToString(), out var number);
            certs.Add(TaxCertificateBuilder.Build(emp, slips, taxYear, periodMonth,
                payeRef, number, year?.DirectorRules));
        }
        // Ordering is by surname only; people without a surname (empty names) sort first, and ties
        // keep grouping order.
        certs = certs.OrderBy(c => c.Employee.Surname, StringComparer.OrdinalIgnoreCase).ToList();

        // The EMP501 mirrors the certificates — built from the same rows, not
        // a second query, so the two cannot disagree about who was paid.
        var monthsOfMine = mine.Select(r => PayslipMonth.FromBreakdown(r.Period, r.Breakdown))
            .Where(m => m is not null).Select(m => m!);
        // The EMP501 takes every readable month of this company's payslips, including staff whose
        // group produced no certificate only if their slips were all unreadable, which cannot
        // happen here, so its totals and the certificates cover the same people.
        var emp501 = Emp501Builder.Build(company, taxYear, periodMonth, monthsOfMine,
            state.PaidToSars, certs);

        return new CertificateSet(company, taxYear, periodMonth, certs, emp501,
            names, warnings);
    }

    /// <summary>
    /// The employee's block for the certificate: staff record, details,
    /// address and banking, plus the director flag from the payroll setup.
    /// </summary>
    private async Task<CertificateEmployee> EmployeeAsync(Guid staffId, FloPayContext.Person? person,
        EmployeePayrollSetup setup)
    {
        // FloPay's person record wins over the stored staff row; if neither exists a bare record
        // with only the id is used, so the certificate still builds, with empty name fields.
        var staff = person?.Staff ?? await _people.GetStaffByIdAsync(staffId) ?? new StaffMember { Id = staffId };
        // Unlike staff, details has no fallback, and its fields are read below without null
        // checks.
        var details = person?.Details ?? await _people.GetStaffDetailsAsync(staffId);
        var address = await _people.GetAddressAsync(staffId);
        var banking = await _people.GetBankingAsync(staffId);

        var (first, last) = SplitName(staff.Name);
        var accountType = CertificateEmployee.BankTypeFrom(banking?.AccountType);
        // A blank or unrecognised account type still counts as 1 when an account number is
        // present, so a certificate with banking details never carries type 0 beside a number.
        if (accountType == 0 && !string.IsNullOrWhiteSpace(banking?.AccountNumber)) accountType = 1;

        return new CertificateEmployee
        {
            StaffId = staffId,
            EmployeeNumber = staff.EmployeeCode,
            Surname = last,
            FirstNames = first,
            IdNumber = details.IdNumber,
            PassportNumber = details.PassportNumber,
            PassportCountry = details.PassportCountry,
            DateOfBirth = PayrollPersonFacts.DateOfBirthFrom(details.DateOfBirth, details.IdNumber),
            TaxNumber = details.TaxNumber,
            Email = staff.Email,
            BusinessTel = staff.Phone,
            Cell = staff.Phone,
            Street = address?.StreetAddress,
            Suburb = address?.Suburb,
            City = address?.City,
            PostalCode = address?.PostalCode,
            CountryCode = TaxCertificateService.CountryCode(address?.Country),
            BankAccountType = accountType,
            BankAccountNumber = banking?.AccountNumber,
            BankBranchCode = banking?.BranchCode,
            BankName = banking?.BankName,
            AccountHolder = banking?.AccountHolder ?? staff.Name,
            Director = setup.Director,
            EmploymentStart = MissingDetails.ParseDate(details.EmploymentStartDate),
        };
    }

    /// <summary>Up to two first names, and the last word as the surname;
    /// a mononym goes on the surname.</summary>
    public static (string First, string Last) SplitName(string? full)
    {
        var parts = (full ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: "Anna Maria Louise van Wyk" gives ("Anna Maria", "Wyk"): only the first two of
        // the words before the last are kept, and a multi-word surname keeps only its last word.
        return parts.Length switch
        {
            0 => (null!, null!),
            1 => (null!, parts[0]),
            _ => (string.Join(' ', parts[..^1].Take(2)), parts[^1]),
        };
    }

    /// <summary>Free text to ISO country codes; ZA unless stated.</summary>
    private static string CountryCode(string? country)
    {
        var c = (country ?? "").Trim().ToLowerInvariant();
        // Blank or unknown country names default to ZA, while any other two-letter text is taken
        // as already a code and upper-cased, so "uk" becomes "UK".
        return c switch
        {
            "south africa" or "za" or "rsa" or "" => "ZA",
            "namibia" => "NA",
            "botswana" => "BW",
            "zimbabwe" => "ZW",
            "malawi" => "MW",
            "lesotho" => "LS",
            _ => c.Length == 2 ? c.ToUpperInvariant() : "ZA",
        };
    }

    // -------- Publish --------

    /// <summary>
    /// Upserts the set's certificates to staff_tax_certificates as final,
    /// keyed on tenant, staff, tax year and period, where each employee
    /// finds their own from Self-Service.
    /// </summary>
    public async Task<bool> PublishFinalAsync(CertificateSet set, string employerName)
    {
        try
        {
            // Require is used for writing, while reads use the tenant read filter; every row is
            // stamped with this tenant.
            var tenant = TenantContext.Require();
            using var http = _supabase.CreateAuthenticatedHttp();

            var rows = set.Certificates.Select(c => new
            {
                tenant_id = tenant,
                staff_id = c.Employee.StaffId,
                tax_year = c.TaxYear,
                period_month = c.PeriodMonth,
                company = set.Company,
                certificate_number = c.CertificateNumber,
                type = c.Type,
                status = "final",
                data = JsonSerializer.SerializeToElement(Irp5Pdf.ToStored(c, employerName, set.CodeNames)),
            }).ToList();

            // on_conflict with merge-duplicates makes republishing overwrite the existing row for
            // the same tenant, staff, tax year and period instead of failing on the unique key.
            using var req = new HttpRequestMessage(HttpMethod.Post, "/rest/v1/staff_tax_certificates?on_conflict=tenant_id,staff_id,tax_year,period_month");
            req.Content = new StringContent(JsonSerializer.Serialize(rows), Encoding.UTF8, "application/json");
            // return=minimal asks for no response body, so success is judged on the status code
            // alone.
            req.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
            var resp = await http.SendAsync(req);
            // Any non-success status returns false without throwing, and nothing is retried.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"TaxCertificates: publish failed {(int)resp.StatusCode} (table not there yet?)");
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Warn("TaxCertificates: publish failed — " + ex.Message);
            return false;
        }
    }

    /// <summary>An employee's own certificates, newest year first.</summary>
    public async Task<List<Irp5Pdf.StoredCertificate>?> ListMineAsync(Guid staffId)
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Only final rows are returned, so anything stored with another status never reaches
            // self-service.
            var resp = await http.GetAsync($"/rest/v1/staff_tax_certificates?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}&status=eq.final&select=data&order=tax_year.desc");
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Rows whose data deserialises to null are dropped; a row lacking data throws
            // KeyNotFoundException, which turns the whole result into null.
            return doc.RootElement.EnumerateArray().Select(r =>
                JsonSerializer.Deserialize<Irp5Pdf.StoredCertificate>(r.GetProperty("data"))).Where(c => c is not null)!.ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or KeyNotFoundException)
        { return null; }
    }
}
