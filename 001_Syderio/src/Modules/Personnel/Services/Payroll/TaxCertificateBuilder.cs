using System.Globalization;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Turns the processed payslips of a tax year into an IRP5/IT3(a) —
/// the DATA step, without any PDF. Payslips inside the period are totalled
/// per source code; the certificate is an IRP5 when PAYE was deducted and an
/// IT3(a) otherwise.
/// </summary>
public static partial class TaxCertificateBuilder
{
    /// <summary>Codes whose totals are carried in cents. Everything else is
    /// a whole rand.</summary>
    public static readonly HashSet<int> CentCodes = new()
    {
        4101, 4102, 4115, 4116, 4118, 4120, 4141, 4142, 4149,
    };

    /// <summary>Income codes that are totalled into 3696 (gross non-taxable
    /// income) instead of 3699.</summary>
    public static readonly HashSet<int> NonTaxableIncomeCodes = new() { 3602, 3703, 3714 };

    /// <summary>Built-in description when a run doesn't override one.</summary>
    public static readonly IReadOnlyDictionary<int, string> BuiltInDescriptions =
        new Dictionary<int, string>
        {
            [3601] = "Income (salary)",
            [3605] = "Annual payment (bonus, 13th cheque)",
            [3620] = "Resident non-executive directors' fees",
            [3621] = "Non-resident non-executive directors' fees",
            [3701] = "Travel allowance (fixed)",
            [3714] = "Other allowance - non-taxable",
            [3696] = "Gross non-taxable income",
            [3699] = "Gross employment income (taxable)",
            [4001] = "Pension (employee)",
            [4005] = "Medical aid (employee)",
            [4497] = "Total deductions",
            [4102] = "PAYE",
            [4116] = "Medical tax credit",
            [4141] = "UIF employee + employer",
            [4142] = "SDL",
            [4149] = "Total PAYE, SDL and UIF",
            [4150] = "Reason code when no PAYE",
        };

    /// <summary>
    /// periodMonth 8 ends the period on 31 August; any other value ends it on the last day of
    /// February of taxYear, leap years included. Tax year 2025 therefore starts on 1 March 2024.
    /// </summary>
    public static (DateOnly Start, DateOnly End) Period(int taxYear, int periodMonth) =>
        (new DateOnly(taxYear - 1, 3, 1),        // 1 March the prior year
         periodMonth == 8 ? new DateOnly(taxYear - 1, 8, 31)
                          : new DateOnly(taxYear, 2, DateTime.DaysInMonth(taxYear, 2)));

    /// <summary>"yyyy-MM" strings of every calendar month in the period,
    /// in order.</summary>
    public static IReadOnlyList<string> Months(int taxYear, int periodMonth)
    {
        var (s, e) = Period(taxYear, periodMonth);
        var list = new List<string>();
        // Stepping from the 1st of the month, AddMonths never shifts the day, so every month up to
        // the end date is listed.
        for (var m = s; m <= e; m = m.AddMonths(1)) list.Add($"{m.Year:0000}-{m.Month:00}");
        return list;
    }

