/*
 * Carries one staff member's identity, tax, employment and bank details as strings that default to
 * empty rather than null. Dates are held as text and are not parsed here.
 */
namespace Syderio.Modules.Personnel.Services.Payroll;

public sealed record PersonDetailFacts
{
    public Guid StaffId { get; init; }
    public string Name { get; init; } = "";

    public string IdNumber { get; init; } = "";
    public string PassportNumber { get; init; } = "";
    public string PassportCountry { get; init; } = "";

    public string TaxNumber { get; init; } = "";

    public string DateOfBirth { get; init; } = "";
    public string EmploymentStart { get; init; } = "";

    public string BankAccountType { get; init; } = "";
    public string Company { get; init; } = "";
}
