using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Loads tax tables and pay packages from Supabase (the same data the Payroll screen manages) and
/// runs the calculator over them. Read-only.
/// </summary>
public sealed class PayrollDataService
{
    private readonly SupabaseClient _supabase;

    /// <summary>
    /// Every query is filtered by this tenant, so rows of other tenants are never read even when
    /// staff or year match.
    /// </summary>
    private static Guid Tenant => TenantContext.ReadFilter;

    /// <summary>Where the last <see cref="GetTaxYearForRunAsync"/> read its tables from
    /// ("rulebook" or "cloud"), so the screen can state it.</summary>
    public string LastTaxTableSource { get; private set; } = "";

    public PayrollDataService(SupabaseClient supabase)
    {
        _supabase = supabase;
    }

    /// <summary>The tax year plus its brackets as one <see cref="PayrollTaxYear"/>. Null if unpublished or its brackets cannot be read.</summary>
    public async Task<PayrollTaxYear?> GetTaxYearAsync(int taxYear)
    {
        var year = await FetchTaxYearAsync(taxYear);
        if (year == null) return null;
        var brackets = await FetchBracketsAsync(taxYear);
        if (brackets == null) return null;
        return year with { Brackets = brackets };
    }

    /// <summary>
    /// The pay package in force on <paramref name="asOf"/> (most recent row whose effective_from is
    /// on or before it). Null if the person has none.
    /// </summary>
    public async Task<PayPackage?> GetCurrentPackageAsync(Guid staffId, DateOnly? asOf = null)
    {
        // With no date given, the local machine date is used, so the chosen package can change at
        // local midnight.
        var date = asOf ?? DateOnly.FromDateTime(DateTime.Today);
        using var http = _supabase.CreateAuthenticatedHttp();
        // effective_from=lte plus descending order with limit=1 picks the latest package already
        // in force. A future-dated package is ignored until its date.
        var url = $"/rest/v1/staff_pay_package" +
                  $"?staff_id=eq.{staffId}&tenant_id=eq.{Tenant}&effective_from=lte.{date:yyyy-MM-dd}" +
                  "&order=effective_from.desc&limit=1";
        var resp = await http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
        {
            Logger.Warn($"Payroll: package fetch failed {(int)resp.StatusCode}");
            return null;
        }
        // A body of "null" deserializes to null and an empty array to an empty list; both give
        // null here, the same as "no package on or before the date".
        var rows = JsonSerializer.Deserialize<List<PayPackageDto>>(await resp.Content.ReadAsStringAsync(), JsonOpts);
        return rows is { Count: > 0 } ? rows[0].ToModel() : null;
    }

    /// <summary>
    /// End-to-end calculation for one person — tax tables + pay package → PayrollResult.
    /// Null if either is missing.
    /// </summary>
    public async Task<PayrollResult?> ComputeAsync(Guid staffId, int taxYear, DateOnly? asOf = null,
        PayrollPersonFacts facts = null, PayrollRuleMode mode = PayrollRuleMode.Sars,
        PayrollEmployer employer = null)
    {
        var year = await GetTaxYearForRunAsync(taxYear);
        if (year == null)
            return null;          // Table unavailable — neither the rulebook nor the cloud has it.

        var package = await GetCurrentPackageAsync(staffId, asOf);
        if (package == null)
            return null;

        // The facts the package's own profile doesn't carry (age, director, travel/combined) — the
        // screen gathers them; applying them here keeps one path for the screen, the batch and the
        // tests.
        if (facts != null)
        {
            package = package with
            {
                DateOfBirth = facts.DateOfBirth ?? package.DateOfBirth,
                Director = facts.Director ?? package.Director,
                TravelBusinessUseAtLeast80Pct = facts.TravelBusinessUseAtLeast80Pct
                                                ?? package.TravelBusinessUseAtLeast80Pct,
                GrossIncludesTravel = facts.GrossIncludesTravel
                                      ?? package.GrossIncludesTravel,
            };
        }

        // Without an explicit employer, the facts' entity code (when given) names it.
        employer ??= !string.IsNullOrWhiteSpace(facts?.Entity)
            ? new PayrollEmployer { Code = facts.Entity }
            : null;

        return PayrollCalculator.Calculate(year, package, mode, employer);
    }

