using System;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// One employee in a month's pay run: the month's payroll line, the company (entity) it is
/// paid under, and the identity and bank details the UIF declaration carries.
/// </summary>
public sealed record PayrollRunEmployee
{
    public string Entity { get; init; } = "";
    /// <summary>The payroll (employee) number.</summary>
    public string EmployeeRef { get; init; } = "";
    public MonthlyPayrollLine? Line { get; init; }
    public string? Surname { get; init; }
    public string? FirstNames { get; init; }
    public string? IdNumber { get; init; }
    public string? PassportNumber { get; init; }
    public DateOnly? DateOfBirth { get; init; }
    public DateOnly? EmploymentStart { get; init; }
    public DateOnly? EmploymentEnd { get; init; }
    /// <summary>UIF termination reason code (8280); blank reads as 1, still employed.</summary>
    public string? TerminationReasonCode { get; init; }
    /// <summary>The remuneration UIF was worked on, when it differs from gross plus bonus.</summary>
    public decimal? UifRemuneration { get; init; }
    /// <summary>Same default as the tax year's UIF ceiling.</summary>
    public decimal UifMonthlyCeiling { get; init; } = 17_712m;
    public string? BankBranchCode { get; init; }
    public string? BankAccountNumber { get; init; }
    public int BankAccountType { get; init; }
}

/// <summary>One employee's month rounded to cents, the figures every return adds up.</summary>
public sealed record PayrollRoundedLine(string Entity, string EmployeeRef, decimal Gross, decimal Bonus,
    decimal NonTax, decimal Paye, decimal UifEmployee, decimal UifEmployer, decimal Sdl, decimal Net);

/// <summary>One entity's EMP 201 for a month: what is owed to SARS.</summary>
public sealed record Emp201Summary(string Entity, int Year, int Month, int Employees,
    decimal Paye, decimal Sdl, decimal UifEmployee, decimal UifEmployer)
{
    public decimal TotalDue => Paye + Sdl + UifEmployee + UifEmployer;
}
