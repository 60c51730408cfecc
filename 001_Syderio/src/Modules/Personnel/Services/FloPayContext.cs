using System.Text.Json;
using Syderio.Helpers;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services.Payroll;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// Everything FloPay needs, loaded once: the saved tax setup, the staff and their pay packages,
/// the figures per company, and the SARS rulebook.
///
/// It is built once and the tabs read it. Each person's banking row is attached when it could be
/// read; the per-person employee setup (director, travel allowance) comes from <see cref="Setup"/>.
/// </summary>
public sealed class FloPayContext
{
    public FloPaySetup Setup { get; set; } = new();

    /// <summary>Where the saved file lives.
    /// The truth strip shows this when the company setup is still missing.</summary>
    public FloPaySetupStore.Location StoredIn { get; init; }

    /// <summary>The fallback SDL exemption threshold when no PayrollTaxYear is loaded.</summary>
    public decimal SdlThreshold { get; init; } = 500000m;

    /// <summary>The tax year that covers today's run — what every <see cref="LevelFor"/> reading is for.</summary>
    public int TaxYear { get; init; }

    /// <summary>The SARS rulebook; null when it is not installed.</summary>
    public PayrollRulebook Rulebook { get; init; }

    public IReadOnlyList<string> Companies { get; init; } = Array.Empty<string>();

    /// <summary>The tax levels for each company. Look up with <see cref="LevelFor"/> instead of indexing.</summary>
    public IReadOnlyDictionary<string, CompanyPayrollLevel> Levels { get; init; } =
        new Dictionary<string, CompanyPayrollLevel>();

    public IReadOnlyList<Person> People { get; init; } = Array.Empty<Person>();

    /// <summary>Bank detail changes approved in the past 45 days (person, name, when).</summary>
    public IReadOnlyList<Services.Payroll.BankChangeRecord> RecentBankChanges { get; init; }
        = Array.Empty<Services.Payroll.BankChangeRecord>();

    /// <summary>Detail submissions still awaiting approval.</summary>
    public IReadOnlyList<Services.Payroll.PendingDetail> Pending { get; init; } = Array.Empty<Services.Payroll.PendingDetail>();

    /// <summary>A company's levels, by company code; null when the company has no setup
    /// yet — the readiness list turns that into a plain-English action line.</summary>
    public CompanyPayrollLevel LevelFor(string code)
        => code != null && Levels.TryGetValue(code, out var level) ? level : null;

    /// <summary>
    /// The Setup company turned into the calculator's employer. One route, so FloPay and the EMP201
    /// cannot build it two different ways.
    /// </summary>
    public PayrollEmployer EmployerFor(string code)
        => FloPayDefaults.ToEmployer(Setup.Company(code), LevelFor(code), SdlThreshold);

    /// <summary>The missing details of the people asked for (null: everyone), with the pending
    /// submissions taken into account.</summary>
    public List<MissingDetail> MissingDetailsFor(IEnumerable<Guid> staff = null)
    {
        // An empty staff list means nobody, not everyone; only null means all.
        var only = staff != null ? staff.ToHashSet() : null;
        return MissingDetails.ForAll(
            People.Where(p => only == null || only.Contains(p.Staff.Id)).Select(p => p.Facts),
            Pending);
    }

    /// <summary>The standard company codes, always listed.</summary>
    public static readonly string[] StandardCompanies = ["QSA", "QCons", "QMan", "QInv"];

    /// <summary>One person's pay package as loaded for the grid.</summary>
    public sealed record Person(
        StaffMember Staff, StaffMember Details, PayPackage Package, StaffBankingRow Banking = null)
    {
        /// <summary>This person's details facts — banking is attached when already loaded.</summary>
        public PersonDetailFacts Facts => FactsOf(Staff, Details, Banking);

        public string Name => Staff.Name;
        /// <summary>
        /// The details row's company wins over the staff row's; Facts uses the same order so both
        /// agree.
        /// </summary>
        public string Company => Details.CompanyEntity ?? Staff.CompanyEntity;
        public DateOnly? DateOfBirth => PayrollPersonFacts.DateOfBirthFrom(Details.DateOfBirth, Details.IdNumber);

        /// <summary>A monthly travel/car allowance at work — what makes the employer travel rule apply.</summary>
        public bool HasTravelAllowance => (Package?.CarAllowanceMonthly ?? 0) > 0;
    }

