using Syderio.Services;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Syderio.Modules.Personnel.Services.Payroll
{
    /// <summary>A field of a person's payroll record that can be changed.</summary>
    public enum ChangeField
    {
        /// <summary>
        /// The bank details are listed first, then identity, dates, contact and address.
        /// </summary>
        BankName,
        BranchCode,
        AccountNumber,
        AccountHolder,
        BankAccountType,
        IdNumber,
        PassportNumber,
        PassportCountry,
        TaxNumber,
        DateOfBirth,
        EmploymentStart,
        Phone,
        Email,
        StreetAddress,
        Suburb,
        City,
        PostalCode,
    }
}