    /// <summary>
    /// The 30-character certificate number: employer reference (10) · tax-year (4)
    /// · period month (2) · employee number (14).
    /// </summary>
    public static string CertificateNumber(string payeRef, int transactionYear,
        int periodMonth, string unique)
    {
        var employerRef = new string((payeRef ?? "").Where(char.IsDigit).ToArray());
        // Only A–Z and 0–9 are kept from the upper-cased employee number.
        var uniq = new string((unique ?? "").ToUpperInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c)).ToArray());
        // The employer reference gets zeros on its left up to 10 digits and is then cut to its
        // first 10, so the body is always 10 + 4 + 2 = 16 characters. Years above 9999 would
        // lengthen it.
        var body = employerRef.PadLeft(10, '0')[..10]
                 + transactionYear.ToString("0000", CultureInfo.InvariantCulture)
                 + periodMonth.ToString("00", CultureInfo.InvariantCulture);
        var room = 30 - body.Length;
        // When the employee number is longer than the room left, its leftmost characters are
        // dropped and the rightmost ones kept. With 20 characters of body there are 10 left, so
        // "ABCDEFGHIJKL" becomes "CDEFGHIJKL".
        if (uniq.Length > room) uniq = uniq[^room..];
        return body + uniq.PadLeft(room, '0');
    }

    public static TaxCertificate Build(
        CertificateEmployee e,
        IEnumerable<PayslipMonth> payslips,
        int taxYear,
        int periodMonth,
        string payeRef,
        string? certificateNumber = null,
        IReadOnlyDictionary<DirectorKind, DirectorTreatment>? directorRules = null)
    {
        var (pStart, pEnd) = Period(taxYear, periodMonth);
        // Payslips are compared by calendar month only. Sorting them matters because the period
        // start and end below are read from the first and last payslip.
        var used = payslips
            .Where(m => new DateOnly(m.Year, m.Month, 1) >= new DateOnly(pStart.Year, pStart.Month, 1)
                     && new DateOnly(m.Year, m.Month, 1) <= new DateOnly(pEnd.Year, pEnd.Month, 1))
            .OrderBy(m => m.Year).ThenBy(m => m.Month)
            .ToList();

        decimal C(decimal cy) => Math.Round(cy, 2, MidpointRounding.AwayFromZero);

        var notes = new List<string>();
        var raw   = new Dictionary<int, decimal>();
        void Add(int code, decimal v) { if (v != 0m) raw[code] = raw.GetValueOrDefault(code) + v; }

        // A supplied rule with a code for the director kind wins; otherwise
        // the default code for that kind.
        int directorCode;
        // A rule counts only when its Irp5Code has a value. Otherwise the default code for the
        // director kind is used.
        if (directorRules != null && directorRules.TryGetValue(e.Director, out var rule) && rule.Irp5Code is int ruleCode)
            directorCode = ruleCode;
        else
            directorCode = e.Director switch
            {
                DirectorKind.NonExecutiveResident    => 3620,
                DirectorKind.NonExecutiveNonResident => 3621,
                _                                    => 3601,
            };

        foreach (var m in used)
        {
            Add(directorCode, m.Salary);
            Add(3605,         m.Bonus);
            Add(3701,         m.Travel);
            // A positive allowance goes to 3714; a negative one is only noted.
            if (m.NonTax > 0m) Add(3714, m.NonTax);
            else if (m.NonTax < 0m)
                notes.Add($"{m.Period}: a deduction of R{-m.NonTax:N2} in the allowance column is not on the certificate (no source code).");
            Add(4001, m.Pension);
            Add(4005, m.MedicalAid);
            // PAYE, medical credit, UIF and SDL are rounded to cents on each payslip before they
            // are added, so the total is a sum of rounded amounts.
            Add(4102, C(m.Paye));
            Add(4116, C(m.MedicalCredit));
            Add(4141, C(m.UifEmployee) + C(m.UifEmployer));
            Add(4142, C(m.Sdl));
        }

        if (used.Any(m => !m.HasMedicalCredit) && used.Any(m => m.MedicalAid > 0))
            notes.Add("Some payslips predate the medical-credit field; code 4116 may be understated.");

        // Round first, then total on the rounded values.
        var codes = new SortedDictionary<int, decimal>();
        foreach (var (code, cy) in raw)
        {
            // A code whose total is negative is left off and noted. It then does not count toward
            // 3696, 3699, 4497 or 4149.
            if (cy < 0m) { notes.Add($"Code {code} totals a negative amount ({cy:N2}); left off, as SARS allows no negative amounts."); continue; }
            // Codes in CentCodes keep two decimals, rounded half away from zero; every other code
            // is cut down to whole rand, so 1234.99 becomes 1234. The derived totals further down
            // add up these rounded values, not the raw ones.
            var v = CentCodes.Contains(code) ? Math.Round(cy, 2, MidpointRounding.AwayFromZero) : Math.Floor(cy);
            if (v != 0m) codes[code] = v;
        }

        // Non-taxable income totals into 3696; other income codes 3601–3999 into 3699.
        var nontax = codes.Where(c => NonTaxableIncomeCodes.Contains(c.Key)).Sum(c => c.Value);
        var taxable = codes.Where(c => c.Key is >= 3601 and <= 3999 && !NonTaxableIncomeCodes.Contains(c.Key))
                           .Sum(c => c.Value);
        if (nontax > 0m) codes[3696] = nontax;
        if (taxable > 0m) codes[3699] = taxable;

        // 4497 is the total of the deduction codes 4001–4096.
        var deductions = codes.Where(c => c.Key >= 4001 && c.Key <= 4096).Sum(c => c.Value);
        if (deductions > 0m) codes[4497] = deductions;

        // 4141/4142 are always present, even at zero; 4149 is PAYE + UIF + SDL.
        var paye = codes.GetValueOrDefault(4102);
        // 4141 and 4142 are written even when zero, so that 4149 can always read both of them.
        codes[4141] = codes.GetValueOrDefault(4141);
        codes[4142] = codes.GetValueOrDefault(4142);
        codes[4149] = paye + codes[4141] + codes[4142];

        var type = paye > 0m ? "IRP5" : "IT3(a)";
        int? reason = null;
        if (type == "IT3(a)")
        {
            // No PAYE was deducted: reason 03 for a resident non-executive
            // director, otherwise 02 (below the tax threshold).
            codes.Remove(4102);
            // The IT3(a) branch runs only when the PAYE total is zero, because a negative total
            // was dropped earlier. 4102 is removed here, but 4149 keeps UIF plus SDL.
            reason = e.Director == DirectorKind.NonExecutiveResident ? 3 : 2;
            notes.Add(reason == 3
                ? "IT3(a): directors' fees for a resident non-executive director (reason 03)."
                : "IT3(a): no PAYE deducted; reason 02 (earnings below the tax threshold). Check if another reason applies.");
        }

        // The period starts at the latest of three dates: the tax-year start, the employment start
        // and the first payslip month. With no payslips, it starts at the later of the tax-year
        // start and the employment start.
        var start = new[] { pStart, e.EmploymentStart ?? pStart,
                            used.Count > 0 ? new DateOnly(used[0].Year, used[0].Month, 1) : pStart }.Max();
        var end   = used.Count > 0 ? new DateOnly(used[^1].Year, used[^1].Month,
                                                  DateTime.DaysInMonth(used[^1].Year, used[^1].Month))
                                   : pEnd;
        // The period ends at the earliest of three dates: the period end, the employment end and
        // the last day of the last payslip month.
        end = new[] { pEnd, e.EmploymentEnd ?? pEnd, end }.Min();

        var tech = taxYear;
        // Without an employee number, the first 14 hex digits of the staff id are used.
        var uniq = e.EmployeeNumber ?? "";
        // "N" formatting gives 32 hex digits with no hyphens, so taking the first 14 always fits.
        if (string.IsNullOrWhiteSpace(uniq)) uniq = e.StaffId.ToString("N")[..14];
        // A certificate number passed in is used exactly as given. It is not checked against the
        // 30-character layout.
        var certNo = string.IsNullOrWhiteSpace(certificateNumber)
            ? CertificateNumber(payeRef, tech, periodMonth, uniq)
            : certificateNumber;

        var cert = new TaxCertificate
        {
            Employee             = e,
            Type                 = type,
            ReasonCode           = reason,
            CertificateNumber    = certNo,
            TaxYear              = taxYear,
            PeriodMonth          = periodMonth,
            PeriodStart          = start,
            PeriodEnd            = end,
            PayPeriodsWorked     = used.Count,
            Codes                = codes,
            Notes                = notes,
        };
        // MissingFields runs on the finished certificate, and its result is set through a
        // with-copy.
        return cert with { Missing = MissingFields(cert, payeRef) };
    }

    internal static decimal RoundToCents(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    internal static string Digits(string s) => new(s?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
}
