using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.Personnel.Services.Payroll;


/// <summary>An employee's particulars for a tax certificate — what an IRP5/IT3(a) prints.</summary>
public sealed record CertificateEmployee
{
    /// <summary>The employee's id.</summary>
    public Guid StaffId { get; init; }

    /// <summary>The employee number.</summary>
    public string? EmployeeNumber { get; init; }

    /// <summary>The surname.</summary>
    public string? Surname { get; init; }

    /// <summary>All first names, space-separated.</summary>
    public string? FirstNames { get; init; }

    /// <summary>The identity number.</summary>
    public string? IdNumber { get; init; }

    /// <summary>The passport number.</summary>
    public string? PassportNumber { get; init; }

    /// <summary>The passport's country of issue.</summary>
    public string? PassportCountry { get; init; }

    /// <summary>The date of birth, when known.</summary>
    public DateOnly? DateOfBirth { get; init; }

    /// <summary>The SARS tax reference.</summary>
    public string? TaxNumber { get; init; }

    /// <summary>The email address.</summary>
    public string? Email { get; init; }

    /// <summary>The work telephone.</summary>
    public string? BusinessTel { get; init; }

    /// <summary>The cellphone.</summary>
    public string? Cell { get; init; }

    /// <summary>The street number.</summary>
    public string? StreetNumber { get; init; }

    /// <summary>The street.</summary>
    public string? Street { get; init; }

    /// <summary>The suburb.</summary>
    public string? Suburb { get; init; }

    /// <summary>The town or city.</summary>
    public string? City { get; init; }

    /// <summary>The postal code.</summary>
    public string? PostalCode { get; init; }

    /// <summary>The country code, "ZA" unless set.</summary>
    public string? CountryCode { get; init; } = "ZA";

    /// <summary>
    /// SARS account type: 0 unknown, 1 cheque, 2 savings, 3 transmission, 4 bond, 5 credit
    /// card, 6 share account, 7 foreign.
    /// </summary>
    public int BankAccountType { get; init; }

    /// <summary>The account number.</summary>
    public string? BankAccountNumber { get; init; }

    /// <summary>The bank branch code.</summary>
    public string? BankBranchCode { get; init; }

    /// <summary>The bank's name.</summary>
    public string? BankName { get; init; }

    /// <summary>Whose account it is, when it isn't the employee's own.</summary>
    public string? AccountHolder { get; init; }

    /// <summary>Their relationship to the holder; 1 is themselves.</summary>
    public int AccountHolderRelationship { get; init; } = 1;

    /// <summary>When they joined.</summary>
    public DateOnly? EmploymentStart { get; init; }

    /// <summary>When they left, or null while still employed.</summary>
    public DateOnly? EmploymentEnd { get; init; }

    /// <summary>Whether they are a director, and of what kind.</summary>
    public DirectorKind Director { get; init; }

    /// <summary>An employee's initials: at most five.</summary>
    public string Initials =>
        new((FirstNames ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(n => char.ToUpperInvariant(n[0])).Where(char.IsLetter).Take(5).ToArray());

    /// <summary>Their first names and surname in one line.</summary>
    public string DisplayName => ($"{FirstNames} {Surname}").Trim();

    /// <summary>Maps a kept account-type name to the SARS code; unknown names give 0.</summary>
    public static int BankTypeFrom(string? accountType)
    {
        // A type the missing-details lookup recognises gives its code directly.
        if (MissingDetails.BankAccountTypeCode(accountType) is { } coded) return coded;

        // Otherwise the name is matched by the words it contains.
        return LegacyBankType(accountType);
    }

    /// <summary>
    /// Reached only when the missing-details lookup returns null, so a name that lookup knows never
    /// comes through here, even if its words would match differently below.
    /// </summary>
    private static int LegacyBankType(string? accountType)
    {
        // Null and whitespace-only names both end up empty here, and lower-casing lets "SAVINGS"
        // and "Savings" match alike; the invariant culture keeps the result the same on every
        // machine.
        var t = (accountType ?? "").Trim().ToLowerInvariant();
        if (t == "") return 0;
        // Checks run in this order and the first match wins, so a name holding two keywords takes
        // the earlier code: "Credit card savings" gives 2, not 5, and "Foreign current" gives 1,
        // not 7. Reordering these lines changes the codes of such names.
        if (t.Contains("cheque") || t.Contains("current")) return 1;
        // "saving" without the s matches both "Saving" and "Savings account".
        if (t.Contains("saving")) return 2;
        if (t.Contains("transmission")) return 3;
        if (t.Contains("bond")) return 4;
        // Any name containing "credit" gives 5, not only "credit card".
        if (t.Contains("credit")) return 5;
        if (t.Contains("share")) return 6;
        if (t.Contains("foreign")) return 7;
        // A non-empty name that matches none of the words above is treated as cheque (1), so only
        // a blank name yields 0 despite the summary; "Money market" gives 1.
        return 1;
    }
}

/// <summary>An IRP5 or IT3(a), with the code amounts SARS requires.</summary>
public sealed record TaxCertificate
{
    /// <summary>The employee the certificate is for.</summary>
    public required CertificateEmployee Employee { get; init; }

    /// <summary>Which certificate: "IRP5" or "IT3(a)".</summary>
    public string Type { get; init; } = "IRP5";

    /// <summary>IRP5 reason code, or null.</summary>
    public int? ReasonCode { get; init; }

    /// <summary>SARS's certificate number.</summary>
    public string CertificateNumber { get; init; } = "";

    /// <summary>The tax year ending 28 February of it.</summary>
    public int TaxYear { get; init; }

    /// <summary>The pay month when this is a periodic (monthly) certificate, else 0 for the full year.</summary>
    public int PeriodMonth { get; init; }

    /// <summary>The first day of the certificate's period.</summary>
    public DateOnly PeriodStart { get; init; }

    /// <summary>The last day of the certificate's period.</summary>
    public DateOnly PeriodEnd { get; init; }

    /// <summary>Pay periods in the tax year — twelve monthly, fourteen fortnightly, fifty-two weekly.</summary>
    public decimal PayPeriodsInYear { get; init; } = 12m;

    /// <summary>Pay periods actually worked in the year to date.</summary>
    public decimal PayPeriodsWorked { get; init; }

    /// <summary>The code amounts to print, in code order.</summary>
    public SortedDictionary<int, decimal> Codes { get; init; } = new();

    /// <summary>Things SARS requires but the data doesn't hold.</summary>
    public List<string> Missing { get; init; } = [];

    /// <summary>Notes about the certificate that aren't required data.</summary>
    public List<string> Notes { get; init; } = [];

    /// <summary>An IT3(a) year certificate.</summary>
    public bool IsIt3a => Type == "IT3(a)";

    /// <summary>A code's amount, zero when absent.</summary>
    public decimal Amount(int code) => Codes.TryGetValue(code, out var v) ? v : 0m;
}
