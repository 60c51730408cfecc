namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// PAYE is computed from data, not hard-coded thresholds — the SARS bracket
/// schedule, rebates, medical-fund credits, retirement-fund deduction and
/// SDL/UIF thresholds change every year. A tax year's rule set carries all
/// of them, with defaults that can be overridden per year.
/// </summary>
public sealed record TaxBracket(
    decimal IncomeFrom,
    decimal IncomeTo,   // decimal.MaxValue for the top bracket
    decimal BaseTax,
    decimal MarginalRate);

public sealed record PayrollTaxYear
{
    public int TaxYear { get; init; }
    /// <summary>
    /// Empty by default, so a year without brackets has no rates to apply.
    /// </summary>
    public IReadOnlyList<TaxBracket> Brackets { get; init; } = Array.Empty<TaxBracket>();
    public decimal PrimaryRebate { get; init; }
    public decimal SecondaryRebate { get; init; }
    public decimal TertiaryRebate { get; init; }
    public decimal UifRate { get; init; } = 0.01m;
    /// <summary>
    /// Monthly earnings cap for UIF. At 1% the contribution tops out at 177.12.
    /// </summary>
    public decimal UifMonthlyCeiling { get; init; } = 17_712m;
    public decimal SdlRate { get; init; } = 0.01m;
    public decimal MedicalCreditMain { get; init; } = 376m;
    public decimal MedicalCreditDependant { get; init; } = 254m;
    /// <summary>
    /// The deduction is the lower of 27.5% of remuneration and the annual cap. For example,
    /// 2,000,000 × 0.275 = 550,000, which is capped to 430,000.
    /// </summary>
    public decimal RetirementDeductionPercent { get; init; } = 0.275m;
    public decimal RetirementDeductionAnnualCap { get; init; } = 430_000m;
    public decimal TravelInclusionStandard { get; init; } = 0.80m;
    public decimal TravelInclusionReduced { get; init; } = 0.20m;
    public decimal SdlExemptBelowAnnualPayroll { get; init; } = 500_000m;
    /// <summary>
    /// Defaults to the shared Defaults dictionary, so every year shares that one instance unless it
    /// is overridden.
    /// </summary>
    public IReadOnlyDictionary<DirectorKind, DirectorTreatment> DirectorRules { get; init; }
        = DirectorTreatment.Defaults;
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed record DirectorTreatment(bool Paye, bool Uif, bool Sdl)
{
    public int? Irp5Code { get; init; }

    /// <summary>
    /// Every DirectorKind used in lookups needs an entry here. A non-resident non-executive
    /// director still pays PAYE and SDL but no UIF.
    /// </summary>
    public static readonly IReadOnlyDictionary<DirectorKind, DirectorTreatment> Defaults =
        new Dictionary<DirectorKind, DirectorTreatment>
        {
            // no directorship → treated as an ordinary employee
            [DirectorKind.None]                 = new(Paye: true,  Uif: true,  Sdl: true),
            [DirectorKind.Executive]            = new(Paye: true,  Uif: true,  Sdl: true),
            // non-executive residents face no PAYE, no UIF and no SDL
            [DirectorKind.NonExecutiveResident] = new(Paye: false, Uif: false, Sdl: false),
            [DirectorKind.NonExecutiveNonResident] = new(Paye: true, Uif: false, Sdl: true),
        };

    /// <summary>
    /// Throws KeyNotFoundException for a kind with no entry in Defaults.
    /// </summary>
    public static DirectorTreatment Default(DirectorKind kind) => Defaults[kind];
}
