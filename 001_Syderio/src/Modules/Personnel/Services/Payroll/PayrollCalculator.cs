/*
 * Works out one employee's pay for a tax year as twelve monthly lines, ordered March to February,
 * plus annual totals. Calculate checks its inputs, adds the car allowance into the monthly gross
 * through WithTravelInGross, and then runs one of two engines. The workbook engine takes pension,
 * 80% of the car allowance and UIF off gross and applies all three rebates. The SARS engine
 * applies the director treatment, an age-based rebate, a capped retirement deduction, and UIF and
 * SDL worked out month by month. Both engines tax a bonus as the extra annual PAYE it causes and
 * charge that whole amount in the bonus month.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>Monthly payroll engine for one employee's salary.</summary>
public static class PayrollCalculator
{
    // Mar→Feb. P_1 is the March salary.
    private static readonly int[] CalendarMonths = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 1, 2 };

    /// <param name="mode">Workbook: bracket table + all three rebates, constant-per-month method.
    /// Sars (default): bracket table + age-based rebates/credits, constant-per-month method
    /// (bonus month top-up, extra bonus via the differential formula).</param>
    public static PayrollResult Calculate(PayrollTaxYear year, PayPackage pkg,
        PayrollRuleMode mode = PayrollRuleMode.Sars, PayrollEmployer? employer = null)
    {
        // Both checks come before WithTravelInGross, which reads pkg's properties.
        ArgumentNullException.ThrowIfNull(year);
        ArgumentNullException.ThrowIfNull(pkg);
        // Both engines read MonthlyGross with the car allowance already added. Because of the
        // GrossIncludesTravel flag, a package that has already been adjusted passes through
        // unchanged.
        pkg = WithTravelInGross(pkg);

        // Any mode other than Workbook, including the default, goes to the SARS engine.
        return mode == PayrollRuleMode.Workbook
            ? CalculateWorkbook(year, pkg)
            : CalculateSars(year, pkg, employer);
    }

    /// <summary>Adds the car allowance to the monthly gross once. An enabled bonus without an
    /// override is pinned to the gross before the allowance was added. Idempotent.</summary>
    public static PayPackage WithTravelInGross(PayPackage pkg)
    {
        // This flag makes repeated calls harmless. Without it, a result fed back in would get the
        // allowance added a second time.
        if (pkg.GrossIncludesTravel)
            return pkg;

        var adjusted = pkg with { MonthlyGross = pkg.MonthlyGross + pkg.CarAllowanceMonthly };
        // The engines fall back to MonthlyGross for the bonus, and that now includes the
        // allowance. For example, gross 30000 and car 5000 with no override gives a gross of 35000
        // and a bonus pinned at 30000. A disabled bonus keeps whatever override it had.
        adjusted.BonusAmountOverride = pkg.BonusEnabled
            ? pkg.BonusAmountOverride ?? pkg.MonthlyGross
            : pkg.BonusAmountOverride;
        adjusted.GrossIncludesTravel = true;
        return adjusted;
    }

    // ------------------------------------------------------------------ workbook engine

    private static PayrollResult CalculateWorkbook(PayrollTaxYear year, PayPackage pkg)
    {
        // Because Calculate has run WithTravelInGross, this figure already includes the car
        // allowance.
        decimal monthlyGross = pkg.MonthlyGross;
        decimal annualGross = monthlyGross * 12m;

        // In workbook mode, directors' fees skip all deductions whatever the director type.
        if (pkg.IsDirectorsFees)
        {
            var workbookFees = BuildDirectorsFeesResult(year, pkg, monthlyGross, annualGross);
            // BuildDirectorsFeesResult leaves Mode and Warnings unset, so they are added here.
            return workbookFees with { Mode = PayrollRuleMode.Workbook, Warnings = year.Warnings };
        }

        // P_4 = (income - pension - 80%*car - UIF) * 12 — deductions reduce the annual figure first.
        decimal uifMonthly = year.UifRate * Math.Min(year.UifMonthlyCeiling, monthlyGross);
        // Example with an illustrative UIF of 177.12: gross 35000 with car 5000 and pension 2000
        // gives 2000 + 4000 + 177.12 = 6177.12 a month off. The annual taxable is then 420000 −
        // 74125.44 = 345874.56.
        decimal annualTaxable = annualGross - 12m * (pkg.PensionMonthly
                                                     + pkg.CarAllowanceMonthly * 0.8m
                                                     + uifMonthly);

        // An override replaces the whole computed credit. Otherwise the per-person monthly credits
        // are multiplied by 12, so one main member and two dependants give 12 × (main + 2 ×
        // dependant).
        decimal medicalCredit = pkg.MedicalCreditAnnualOverride
            ?? 12m * (pkg.MedicalMainBeneficiaries * year.MedicalCreditMain
                    + pkg.MedicalDependants * year.MedicalCreditDependant);

        // This engine applies all three rebates whatever the employee's age.
        decimal totalRebate = year.PrimaryRebate + year.SecondaryRebate + year.TertiaryRebate;

        // PAYE is worked out on the annual figure and then spread evenly over twelve months.
        decimal annualPaye = PayeOnTaxable(year.Brackets, annualTaxable, totalRebate, medicalCredit);
        decimal monthlyPaye = annualPaye / 12m;
        // The rate times the annual base gives the year's SDL. The next line spreads it monthly,
        // and AnnualSdl reports the undivided figure.
        decimal monthlySdl = year.SdlRate * annualTaxable;   // SDL is not capped: base x rate
        decimal sdlPerMonth = monthlySdl / 12m;

        // Optional bonuses: each adds its salary to taxable income, so the bonus is
        // effectively taxed at the marginal rate (rebates/credits are already in both calculations).
        decimal bonusAmount = 0m, annualBonusTax = 0m;
        // The bonus is added to taxable income without further deductions. Its tax is the
        // difference between PAYE with and without it, floored at zero.
        if (pkg.BonusEnabled)
        {
            bonusAmount = pkg.BonusAmountOverride ?? monthlyGross;
            annualBonusTax = PayeOnTaxable(year.Brackets, annualTaxable + bonusAmount,
                totalRebate, medicalCredit) - annualPaye;
            if (annualBonusTax < 0m) annualBonusTax = 0m;
        }

        decimal extraBonusAmount = 0m, annualExtraBonusTax = 0m;
        // A null ExtraBonusAmount fails the pattern, so the extra bonus needs a positive amount.
        if (pkg.ExtraBonusEnabled && pkg.ExtraBonusAmount is > 0m)
        {
            extraBonusAmount = pkg.ExtraBonusAmount.Value;
            // The baseline already includes the first bonus, so the extra bonus is taxed above it.
            // When the first bonus is disabled, bonusAmount is 0 and the baseline is plain PAYE.
            decimal payeWithExtra = annualPaye + annualBonusTax;
            annualExtraBonusTax = PayeOnTaxable(year.Brackets, annualTaxable + bonusAmount + extraBonusAmount,
                totalRebate, medicalCredit) - payeWithExtra;
            if (annualExtraBonusTax < 0m) annualExtraBonusTax = 0m;
        }

        // Here the retirement figure is only reported. It is not capped, and the full pension
        // already came off annualTaxable.
        decimal annualRetirement = 12m * pkg.PensionMonthly;
        decimal monthlyCarAllowance = pkg.CarAllowanceMonthly;
        decimal nonTaxAllowance = pkg.NonTaxAllowanceMonthly;

        var months = new List<MonthlyPayrollLine>(12);
        // Index i maps to period i + 1 and to CalendarMonths[i]. A bonus month outside 1–12
        // matches no period, so no line carries that bonus.
        for (int i = 0; i < 12; i++)
        {
            int calMonth = CalendarMonths[i];
            bool hasBonus = pkg.BonusEnabled && calMonth == pkg.BonusMonth;
            bool hasExtra = pkg.ExtraBonusEnabled && extraBonusAmount > 0m && calMonth == pkg.ExtraBonusMonth;

            // If both bonuses fall in the same month, their amounts and their taxes add together
            // on one line.
            decimal thisBonus = (hasBonus ? bonusAmount : 0m) + (hasExtra ? extraBonusAmount : 0m);
            decimal thisBonusTax = (hasBonus ? annualBonusTax : 0m) + (hasExtra ? annualExtraBonusTax : 0m);

            // Employer UIF equals employee UIF. Cost to company adds employer UIF and SDL but
            // takes off no employee deductions.
            months.Add(new MonthlyPayrollLine(
                PNumber: i + 1,
                CalendarMonth: calMonth,
                GrossSalary: monthlyGross,
                Bonus: thisBonus,
                PayeSalary: monthlyPaye,
                PayeBonus: thisBonusTax,
                UifEmployee: uifMonthly,
                NonTaxAllowance: nonTaxAllowance,
                NetPay: monthlyGross + thisBonus - monthlyPaye - thisBonusTax - uifMonthly + nonTaxAllowance,
                Sdl: sdlPerMonth,
                UifEmployer: uifMonthly,
                CostToCompany: monthlyGross + thisBonus + nonTaxAllowance + uifMonthly + sdlPerMonth));
        }

        // The monthly fields describe a month without a bonus. The annual net pay and cost to
        // company come from the lines, so they include bonus months. AnnualUifTotal counts both
        // employee and employer UIF over twelve months.
        return new PayrollResult
        {
            AnnualGross = annualGross,
            AnnualTaxable = annualTaxable,
            MedicalCreditAnnual = medicalCredit,
            AnnualPaye = annualPaye,
            AnnualBonusTax = annualBonusTax,
            MonthlyPayeSalary = monthlyPaye,
            MonthlyUifEmployee = uifMonthly,
            MonthlyUifEmployer = uifMonthly,
            MonthlySdl = sdlPerMonth,
            MonthlyNetPay = monthlyGross - monthlyPaye - uifMonthly + nonTaxAllowance,
            BonusAmount = bonusAmount,
            AnnualUifTotal = uifMonthly * 2m * 12m,
            AnnualSdl = monthlySdl,
            AnnualNetPay = months.Sum(m => m.NetPay),
            AnnualCostToCompany = months.Sum(m => m.CostToCompany),
            AnnualCarAllowance = monthlyCarAllowance * 12m,
            ExtraBonusAmount = extraBonusAmount,
            AnnualExtraBonusTax = annualExtraBonusTax,
            Months = months,
            Mode = PayrollRuleMode.Workbook,
            RetirementDeductionAnnual = annualRetirement,
            RebateAnnual = totalRebate,
            AnnualRemuneration = annualGross,
            Warnings = year.Warnings
        };
    }

    // ------------------------------------------------------------------ SARS engine

    private static PayrollResult CalculateSars(PayrollTaxYear year, PayPackage pkg, PayrollEmployer? employer)
    {
        // This copies the year's warnings, so the additions below leave year.Warnings unchanged.
        var warnings = new List<string>(year.Warnings);
        employer ??= new PayrollEmployer();

        var kind = pkg.Director;
        // Directors' fees with no type fall back to the resident non-executive treatment, and a
        // warning is added.
        if (pkg.IsDirectorsFees && kind == DirectorKind.None)
        {
            kind = DirectorKind.NonExecutiveResident;
            warnings.Add(
                $"Director's fees with no director type set: treated as a resident non-executive " +
                $"director (no PAYE, UIF or SDL). Confirm the director type.");
        }

        decimal monthlyGross = pkg.MonthlyGross;
        decimal annualGross = monthlyGross * 12m;
        decimal nonTaxAllowance = pkg.NonTaxAllowanceMonthly;

        DirectorTreatment treatment;
        // A director kind missing from the rulebook falls back to DirectorTreatment.Default(None),
        // with a warning.
        if (year.DirectorRules.TryGetValue(kind, out var rule))
            treatment = rule;
        else
        {
            treatment = DirectorTreatment.Default(DirectorKind.None);
            warnings.Add($"The rulebook has no treatment for {FloPayDefaults.Label(kind).ToLowerInvariant()}; " +
                         "PAYE, UIF and SDL are calculated as for an employee.");
        }

        // No PAYE, UIF or SDL applies: the fees are paid out as they stand.
        if (!treatment.Paye && !treatment.Uif && !treatment.Sdl)
        {
            // With no deductions at all, the result is the fee-only schedule, tagged with the SARS
            // mode and these warnings.
            var passiveFees = BuildDirectorsFeesResult(year, pkg, monthlyGross, annualGross);
            return passiveFees with { Mode = PayrollRuleMode.Sars, Warnings = warnings };
        }

        bool withPaye = treatment.Paye;
        bool withUif = treatment.Uif;
        // SDL also needs the employer to be SDL-registered. PAYE and UIF are still calculated when
        // the employer is unregistered; only a warning is added.
        bool withSdl = treatment.Sdl && employer.SdlRegistered;

        if (withPaye && !employer.PayeRegistered)
            warnings.Add($"{Label(employer)} is not marked as PAYE-registered; PAYE is still calculated.");
        if (withUif && !employer.UifRegistered)
            warnings.Add($"{Label(employer)} is not marked as UIF-registered; UIF is still calculated.");

        // Earnings which feed tax, UIF and SDL: the travel allowance only counts its taxable fraction.
        decimal travelInclusion = pkg.TravelBusinessUseAtLeast80Pct
            ? year.TravelInclusionReduced : year.TravelInclusionStandard;
        // Only the taxable fraction of the car allowance counts. With an illustrative inclusion of
        // 0.8, a gross of 35000 that includes 5000 car becomes 35000 − 1000 = 34000.
        decimal monthlyRemuneration = monthlyGross
                                      - pkg.CarAllowanceMonthly * (1m - travelInclusion);

        decimal medicalCredit = pkg.MedicalCreditAnnualOverride
            ?? 12m * (pkg.MedicalMainBeneficiaries * year.MedicalCreditMain
                    + pkg.MedicalDependants * year.MedicalCreditDependant);

        // The rebate depends on age at the end of the tax year. Without a date of birth it is the
        // primary rebate only.
        decimal rebate = RebateFor(year, pkg.DateOfBirth, warnings);
        decimal annualContributions = 12m * pkg.PensionMonthly;

        // The deduction is the smallest of the actual contributions, the percentage of
        // remuneration and the annual cap, never below zero. Example with illustrative limits:
        // contributions of 24000 against 0.275 × 408000 = 112200 and a cap of 350000 give 24000.
        decimal RetirementFor(decimal remuneration) =>
            Math.Max(0m, Math.Min(annualContributions, Math.Min(
                year.RetirementDeductionPercent * remuneration, year.RetirementDeductionAnnualCap)));

        // Deductions come off remuneration (less retirement) before the bracket table applies.
        decimal PayeFor(decimal extraIncome)
        {
            // The deduction is worked out again on the larger income, so a bonus can raise the
            // deductible limit.
            if (!withPaye) return 0m;
            decimal taxableIncome = 12m * monthlyRemuneration + extraIncome;
            return PayeOnTaxableSars(year.Brackets, taxableIncome - RetirementFor(taxableIncome),
                rebate, medicalCredit);
        }

        decimal annualRemuneration = 12m * monthlyRemuneration;
        decimal annualRetirement = RetirementFor(annualRemuneration);

        // This is reached only when the percentage or the cap limited the deduction.
        if (annualContributions > annualRetirement)
            warnings.Add($"Retirement contributions of {annualContributions:N2} a year exceed the deductible " +
                         $"limit; only {annualRetirement:N2} is deducted.");

        // PayeFor(0) works out this same figure again internally.
        decimal annualTaxable = annualRemuneration - annualRetirement;   // informational
        decimal annualPaye = PayeFor(0m);
        decimal monthlyPaye = annualPaye / 12m;

        decimal bonusAmount = 0m, annualBonusTax = 0m;
        if (pkg.BonusEnabled)
        {
            bonusAmount = pkg.BonusAmountOverride ?? monthlyGross;
            // The bonus tax is the extra annual PAYE the bonus causes, floored at zero, and it is
            // charged whole in the bonus month.
            annualBonusTax = Math.Max(0m, PayeFor(bonusAmount) - annualPaye);
        }

        decimal extraBonusAmount = 0m, annualExtraBonusTax = 0m;
        if (pkg.ExtraBonusEnabled && pkg.ExtraBonusAmount is > 0m)
        {
            extraBonusAmount = pkg.ExtraBonusAmount.Value;
            // The extra bonus is measured against PAYE that already includes the first bonus, so
            // it is taxed at the marginal rate above it.
            annualExtraBonusTax = Math.Max(0m, PayeFor(bonusAmount + extraBonusAmount) - PayeFor(bonusAmount));
        }

        var months = new List<MonthlyPayrollLine>(12);
        for (int i = 0; i < 12; i++)
        {
            int calMonth = CalendarMonths[i];
            bool hasBonus = pkg.BonusEnabled && calMonth == pkg.BonusMonth;
            // There is no check on ExtraBonusEnabled here, because extraBonusAmount can only be
            // positive when it was enabled.
            bool hasExtra = extraBonusAmount > 0m && calMonth == pkg.ExtraBonusMonth;

            decimal thisBonus = (hasBonus ? bonusAmount : 0m) + (hasExtra ? extraBonusAmount : 0m);
            decimal thisBonusTax = (hasBonus ? annualBonusTax : 0m) + (hasExtra ? annualExtraBonusTax : 0m);

            decimal monthIncome = monthlyRemuneration + thisBonus;
            // UIF uses that month's remuneration plus any bonus, capped at the ceiling, so a bonus
            // month can pay more UIF. A negative income is floored at zero.
            decimal uif = withUif ? year.UifRate * Math.Min(year.UifMonthlyCeiling, Math.Max(0m, monthIncome)) : 0m;
            // SDL uses the same monthly base but has no ceiling.
            decimal sdl = withSdl ? year.SdlRate * Math.Max(0m, monthIncome) : 0m;

            months.Add(new MonthlyPayrollLine(
                PNumber: i + 1,
                CalendarMonth: calMonth,
                GrossSalary: monthlyGross,
                Bonus: thisBonus,
                PayeSalary: monthlyPaye,
                PayeBonus: thisBonusTax,
                UifEmployee: uif,
                NonTaxAllowance: nonTaxAllowance,
                NetPay: monthlyGross + thisBonus - monthlyPaye - thisBonusTax - uif + nonTaxAllowance,
                Sdl: sdl,
                UifEmployer: uif,
                CostToCompany: monthlyGross + thisBonus + nonTaxAllowance + uif + sdl));
        }

        // These are the figures for a month without a bonus. The annual UIF and SDL totals below
        // come from the lines, so they include bonus months.
        decimal monthlyUif = withUif
            ? year.UifRate * Math.Min(year.UifMonthlyCeiling, Math.Max(0m, monthlyRemuneration)) : 0m;
        decimal monthlySdl = withSdl ? year.SdlRate * Math.Max(0m, monthlyRemuneration) : 0m;

        return new PayrollResult
        {
            AnnualGross = annualGross,
            AnnualRemuneration = annualRemuneration,
            AnnualTaxable = annualTaxable,
            MedicalCreditAnnual = medicalCredit,
            AnnualPaye = annualPaye,
            AnnualBonusTax = annualBonusTax,
            MonthlyPayeSalary = monthlyPaye,
            MonthlyUifEmployee = monthlyUif,
            MonthlyUifEmployer = monthlyUif,
            MonthlySdl = monthlySdl,
            MonthlyNetPay = monthlyGross - monthlyPaye - monthlyUif + nonTaxAllowance,
            BonusAmount = bonusAmount,
            ExtraBonusAmount = extraBonusAmount,
            AnnualExtraBonusTax = annualExtraBonusTax,
            AnnualUifTotal = months.Sum(m => m.UifEmployee + m.UifEmployer),
            AnnualSdl = months.Sum(m => m.Sdl),
            AnnualNetPay = months.Sum(m => m.NetPay),
            AnnualCostToCompany = months.Sum(m => m.CostToCompany),
            AnnualCarAllowance = pkg.CarAllowanceMonthly * 12m,
            RetirementDeductionAnnual = annualRetirement,
            RebateAnnual = rebate,
            Mode = PayrollRuleMode.Sars,
            Warnings = warnings,
            Months = months
        };
    }

    /// <summary>
    /// A blank or missing code falls back to a generic name in warnings.
    /// </summary>
    private static string Label(PayrollEmployer e) =>
        string.IsNullOrWhiteSpace(e.Code) ? "The employer" : e.Code!;

    /// <summary>Last day of a tax year — the last day of February.</summary>
    public static DateOnly TaxYearEnd(int taxYear) => new(taxYear, 2, DateTime.DaysInMonth(taxYear, 2));

    /// <summary>How old someone is on a given date (whole years).</summary>
    public static int AgeOn(DateOnly dob, DateOnly on)
    {
        // The age is the difference in years, minus one if the birthday has not yet come on the
        // given date. For example, a birth date of 1 March 1960 gives 64 on 28 February 2025.
        int age = on.Year - dob.Year;
        if (on < dob.AddYears(age)) age--;
        return age;
    }

    private static decimal RebateFor(PayrollTaxYear year, DateOnly? dob, List<string> warnings)
    {
        decimal rebate = year.PrimaryRebate;
        if (dob is not { } d)
        {
            warnings.Add("Date of birth unknown: only the primary rebate is applied.");
            return rebate;
        }
        // The age is taken on the last day of February of the tax year, so a birthday on that day
        // counts.
        int age = AgeOn(d, TaxYearEnd(year.TaxYear));
        if (age >= 65) rebate += year.SecondaryRebate;
        // At 75 or over, the tertiary rebate is added on top of the secondary rebate.
        if (age >= 75) rebate += year.TertiaryRebate;
        return rebate;
    }

    /// <summary>SARS PAYE: <paramref name="taxable"/> is taxable income less the retirement deduction.</summary>
    public static decimal PayeOnTaxableSars(IReadOnlyList<TaxBracket> brackets, decimal taxable,
        decimal rebate, decimal medicalCredit)
    {
        // Zero or negative income returns early, so empty brackets are not rejected in that case.
        if (taxable <= 0m)
            return 0m;

        if (brackets == null || brackets.Count == 0)
            throw new ArgumentException("No tax brackets supplied.", nameof(brackets));

        // The bracket with the first IncomeTo at or above taxable is used, and its lower bound is
        // the previous IncomeTo; IncomeFrom is ignored. For example, with tops of 237100 and
        // 370500, taxable 370500 uses the second band from 237100. Income above every top uses the
        // last band from the second-last top. The brackets must be in ascending order.
        decimal lowerBound = 0m;
        TaxBracket bracket = brackets[^1];
        decimal bracketLower = brackets.Count > 1 ? brackets[^2].IncomeTo : 0m;
        foreach (var b in brackets)
        {
            if (taxable <= b.IncomeTo) { bracket = b; bracketLower = lowerBound; break; }
            lowerBound = b.IncomeTo;
        }

        // Rebates and the medical credit come off the bracket tax, and the result is floored at
        // zero.
        decimal tax = bracket.BaseTax + (taxable - bracketLower) * bracket.MarginalRate
                      - rebate - medicalCredit;
        return tax < 0m ? 0m : tax;
    }

    /// <summary>Escalate a monthly salary by CPI plus a competency step, both as fractions
    /// (e.g. 0.05 for 5%).</summary>
    public static decimal EscalateSalary(decimal previousSalary, decimal cpiPct, decimal competencyPct)
        => previousSalary * (1m + cpiPct + competencyPct);

    /// <summary>Annual PAYE on a taxable amount: gross tax on that amount, less rebates, less medical
    /// credit, floored at zero.</summary>
    public static decimal PayeOnTaxable(IReadOnlyList<TaxBracket> brackets, decimal taxable,
        decimal rebate, decimal medicalCredit)
    {
        if (taxable <= 0m)
            return 0m;

        // Unlike the SARS version, this uses the band's own IncomeFrom as its lower edge.
        var bracket = SelectBracket(brackets, taxable);
        decimal tax = bracket.BaseTax + (taxable - bracket.IncomeFrom) * bracket.MarginalRate
                      - rebate - medicalCredit;
        return tax < 0m ? 0m : tax;
    }

    private static TaxBracket SelectBracket(IReadOnlyList<TaxBracket> brackets, decimal taxable)
    {
        if (brackets == null || brackets.Count == 0)
            throw new ArgumentException("No tax brackets supplied.", nameof(brackets));

        // The test is strict, so income exactly at a top, such as 237100 against a top of 237100,
        // falls into the next band. Income above every top uses the last band.
        foreach (var b in brackets)
        {
            // First band whose upper bound is ABOVE taxable income: exactly at a boundary falls into
            // the next band.
            if (taxable < b.IncomeTo)
                return b;
        }
        return brackets[^1];
    }

    /// <summary>Directors' fees with no statutory deductions: no PAYE, UIF or SDL; net pay is the
    /// fee plus the non-taxable allowance.</summary>
    private static PayrollResult BuildDirectorsFeesResult(PayrollTaxYear year, PayPackage pkg,
        decimal monthlyGross, decimal annualGross)
    {
        // Fee-only result: net pay and cost to company are both the fee plus the non-taxable
        // allowance. Fields not set here, including Mode and Warnings, keep their defaults until
        // the callers set them.
        decimal nonTaxAllowance = pkg.NonTaxAllowanceMonthly;

        var months = new List<MonthlyPayrollLine>(12);
        for (int i = 0; i < 12; i++)
        {
            int calMonth = CalendarMonths[i];
            decimal cost = monthlyGross + nonTaxAllowance;
            decimal net = monthlyGross + nonTaxAllowance;
            months.Add(new MonthlyPayrollLine(i + 1, calMonth, monthlyGross, 0m, 0m, 0m, 0m,
                nonTaxAllowance, net, 0m, 0m, cost));
        }

        return new PayrollResult
        {
            AnnualGross = annualGross,
            AnnualTaxable = annualGross,
            MonthlyNetPay = monthlyGross + nonTaxAllowance,
            AnnualNetPay = months.Sum(m => m.NetPay),
            AnnualCostToCompany = months.Sum(m => m.CostToCompany),
            AnnualCarAllowance = pkg.CarAllowanceMonthly * 12m,
            Months = months
        };
    }
}