    /// <summary>Loads everything the day's work on FloPay needs, in one place.
    /// <paramref name="today"/> overrides the clock for a run (normally null = now) — the tax year
    /// and the previous-year history both hang off it.</summary>
    public static async Task<FloPayContext> LoadAsync(SupabaseClient supabase, DateOnly? today = null)
    {
        var setupStore = new FloPaySetupStore(supabase);

        var runToday    = today ?? DateOnly.FromDateTime(DateTime.Today);
        int yrTaxYear   = PayslipService.TaxYearForPeriod(runToday.Year, runToday.Month);
        FloPaySetup yrSetup = await setupStore.LoadAsync();
        var people      = new SensitivePersonnelService(supabase);
        var payrollData = new PayrollDataService(supabase);
        var payslips    = new PayslipService(supabase);
        var folder      = PayrollRulebookLocation.PayrollFolder();
        PayrollRulebook yrRulebook = folder == null ? null : PayrollRulebook.LoadFolder(folder);

        PayrollTaxYear setupYear = await payrollData.GetTaxYearForRunAsync(yrTaxYear);
        // The 500000 fallback matches the SdlThreshold default, so a missing tax year gives the
        // same threshold either way.
        decimal yrSdl = setupYear?.SdlExemptBelowAnnualPayroll ?? 500000m;

        List<StaffMember> staff = await people.ListStaffAsync();
        var allPeople = new List<Person>();
        foreach (var s in staff.Where(s => s.Active))
        {
            StaffMember details = await people.GetStaffDetailsAsync(s.Id);
            PayPackage package = await payrollData.GetCurrentPackageAsync(s.Id);
            StaffBankingRow bank = null;
            // A failed banking read leaves the person in the list without banking, so one bad row
            // does not stop the whole load. Only the exception's type name is logged, keeping
            // banking data out of the log.
            try { bank = await people.GetBankingAsync(s.Id); }
            catch (Exception ex) { Logger.Warn("FloPay: banking read failed — " + ex.GetType().Name); }
            allPeople.Add(new Person(s, details, package, bank));
        }

        // Every company the work names: the standard ones plus anything named on people
        // or set up in the saved setup.
        List<string> companies = FloPayContext.StandardCompanies
            .Concat(allPeople.Select(p => p.Company).Where(c => !string.IsNullOrWhiteSpace(c)))
            .Concat(yrSetup.Companies.Select(c => c.Code))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // What each company is projected to pay this year, from the packages with the employee
        // setup merged on (director, travel included in gross).
        var projected = new Dictionary<string, (decimal Cost, int People)>(StringComparer.OrdinalIgnoreCase);
        // Without the tax year's setup there is no calculator input, so every company's projection
        // stays at zero rather than being guessed.
        if (setupYear != null)
            foreach (FloPayContext.Person p in allPeople.Where(p => p.Package != null && !string.IsNullOrWhiteSpace(p.Company)))
            {
                EmployeePayrollSetup emp = yrSetup.Employee(p.Staff.Id);
                // The saved employee setup overrides the package's own director and travel flags,
                // so the projection follows the same settings the payslips are made with.
                PayPackage package = p.Package with
                {
                    GrossIncludesTravel = emp.GrossIncludesTravel,
                    Director            = emp.Director,
                };
                PayrollResult result = PayrollCalculator.Calculate(setupYear, package, PayrollRuleMode.Sars);
                (decimal Cost, int People) so = projected.GetValueOrDefault(p.Company);
                // Projected cost is annual gross plus both bonus amounts, one count per person
                // with a package and a company.
                projected[p.Company] = (so.Cost + result.AnnualGross + result.BonusAmount + result.ExtraBonusAmount, so.People + 1);
            }

        // What each company actually paid over the last twelve finalised months.
        DateOnly lastMonth = new DateOnly(runToday.Year, runToday.Month, 1).AddMonths(-1);
        DateOnly firstMonth = lastMonth.AddMonths(-11);
        // ToDictionary throws on a duplicate staff id, so the staff list is expected to hold each
        // active id once.
        var byId = allPeople.ToDictionary(p => p.Staff.Id);
        var actual = new Dictionary<string, (decimal Cost, int People)>(StringComparer.OrdinalIgnoreCase);
        foreach (PayslipRow row in await payslips.ListFinalisedBetweenAsync($"{firstMonth:yyyy-MM}", $"{lastMonth:yyyy-MM}"))
        {
            // The receipt's own company comes first so a month stays on the company it was paid
            // under; the person's current company is only a fallback, and only for active people,
            // since byId holds nothing else.
            string company = CompanyFromBreakdown(row.Breakdown) ?? (byId.TryGetValue(row.StaffId, out Person p) ? p.Company : null);
            // A payslip that names no company in its receipt and belongs to no active person has
            // nowhere to count, so it is dropped rather than filed under a blank key.
            if (string.IsNullOrWhiteSpace(company)) continue;
            (decimal Cost, int People) cur = actual.GetValueOrDefault(company);
            // People here counts payslip rows, not distinct persons: one person paid for twelve
            // months adds 12. A missing Gross adds nothing to the cost but still adds to the
            // count.
            actual[company] = (cur.Cost + (row.Gross ?? 0m), cur.People + 1);
        }

        // Every listed company gets a level, even with no actual or projected pay; missing entries
        // read as zero cost and zero people. Lookups ignore case, matching how the company list
        // was made distinct.
        Dictionary<string, CompanyPayrollLevel> levels = companies.ToDictionary(
            c => c,
            c => new CompanyPayrollLevel(c,
                actual.GetValueOrDefault(c).Cost, actual.GetValueOrDefault(c).People,
                projected.GetValueOrDefault(c).Cost, projected.GetValueOrDefault(c).People),
            StringComparer.OrdinalIgnoreCase);

        return new FloPayContext
        {
            Setup = yrSetup,
            StoredIn = setupStore.LastLocation,
            TaxYear = yrTaxYear,
            SdlThreshold = yrSdl,
            Rulebook = yrRulebook,
            Companies = companies,
            People = allPeople,
            Levels = levels,
            Pending            = await new StaffDetailSubmissionService(supabase).ListPendingAsync(),
            RecentBankChanges  = (await new StaffDetailSubmissionService(supabase).ListRecentBankApprovalsAsync(45))
                                     .Select(a => new Services.Payroll.BankChangeRecord(a.Item1,
                                         staff.FirstOrDefault(s => s.Id == a.Item1)?.Name ?? "Someone", a.Item2))
                                     .ToList(),
        };
    }

