namespace Syderio.Modules.Personnel.Services.Payroll
{
    /// <summary>A detail of a person's payroll record that may still be missing.</summary>
    public enum DetailField
    {
        /// <summary>
        /// Company, Banking and Contact are whole groups rather than single fields.
        /// </summary>
        IdOrPassport,
        TaxNumber,
        DateOfBirth,
        EmploymentStart,
        BankAccountType,
        PassportCountry,
        Company,
        Banking,
        Contact,
    }
}
