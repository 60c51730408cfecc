using System;
using System.Collections.Generic;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// One employee's payroll for a whole tax year, as the calculator works it out: the annual
/// totals, the headline monthly figures and the twelve calendar months (March to February).
/// </summary>
public sealed record PayrollResult
{
    public decimal AnnualGross { get; init; }
    /// <summary>Remuneration the tax is worked on: gross less the non-taxable share of travel.</summary>
    public decimal AnnualRemuneration { get; init; }
    public decimal AnnualTaxable { get; init; }
    public decimal MedicalCreditAnnual { get; init; }
    public decimal AnnualPaye { get; init; }
    public decimal AnnualBonusTax { get; init; }
    public decimal MonthlyPayeSalary { get; init; }
    public decimal MonthlyUifEmployee { get; init; }
    public decimal MonthlyUifEmployer { get; init; }
    public decimal MonthlySdl { get; init; }
    public decimal MonthlyNetPay { get; init; }
    public decimal BonusAmount { get; init; }
    public decimal ExtraBonusAmount { get; init; }
    public decimal AnnualExtraBonusTax { get; init; }
    /// <summary>Employee and employer UIF together.</summary>
    public decimal AnnualUifTotal { get; init; }
    public decimal AnnualSdl { get; init; }
    public decimal AnnualNetPay { get; init; }
    public decimal AnnualCostToCompany { get; init; }
    public decimal AnnualCarAllowance { get; init; }
    public decimal RetirementDeductionAnnual { get; init; }
    public decimal RebateAnnual { get; init; }
    public PayrollRuleMode Mode { get; init; }
    public IReadOnlyList<MonthlyPayrollLine> Months { get; init; } = Array.Empty<MonthlyPayrollLine>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
