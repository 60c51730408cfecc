using System;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// FloPay's per-employee payroll answers, saved per staff member with the
/// FloPay setup.
/// </summary>
public sealed record EmployeePayrollSetup
{
    /// <summary>
    /// Key for the per-employee entry; FloPaySetup.WithEmployee replaces any entry with the same
    /// id.
    /// </summary>
    public Guid StaffId { get; init; }

    /// <summary>What the payroll code this employee is paid under means.</summary>
    public DirectorKind Director { get; init; }
    /// <summary>
    /// The reviewed flags record that the user has confirmed the answer, since a default of false
    /// can't be told apart from a deliberate no.
    /// </summary>
    public bool DirectorReviewed { get; init; }

    /// <summary>Whether at least 80% of travel is for business.</summary>
    public bool TravelBusinessUse80 { get; init; }
    /// <summary>
    /// Tracks confirmation of the 80% business travel answer separately from its value.
    /// </summary>
    public bool TravelReviewed { get; init; }

    /// <summary>Whether this employee's figures are taken from the workbook.</summary>
    public bool ImportedFromWorkbook { get; init; } = true;

    /// <summary>Whether the workbook's gross already includes the travel allowance.</summary>
    public bool GrossIncludesTravel { get; init; } = true;

    /// <summary>
    /// Defaults to false so a fresh entry still needs the workbook import confirmed; NewPackage
    /// sets it true.
    /// </summary>
    public bool ImportReviewed { get; init; }

    /// <summary>A fresh entry with every answer still to be given.</summary>
    public static EmployeePayrollSetup DefaultFor(Guid staffId) => new() { StaffId = staffId };

    /// <summary>
    /// A new entry for an additional payslip package: not taken from the
    /// workbook, gross without travel, and the import already reviewed.
    /// </summary>
    public static EmployeePayrollSetup NewPackage(Guid staffId) => new()
    {
        StaffId = staffId,
        ImportedFromWorkbook = false,
        GrossIncludesTravel = false,
        ImportReviewed = true
    };
}
