using System.Globalization;
using System.Text;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Builds the SARS e@syFile Employer import file from calculated tax certificates.
/// The attributes follow the field specification in the PAYE BRS.
/// </summary>
public static class EasyFileExport
{
    public const string Spec = "SARS PAYE BRS – PAYE Employer Reconciliation V21.2 (Oct 2022)";

    /// <summary>Builds the file and lists the problems found in the employer and certificate details.</summary>
    public static EasyFileResult Build(EasyFileEmployer emp, IReadOnlyList<TaxCertificate> certificates)
    {
        var problems = new List<string>();
        var c = emp.Company;
        void Need(bool ok, string what) { if (!ok) problems.Add($"{c.Code}: {what}"); }

        var ed = c.Details;
        // Only the digits of the reference are kept, so spaces or dashes typed in setup do not
        // count towards the 10.
        var payeRef = TaxCertificateBuilder.Digits(c.Paye.Reference);
        Need(payeRef.Length == 10, "PAYE reference must be 10 digits (FloPay Setup)");
        Need(!string.IsNullOrWhiteSpace(ed.TradingName), "trading name (FloPay Setup, e@syFile details)");
        Need(!string.IsNullOrWhiteSpace(ed.ContactFirstName) && !string.IsNullOrWhiteSpace(ed.ContactSurname), "contact person first name and surname");
        // Either number is enough; each one that is present goes out as its own attribute in the
        // 2010 record.
        Need(!string.IsNullOrWhiteSpace(ed.ContactBusinessTel) || !string.IsNullOrWhiteSpace(ed.ContactCell), "contact telephone");
        Need(!string.IsNullOrWhiteSpace(ed.StreetName), "physical address street");
        Need(!string.IsNullOrWhiteSpace(ed.PostalCode), "physical address postal code");
        Need(!string.IsNullOrWhiteSpace(ed.Sic7Code), "SIC7 code");

        // A registration that is not registered is sent without its reference.
        bool sdlRegistered = c.Sdl.Status.GetValueOrDefault() != RegistrationStatus.NotRegistered;
        // A null status is read as the enum's default value, so the reference is only left out
        // when NotRegistered is set explicitly.
        bool uifRegistered = c.Uif.Status.GetValueOrDefault() != RegistrationStatus.NotRegistered;
        // The reference is required only when it will be written; a not-registered scheme is never
        // checked.
        if (sdlRegistered) Need(!string.IsNullOrWhiteSpace(c.Sdl.Reference), "SDL reference (starts with L)");
        if (uifRegistered) Need(!string.IsNullOrWhiteSpace(c.Uif.Reference), "UIF reference (starts with U)");

        var file = new StringBuilder();
        int recCount = 0;
        decimal totalIt3a = 0;

        // --- 2010 version rec ---
        var v = new Rec();
        v.Text(2010, ed.TradingName);
        v.Text(2015, emp.Live ? "LIVE" : "TEST");
        v.Num(2020, payeRef);
        if (sdlRegistered) v.Text(2022, c.Sdl.Reference);
        if (uifRegistered) v.Text(2024, c.Uif.Reference);
        v.Text(2025, ed.ContactFirstName);
        v.Text(2036, ed.ContactSurname);
        v.Text(2038, ed.ContactPosition);
        v.Text(2026, Phone(ed.ContactBusinessTel));
        v.Text(2040, Phone(ed.ContactCell));
        v.Text(2027, ed.ContactEmail);
        v.Text(2028, emp.SoftwareProvider);
        v.Text(2029, emp.SoftwarePackage);
        v.Num(2030, emp.TransactionYear.ToString("0000", CultureInfo.InvariantCulture));
        // When the period month is 08 the period year is one less than the transaction year; for
        // any other month it is the same. Example: transaction year 2025, month 8 gives 202408,
        // and month 2 gives 202502.
        int ffy = emp.PeriodMonth == 8 ? emp.TransactionYear - 1 : emp.TransactionYear;
        v.Num(2031, $"{ffy:0000}{emp.PeriodMonth:00}");
        v.Text(2082, ed.Sic7Code);
        // Sent as a fixed N; nothing else in this method decides it.
        v.Text(2037, "N"); // FloPay does not calculate ETI yet
        v.Text(2063, ed.StreetNumber);
        v.Text(2064, ed.StreetName);
        v.Text(2065, ed.Suburb);
        v.Text(2066, ed.City);
        v.Text(2080, ed.PostalCode);
        v.Text(2081, ed.CountryCode);
        file.Append(v.End());
        recCount++;

        // --- 3000 records ---
        foreach (var cert in certificates)
        {
            // Certificate problems are collected but never stop the record being written, so the
            // file always has one 3000 record per certificate.
            foreach (var m in cert.Missing)
                problems.Add($"{cert.Employee.DisplayName}: {m}");
            var e = cert.Employee;
            var r = new Rec();
            r.Text(3010, cert.CertificateNumber);
            r.Text(3015, cert.Type);
            r.Text(3020, "A"); // always an individual with an ID/passport number (company employees)
            r.Num(3025, cert.TaxYear.ToString("0000", CultureInfo.InvariantCulture));
            r.Text(3026, "N"); // FloPay does not calculate ETI yet
            r.Text(3030, e.Surname);
            r.Text(3040, e.FirstNames);
            r.Text(3050, e.Initials);
            var idDigits = TaxCertificateBuilder.Digits(e.IdNumber);
            // A 13-digit ID goes out as 3060; anything else falls back to the passport fields, and
            // both passport fields are simply left out when they are empty.
            if (idDigits.Length == 13)
                r.Num(3060, idDigits);
            else
            {
                r.Text(3070, e.PassportNumber);
                r.Text(3075, e.PassportCountry);
            }
            if (e.DateOfBirth != null)
                r.Num(3080, e.DateOfBirth.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            r.Num(3100, TaxCertificateBuilder.Digits(e.TaxNumber));
            r.Text(3263, ed.Sic7Code); // employee SIC7: the employer's code is used
            r.Text(3125, e.Email);
            // The business number is preferred, but only when it is null; an empty business number
            // is not replaced by the cell.
            r.Text(3136, Phone(e.BusinessTel ?? e.Cell));
            r.Text(3138, Phone(e.Cell));
            // Work address: the employer's physical address for every employee
            r.Text(3146, ed.StreetNumber);
            r.Text(3147, ed.StreetName);
            r.Text(3148, ed.Suburb);
            r.Text(3149, ed.City);
            r.Text(3150, ed.PostalCode);
            r.Text(3151, ed.CountryCode);
            r.Text(3160, e.EmployeeNumber);
            r.Num(3170, cert.PeriodStart.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            r.Num(3180, cert.PeriodEnd.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            if (!cert.IsIt3a)
                r.Text(3195, "N"); // no voluntary over-deduction so far
            r.Num(3200, cert.PayPeriodsInYear.ToString("0.0000", CultureInfo.InvariantCulture));
            r.Num(3210, cert.PayPeriodsWorked.ToString("0.0000", CultureInfo.InvariantCulture));
            if (!cert.IsIt3a)
                r.Text(3220, "N"); // FloPay does not support fixed-rate certificates
            r.Text(3213, e.StreetNumber);
            r.Text(3214, e.Street);
            r.Text(3215, e.Suburb);
            r.Text(3216, e.City);
            r.Text(3217, e.PostalCode);
            r.Text(3285, e.CountryCode);
            r.Text(3279, "N");
            r.Num(3288, "1"); // physical and postal address are the same
            // The account type is always written. Types 0 and 7 carry no account details.
            r.Num(3240, e.BankAccountType.ToString(CultureInfo.InvariantCulture));
            if (e.BankAccountType is not (0 or 7))
            {
                r.Text(3241, TaxCertificateBuilder.Digits(e.BankAccountNumber));
                r.Num(3242, TaxCertificateBuilder.Digits(e.BankBranchCode));
                r.Text(3243, e.BankName);
                r.Text(3245, e.AccountHolder);
                r.Num(3246, e.AccountHolderRelationship.ToString(CultureInfo.InvariantCulture));
            }

            foreach (var (code, amt) in cert.Codes)
            {
                // Any 4150 in the code list is skipped so that the reason code written after the
                // loop appears only once.
                if (code == 4150)
                    continue;
                bool zeroDecimal = !TaxCertificateBuilder.CentCodes.Contains(code);
                // Zero amounts are dropped, except for 4141, 4142 and 4149, which always go out
                // even when they are 0.
                if (amt == 0 && code is not (4141 or 4142 or 4149))
                    continue;
                // Codes outside CentCodes are truncated down to whole rands, for example 1234.99
                // becomes 1234, and the total adds the same 1234.
                r.Num(code, zeroDecimal ? Math.Floor(amt).ToString("0", CultureInfo.InvariantCulture)
                    : amt.ToString("0.00", CultureInfo.InvariantCulture));
                // Only codes 3601 to 4497 add to the 6030 total, each with the value actually
                // written.
                if (code is >= 3601 and <= 4497)
                    totalIt3a += zeroDecimal ? Math.Floor(amt) : amt;
            }
            if (cert.ReasonCode is { } rc)
                r.Num(4150, rc.ToString("00", CultureInfo.InvariantCulture));

            file.Append(r.End());
            recCount++;
        }

        // --- 6000 final rec ---
        var f = new Rec();
        // The count covers the 2010 record and every 3000 record, but not the 6000 record itself.
        // Example: 3 certificates give 4.
        f.Num(6010, recCount.ToString(CultureInfo.InvariantCulture));
        // 6020 total code value is optional and left out
        f.Num(6030, totalIt3a.ToString("0.00", CultureInfo.InvariantCulture));
        file.Append(f.End());

        // An empty list still produces a file that holds only the header record and a final record
        // with 6010,1.
        if (certificates.Count == 0)
            problems.Add($"{c.Code}: no certificates to submit.");

        return new EasyFileResult(file.ToString(), problems, LayoutToVerify);
    }

    /// <summary>Digits only; an international +27 number becomes a local number starting with 0, other international numbers get a 00 prefix.</summary>
    private static string? Phone(string? s)
    {
        var d = TaxCertificateBuilder.Digits(s);
        if (d.Length == 0)
            return null;
        // Only a leading + marks a number as international. Example: "+27 82 123 4567" becomes
        // 0821234567, "+44 20 7946 0000" becomes 00442079460000, and a number that starts with
        // 0027 is left as it is.
        if ((s ?? "").TrimStart().StartsWith('+'))
            d = d.StartsWith("27") ? "0" + d[2..] : "00" + d;
        return d;
    }

    /// <summary>Facts the export depends on that we could not fully verify from the available documents.</summary>
    public static readonly IReadOnlyList<string> LayoutToVerify =
    [
        "Whole file: not yet test-imported into e@syFile Employer; import a TEST file first.",
        "2028/2029 software provider/package: \"In-house\" / \"FloPay (Syderio)\" assumed acceptable for an in-house system.",
        "2082 employer SIC7 code and 3263 employee SIC7 code: taken from FloPay Setup; the employee uses the employer's code.",
        "3144–3151 work address: the company's physical address is used for every employee.",
        "3288 postal address indicator: always 1 (postal address = residential address); 3279 care-of = N.",
        "3200/3210 pay periods: 12.0000 a year; periods worked = number of finalised monthly payslips.",
        "3195 voluntary over-deduction and 3220 fixed-rate taxation: always N.",
        "3026 ETI indicator: always N (FloPay does not calculate ETI yet).",
        "3020 nature of person: A (individual with ID or passport) for everyone.",
        "4150 IT3(a) reason: 02 (below threshold) or 03 (resident non-executive director's fees); other reasons not detected.",
        "6020 total code value is left out (optional and not validated by SARS); 6030 total amount is included.",
    ];

    /// <summary>One e@syFile record: comma-separated code/value attributes ending in 9999, CRLF terminated.</summary>
    private sealed class Rec
    {
        private readonly List<string> _parts = [];

        /// <summary>Text attribute in its own double-quote pair; empty values omitted; quotes/commas/pipes removed.</summary>
        public void Text(int code, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            // Quotes, commas and pipes would break the comma-separated layout, so they are removed
            // along with control characters. A value made up only of those characters is dropped
            // altogether.
            var clean = new string((value.Trim()).Where(ch => ch is not ('"' or ',' or '|') && !char.IsControl(ch)).ToArray()).Trim();
            if (clean.Length == 0)
                return;
            _parts.Add($"{code},\"{clean}\"");
        }

        /// <summary>Numeric attribute, unquoted; omitted when empty.</summary>
        public void Num(int code, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            _parts.Add($"{code},{value}");
        }

        /// <summary>
        /// Each record is closed with the 9999 attribute followed by CRLF, whatever the platform's
        /// own newline is.
        /// </summary>
        public string End() => string.Join(",", _parts.Append("9999")) + "\r\n";
    }
}