    /// <summary>A person's details facts, from the master row and the details row.
    /// Banking is optional — it is only attached when it was already loaded.</summary>
    public static PersonDetailFacts FactsOf(StaffMember staff, StaffMember details, StaffBankingRow banking)
        => new PersonDetailFacts
        {
            StaffId            = staff.Id,
            Name               = staff.Name,
            IdNumber           = details.IdNumber,
            PassportNumber     = details.PassportNumber,
            PassportCountry    = details.PassportCountry,
            TaxNumber          = details.TaxNumber,
            DateOfBirth        = details.DateOfBirth,
            EmploymentStart    = details.EmploymentStartDate,
            BankAccountType    = banking?.AccountType,
            Company            = details.CompanyEntity ?? staff.CompanyEntity,
        };

    /// <summary>The details facts of every active person plus the pending submissions, without
    /// loading the rest of FloPay.</summary>
    public static async Task<(List<PersonDetailFacts> Facts, List<PendingDetail> Pending)> LoadDetailFactsAsync(SupabaseClient supabase)
    {
        var people = new SensitivePersonnelService(supabase);
        var facts = new List<PersonDetailFacts>();
        List<StaffMember> staff = await people.ListStaffAsync();
        foreach (var s in staff.Where(s => s.Active))
        {
            StaffMember details = await people.GetStaffDetailsAsync(s.Id);
            StaffBankingRow bank = null;
            try { bank = await people.GetBankingAsync(s.Id); }
            catch (Exception ex) { Logger.Warn("FloPay: banking read failed — " + ex.GetType().Name); }
            facts.Add(FactsOf(s, details, bank));
        }
        List<PendingDetail> pending = await new StaffDetailSubmissionService(supabase).ListPendingAsync();
        return (facts, pending);
    }

