using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// FloPay's saved setup: the per-company and per-employee answers and the
/// tax-year certificates. Everything saved here is a deliberate choice made
/// on the FloPay screen.
/// </summary>
public sealed record FloPaySetup
{
    /// <summary>
    /// Both lists are treated as keyed collections: the With methods keep at most one entry per
    /// company code (case-insensitive) and per staff id.
    /// </summary>
    public List<CompanyPayrollSetup> Companies { get; init; } = [];
    public List<EmployeePayrollSetup> Employees { get; init; } = [];

    /// <summary>
    /// PAYE tax-year certificates. One per company + tax year + period.
    /// </summary>
    public List<TaxYearCertificates> TaxYears { get; init; } = [];

    /// <summary>When the saved setup was last changed.</summary>
    public DateTime? SavedAtUtc { get; init; }

    /// <summary>The tax-year certificates for this company, tax year and
    /// period, or a new entry if none is saved yet.</summary>
    public TaxYearCertificates TaxYear(string company, int taxYear, int periodMonth) =>
        TaxYears.FirstOrDefault(t => string.Equals(t.Company, company, StringComparison.OrdinalIgnoreCase)
                                     && t.TaxYear == taxYear && t.PeriodMonth == periodMonth)
        ?? new TaxYearCertificates { Company = company, TaxYear = taxYear, PeriodMonth = periodMonth };

    /// <summary>
    /// Replaces any entry with the same company (case-insensitive), tax year and period, and
    /// appends the new one last; the record itself is not changed, a copy is returned.
    /// </summary>
    public FloPaySetup WithTaxYear(TaxYearCertificates t) => this with
    {
        TaxYears = [..TaxYears.Where(x => !(string.Equals(x.Company, t.Company, StringComparison.OrdinalIgnoreCase)
                                            && x.TaxYear == t.TaxYear && x.PeriodMonth == t.PeriodMonth)), t]
    };

    /// <summary>The company entry for this code, or a new entry if none is saved yet.</summary>
    public CompanyPayrollSetup Company(string code) =>
        Companies.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? new CompanyPayrollSetup { Code = code ?? "" };

    /// <summary>The employee entry for this staff member, or a new entry if none is saved yet.</summary>
    public EmployeePayrollSetup Employee(Guid staffId) =>
        Employees.FirstOrDefault(e => e.StaffId == staffId) ?? EmployeePayrollSetup.DefaultFor(staffId);

    /// <summary>
    /// Upsert by company code ignoring case, so "ABC" replaces "abc"; the replacement moves to the
    /// end of the list.
    /// </summary>
    public FloPaySetup WithCompany(CompanyPayrollSetup c) => this with
    {
        Companies = [..Companies.Where(x => !string.Equals(x.Code, c.Code, StringComparison.OrdinalIgnoreCase)), c]
    };

    /// <summary>
    /// Upsert by staff id; the new entry goes to the end, so list order reflects when entries were
    /// last saved.
    /// </summary>
    public FloPaySetup WithEmployee(EmployeePayrollSetup e) => this with
    {
        Employees = [..Employees.Where(x => x.StaffId != e.StaffId), e]
    };
}

/// <summary>
/// One company's observed payroll level for the SDL suggestion.
/// Last12Months is the gross paid out over the last 12 months;
/// ProjectedAnnual is the annual figure the pay run is heading for.
/// The suggestion follows the HIGHER of the two.
/// </summary>
public sealed record CompanyPayrollLevel(string Code, decimal Last12Months, int PayslipsCounted,
    decimal ProjectedAnnual, int EmployeesProjected)
{
    /// <summary>The figure the suggestion is based on: the larger of what was
    /// paid out over the last 12 months and what the pay run says it is heading
    /// for this year.</summary>
    public decimal Basis => Math.Max(Last12Months, ProjectedAnnual);
}

/// <summary>
/// A fact that could not be worked out, with the scope, the field and a
/// message saying why and where to supply it.
/// </summary>
public sealed record FloPayUnknown(string Scope, string Field, string Message);

/// <summary>
/// The standing assumptions used when a field has never been set.
/// </summary>
public static class FloPayDefaults
{
    /// <summary>Shown wherever a blank setting is filled in, so the user
    /// knows the fill-in is only a suggestion.</summary>
    public const string StandardText = "the standard setting";

    /// <summary>PAYE is treated as registered unless stated otherwise.</summary>
    public static RegistrationStatus StandardPaye => RegistrationStatus.Registered;

    /// <summary>UIF likewise.</summary>
    public static RegistrationStatus StandardUif => RegistrationStatus.Registered;

    /// <summary>SDL follows the threshold, judged on the higher of the two
    /// payroll figures; without figures the answer is not sure.</summary>
    public static RegistrationStatus SuggestSdl(CompanyPayrollLevel? level, decimal threshold)
    {
        // Without payroll figures no suggestion is made, so the answer stays not sure rather than
        // guessing either way.
        if (level is null)
            return RegistrationStatus.NotSure;
        // The threshold is inclusive: with a threshold of 500,000, a basis of exactly 500,000
        // suggests registered.
        return level.Basis >= threshold
            ? RegistrationStatus.Registered
            : RegistrationStatus.NotRegistered;
    }

