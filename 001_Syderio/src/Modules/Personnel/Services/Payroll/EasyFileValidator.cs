/*
 * Validates a comma-separated text of numeric code/value pairs, one record per line, and returns
 * findings instead of stopping at the first error. Validate splits the text into lines and passes
 * each one to Parse, which adds its format findings to the same shared list. Dict then turns each
 * record into a lookup map, and the first line is checked as the employer record. Each middle line
 * is checked as an employee record while a file-wide running total and a set of certificate
 * numbers are built up, and the last line, the trailer, is checked against both.
 */
using System.Globalization;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Checks an EasyFile 2.0 .taf text file against the format SARS requires: the
/// structure, the SARS formats, the tax-number and reference checks, and the
/// cross-field arithmetic.
/// </summary>
public static class EasyFileValidator
{
    /// <summary>The layout per code: text (T) is quoted, numbers (N) are not, with the maximum length.</summary>
    public static readonly IReadOnlyDictionary<int, (char Type, int Max)> Layout = new Dictionary<int, (char, int)>
    {
        // Parse consults this table only for codes it contains, so codes missing from it, such as
        // most codes from 3601 to 4497, skip the quote, numeric and length checks. Max is compared
        // with the value's length without its quotes.
        [2010] = ('T', 90), [2015] = ('T', 4), [2020] = ('N', 10), [2022] = ('T', 10), [2024] = ('T', 10),
        [2025] = ('T', 30), [2036] = ('T', 30), [2038] = ('T', 50), [2026] = ('T', 15), [2040] = ('T', 15),
        [2027] = ('T', 70), [2028] = ('T', 70), [2029] = ('T', 70), [2030] = ('N', 4), [2031] = ('N', 6),
        [2082] = ('T', 5), [2037] = ('T', 1), [2063] = ('T', 8), [2064] = ('T', 26), [2065] = ('T', 33),
        [2066] = ('T', 21), [2080] = ('T', 4), [2081] = ('T', 2),

        [3010] = ('T', 30), [3015] = ('T', 6), [3020] = ('T', 1), [3025] = ('N', 4), [3026] = ('T', 1),
        [3030] = ('T', 120), [3040] = ('T', 90), [3050] = ('T', 5), [3060] = ('N', 13), [3070] = ('T', 30),
        [3075] = ('T', 3), [3080] = ('N', 8), [3100] = ('N', 10), [3263] = ('T', 5), [3125] = ('T', 70),
        [3136] = ('T', 15), [3138] = ('T', 15), [3146] = ('T', 8), [3147] = ('T', 26), [3148] = ('T', 33),
        [3149] = ('T', 21), [3150] = ('T', 10), [3151] = ('T', 2), [3160] = ('T', 25), [3170] = ('N', 8),
        [3180] = ('N', 8), [3195] = ('T', 1), [3200] = ('N', 8), [3210] = ('N', 8), [3220] = ('T', 1),
        [3213] = ('T', 8), [3214] = ('T', 26), [3215] = ('T', 33), [3216] = ('T', 21), [3217] = ('T', 10),
        [3285] = ('T', 2), [3279] = ('T', 1), [3288] = ('N', 1), [3240] = ('N', 1), [3241] = ('T', 16),
        [3242] = ('N', 6), [3243] = ('T', 50), [3245] = ('T', 49), [3246] = ('N', 1), [4150] = ('N', 2),

        [6010] = ('N', 15), [6020] = ('N', 15), [6030] = ('N', 15),
    };

    /// <summary>
    /// Presence only: a code given with an empty value counts as present.
    /// </summary>
    private static readonly int[] EmployerMandatory =
        { 2010, 2015, 2020, 2025, 2036, 2029, 2030, 2031, 2037, 2064, 2080, 2081 };