    /// <summary>
    /// The truth strip's readiness listing for FloPay as a whole: the company setup,
    /// every employee setup, the rulebook. Built from what the rest of this class
    /// already carries — <see cref="FloPayReadiness"/> decides what each rule
    /// means, this only reads the facts and says who. Banking details are not among
    /// the inputs, so they can never appear in the message.
    /// <paramref name="companies"/>: limit to the company tabs on show. <paramref name="staff"/>:
    /// limit to the payslips being made. Null means all.
    /// </summary>
    public List<FloPayUnknown> Unknowns(
        IEnumerable<string> companies = null, IEnumerable<Guid> staff = null)
    {
        var list = new List<FloPayUnknown>();
        // Companies passed in are checked even when they are not in Companies; LevelFor then
        // returns null and the readiness rules see no level.
        foreach (string code in companies ?? Companies)
            list.AddRange(FloPayReadiness.ForCompany(Setup.Company(code), LevelFor(code), SdlThreshold));

        var only = staff != null ? staff.ToHashSet() : null;
        // People without a package are skipped here, so their missing employee setup never reaches
        // the list.
        foreach (FloPayContext.Person p in People.Where(p => p.Package != null && (only == null || only.Contains(p.Staff.Id))))
        {
            // The package-carrying people are the ones who get paid — others are off the roster.
            list.AddRange(FloPayReadiness.ForEmployee(Setup.Employee(p.Staff.Id), p.Name, p.HasTravelAllowance));
            if (string.IsNullOrWhiteSpace(p.Company))
                list.Add(new FloPayUnknown(p.Name, "Company",
                    $"{p.Name}: no company set, so no EMP201 company and no registration flags."));
        }
        // Recently changed bank details are flagged so they are checked before paying.
        foreach (Services.Payroll.BankChangeRecord c in Services.Payroll.DetailChanges.RecentBankChanges(
                     RecentBankChanges.Where(r => only == null || only.Contains(r.StaffId)), DateTime.UtcNow, 45))
            list.Add(new FloPayUnknown(c.Name, "Bank change",
                "⚠ " + Services.Payroll.DetailChanges.BankFlagMessage(c)));

        if (Rulebook == null)
            list.Add(new FloPayUnknown("Rulebook", "Tax tables",
                "The payroll rulebook is not installed; the tax tables saved in Syderio are used and the help texts are missing."));
        return list;
    }

    /// <summary>
    /// A finalised month's payslip as the calculator's input — or null when it cannot
    /// serve. Numbers only: which company it counts for comes from the receipt, else
    /// <paramref name="fallbackCompany"/>. Null when the receipt is empty, does not parse,
    /// or names no company.
    /// </summary>
    public static PayrollRunEmployee ToRunEmployee(PayslipRow row, string fallbackCompany)
    {
        if (string.IsNullOrWhiteSpace(row.Breakdown)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(row.Breakdown);
            JsonElement r = doc.RootElement;
            // A missing field or one that is not a number reads as 0, so a partly filled receipt
            // still gives a line.
            decimal D(string n)
                => r.TryGetProperty(n, out JsonElement e) && e.ValueKind == JsonValueKind.Number
                    ? e.GetDecimal() : 0m;

            // Month 0 stands for a receipt that gives no calendar month as a whole number.
            int month = r.TryGetProperty("calendar_month", out JsonElement m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt32(out int mn) ? mn : 0;
            string company = CompanyFromBreakdown(row.Breakdown) ?? fallbackCompany;
            // Parsing the receipt twice is harmless here: a receipt that is not JSON already threw
            // above, and one with no company falls to the caller's company.
            if (string.IsNullOrWhiteSpace(company)) return null;

            return new PayrollRunEmployee
            {
                Entity = company,
                EmployeeRef = row.StaffId.ToString(),
                Line = new MonthlyPayrollLine(
                    0,
                    month,
                    D("gross_salary"),
                    D("bonus"),
                    D("paye_salary"),
                    D("paye_bonus"),
                    D("uif_employee"),
                    D("nontax_adjustment"),
                    D("net_pay"),
                    D("sdl"),
                    D("uif_employer"),
                    D("cost_to_company")),
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads a payslip's company back out of its own receipt — the breakdown the calculation
    /// recorded. Takes the company from the receipt rather than the person, so renaming a company
    /// leaves every old month's figures on the company they were paid under. Null where the
    /// receipt does not say.</summary>
    internal static string CompanyFromBreakdown(string breakdown)
    {
        if (string.IsNullOrWhiteSpace(breakdown)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(breakdown);
            // A company that is not a JSON string, such as a number or null, counts as not stated.
            return doc.RootElement.TryGetProperty("company", out JsonElement c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
