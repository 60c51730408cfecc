/*
 * Turns payroll-run employees into an EMP 201 summary, a UIF Declaration text file and a balanced
 * salary journal with a CSV rendering. Every output starts from Round, so its totals are sums of
 * amounts already rounded to cents rather than rounded sums. UifDeclaration builds header,
 * employee and trailer records through UifRec and returns its blocking problems and warnings with
 * the file instead of throwing. SalaryJournal sums one entity's rounded lines into debits and
 * credits and throws if they differ, and SalaryJournalCsv writes such lines dated at month end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Payroll's outputs: the EMP 201, the UIF Declaration file and a salary journal the finance
/// team can post.
/// </summary>
public static class PayrollReturns
{
    /// <summary>
    /// Invariant culture keeps amounts with a '.' decimal point and dates in fixed digits whatever
    /// the server locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Rounds an amount to cents, halves away from zero.</summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Throws when the employee has no payroll line. Salary and bonus PAYE are added before
    /// rounding, and net is built from the rounded parts, so it matches them to the cent: gross
    /// 10000.004, non-taxable 500, PAYE 1200.005 and employee UIF 100 give 10000.00 - 1200.01 - 100
    /// + 500 = 9199.99. Employer UIF and SDL do not reduce net.
    /// </summary>
    public static PayrollRoundedLine Round(PayrollRunEmployee e)
    {
        var l = e.Line ?? throw new ArgumentException($"Employee {e.EmployeeRef} has no payroll line.");
        var gross = R(l.GrossSalary);
        var bonus = R(l.Bonus);
        var nonTax = R(l.NonTaxAllowance);
        var paye = R(l.PayeSalary + l.PayeBonus);
        var uifEe = R(l.UifEmployee);
        var uifEr = R(l.UifEmployer);
        var sdl = R(l.Sdl);
        return new PayrollRoundedLine(e.Entity, e.EmployeeRef, gross, bonus, nonTax, paye, uifEe, uifEr, sdl,
            Net: gross + bonus + nonTax - paye - uifEe);
    }

    /// <summary>EMP 201: PAYE, SDL and UIF for the month, per entity.</summary>
    public static IReadOnlyList<Emp201Summary> Emp201(IEnumerable<PayrollRunEmployee> employees,
        int year, int month) =>
        employees.Select(Round)
            .GroupBy(r => r.Entity, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Emp201Summary(g.Key, year, month, g.Count(),
                g.Sum(r => r.Paye), g.Sum(r => r.Sdl), g.Sum(r => r.UifEmployee), g.Sum(r => r.UifEmployer)))
            .ToList();

    /// <summary>
    /// The UIF Declaration file: a header record, one record per employee of the entity and a
    /// trailer with the totals.
    /// </summary>
    public static UifDeclarationFile UifDeclaration(IEnumerable<PayrollRunEmployee> employees,
        string entity, int year, int month, UifCreator creator, int fileNumber = 1)
    {
        var blocking = new List<string>();
        var warnings = new List<string>();
        // Only the digits are kept, left-padded to nine: "1234567/8" becomes "012345678". The same
        // value goes into the header, every employee record and the trailer.
        var reference = TaxCertificateBuilder.Digits(creator.UifReference).PadLeft(9, '0');
        // Blocking problems are only collected; the file is still built and the caller decides
        // whether to send it.
        if (!ValidUifReference(creator.UifReference))
            blocking.Add("The Department of Labour UIF reference number is missing or fails its check digit (e.g. 1234567/8).");
        if (string.IsNullOrWhiteSpace(creator.ContactPerson))
            blocking.Add("Contact person (8040) is missing.");
        if (string.IsNullOrWhiteSpace(creator.ContactTelephone))
            blocking.Add("Contact telephone (8050) is missing.");

        var sb = new StringBuilder();
        var header = new UifRec();
        // Fields whose value is empty are dropped by UifRec, so optional fields such as the
        // contact email simply disappear.
        header.Text(8000, "UICR");
        header.Text(8010, "U1");
        header.Text(8015, "E03");
        header.Text(8020, reference);
        header.Text(8030, creator.Live ? "LIVE" : "TEST");
        header.Text(8040, creator.ContactPerson);
        header.Text(8050, creator.ContactTelephone);
        header.Text(8060, creator.ContactEmail);
        // Period as four-digit year then two-digit month, so month 3 ends in "03".
        header.Num(8070, $"{year:0000}{month:00}");
        sb.Append(header.End());

        // Trailer totals, added to only for employees whose record is written.
        decimal earnings = 0m, capped = 0m, contribution = 0m;
        var included = 0;
        // Entity matching ignores case; ordering by surname and then ordinal reference keeps the
        // record order stable between runs.
        foreach (var e in employees.Where(x => string.Equals(x.Entity, entity, StringComparison.OrdinalIgnoreCase))
                                   .OrderBy(x => x.Surname, StringComparer.OrdinalIgnoreCase)
                                   .ThenBy(x => x.EmployeeRef, StringComparer.Ordinal))
        {
            var rounded = Round(e);
            var pay = rounded.Gross + rounded.Bonus;
            var uif = rounded.UifEmployee + rounded.UifEmployer;
            // Zero when no UIF was deducted; otherwise the explicit UIF remuneration, or gross
            // plus bonus when absent, capped at the ceiling: pay 20000 with a 15000 ceiling gives
            // 15000.00.
            var uifRemuneration = uif == 0m ? 0m : R(Math.Min(e.UifMonthlyCeiling, e.UifRemuneration.GetValueOrDefault(pay)));
            var name = (e.FirstNames + " " + e.Surname).Trim();
            // Paid without any UIF contribution: not UIF-able remuneration, so the employee is left out.
            if (uif == 0m && pay > 0m)
            {
                warnings.Add(
                    $"{name}: paid but no UIF (e.g. a non-executive director, not an employee under the UI Act), so left out.");
                continue;
            }
            var idNumber = TaxCertificateBuilder.Digits(e.IdNumber);
            // A record needs at least one identifier: a 13-digit ID, a passport or the payroll
            // number.
            if (idNumber.Length != 13 && string.IsNullOrWhiteSpace(e.PassportNumber)
                                      && string.IsNullOrWhiteSpace(e.EmployeeRef))
                blocking.Add($"{name}: no ID, passport or payroll number, so the record would be rejected.");
            else if (idNumber.Length == 13 && !EasyFileValidator.ValidIdNumber(idNumber))
                warnings.Add($"{name}: the ID number fails its check digit; the UIF stores the record aside until it is corrected.");
            if (e.DateOfBirth == null)
                warnings.Add($"{name}: no date of birth (warning).");
            if (e.EmploymentStart == null)
                warnings.Add($"{name}: no employment start date (8260, warning).");

            var rec = new UifRec();
            rec.Text(8001, "UIWK");
            rec.Text(8110, reference);
            // The ID field is written only for exactly 13 digits; other lengths leave it out and
            // rely on passport or payroll number.
            if (idNumber.Length == 13) rec.Num(8200, idNumber);
            rec.Text(8210, e.PassportNumber);
            rec.Text(8220, e.EmployeeRef);
            rec.Text(8230, e.Surname);
            rec.Text(8240, e.FirstNames);
            rec.Num(8250, D(e.DateOfBirth));
            rec.Num(8260, D(e.EmploymentStart));
            // A missing or non-numeric code counts as 1. Codes 1, 9 and 10 are treated as still in
            // service; any other code also writes the end date.
            var termCode = int.TryParse(e.TerminationReasonCode, out var term) ? term : 1;
            bool inService = termCode == 1 || termCode is >= 9 and <= 10;
            if (!inService) rec.Num(8270, D(e.EmploymentEnd));
            rec.Num(8280, termCode.ToString("00", Inv));
            // Pay above zero with no UIF was skipped earlier, so here 06 is written for zero pay
            // and 01 only for negative pay.
            if (uif == 0m) rec.Num(8290, (pay == 0m ? 6 : 1).ToString("00", Inv));
            rec.Num(8300, M(pay));
            rec.Num(8310, M(uifRemuneration));
            rec.Num(8320, M(uif));
            // Bank fields keep digits only; an empty result omits the field.
            rec.Num(8330, TaxCertificateBuilder.Digits(e.BankBranchCode) is { Length: > 0 } b ? b : null);
            rec.Num(8340, TaxCertificateBuilder.Digits(e.BankAccountNumber) is { Length: > 0 } a ? a : null);
            // The account type is written only when positive and neither 5 nor 7.
            if (e.BankAccountType is > 0 and not (5 or 7))
                rec.Num(8350, e.BankAccountType.ToString(Inv));
            sb.Append(rec.End());

            earnings += pay;
            capped += uifRemuneration;
            contribution += uif;
            included++;
        }

        var trailer = new UifRec();
        trailer.Text(8002, "UIEM");
        trailer.Text(8115, reference);
        var paye = TaxCertificateBuilder.Digits(creator.PayeReference);
        // The PAYE reference is written only when its digits start with 7.
        if (paye.StartsWith('7')) trailer.Num(8120, paye);
        trailer.Num(8130, M(earnings));
        trailer.Num(8135, M(capped));
        trailer.Num(8140, M(contribution));
        trailer.Num(8150, included.ToString(Inv));
        // Falls back to the contact email when no employer email is set.
        trailer.Text(8160, creator.EmployerEmail ?? creator.ContactEmail);
        sb.Append(trailer.End());

        // Last eight digits of the reference plus a three-digit sequence: "012345678" with file
        // number 1 gives "12345678.001".
        var fileName = $"{reference[^8..]}.{fileNumber:000}";
        return new UifDeclarationFile(fileName, sb.ToString(), included, blocking, warnings);
    }

    /// <summary>Modulus-11 weights 1,2,4,5,7,8,2, check digit in the eighth place.</summary>
    public static bool ValidUifReference(string reference)
    {
        // Leading zeros are stripped and the digits padded back to eight, so "012345678" is
        // checked as "12345678"; more than eight significant digits fails.
        var digits = TaxCertificateBuilder.Digits(reference).TrimStart('0').PadLeft(8, '0');
        if (digits.Length != 8 || digits == "00000000") return false;
        int[] w = [1, 2, 4, 5, 7, 8, 2];
        var sum = 0;
        // Each weighted product is reduced modulo 11 before adding: "20000002" gives 2*1 = 2,
        // matching the check digit 2.
        for (var i = 0; i < 7; i++) sum += (digits[i] - '0') * w[i] % 11;
        // A sum of exactly 10 is kept, and since it can never equal one digit such references
        // fail.
        sum = sum > 10 ? sum % 10 : sum;
        return sum == digits[7] - '0';
    }

    /// <summary>
    /// The month's salaries as a balanced, postable journal. Gross (incl. the non-taxable part)
    /// is debited to salaries and wages; what is owed to SARS and to the UIF is credited, and the
    /// net is the balancing control.
    /// </summary>
    public static IReadOnlyList<JournalLine> SalaryJournal(IEnumerable<PayrollRunEmployee> employees,
        string entity, int year, int month, SalaryJournalAccounts? accounts = null)
    {
        // Without accounts the default names are used.
        accounts ??= new SalaryJournalAccounts();
        // Only sums are needed, so no ordering; an entity with no employees yields all zeros and
        // an empty journal.
        var lines = employees.Where(x => string.Equals(x.Entity, entity, StringComparison.OrdinalIgnoreCase))
            .Select(Round).ToList();
        var period = $"{year:0000}-{month:00}";

        var gross = lines.Sum(r => r.Gross + r.Bonus);
        var nonTax = lines.Sum(r => r.NonTax);
        var paye = lines.Sum(r => r.Paye);
        var uifEe = lines.Sum(r => r.UifEmployee);
        var uifEr = lines.Sum(r => r.UifEmployer);
        var sdl = lines.Sum(r => r.Sdl);
        var net = lines.Sum(r => r.Net);

        var l = new List<JournalLine>();
        // Zero amounts produce no line at all.
        void Debit(string a, string d, decimal v) { if (v != 0m) l.Add(new JournalLine(entity, a, d, v, 0m)); }
        void Credit(string a, string d, decimal v) { if (v != 0m) l.Add(new JournalLine(entity, a, d, 0m, v)); }

        // Debits are gross, bonus, non-taxable, employer UIF and SDL; credits are PAYE, both UIFs,
        // SDL and net. Since each net is gross + bonus + non-taxable - PAYE - employee UIF, the
        // two sides are equal.
        Debit(accounts.SalariesExpense, $"Gross salaries {period}", gross);
        Debit(accounts.AllowancesExpense, $"Non-taxable allowances {period}", nonTax);
        Debit(accounts.UifExpense, $"Employer UIF {period}", uifEr);
        Debit(accounts.SdlExpense, $"SDL {period}", sdl);
        Credit(accounts.PayePayable, $"PAYE {period}", paye);
        Credit(accounts.UifPayable, $"UIF employee + employer {period}", uifEe + uifEr);
        Credit(accounts.SdlPayable, $"SDL {period}", sdl);
        Credit(accounts.NetPayControl, $"Net pay {period}", net);

        // A mismatch throws rather than returning a journal that cannot be posted.
        var d = l.Sum(x => x.Debit); var c = l.Sum(x => x.Credit);
        if (d != c)
            throw new InvalidOperationException(
                $"Salary journal for {entity} {period} does not balance ({d} vs {c}).");
        return l;
    }

    /// <summary>The journal as CSV, one line per debit/credit, ready to post or hand over.</summary>
    public static string SalaryJournalCsv(IEnumerable<JournalLine> lines, int year, int month)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Date,Entity,Account,Description,Debit,Credit");
        // Dated on the month's last day, with leap years handled by DaysInMonth; an invalid month
        // throws.
        var date = new DateOnly(year, month, DateTime.DaysInMonth(year, month)).ToString("yyyy-MM-dd", Inv);
        foreach (var l in lines)
            sb.AppendLine(string.Join(",", new[] { date, l.Entity, l.Account, l.Description, M(l.Debit), M(l.Credit) }
                .Select(Csv)));
        return sb.ToString();
    }

    /// <summary>
    /// Two decimals with a '.' point; negative amounts keep their minus sign.
    /// </summary>
    private static string M(decimal v) => v.ToString("0.00", Inv);
    /// <summary>
    /// Null dates become empty, so Num drops the field.
    /// </summary>
    private static string D(DateOnly? d) => d?.ToString("yyyyMMdd", Inv) ?? "";

    /// <summary>
    /// Quotes only fields containing a comma, quote or line break, doubling inner quotes.
    /// </summary>
    private static string Csv(string s) =>
        s.IndexOfAny([',', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Collects code,value pairs for one record, joined by commas and ended with CRLF.
    /// </summary>
    private sealed class UifRec
    {
        private readonly List<string> _p = [];

        public void Text(int code, string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return;
            // Quotes, commas and control characters are removed because the value is wrapped in
            // quotes inside a comma-separated line; if nothing is left the field is dropped.
            var clean = new string(v.Trim().Where(ch => ch != '"' && ch != ',' && !char.IsControl(ch)).ToArray());
            if (clean.Length > 0) _p.Add($"{code},\"{clean}\"");
        }

        /// <summary>
        /// Numeric values are written unquoted and not cleaned, so callers pass digits or formatted
        /// amounts only.
        /// </summary>
        public void Num(int code, string? v) { if (!string.IsNullOrWhiteSpace(v)) _p.Add($"{code},{v}"); }

        public string End() => string.Join(",", _p) + "\r\n";
    }
}