    /// <summary>
    /// 4141, 4142 and 4149 are not in Layout, so they get no format check from Parse. They are
    /// checked only for presence here and by the 4149 arithmetic further down.
    /// </summary>
    private static readonly int[] EmployeeMandatory =
    {
        3010, 3015, 3020, 3025, 3030, 3080, 3136, 3160, 3170, 3180, 3200, 3210, 3214, 3285, 3279, 3288,
        3240, 4141, 4142, 4149,
    };

    /// <summary>
    /// Returns every finding in the order it was found. An empty list means that no rule fired.
    /// </summary>
    public static List<Finding> Validate(string csv)
    {
        var findings = new List<Finding>();
        // Trailing line breaks are dropped so that a final newline does not create an empty
        // trailer record. Blank lines in the middle remain and parse to zero pairs.
        var lines = csv.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        // For example, an employer line plus a trailer gives 2 lines, so this single finding is
        // returned and no other check runs.
        if (lines.Length < 3)
        {
            findings.Add(new Finding(0, null, "A file needs an employer record, at least one employee record and the trailer."));
            return findings;
        }

        // Holds one entry per line, even an empty one, so index r always maps to line r + 1 and
        // parsed[^1] is the trailer.
        var parsed = new List<List<(int Code, string Value, bool Quoted)>>();
        for (var i = 0; i < lines.Length; i++)
        {
            var pairs = Parse(lines[i], i + 1, findings);
            parsed.Add(pairs);
            if (pairs.Count == 0)
            {
                continue;
            }

            // Parse stops at 9999 and stores the rest of the line as its value, so a non-empty
            // value means text after 9999. If 9999 is absent, the last pair carries some other
            // code.
            if (pairs[^1].Code != 9999 || pairs[^1].Value != "")
            {
                findings.Add(new Finding(i + 1, 9999, "Record must end with 9999 and nothing after it."));
            }

            // The first line must be the employer record (2010), the last must be the trailer
            // (6010), and every line between them must be an employee record (3010).
            var expectedFirst = i == 0 ? 2010 : i == lines.Length - 1 ? 6010 : 3010;
            if (pairs[0].Code != expectedFirst)
            {
                findings.Add(new Finding(i + 1, pairs[0].Code, $"Record must start with code {expectedFirst}."));
            }
        }
        // Dict keeps the first value of a repeated code, so every lookup below ignores later
        // duplicates.
        var employer = Dict(parsed[0]);
        foreach (var code in EmployerMandatory)
        {
            if (!employer.ContainsKey(code))
            {
                findings.Add(new Finding(1, code, "Mandatory employer field is missing."));
            }
        }
        if (!employer.ContainsKey(2026) && !employer.ContainsKey(2040))
        {
            findings.Add(new Finding(1, 2026, "A contact business telephone (2026) or cell (2040) is required."));
        }
        // An empty string stands in for a missing 2020, which skips this check; the missing-field
        // finding above already covers that case. Two forms are accepted: a reference starting
        // with 7, or a ten-character value starting with 0, 1, 2, 3 or 9 that passes the
        // tax-number check.
        var payeRef = employer.GetValueOrDefault(2020) ?? "";
        if (payeRef.Length > 0 && !ValidReference(payeRef, '7')
            && !(payeRef.Length == 10 && "01239".Contains(payeRef[0]) && ValidTaxNumber(payeRef, any: true)))
        {
            findings.Add(new Finding(1, 2020, "PAYE reference fails the SARS check (10 digits starting with 7, modulus 10)."));
        }
        if (employer.TryGetValue(2022, out var sdlRef))
        {
            if (!ValidReference(sdlRef, 'L'))
            {
                findings.Add(new Finding(1, 2022, "SDL reference fails the SARS check (L + 9 digits, modulus 10)."));
            }
            else if (payeRef.StartsWith('7') && sdlRef[1..] != payeRef[1..])
            {
                findings.Add(new Finding(1, 2022, "The last 9 digits of the SDL reference must equal those of the PAYE reference."));
            }
        }
        if (employer.TryGetValue(2024, out var uifRef))
        {
            if (!ValidReference(uifRef, 'U'))
            {
                findings.Add(new Finding(1, 2024, "UIF reference fails the SARS check (U + 9 digits, modulus 10)."));
            }
            else if (sdlRef is { Length: 10 } && sdlRef[1..] != uifRef[1..])
            {
                findings.Add(new Finding(1, 2024, "The last 9 digits of the SDL and UIF references must be the same."));
            }
        }
        if (employer.TryGetValue(2015, out var mode) && mode is not ("TEST" or "LIVE"))
        {
            findings.Add(new Finding(1, 2015, "Must be TEST or LIVE."));
        }
        foreach (var tel in new[] { 2026, 2040 })
        {
            if (employer.TryGetValue(tel, out var t) && !t.StartsWith('0'))
            {
                findings.Add(new Finding(1, tel, "A national telephone number must start with 0."));
            }
        }

        // year stays 0 when 2030 is missing or not an integer, which turns off the year check
        // inside the certificate number.
        _ = int.TryParse(employer.GetValueOrDefault(2030), out var year);
        var period2031 = employer.GetValueOrDefault(2031) ?? "";
        // Adds up every amount under codes 3601–4497 except 4150, across all employee records and
        // counting duplicates. The trailer's 6030 is compared against this total.
        var runningTotal = 0m;
        // Shared across all employee records, so a repeated certificate number is caught even when
        // the records are far apart.
        var certificateNumbers = new HashSet<string>();
        for (var r = 1; r < parsed.Count - 1; r++)
        {
            var lineNo = r + 1;
            var e = Dict(parsed[r]);
            foreach (var code in EmployeeMandatory)
            {
                if (!e.ContainsKey(code))
                {
                    findings.Add(new Finding(lineNo, code, "Mandatory employee field is missing."));
                }
            }
            var cert = e.GetValueOrDefault(3015) ?? "";
            if (cert != "IRP5" && cert != "IT3(a)")
            {
                findings.Add(new Finding(lineNo, 3015, "Certificate type must be IRP5 or IT3(a)."));
            }
            var certNumber = e.GetValueOrDefault(3010) ?? "";
            // The fixed offsets used below depend on this exact 30-character length.
            if (certNumber.Length != 30 || certNumber.Any(ch => ch is not (>= 'A' and <= 'Z' or >= '0' and <= '9')))
            {
                findings.Add(new Finding(lineNo, 3010, "Certificate number must be 30 characters, A–Z and 0–9."));
            }
            else
            {
                // An empty payeRef always passes this prefix test.
                if (!certNumber.StartsWith(payeRef))
                {
                    findings.Add(new Finding(lineNo, 3010, "Certificate number must start with the PAYE reference."));
                }
                // The 4-digit year must sit at character positions 10–13, right after a
                // 10-character reference.
                if (year > 0 && certNumber.Substring(10, 4) != year.ToString(CultureInfo.InvariantCulture))
                {
                    findings.Add(new Finding(lineNo, 3010, "Certificate number must carry the transaction year (2030) after the PAYE reference."));
                }
                // The last two characters of the six-character 2031 value must sit at positions
                // 14–15.
                if (period2031.Length == 6 && certNumber.Substring(14, 2) != period2031[4..])
                {
                    findings.Add(new Finding(lineNo, 3010, "Certificate number must carry the period month (02 or 08) after the year."));
                }
                // Add returns false for a number already seen, so the second and later records
                // using it are flagged. Only numbers that passed the format check are tracked.
                if (!certificateNumbers.Add(certNumber))
                {
                    findings.Add(new Finding(lineNo, 3010, "Certificate number used twice."));
                }
            }
            if (!e.ContainsKey(3060) && !e.ContainsKey(3070))
            {
                findings.Add(new Finding(lineNo, 3060, "ID number or passport number is required."));
            }
            if (e.TryGetValue(3060, out var idNo))
            {
                if (!ValidIdNumber(idNo))
                {
                    findings.Add(new Finding(lineNo, 3060, "ID number fails the modulus 13 check."));
                }
                else if (e.TryGetValue(3080, out var dob) && dob.Length == 8 && dob[2..] != idNo[..6])
                {
                    findings.Add(new Finding(lineNo, 3080, "Date of birth does not match the ID number."));
                }
            }
            if (e.ContainsKey(3070) && !e.ContainsKey(3075))
            {
                findings.Add(new Finding(lineNo, 3075, "Passport country of issue is required with a passport number."));
            }
            // Reads as 0 when 4102 is missing or unparseable, so a missing PAYE fails the IRP5
            // rule below.
            var paye = Amount(e, 4102);
            if (cert == "IRP5")
            {
                if (paye <= 0)
                {
                    findings.Add(new Finding(lineNo, 4102, "An IRP5 needs PAYE (4102) greater than zero."));
                }
                if (e.ContainsKey(4150))
                {
                    findings.Add(new Finding(lineNo, 4150, "An IRP5 may not have a reason code."));
                }
                // An empty PAYE reference also fails this rule.
                if (!payeRef.StartsWith('7'))
                {
                    findings.Add(new Finding(lineNo, 3015, "An IRP5 needs a PAYE reference starting with 7."));
                }
                foreach (var code in new[] { 3195, 3220 })
                {
                    if (!e.ContainsKey(code))
                    {
                        findings.Add(new Finding(lineNo, code, "Mandatory on an IRP5 from 2020."));
                    }
                }
            }
            if (cert == "IT3(a)")
            {
                if (e.ContainsKey(4102))
                {
                    findings.Add(new Finding(lineNo, 4102, "An IT3(a) may not have PAYE."));
                }
                if (!e.ContainsKey(4150))
                {
                    findings.Add(new Finding(lineNo, 4150, "An IT3(a) needs a reason code."));
                }
                foreach (var code in new[] { 3195, 3220 })
                {
                    if (e.ContainsKey(code))
                    {
                        findings.Add(new Finding(lineNo, code, "Must not be completed on an IT3(a)."));
                    }
                }
            }
            // reason stays 0 when 4150 is absent or not an integer.
            _ = int.TryParse(e.GetValueOrDefault(4150), out var reason);
            // A tax number is required on an IRP5 with positive PAYE. On any other certificate
            // type, including an invalid one, it is required unless the reason is 2 or 4. When the
            // number is present and this rule did not fire, the else branch checks its digits.
            if ((cert == "IRP5" ? paye > 0 : reason is not (2 or 4))
                && !e.TryGetValue(3100, out var taxNo))
            {
                findings.Add(new Finding(lineNo, 3100, "Income tax number is required on this certificate."));
            }
            else if (e.TryGetValue(3100, out var taxRef) && !ValidTaxNumber(taxRef))
            {
                findings.Add(new Finding(lineNo, 3100, "Income tax number fails the SARS check (starts 0–3, modulus 10)."));
            }
            foreach (var code in new[] { 3136, 3138 })
            {
                if (e.TryGetValue(code, out var t) && !t.StartsWith('0'))
                {
                    findings.Add(new Finding(lineNo, code, "A national telephone number must start with 0."));
                }
            }
            // With 3240 absent, or equal to 0 or 7, the four bank fields are not required.
            if (e.TryGetValue(3240, out var method) && method is not ("0" or "7"))
            {
                foreach (var code in new[] { 3241, 3242, 3245, 3246 })
                {
                    if (!e.ContainsKey(code))
                    {
                        findings.Add(new Finding(lineNo, code, "Required when paid by bank transfer."));
                    }
                }
            }
            foreach (var code in new[] { 3200, 3210 })
            {
                var v = e.GetValueOrDefault(code);
                // The pattern is one to three digits, a dot, then exactly four digits: "1.0000"
                // passes and "1.000" fails.
                if (v is not null && !System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d{1,3}\.\d{4}$"))
                {
                    findings.Add(new Finding(lineNo, code, "Must have 4 digits after the decimal point."));
                }
            }

            // Built from parsed[r] rather than the Dict, so duplicate codes are all kept. It also
            // includes total codes such as 3696, 3699, 4497 and 4149, and these all flow into
            // runningTotal.
            var income = parsed[r].Where(p => p.Code is >= 3601 and <= 4497 and not 4150).ToList();
            foreach (var (code, value, _) in income)
            {
                if (value.StartsWith('-'))
                {
                    findings.Add(new Finding(lineNo, code, "Amounts may not be negative."));
                }
                // Codes in CentCodes need exactly two decimals, and all other codes need digits
                // only. A negative value also fails either pattern, because neither pattern allows
                // a sign.
                var cents = TaxCertificateBuilder.CentCodes.Contains(code);
                if (cents && !System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+\.\d{2}$"))
                {
                    findings.Add(new Finding(lineNo, code, "Must be rand and cents (e.g. 500.00)."));
                }
                if (!cents && !System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+$"))
                {
                    findings.Add(new Finding(lineNo, code, "Must be whole rand (cents dropped)."));
                }
                // A value that cannot be parsed adds 0 rather than stopping the sum.
                runningTotal += decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? a : 0m;
            }
            // The total codes 3696–3699 are excluded so they are not counted as their own
            // earnings.
            var earnings = income.Where(p => p.Code is >= 3601 and <= 3999 and not (>= 3696 and <= 3699)).ToList();
            if (!earnings.Any(p => Num(p.Value) > 0m))
            {
                findings.Add(new Finding(lineNo, 3601, "At least one income code with a value above zero is required."));
            }
            // For example, two taxable codes holding 1000 and 500 require 3699 to equal 1500. A
            // missing 3699 reads as 0 and fails unless the taxable sum is also 0. These sums count
            // every duplicate, but Amount reads only the first value of a code.
            var nonTaxable = earnings.Where(p => TaxCertificateBuilder.NonTaxableIncomeCodes.Contains(p.Code)).Sum(p => Num(p.Value));
            var taxable = earnings.Where(p => !TaxCertificateBuilder.NonTaxableIncomeCodes.Contains(p.Code)).Sum(p => Num(p.Value));
            if (Amount(e, 3699) != taxable)
            {
                findings.Add(new Finding(lineNo, 3699, $"3699 must equal the taxable income codes ({taxable:0})."));
            }
            if (Amount(e, 3696) != nonTaxable)
            {
                findings.Add(new Finding(lineNo, 3696, $"3696 must equal the non-taxable income codes ({nonTaxable:0})."));
            }
            // Every code from 4001 to 4096 counts toward the 4497 total.
            var deductions = income.Where(p => p.Code is >= 4001 and <= 4096).Sum(p => Num(p.Value));
            if (Amount(e, 4497) != deductions)
            {
                findings.Add(new Finding(lineNo, 4497, $"4497 must equal the deduction codes ({deductions:0})."));
            }
            // For example, 4102 = 1200.00, 4141 = 150.00 and 4142 = 50.00 require 4149 = 1400.00.
            // The comparison is an exact decimal match.
            var net = paye + Amount(e, 4141) + Amount(e, 4142);
            if (Amount(e, 4149) != net)
            {
                findings.Add(new Finding(lineNo, 4149, $"4149 must equal 4102 + 4141 + 4142 ({net:0.00})."));
            }
        }

        var doc = Dict(parsed[^1]);
        // The count covers every line except the trailer. For example, a 5-line file needs 6010 =
        // 4. The finding is reported on the last line.
        if (!int.TryParse(doc.GetValueOrDefault(6010), out var records) || records != parsed.Count - 1)
        {
            findings.Add(new Finding(lines.Length, 6010, $"6010 must count the employer and employee records ({parsed.Count - 1})."));
        }
        // Checked only when 6030 is present, with an exact decimal comparison against the running
        // total.
        if (doc.TryGetValue(6030, out var declaredIncome) && Num(declaredIncome) != runningTotal)
        {
            findings.Add(new Finding(lines.Length, 6030, $"6030 must equal the sum of all amounts under codes 3601 to 4497 ({runningTotal:0.00})."));
        }
        return findings;
    }

    /// <summary>
    /// Doubles the digits at indexes 0, 2, 4, 6 and 8, folding any two-digit product into the sum
    /// of its digits, then adds the other digits. The check digit is (10 − sum mod 10) mod 10. For
    /// example, "4000000002": 4 × 2 = 8, sum 8, check 2, so it passes.
    /// </summary>
    private static bool Mod10(string tenDigits)
    {
        if (tenDigits.Length != 10 || !tenDigits.All(char.IsDigit))
        {
            return false;
        }
        var sum = 0;
        for (var i = 0; i < 9; i++)
        {
            var d = tenDigits[i] - '0';
            if (i % 2 == 0)
            {
                d *= 2;
                if (d > 9)
                {
                    d = d / 10 + d % 10;
                }
            }
            sum += d;
        }
        return (10 - sum % 10) % 10 == tenDigits[9] - '0';
    }

    /// <summary>
    /// A ten-digit income tax number that passes the modulus 10 check. The first digit
    /// must be 0–3 unless <paramref name="any"/> is set.
    /// </summary>
    public static bool ValidTaxNumber(string s, bool any = false)
    {
        // The first-digit rule and Mod10 run on what Digits returns, not on s itself.
        var d = Payroll.TaxCertificateBuilder.Digits(s);
        return d.Length == 10 && (any || "0123".Contains(d[0])) && Mod10(d);
    }

    /// <summary>
    /// PAYE (7), SDL (L) and UIF (U) references: the given first character followed by
    /// nine digits, with the modulus 10 check run over the digits as if the first
    /// character were 4.
    /// </summary>
    public static bool ValidReference(string s, char first)
        => s is { Length: 10 } && char.ToUpperInvariant(s[0]) == first
           && s[1..].All(char.IsDigit) && Mod10('4' + s[1..]);

    /// <summary>The 13-digit ID number: the date of birth (YYMMDD) comes first, the
    /// 13th digit is the check digit.</summary>
    public static bool ValidIdNumber(string s)
    {
        // Like ValidTaxNumber, this checks the result of Digits, not the raw string.
        var d = Payroll.TaxCertificateBuilder.Digits(s);
        if (d.Length != 13)
        {
            return false;
        }
        var odd = 0;
        // Adds the digits at indexes 0, 2, 4, 6, 8 and 10.
        for (var i = 0; i < 12; i += 2)
        {
            odd += d[i] - '0';
        }
        // Reads the digits at indexes 1, 3, 5, 7, 9 and 11 as one six-digit number and doubles it.
        // For example, "0100000000008" gives 100000 × 2 = 200000.
        var even = int.Parse(new string(Enumerable.Range(0, 6).Select(k => d[2 * k + 1]).ToArray()), CultureInfo.InvariantCulture) * 2;
        // Adds the digits of the doubled number to the odd-position sum: 2 + 0 = 2 in the example.
        var total = odd + even.ToString(CultureInfo.InvariantCulture).Sum(ch => ch - '0');
        // The example's check digit is (10 − 2) mod 10 = 8, which matches its last digit.
        return (10 - total % 10) % 10 == d[12] - '0';
    }

    /// <summary>
    /// Scans the line left to right and returns the pairs collected so far even when it stops
    /// early. Every format problem is added to f rather than thrown.
    /// </summary>
    private static List<(int Code, string Value, bool Quoted)> Parse(string line, int lineNo, List<Finding> f)
    {
        var pairs = new List<(int, string, bool)>();
        var i = 0;
        while (i < line.Length)
        {
            var comma = line.IndexOf(',', i);
            var codeText = comma < 0 ? line[i..] : line[i..comma];
            // NumberStyles.None rejects signs and spaces, so " 3010" is not a code.
            if (!int.TryParse(codeText, NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            {
                // The position is 1-based. Returning here drops the rest of the line, so the
                // record also fails the 9999 check in Validate.
                f.Add(new Finding(lineNo, null, $"Expected a code at position {i + 1}."));
                return pairs;
            }
            if (code == 9999)
            {
                // The rest of the line after 9999's comma becomes its value. Validate uses a
                // non-empty value to detect trailing text.
                pairs.Add((code, comma < 0 ? "" : line[(comma + 1)..], false));
                break;
            }
            if (comma < 0)
            {
                f.Add(new Finding(lineNo, code, "Code without a value."));
                break;
            }
            i = comma + 1;
            var quoted = false;
            string value;
            // A quoted value runs to the next quote and has no escape sequence, so a value can
            // never contain a quote.
            if (i < line.Length && line[i] == '"')
            {
                var end = line.IndexOf('"', i + 1);
                if (end < 0)
                {
                    f.Add(new Finding(lineNo, code, "Opening quote without a closing quote."));
                    return pairs;
                }
                value = line[(i + 1)..end];
                quoted = true;
                i = end + 1;
                // Only a comma right after the closing quote is skipped. Any other characters
                // become part of the next code's text and fail the code check.
                if (i < line.Length && line[i] == ',')
                {
                    i++;
                }
            }
            else
            {
                var next = line.IndexOf(',', i);
                value = next < 0 ? line[i..] : line[i..next];
                i = next < 0 ? line.Length : next + 1;
            }
            // An unquoted value cannot hold a comma, because the scan stops at one. A quoted value
            // can, and it is flagged here.
            if (value.Contains('|') || value.Contains(','))
            {
                f.Add(new Finding(lineNo, code, "Values may not contain a comma or a pipe."));
            }
            if (value.StartsWith(' '))
            {
                f.Add(new Finding(lineNo, code, "Values may not start with a space."));
            }
            if (Layout.TryGetValue(code, out var def))
            {
                if (def.Type == 'T' && !quoted)
                {
                    f.Add(new Finding(lineNo, code, "Text values must be in double quotes."));
                }
                if (def.Type == 'N' && quoted)
                {
                    f.Add(new Finding(lineNo, code, "Numbers must not be in quotes."));
                }
                // Only digits and dots are allowed, so a minus sign fails, while a value with
                // several dots still passes this test.
                if (def.Type == 'N' && !value.All(ch => char.IsDigit(ch) || ch == '.'))
                {
                    f.Add(new Finding(lineNo, code, "Must be numeric."));
                }
                if (value.Length > def.Max)
                {
                    f.Add(new Finding(lineNo, code, $"Longer than the {def.Max} characters allowed."));
                }
            }
            pairs.Add((code, value, quoted));
        }
        return pairs;
    }

    /// <summary>
    /// TryAdd keeps the first value of a repeated code and ignores the later ones.
    /// </summary>
    private static Dictionary<int, string> Dict(List<(int Code, string Value, bool Quoted)> pairs)
    {
        var d = new Dictionary<int, string>();
        foreach (var (code, value, _) in pairs)
        {
            d.TryAdd(code, value);
        }
        return d;
    }

    /// <summary>
    /// An unparseable or empty value counts as 0, so bad amounts do not stop the arithmetic checks.
    /// </summary>
    private static decimal Num(string raw)
        => decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>
    /// A missing code also counts as 0.
    /// </summary>
    private static decimal Amount(Dictionary<int, string> r, int code)
        => r.TryGetValue(code, out var v) ? Num(v) : 0m;

    /// <summary>
    /// Line is 1-based, and 0 marks a finding about the whole file. Code is null when the finding
    /// is not tied to a code.
    /// </summary>
    public sealed record Finding(int Line, int? Code, string Message);
}
