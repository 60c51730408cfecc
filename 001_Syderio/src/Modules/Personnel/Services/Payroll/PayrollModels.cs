/*
 * Plain data records for payroll: an employer's code with PAYE, UIF and SDL registration flags,
 * one employee's monthly pay package, and the figures for one calendar month. They hold no logic,
 * and the monthly line is positional and immutable.
 */
using System;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Employer code and statutory registrations (PAYE, UIF, SDL).
/// </summary>
public sealed record PayrollEmployer
{
    public string Code { get; init; } = "";
    /// <summary>
    /// All three registration flags default to true, so an employer built without setting them
    /// counts as registered for each.
    /// </summary>
    public bool PayeRegistered { get; init; } = true;
    public bool UifRegistered { get; init; } = true;
    public bool SdlRegistered { get; init; } = true;
}

/// <summary>
/// Monthly pay package inputs for one employee.
/// </summary>
public sealed record PayPackage
{
    public decimal MonthlyGross { get; init; }
    public decimal PensionMonthly { get; init; }
    public decimal CarAllowanceMonthly { get; init; }
    public decimal NonTaxAllowanceMonthly { get; init; }
    public decimal MedicalAidMonthly { get; init; }
    /// <summary>
    /// Nullable, so a missing override can be told apart from an override of zero.
    /// </summary>
    public decimal? MedicalCreditAnnualOverride { get; init; }
    public int MedicalMainBeneficiaries { get; init; }
    public int MedicalDependants { get; init; }
    public bool BonusEnabled { get; init; }
    /// <summary>
    /// Defaults to December; nothing here limits the value to 1–12.
    /// </summary>
    public int BonusMonth { get; init; } = 12;
    /// <summary>
    /// Unlike most members this has a public setter, so it can change after creation, and with it
    /// the record's value equality and hash code.
    /// </summary>
    public decimal? BonusAmountOverride { get; set; }
    public bool ExtraBonusEnabled { get; init; }
    public int ExtraBonusMonth { get; init; } = 12;
    public decimal? ExtraBonusAmount { get; init; }
    public bool IsDirectorsFees { get; init; }
    public DateOnly? DateOfBirth { get; init; }
    public bool TravelBusinessUseAtLeast80Pct { get; init; }
    public bool GrossIncludesTravel { get; set; } = true;
    public DirectorKind Director { get; init; }
}

/// <summary>
/// One calendar month of payroll figures.
/// </summary>
public sealed record MonthlyPayrollLine(
    int PNumber,
    int CalendarMonth,
    decimal GrossSalary,
    decimal Bonus,
    decimal PayeSalary,
    decimal PayeBonus,
    decimal UifEmployee,
    decimal NonTaxAllowance,
    decimal NetPay,
    decimal Sdl,
    decimal UifEmployer,
    decimal CostToCompany);