    /// <summary>The one-line explanation shown under the suggested SDL tick,
    /// with the two figures it was worked out from.</summary>
    public static string SdlSuggestionText(CompanyPayrollLevel? level, decimal threshold)
    {
        // Keep this check in step with SuggestSdl so the text never contradicts the suggested
        // tick.
        if (level is null)
            return "No payroll figures yet, so FloPay cannot suggest an SDL status.";
        // Amounts are shown with thousands separators and no cents, for example R1,234,568 for
        // 1,234,567.89.
        string basis = $"last 12 months R{level.Last12Months:N0} ({level.PayslipsCounted} payslips), "
                     + $"projected R{level.ProjectedAnnual:N0} for this tax year";
        // Uses the same inclusive comparison as SuggestSdl, so the wording matches the suggested
        // status.
        return level.Basis >= threshold
            ? $"Payroll is R{threshold:N0} a year or more ({basis}), so the company must pay SDL."
            : $"Payroll is below R{threshold:N0} a year ({basis}), so SDL is not required "
              + "unless the company registered voluntarily.";
    }

    /// <summary>
    /// An explicit saved status always wins; only a blank one falls back to the standard.
    /// </summary>
    public static RegistrationStatus EffectivePaye(CompanyPayrollSetup c) =>
        c.Paye.Status ?? StandardPaye;

    public static RegistrationStatus EffectiveUif(CompanyPayrollSetup c) =>
        c.Uif.Status ?? StandardUif;

    /// <summary>
    /// A saved SDL answer overrides the payroll-level suggestion, even if payroll has since crossed
    /// the threshold.
    /// </summary>
    public static RegistrationStatus EffectiveSdl(CompanyPayrollSetup c, CompanyPayrollLevel? level, decimal threshold) =>
        c.Sdl.Status ?? SuggestSdl(level, threshold);

    /// <summary>The registration flags the payroll engine reads, from the same
    /// answers the desk showed - so a blank setting and an explicit one end up
    /// identical.</summary>
    public static PayrollEmployer ToEmployer(CompanyPayrollSetup c, CompanyPayrollLevel? level, decimal threshold)
    {
        // Only an explicit not registered turns a flag off; not sure counts as registered, so a
        // flag is never dropped for lack of certainty.
        return new PayrollEmployer
        {
            Code = c.Code,
            PayeRegistered = EffectivePaye(c) != RegistrationStatus.NotRegistered,
            UifRegistered = EffectiveUif(c) != RegistrationStatus.NotRegistered,
            SdlRegistered = EffectiveSdl(c, level, threshold) != RegistrationStatus.NotRegistered
        };
    }

    /// <summary>The employee's own answers, joined with the date of birth and
    /// entity.</summary>
    public static PayrollPersonFacts ToFacts(EmployeePayrollSetup e, DateOnly? dob, string? entity)
    {
        return new PayrollPersonFacts
        {
            DateOfBirth = dob,
            Entity = entity,
            Director = e.Director,
            TravelBusinessUseAtLeast80Pct = e.TravelBusinessUse80,
            GrossIncludesTravel = e.GrossIncludesTravel
        };
    }

    /// <summary>A UIF employer-file header from the saved UIF reference and
    /// contact details.</summary>
    public static UifCreator ToUifCreator(CompanyPayrollSetup c, bool live)
    {
        var uif = new UifCreator
        {
            UifReference = c.Details.UifDolReference,
            PayeReference = c.Paye.Reference
        };
        // Trim removes the joining space, so when both names are blank the result is empty and the
        // contact is left null instead of a lone space.
        var contact = $"{c.Details.ContactFirstName} {c.Details.ContactSurname}".Trim();
        uif.ContactPerson = contact.Length > 0 ? contact : null;
        // The business number is preferred; the cell number is used only when the business number
        // is null, not when it is empty.
        uif.ContactTelephone = c.Details.ContactBusinessTel ?? c.Details.ContactCell;
        uif.ContactEmail = c.Details.ContactEmail;
        uif.Live = live;
        return uif;
    }

    /// <summary>
    /// Any value other than the two named ones, including not sure, is labelled "Not sure".
    /// </summary>
    public static string Label(RegistrationStatus s) => s switch
    {
        RegistrationStatus.Registered => "Registered",
        RegistrationStatus.NotRegistered => "Not registered",
        _ => "Not sure"
    };

    /// <summary>
    /// Any kind other than the three director kinds is labelled as an ordinary employee.
    /// </summary>
    public static string Label(DirectorKind k) => k switch
    {
        DirectorKind.Executive => "Executive director (salary)",
        DirectorKind.NonExecutiveResident => "Non-executive director, resident",
        DirectorKind.NonExecutiveNonResident => "Non-executive director, non-resident",
        _ => "Employee"
    };
}