    // ------------------------------------------------------------------ fetch

    /// <summary>
    /// The tax tables a run pays from. The shipped
    /// rulebook wins: when it has the year, the cloud copy is only compared against it and any
    /// moved primary rebate is reported as a warning. The tenant's own tables in Supabase are the
    /// fallback for a year the rulebook lacks or carries incompletely; null when neither has it.
    /// </summary>
    public async Task<PayrollTaxYear?> GetTaxYearForRunAsync(int taxYear)
    {
        string rulebookRejection = null;
        var folder = PayrollRulebookLocation.PayrollFolder();
        if (folder != null)
        {
            // The rulebook folder is reloaded and rebuilt on every call; nothing is cached between
            // runs.
            var built = PayrollRulebook.LoadFolder(folder).BuildTaxYear(taxYear);
            if (built.Ok)
            {
                var rulebook = built.Year;
                LastTaxTableSource = "rulebook";

                // Where the cloud has the same row, name any figure that moved between the two —
                // a difference is news, and it must not pass in silence.
                var cloud = await FetchTaxYearAsync(taxYear);
                // Only the primary rebate is compared. A change in brackets, other rebates, UIF or
                // SDL between rulebook and cloud raises no warning.
                if (cloud is not null && cloud.PrimaryRebate != rulebook.PrimaryRebate)
                    rulebook = rulebook with
                    {
                        Warnings = rulebook.Warnings.Append(
                            $"The cloud tax table for {PayrollRulebook.TaxYearLabel(taxYear)} has a " +
                            $"different primary rebate ({cloud.PrimaryRebate:N0}) from the rulebook " +
                            $"({rulebook.PrimaryRebate:N0}); the rulebook is used.").ToArray()
                    };

                return rulebook;
            }

            // The shipped rulebook does not carry this year (or carries it incompletely) — fall
            // back to the cloud tables, and say that the rulebook was bypassed and why.
            rulebookRejection = $"The rulebook could not be used for {PayrollRulebook.TaxYearLabel(taxYear)}: " +
                                string.Join(" ", built.Errors);
        }
        else
        {
            rulebookRejection = "The payroll rulebook is not installed with this copy of Syderio.";
        }

        // The fallback reads the year row first, then its brackets. A failed bracket fetch is
        // logged and leaves the year unavailable.
        var year = await GetTaxYearAsync(taxYear);
        if (year == null)
            return null;

        // This is set only after a year is actually returned. When both sources fail,
        // LastTaxTableSource keeps whatever the previous call left.
        LastTaxTableSource = "cloud";
        Logger.Warn($"Payroll: {rulebookRejection} Using the cloud tax tables.");
        return year with
        {
            Warnings = year.Warnings.Append(
                $"{rulebookRejection} Using the tax tables saved in Syderio (cloud) instead.").ToArray()
        };
    }

