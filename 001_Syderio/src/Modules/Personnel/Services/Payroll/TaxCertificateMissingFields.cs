namespace Syderio.Modules.Personnel.Services.Payroll;

public static partial class TaxCertificateBuilder
{
    /// <summary>
    /// What SARS requires on this certificate that the employee's record does not hold, each
    /// named with its e@syFile code. The employee record's mandatory fields, the ID or passport,
    /// the tax number where the certificate needs one, the bank details when paid by transfer,
    /// and for an IRP5 a PAYE reference starting with 7.
    /// </summary>
    internal static List<string> MissingFields(TaxCertificate cert, string payeRef)
    {
        var e = cert.Employee;
        var missing = new List<string>();
        void Need(bool ok, string what) { if (!ok) missing.Add(what); }

        Need(!string.IsNullOrWhiteSpace(e.Surname), "surname (3030)");
        Need(!string.IsNullOrWhiteSpace(e.FirstNames), "first names (3040)");
        // A 13-digit ID goes out as 3060; without one the passport and its country are needed.
        if (Digits(e.IdNumber).Length != 13)
        {
            Need(!string.IsNullOrWhiteSpace(e.PassportNumber), "ID or passport number (3060/3070)");
            if (!string.IsNullOrWhiteSpace(e.PassportNumber))
                Need(!string.IsNullOrWhiteSpace(e.PassportCountry), "passport country of issue (3075)");
        }
        Need(e.DateOfBirth != null, "date of birth (3080)");
        // An IRP5 needs the tax number when PAYE was deducted; an IT3(a) unless its reason is 02 or 04.
        var taxNumberRequired = cert.IsIt3a ? cert.ReasonCode is not (2 or 4) : cert.Amount(4102) > 0m;
        if (taxNumberRequired)
            Need(Digits(e.TaxNumber).Length == 10, "income tax number (3100)");
        Need(!string.IsNullOrWhiteSpace(e.BusinessTel) || !string.IsNullOrWhiteSpace(e.Cell), "telephone number (3136)");
        Need(!string.IsNullOrWhiteSpace(e.EmployeeNumber), "employee number (3160)");
        Need(!string.IsNullOrWhiteSpace(e.Street), "residential street (3214)");
        Need(!string.IsNullOrWhiteSpace(e.CountryCode), "residential country code (3285)");
        // Account types 0 and 7 are not paid by bank transfer, so they carry no account details.
        if (e.BankAccountType is not (0 or 7))
        {
            Need(Digits(e.BankAccountNumber).Length > 0, "bank account number (3241)");
            Need(Digits(e.BankBranchCode).Length > 0, "bank branch code (3242)");
            Need(!string.IsNullOrWhiteSpace(e.AccountHolder), "account holder name (3245)");
        }
        if (!cert.IsIt3a)
            Need(Digits(payeRef).StartsWith('7'), "a PAYE reference starting with 7 (an IRP5 needs it)");
        return missing;
    }
}
