/*
 * Validates an EasyFile held as one string and returns every problem found as a Finding carrying a
 * 1-based line number and, where it applies, a field code. Validate splits the text into lines and
 * sends each one through Parse, which turns it into code/value pairs and applies the per-field
 * rules from Layout. It then checks the first record as the employer, the middle records as
 * certificates and the last as the trailer. Certificate amounts are added into a running total
 * that must match trailer field 6030. Mod10, ValidTaxNumber, ValidReference and ValidIdNumber
 * supply the check-digit tests used along the way.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Checks an EasyFile before it is handed over: the structural rules written in the
/// format specification, which the SARS import rejects unread, the modulus 13 rule on
/// every ID number, the SARS modulus 10 rule on every tax number and every eFiling
/// reference, the four-decimal / two-decimal amount rules, the whole-rand rule, the
/// absence of commas and pipes, the mandatory fields from 2020, the non-negativity of
/// the amounts, and the cross-field rules which only make sense from 2020.
/// </summary>
public static class EasyFileValidator
{
    /// <summary>
    /// The type and the longest value each field may have, from the layout table in
    /// the EasyFile specification.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, (char Type, int Length)> Layout =
        new Dictionary<int, (char, int)>
        {
            // Type 'T' means the value must be double-quoted; 'N' means it must be unquoted and
            // contain only digits and dots. Length is the most characters allowed. Parse applies
            // all three, and codes not listed here get none of these checks.
            [2010] = ('T', 90), [2015] = ('T', 4),  [2020] = ('N', 10),
            [2022] = ('T', 10), [2024] = ('T', 10), [2025] = ('T', 30),  [2036] = ('T', 30),
            [2038] = ('T', 50), [2026] = ('T', 15), [2040] = ('T', 15),  [2027] = ('T', 70),
            [2028] = ('T', 70), [2029] = ('T', 70), [2030] = ('N', 4),   [2031] = ('N', 6),
            [2082] = ('T', 5),  [2037] = ('T', 1),  [2063] = ('T', 8),   [2064] = ('T', 26),
            [2065] = ('T', 33), [2066] = ('T', 21), [2080] = ('T', 4),   [2081] = ('T', 2),

            [3010] = ('T', 30), [3015] = ('T', 6),  [3020] = ('T', 1),   [3025] = ('N', 4),
            [3026] = ('T', 1),  [3030] = ('T', 120), [3040] = ('T', 90), [3050] = ('T', 5),
            [3060] = ('N', 13), [3070] = ('T', 30), [3075] = ('T', 3),   [3080] = ('N', 8),
            [3100] = ('N', 10),
            [3263] = ('T', 5),

            [3125] = ('T', 70), [3136] = ('T', 15), [3138] = ('T', 15),  [3146] = ('T', 8),
            [3147] = ('T', 26), [3148] = ('T', 33), [3149] = ('T', 21),  [3150] = ('T', 10),
            [3151] = ('T', 2),  [3160] = ('T', 25), [3170] = ('N', 8),   [3180] = ('N', 8),
            [3195] = ('T', 1),  [3200] = ('N', 8),  [3210] = ('N', 8),   [3220] = ('T', 1),
            [3213] = ('T', 8),  [3214] = ('T', 26), [3215] = ('T', 33),   [3216] = ('T', 21),
            [3217] = ('T', 10),

            [3285] = ('T', 2),  [3279] = ('T', 1),  [3288] = ('N', 1),   [3240] = ('N', 1),
            [3241] = ('T', 16), [3242] = ('N', 6),  [3243] = ('T', 50),  [3245] = ('T', 49),
            [3246] = ('N', 1),

            [4150] = ('N', 2),

            [6010] = ('N', 15), [6020] = ('N', 15), [6030] = ('N', 15)
        };

    private static readonly int[] EmployerMandatory =
        { 2010, 2015, 2020, 2025, 2036, 2029, 2030, 2031, 2037, 2064, 2080, 2081 };

    /// <summary>
    /// Checked against every record between the first and the last, with one finding per code that
    /// is missing.
    /// </summary>
    private static readonly int[] EmployeeMandatory =
    {
        3010, 3015, 3020, 3025, 3030, 3080, 3136, 3160, 3170, 3180, 3200, 3210, 3214,
        3285, 3279, 3288, 3240, 4141, 4142, 4149
    };

    /// <summary>One problem: which line of the file and which code it concerns.</summary>
    public sealed record Finding(int Line, int? Code, string Message);

    /// <summary>Checks one file and returns what is wrong with it, in order.</summary>
    public static List<Finding> Validate(string csv)
    {
        // Findings are added as they are found: parse and start/end problems line by line, then
        // the employer, then each certificate, then the trailer.
        var findings = new List<Finding>();
        // Line endings are normalised and trailing newlines are trimmed, so a file ending in a
        // newline does not gain an empty last record.
        var lines = csv.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        if (lines.Length < 3)
        {
            // With fewer than three lines, the record-role checks below cannot be applied, so this
            // single finding is returned on its own.
            findings.Add(new Finding(0, null, "A file needs an employer record, at least one employee record and the trailer."));
            return findings;
        }

        // Line by line, which also gives the line number in every problem reported.
        var records = new List<List<(int Code, string Value, bool Quoted)>>();
        for (var i = 0; i < lines.Length; i++)
        {
            // Parse reports its own problems into findings and returns the pairs it read up to the
            // first fatal error.
            var pairs = Parse(lines[i], i + 1, findings);
            records.Add(pairs);

            // No pairs means an empty line or an unreadable first code. Parse has already reported
            // that, so the start and end checks are skipped.
            if (pairs.Count == 0) continue;
            // Parse stores whatever follows 9999 as that pair's value, so a non-empty value here
            // means the line went on past 9999.
            if (pairs[^1].Code != 9999 || pairs[^1].Value != "")
                findings.Add(new Finding(i + 1, 9999,
                    "Record must end with 9999 and nothing after it."));

            var first = pairs[0].Code;
            // The role of a line is set by its position alone: the first must open with 2010, the
            // last with 6010, and all others with 3010.
            var expected = i == 0 ? 2010 : i == lines.Length - 1 ? 6010 : 3010;
            if (first != expected)
                findings.Add(new Finding(i + 1, first, $"Record must start with code {expected}."));
        }

        // Dict keeps the first value when a code repeats.
        var employer = Dict(records[0]);
        foreach (var code in EmployerMandatory)
            if (!employer.ContainsKey(code))
                findings.Add(new Finding(1, code, "Mandatory employer field is missing."));

        if (!employer.ContainsKey(2026) && !employer.ContainsKey(2040))
            findings.Add(new Finding(1, 2026, "A contact business telephone (2026) or cell (2040) is required."));

        var paye = employer.GetValueOrDefault(2020) ?? "";
        // A PAYE reference passes either as 7 followed by nine digits passing ValidReference, or
        // as ten characters starting 0, 1, 2, 3 or 9 that pass the tax-number check without its
        // first-digit rule.
        if (paye.Length > 0 && !ValidReference(paye, '7')
            && (paye.Length != 10 || "01239".IndexOf(paye[0]) < 0 || !ValidTaxNumber(paye, true)))
            findings.Add(new Finding(1, 2020, "PAYE reference fails the SARS check (10 digits starting with 7, modulus 10)."));

        if (employer.TryGetValue(2022, out var sdl)) // SDL reference, L + 9 digits
        {
            if (!ValidReference(sdl, 'L'))
                findings.Add(new Finding(1, 2022, "SDL reference fails the SARS check (L + 9 digits, modulus 10)."));
            else if (paye.StartsWith('7') && sdl[1..] != paye[1..])
                findings.Add(new Finding(1, 2022,
                    "The last 9 digits of the SDL reference must equal those of the PAYE reference."));
        }

        if (employer.TryGetValue(2024, out var uif)) // UIF reference with the UI-19 number
        {
            if (!ValidReference(uif, 'U'))
                findings.Add(new Finding(1, 2024, "UIF reference fails the SARS check (U + 9 digits, modulus 10)."));
            else if (sdl is { Length: 10 } && sdl[1..] != uif[1..])
                findings.Add(new Finding(1, 2024,
                    "The last 9 digits of the SDL and UIF references must be the same."));
        }

        if (employer.TryGetValue(2015, out var version)
            && version is not ("TEST" or "LIVE"))
            findings.Add(new Finding(1, 2015, "Must be TEST or LIVE."));

        foreach (var telephone in new[] { 2026, 2040 })
            if (employer.TryGetValue(telephone, out var number) && !number.StartsWith('0'))
                findings.Add(new Finding(1, telephone, "A national telephone number must start with 0."));

        // The certificates themselves.
        var transactionYear = int.TryParse(employer.GetValueOrDefault(2030), out var year) ? year : 0;
        var transactionMonth = employer.GetValueOrDefault(2031) ?? "";
        var expectedTotal = 0m;
        var certificateNumbers = new HashSet<string>();
        // Every record except the first and the last is treated as a certificate.
        for (var i = 1; i < records.Count - 1; i++)
        {
            var lineNo = i + 1;
            var r = Dict(records[i]);

            foreach (var code in EmployeeMandatory)
                if (!r.ContainsKey(code))
                    findings.Add(new Finding(lineNo, code, "Mandatory employee field is missing."));

            var type = r.GetValueOrDefault(3015) ?? "";
            if (type is not ("IRP5" or "IT3(a)"))
                findings.Add(new Finding(lineNo, 3015, "Certificate type must be IRP5 or IT3(a)."));

            var certificate = r.GetValueOrDefault(3010) ?? "";
            if (certificate.Length != 30 || certificate.Any(ch => ch is not (>= 'A' and <= 'Z' or >= '0' and <= '9')))
                findings.Add(new Finding(lineNo, 3010,
                    "Certificate number must be 30 characters, A–Z and 0–9."));
            else
            {
                // Comparisons with the PAYE reference, year and month only run once the number is
                // known to be 30 valid characters, so the fixed Substring positions cannot go out
                // of range.
                if (!certificate.StartsWith(paye))
                    findings.Add(new Finding(lineNo, 3010,
                        "Certificate number must start with the PAYE reference."));
                if (transactionYear > 0 && certificate.Substring(10, 4) != transactionYear.ToString(CultureInfo.InvariantCulture))
                    findings.Add(new Finding(lineNo, 3010,
                        "Certificate number must carry the transaction year (2030) after the PAYE reference."));
                // For example, 2031 "202402" requires characters 15 to 16 of the certificate
                // number to be "02".
                if (transactionMonth.Length == 6 && certificate.Substring(14, 2) != transactionMonth[4..])
                    findings.Add(new Finding(lineNo, 3010,
                        "Certificate number must carry the period month (02 or 08) after the year."));
                // The set spans the whole file, so a duplicate is reported on its second and later
                // occurrences in any record.
                if (!certificateNumbers.Add(certificate))
                    findings.Add(new Finding(lineNo, 3010, "Certificate number used twice."));
            }

            if (!r.ContainsKey(3060) && !r.ContainsKey(3070))
                findings.Add(new Finding(lineNo, 3060, "ID number or passport number is required."));
            // The date-of-birth comparison runs only when the ID number passes modulus 13.
            if (r.TryGetValue(3060, out var id) && !ValidIdNumber(id))
                findings.Add(new Finding(lineNo, 3060, "ID number fails the modulus 13 check."));
            else if (r.TryGetValue(3060, out id) && r.TryGetValue(3080, out var dob)
                     && dob.Length == 8 && dob[2..] != id[..6])
                findings.Add(new Finding(lineNo, 3080, "Date of birth does not match the ID number."));
            if (r.ContainsKey(3070) && !r.ContainsKey(3075))
                findings.Add(new Finding(lineNo, 3075, "Passport country of issue is required with a passport number."));

            // A missing 4102 counts as 0, so an IRP5 without it fails the greater-than-zero rule.
            var paye4102 = Amount(r, 4102);
            if (type == "IRP5")
            {
                if (paye4102 <= 0)
                    findings.Add(new Finding(lineNo, 4102, "An IRP5 needs PAYE (4102) greater than zero."));
                if (r.ContainsKey(4150))
                    findings.Add(new Finding(lineNo, 4150, "An IRP5 may not have a reason code."));
                if (!paye.StartsWith('7'))
                    findings.Add(new Finding(lineNo, 3015, "An IRP5 needs a PAYE reference starting with 7."));
                foreach (int code in new[] { 3195, 3220 })
                    if (!r.ContainsKey(code))
                        findings.Add(new Finding(lineNo, code, "Mandatory on an IRP5 from 2020."));
            }
            if (type == "IT3(a)")
            {
                if (r.ContainsKey(4102))
                    findings.Add(new Finding(lineNo, 4102, "An IT3(a) may not have PAYE."));
                if (!r.ContainsKey(4150))
                    findings.Add(new Finding(lineNo, 4150, "An IT3(a) needs a reason code."));
                foreach (int code in new[] { 3195, 3220 })
                    if (r.ContainsKey(code))
                        findings.Add(new Finding(lineNo, code, "Must not be completed on an IT3(a)."));
            }

            var reason = int.TryParse(r.GetValueOrDefault(4150), out var rc) ? rc : 0;
            // An IRP5 counts as taxable when its PAYE is above zero. Any other record, including
            // one with an unrecognised type, counts as taxable unless its reason code is 2 or 4.
            var taxable = type == "IRP5" ? paye4102 > 0 : reason is not (2 or 4);
            if (r.TryGetValue(3100, out var tax))
            {
                if (!ValidTaxNumber(tax))
                    findings.Add(new Finding(lineNo, 3100, "Income tax number fails the SARS check (starts 0–3, modulus 10)."));
            }
            else if (taxable)
                findings.Add(new Finding(lineNo, 3100, "Income tax number is required on this certificate."));
            foreach (int code in new[] { 3136, 3138 })
                if (r.TryGetValue(code, out var telephone) && !telephone.StartsWith('0'))
                    findings.Add(new Finding(lineNo, code, "A national telephone number must start with 0."));

            // The bank fields are demanded only when 3240 is present and is neither "0" nor "7".
            if (r.TryGetValue(3240, out var payment) && payment is not ("0" or "7"))
                foreach (int code in new[] { 3241, 3242, 3245, 3246 })
                    if (!r.ContainsKey(code))
                        findings.Add(new Finding(lineNo, code, "Required when paid by bank transfer."));

            // Rates need one to three whole digits and exactly four decimals, for example 12.5000.
            foreach (int code in new[] { 3200, 3210 })
                if (r.TryGetValue(code, out var rate)
                    && !Regex.IsMatch(rate, @"^\d{1,3}\.\d{4}$"))
                    findings.Add(new Finding(lineNo, code, "Must have 4 digits after the decimal point."));

            // The income codes, deduction codes and contributions themselves.
            var codes = records[i].Where(p => p.Code is >= 3601 and <= 4497 && p.Code != 4150).ToList();
            foreach (var (code, raw, _) in codes)
            {
                if (raw.StartsWith('-'))
                    findings.Add(new Finding(lineNo, code, "Amounts may not be negative."));
                // Membership in TaxCertificateBuilder.CentCodes decides whether a code must use
                // the two-decimal form or the whole-rand form.
                var money = TaxCertificateBuilder.CentCodes.Contains(code);
                if (money && !Regex.IsMatch(raw, @"^\d+\.\d{2}$"))
                    findings.Add(new Finding(lineNo, code, "Must be rand and cents (e.g. 500.00)."));
                if (!money && !Regex.IsMatch(raw, @"^\d+$"))
                    findings.Add(new Finding(lineNo, code, "Must be whole rand (cents dropped)."));
                // A value that does not parse adds nothing to the total, after the format findings
                // above have been raised.
                expectedTotal += decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m;
            }
            // Income means 3601 to 3999, minus the subtotal codes 3696 to 3699, which are checked
            // against this list below.
            var income = codes.Where(p => p.Code is >= 3601 and <= 3999 and not (>= 3696 and <= 3699)).ToList();
            if (!income.Any(p => Num(p.Value) > 0))
                findings.Add(new Finding(lineNo, 3601, "At least one income code with a value above zero is required."));
            var nonTaxable = income.Where(p => TaxCertificateBuilder.NonTaxableIncomeCodes.Contains(p.Code)).Sum(p => Num(p.Value));
            var taxableAmount = income.Where(p => !TaxCertificateBuilder.NonTaxableIncomeCodes.Contains(p.Code)).Sum(p => Num(p.Value));
            // Amount returns 0 for an absent code, so a missing 3699 passes when the taxable
            // income codes add up to 0.
            if (Amount(r, 3699) != taxableAmount)
                findings.Add(new Finding(lineNo, 3699,
                    $"3699 must equal the taxable income codes ({taxableAmount:0})."));
            if (Amount(r, 3696) != nonTaxable)
                findings.Add(new Finding(lineNo, 3696,
                    $"3696 must equal the non-taxable income codes ({nonTaxable:0})."));
            // Only codes 4001 to 4096 count as deductions. For example, 4001 = 1500 and 4005 = 300
            // require 4497 = 1800.
            var deductions = codes.Where(p => p.Code is >= 4001 and <= 4096).Sum(p => Num(p.Value));
            if (Amount(r, 4497) != deductions)
                findings.Add(new Finding(lineNo, 4497,
                    $"4497 must equal the deduction codes ({deductions:0})."));
            // Absent codes count as 0. For example, 4102 = 1000.00 and 4141 = 177.12 with no 4142
            // require 4149 = 1177.12.
            var net = paye4102 + Amount(r, 4141) + Amount(r, 4142);
            if (Amount(r, 4149) != net)
                findings.Add(new Finding(lineNo, 4149,
                    $"4149 must equal 4102 + 4141 + 4142 ({net:0.00})."));
        }

        var trailer = Dict(records[^1]);
        // The count covers every record except the trailer. For example, an employer, three
        // certificates and the trailer make five lines, so 6010 must be 4.
        if (!int.TryParse(trailer.GetValueOrDefault(6010), out var count) || count != records.Count - 1)
            findings.Add(new Finding(lines.Length, 6010,
                $"6010 must count the employer and employee records ({records.Count - 1})."));
        // 6030 is compared only when it is present, against the total summed over all
        // certificates.
        if (trailer.TryGetValue(6030, out var total) && Num(total) != expectedTotal)
            findings.Add(new Finding(lines.Length, 6030,
                $"6030 must equal the sum of all amounts under codes 3601 to 4497 ({expectedTotal:0.00})."));

        return findings;
    }

    /// <summary>
    /// Doubles the digits at indexes 0, 2, 4, 6 and 8, reducing any product above 9 to the sum of
    /// its two digits. It then adds the other digits, and the tenth digit must bring the total to a
    /// multiple of ten. For example, 412345678 sums to 46, so the check digit is 4 and "4123456784"
    /// passes.
    /// </summary>
    private static bool Mod10(string tenDigits)
    {
        if (tenDigits.Length != 10 || !tenDigits.All(char.IsDigit)) return false;
        var total = 0;
        for (var i = 0; i < 9; i++)
        {
            var value = tenDigits[i] - '0';
            if (i % 2 == 0)
            {
                value *= 2;
                if (value > 9) value = value / 10 + value % 10;
            }
            total += value;
        }
        return (10 - total % 10) % 10 == tenDigits[9] - '0';
    }

    // The income tax number starts 0 to 3. With any set, the first digit is not checked.
    public static bool ValidTaxNumber(string s, bool any = false)
    {
        // The length, first-digit and modulus tests are applied to the value returned by
        // TaxCertificateBuilder.Digits, not to the raw string.
        var digits = TaxCertificateBuilder.Digits(s);
        return digits.Length == 10 && (any || "0123".Contains(digits[0])) && Mod10(digits);
    }

    /// <summary>
    /// The letter is compared case-insensitively. For example, "U123456784" becomes "4123456784"
    /// for Mod10 and passes.
    /// </summary>
    public static bool ValidReference(string s, char first) =>
        s is { Length: 10 } && char.ToUpperInvariant(s[0]) == first && s[1..].All(char.IsDigit) && Mod10('4' + s[1..]);
    // Each eFiling reference is 10 digits: the first replaced by a literal letter,
    // the last 9 being taxpayer specific. The first is opened as 4 for the modulus 10.

    public static bool ValidIdNumber(string s)
    {
        var digits = TaxCertificateBuilder.Digits(s);
        if (digits.Length != 13) return false;
        // For example, in 9002021234569 the digits at even indexes add up to 18, and 022246
        // doubled is 44492, whose digits add up to 23. The total is 41, so the check digit must be
        // 9.
        var odd = 0;
        for (var i = 0; i < 12; i += 2) odd += digits[i] - '0';
        // Digit 2k + 2 in the 1-indexed string is index 2k + 1 here. Doubling the
        // whole group at once gives the same sum as doubling each digit in turn.
        var doubled = int.Parse(new string(Enumerable.Range(0, 6).Select(k => digits[2 * k + 1]).ToArray()),
            CultureInfo.InvariantCulture) * 2;
        var even = doubled.ToString(CultureInfo.InvariantCulture).Sum(ch => ch - '0');
        var check = (10 - (odd + even) % 10) % 10;
        return check == digits[12] - '0';
    }

    /// <summary>
    /// Reads "code,value" pairs from left to right and stops at 9999. A code that is not a plain
    /// unsigned integer, or an unclosed quote, stops the line early and returns the pairs read so
    /// far.
    /// </summary>
    private static List<(int Code, string Value, bool Quoted)> Parse(string line, int lineNo, List<Finding> f)
    {
        var pairs = new List<(int, string, bool)>();
        var i = 0;
        while (i < line.Length)
        {
            var comma = line.IndexOf(',', i);
            var code = int.TryParse(comma < 0 ? line[i..] : line[i..comma],
                NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : (int?)null;
            // NumberStyles.None rejects signs, spaces and decimal points, so text such as " 3010"
            // or an empty field counts as a missing code.
            if (code is null) { f.Add(new Finding(lineNo, null, $"Expected a code at position {i + 1}.")); return pairs; }
            // Everything after the 9999 comma becomes its value, so the caller can detect text
            // beyond the end marker.
            if (code is 9999) { pairs.Add((9999, comma < 0 ? "" : line[(comma + 1)..], false)); break; }
            if (comma < 0) { f.Add(new Finding(lineNo, code, "Code without a value.")); break; }
            i = comma + 1;
            string value;
            bool quoted = false;
            // A quoted value runs to the next double quote, so it cannot itself contain one, and
            // the comma after the closing quote is skipped.
            if (i < line.Length && line[i] == '"')
            {
                var end = line.IndexOf('"', i + 1);
                if (end < 0) { f.Add(new Finding(lineNo, code, "Opening quote without a closing quote.")); return pairs; }
                value = line[(i + 1)..end];
                quoted = true;
                i = end + 1;
                if (i < line.Length && line[i] == ',') i++;
            }
            else
            {
                // An unquoted value runs to the next comma, which is why only a quoted value can
                // contain a comma.
                var next = line.IndexOf(',', i);
                value = next < 0 ? line[i..] : line[i..next];
                i = next < 0 ? line.Length : next + 1;
            }
            if (value.Contains('|') || value.Contains(','))
                f.Add(new Finding(lineNo, code, "Values may not contain a comma or a pipe."));
            if (value.StartsWith(' '))
                f.Add(new Finding(lineNo, code, "Values may not start with a space."));

            if (Layout.TryGetValue(code.Value, out var rule))
            {
                if (rule.Type == 'T' && !quoted)
                    f.Add(new Finding(lineNo, code, "Text values must be in double quotes."));
                if (rule.Type == 'N' && quoted)
                    f.Add(new Finding(lineNo, code, "Numbers must not be in quotes."));
                // Digits and dots are all that is checked, so "1.2.3" passes here.
                if (rule.Type == 'N' && !value.All(c => char.IsDigit(c) || c == '.'))
                    f.Add(new Finding(lineNo, code, "Must be numeric."));
                if (value.Length > rule.Length)
                    f.Add(new Finding(lineNo, code, $"Longer than the {rule.Length} characters allowed."));
            }
            // Pairs are kept even after a finding, so the later record checks still see the value.
            pairs.Add((code.Value, value, quoted));
        }
        return pairs;
    }

    private static Dictionary<int, string> Dict(
        List<(int Code, string Value, bool Quoted)> pairs)
    {
        var d = new Dictionary<int, string>();
        // TryAdd keeps the first value for a repeated code and ignores later ones.
        foreach (var (c, v, _) in pairs) d.TryAdd(c, v);
        return d;
    }

    /// <summary>
    /// An unparsable value counts as 0 instead of throwing, so the sum checks still run after a
    /// format finding.
    /// </summary>
    private static decimal Num(string raw) =>
        decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m;

    private static decimal Amount(Dictionary<int, string> r, int code) =>
        r.TryGetValue(code, out var v) ? Num(v) : 0m;
}