    private async Task<PayrollTaxYear> FetchTaxYearAsync(int taxYear)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        // limit=1 means that if a tenant has duplicate rows for one tax year, whichever row the
        // database returns first is used.
        var url = $"/rest/v1/payroll_tax_year?tenant_id=eq.{Tenant}&tax_year=eq.{taxYear}&limit=1";
        var resp = await http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
        {
            Logger.Warn($"Payroll: tax-year fetch failed {(int)resp.StatusCode}");
            return null;
        }
        var rows = JsonSerializer.Deserialize<List<TaxYearDto>>(await resp.Content.ReadAsStringAsync(), JsonOpts);
        return rows is { Count: > 0 } ? rows[0].ToModel() : null;
    }

    private async Task<List<TaxBracket>> FetchBracketsAsync(int taxYear)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var url = $"/rest/v1/payroll_tax_bracket?tenant_id=eq.{Tenant}&tax_year=eq.{taxYear}" +
                  "&order=income_from.asc";
        var resp = await http.GetAsync(url);
        // A failed bracket fetch gives null and is logged, like the year and package fetches.
        if (!resp.IsSuccessStatusCode)
        {
            Logger.Warn($"Payroll: tax-bracket fetch failed {(int)resp.StatusCode}");
            return null;
        }
        // A body that deserializes to null is treated as no brackets instead of throwing.
        var rows = JsonSerializer.Deserialize<List<BracketDto>>(await resp.Content.ReadAsStringAsync(), JsonOpts)
                   ?? new List<BracketDto>();
        // Brackets keep the income_from ascending order from the query; the calculator receives
        // them in that order.
        return rows.Select(r => new TaxBracket(r.IncomeFrom, r.IncomeTo, r.BaseTax, r.MarginalRate)).ToList();
    }

    /// <summary>
    /// Supabase returns snake_case columns, so tax_year maps to TaxYear. Numbers sent as JSON
    /// strings (common for Postgres numeric) are still read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private sealed record TaxYearDto
    {
        public int TaxYear { get; init; }
        public decimal PrimaryRebate { get; init; }
        public decimal SecondaryRebate { get; init; }
        public decimal TertiaryRebate { get; init; }
        public decimal UifRate { get; init; }
        public decimal UifMonthlyCeiling { get; init; }
        public decimal SdlRate { get; init; }
        public decimal MedicalCreditMain { get; init; }
        public decimal MedicalCreditDependant { get; init; }

        /// <summary>
        /// Warnings and Brackets are not set here. GetTaxYearAsync attaches the brackets
        /// afterwards.
        /// </summary>
        public PayrollTaxYear ToModel() => new()
        {
            TaxYear = TaxYear,
            PrimaryRebate = PrimaryRebate,
            SecondaryRebate = SecondaryRebate,
            TertiaryRebate = TertiaryRebate,
            UifRate = UifRate,
            UifMonthlyCeiling = UifMonthlyCeiling,
            SdlRate = SdlRate,
            MedicalCreditMain = MedicalCreditMain,
            MedicalCreditDependant = MedicalCreditDependant,
        };
    }

    private sealed record BracketDto
    {
        public decimal IncomeFrom { get; init; }
        public decimal IncomeTo { get; init; }
        public decimal BaseTax { get; init; }
        public decimal MarginalRate { get; init; }
    }

    private sealed record PayPackageDto
    {
        public decimal AnnualGrossSalary { get; init; }
        public decimal PensionMonthly { get; init; }
        public decimal CarAllowanceMonthly { get; init; }
        public decimal NontaxAllowanceMonthly { get; init; }
        public decimal MedicalAidMonthly { get; init; }
        public int MedicalMainBeneficiaries { get; init; }
        public int MedicalDependants { get; init; }
        public decimal? MedicalCreditAnnualOverride { get; init; }
        public bool BonusEnabled { get; init; }
        public int BonusMonth { get; init; }
        public decimal? BonusAmountOverride { get; init; }
        public bool ExtraBonusEnabled { get; init; }
        public int? ExtraBonusMonth { get; init; }
        public decimal? ExtraBonusAmount { get; init; }
        public bool IsDirectorsFees { get; init; }

        public PayPackage ToModel() => new()
        {
            MonthlyGross = AnnualGrossSalary / 12m,
            PensionMonthly = PensionMonthly,
            CarAllowanceMonthly = CarAllowanceMonthly,
            NonTaxAllowanceMonthly = NontaxAllowanceMonthly,
            MedicalAidMonthly = MedicalAidMonthly,
            MedicalMainBeneficiaries = MedicalMainBeneficiaries,
            MedicalDependants = MedicalDependants,
            MedicalCreditAnnualOverride = MedicalCreditAnnualOverride,
            BonusEnabled = BonusEnabled,
            BonusMonth = BonusMonth == 0 ? 12 : BonusMonth,
            BonusAmountOverride = BonusAmountOverride,
            ExtraBonusEnabled = ExtraBonusEnabled,
            ExtraBonusMonth = ExtraBonusMonth ?? 12,
            ExtraBonusAmount = ExtraBonusAmount,
            IsDirectorsFees = IsDirectorsFees,
        };
    }
}
