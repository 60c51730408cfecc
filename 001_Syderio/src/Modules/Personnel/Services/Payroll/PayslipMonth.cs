using ClosedXML.Excel;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>One calendar month of the annual calc, reshaped for payslip rendering.</summary>
public sealed record PayslipMonth(
    int    Year,             //< calendar year the slip belongs to
    int    Month,            //< 1..12
    decimal Salary,          //< gross salary minus the car allowance
    decimal Bonus,           //< variable pay
    decimal Travel,          //< car allowance
    decimal NonTax,          //< non-taxable adjustment
    decimal Paye,            //< PAYE on salary + bonus
    decimal UifEmployee,
    decimal UifEmployer,
    decimal Sdl,
    decimal Pension,
    decimal MedicalAid,
    decimal MedicalCredit,   //< monthly medical tax credit
    bool    HasMedicalCredit)// true when the breakdown carries a monthly medical credit
{
    /// <summary>The ledger period key: "YYYY-MM".</summary>
    public string Period => $"{Year:0000}-{Month:00}";

    /// <summary>
    /// Reads one persisted month of gross pay (the <see cref="PayslipMonth"/> the payslip renders),
    /// or null when the breakdown is empty, the period is not "YYYY-MM", or the JSON is malformed.
    /// </summary>
    /// <param name="period">The ledger period key, "YYYY-MM".</param>
    /// <param name="breakdown">The breakdown JSON stored for that period.</param>
    /// <remarks>
    /// Mapping: <c>Salary = gross_salary - car_allowance</c>; <c>Travel = car_allowance</c>;
    /// <c>NonTax = nontax_adjustment</c>; <c>Paye = paye_salary + paye_bonus</c>; the UIF/SDL/Pension/MedicalAid
    /// values pass through; <c>MedicalCredit = medical_credit_monthly</c>, and <c>HasMedicalCredit</c> tells
    /// whether that key is present. Missing or non-numeric values read as zero.
    /// </remarks>
    public static PayslipMonth? FromBreakdown(string period, string? breakdown)
    {
        // Appending "-01" lets the exact parse check the period. "2024-13" and "2024-1" both fail,
        // because MM needs two digits from 01 to 12.
        if (string.IsNullOrWhiteSpace(breakdown)
            || !DateOnly.TryParseExact(period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None, out var anchor))
        {
            return null;
        }

        // Malformed JSON returns null rather than throwing, the same result as an empty breakdown.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(breakdown);
            var b = doc.RootElement;
            // Only JSON numbers are read. A quoted "1200", null or a missing key all give 0.
            decimal D(string name) => b.TryGetProperty(name, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Number
                ? el.GetDecimal() : 0m;

            // Car allowance is read once and split out of gross, so Salary + Travel always equals
            // gross_salary. For example, gross 30000 and car 5000 give Salary 25000 and Travel
            // 5000.
            var car = D("car_allowance");
            // HasMedicalCredit tests only that the key exists. A key holding null or a string
            // gives true with MedicalCredit 0.
            return new PayslipMonth(
                anchor.Year,
                anchor.Month,
                Salary: D("gross_salary") - car,
                Bonus: D("bonus"),
                Travel: car,
                NonTax: D("nontax_adjustment"),
                Paye: D("paye_salary") + D("paye_bonus"),
                UifEmployee: D("uif_employee"),
                UifEmployer: D("uif_employer"),
                Sdl: D("sdl"),
                Pension: D("pension"),
                MedicalAid: D("medical_aid"),
                MedicalCredit: D("medical_credit_monthly"),
                HasMedicalCredit: b.TryGetProperty("medical_credit_monthly", out _));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
