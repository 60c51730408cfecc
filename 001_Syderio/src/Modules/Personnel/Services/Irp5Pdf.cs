/*
 * Flattens a tax certificate into a printable record and renders it as an HTML page, which is
 * converted to a PDF in the payslip temp folder. ToStored copies the certificate's fields, writes
 * the period dates as yyyy-MM-dd text and resolves a description for each code. RenderToTempAsync
 * passes that record through BuildHtml to the HTML-to-PDF renderer. BuildHtml sorts the code lines
 * into income, deduction and tax sections by numeric code range, and sends every text value
 * through Enc before it enters the markup.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Syderio.Helpers;
using Syderio.Modules.Diary.Services;
using Syderio.Modules.Personnel;
using Syderio.Modules.Personnel.Services.Payroll;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// Employee tax certificate to PDF. The same certificate that went to SARS on the EMP501, in a readable layout, for the
/// employee's own records and their tax return.
/// </summary>
public static class Irp5Pdf
{
    /// <summary>A certificate, flattened for printing.</summary>
    public sealed record StoredCertificate
    {
        public string CertificateNumber { get; init; } = "";
        /// <summary>
        /// Any value other than "IRP5" is labelled IT3(a) in the heading and IT3a in the file name.
        /// </summary>
        public string Type { get; init; } = "IRP5";
        public int? ReasonCode { get; init; }
        public int TaxYear { get; init; }
        public int PeriodMonth { get; init; }

        /// <summary>
        /// Dates are held as text so BuildHtml prints them exactly as ToStored formatted them.
        /// </summary>
        public string PeriodStart { get; init; } = "";
        public string PeriodEnd { get; init; } = "";
        public decimal PayPeriodsWorked { get; init; }

        public string EmployerName { get; init; } = "";
        public string EmployeeName { get; init; } = "";
        public string EmployeeNumber { get; init; } = "";
        public string IdNumber { get; init; } = "";
        public string TaxNumber { get; init; } = "";

        public List<Line> Lines { get; init; } = [];
    }

    /// <summary>
    /// One certificate code with its resolved description, which may be empty when neither the
    /// supplied names nor the built-in descriptions know the code.
    /// </summary>
    public sealed record Line(int Code, string Description, decimal Amount);

    /// <summary>A certificate as the table stores it.</summary>
    public static StoredCertificate ToStored(TaxCertificate c, string employerName,
        IReadOnlyDictionary<int, string> names) => new()
    {
        CertificateNumber = c.CertificateNumber,
        Type              = c.Type,
        ReasonCode        = c.ReasonCode,
        TaxYear           = c.TaxYear,
        PeriodMonth       = c.PeriodMonth,
        PeriodStart       = c.PeriodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        PeriodEnd         = c.PeriodEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        PayPeriodsWorked  = c.PayPeriodsWorked,
        EmployerName      = employerName,
        EmployeeName      = c.Employee.DisplayName,
        EmployeeNumber    = c.Employee.EmployeeNumber,
        IdNumber          = c.Employee.IdNumber,
        TaxNumber         = c.Employee.TaxNumber,
        Lines = c.Codes.Select(kv => new Line(kv.Key,
            names.TryGetValue(kv.Key, out var n) ? n : TaxCertificateBuilder.BuiltInDescriptions.GetValueOrDefault(kv.Key, ""),
            kv.Value)).ToList(),
    };

    /// <summary>Render the employee's copy into a temp file, ready to print.</summary>
    public static async Task<string?> RenderToTempAsync(StoredCertificate c)
    {
        // Any failure, in cleanup as well as in rendering, is logged and returned as null instead
        // of thrown, so callers must check for null.
        try
        {
            var dir = PayslipTempFiles.Folder;
            // Old temp files are cleared before a new one is written into the same folder.
            PayslipTempFiles.Cleanup();

            // Characters that are invalid in file names are dropped, not replaced, and a null name
            // falls back to staff.
            var safe = string.Concat((c.EmployeeName ?? "staff").Split(Path.GetInvalidFileNameChars()));
            // For example, tax year 2025 and month 2 give IRP5_<name>_2025_02.pdf.
            var dest = Path.Combine(dir, $"{(c.Type == "IRP5" ? "IRP5" : "IT3a")}_{safe}_{c.TaxYear}_{c.PeriodMonth:00}.pdf");
            await HtmlToPdfRenderer.RenderAsync(BuildHtml(c), dest);
            // The file is handed to the temp-file helper for later removal.
            PayslipTempFiles.DeleteLater(dest);
            return dest;
        }
        catch (Exception ex) { Logger.Warn("Irp5Pdf.RenderToTempAsync failed — " + ex.Message); return null; }
    }

    /// <summary>
    /// Builds one self-contained HTML page with inline styles; text fields are encoded, while codes
    /// and numbers are inserted directly.
    /// </summary>
    public static string BuildHtml(StoredCertificate c)
    {
        // Emits a row for each line whose code passes the filter, in the order of Lines. Code 4150
        // holds a reason code rather than money, so its amount prints as two digits (2 gives 02).
        string Rows(Func<int, bool> pick) => string.Concat(
            c.Lines.Where(l => pick(l.Code)).Select(l =>
                $"<tr><td>{l.Code}</td><td>{Enc(l.Description)}</td><td class='r'>{(l.Code == 4150 ? l.Amount.ToString("00") : Money(l.Amount))}</td></tr>"));

        var kind  = c.Type == "IRP5" ? "IRP5 Employee Tax Certificate" : "IT3(a) Employee Tax Certificate";
        // Month 8 marks the interim half-year certificate, and every other month is treated as
        // annual.
        var whom  = c.PeriodMonth == 8 ? "Interim (March to August)" : "Annual (March to February)";

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;font-size:11px;color:#111;margin:28px}")
          .Append("h1{font-size:17px;margin:0 0 4px}h2{font-size:12px;margin:16px 0 4px;border-bottom:1px solid #999}")
          .Append("table{border-collapse:collapse;width:100%}td{padding:3px 6px;border-bottom:1px solid #ddd}.r{text-align:right}")
          .Append(".grid td:first-child{width:32%;color:#555}.note{color:#555;font-size:9px;margin-top:18px}")
          .Append("</style></head><body>");

        // TaxYear is the year the tax year ends in, so 2025 prints as 2024/25.
        sb.Append($"<h1>{Enc(kind)}</h1><div>Tax year {c.TaxYear - 1}/{c.TaxYear % 100:00} · {Enc(whom)}</div>");

        sb.Append("<h2>Certificate</h2><table class='grid'>")
          .Append($"<tr><td>Certificate number</td><td>{Enc(c.CertificateNumber)}</td></tr>")
          .Append($"<tr><td>Employer</td><td>{Enc(c.EmployerName)}</td></tr>")
          .Append($"<tr><td>Period employed</td><td>{Enc(c.PeriodStart)} to {Enc(c.PeriodEnd)} ({c.PayPeriodsWorked:0} pay periods)</td></tr>")
          .Append("</table>");

        sb.Append("<h2>Employee</h2><table class='grid'>")
          .Append($"<tr><td>Name</td><td>{Enc(c.EmployeeName)}</td></tr>")
          .Append($"<tr><td>Employee number</td><td>{Enc(c.EmployeeNumber)}</td></tr>")
          .Append($"<tr><td>ID number</td><td>{Enc(c.IdNumber)}</td></tr>")
          .Append($"<tr><td>Income tax number</td><td>{Enc(c.TaxNumber)}</td></tr>")
          .Append("</table>");

        // Income covers 3601–3999, deductions 4001–4099 and 4200–4497, and tax 4100–4199. A code
        // outside all of these ranges appears in no section.
        sb.Append("<h2>Income</h2><table>").Append(Rows(k => k is >= 3601 and <= 3999)).Append("</table>");
        sb.Append("<h2>Deductions and contributions</h2><table>")
          .Append(Rows(k => k is (>= 4001 and < 4100) or (>= 4200 and <= 4497))).Append("</table>");
        sb.Append("<h2>Tax, SDL and UIF</h2><table>").Append(Rows(k => k is >= 4100 and <= 4199)).Append("</table>");

        // Printed only when a reason code is set. Codes other than 2 and 3 show the number with no
        // text, and the :00 format prints 3 as 03.
        if (c.ReasonCode is { } r)
        {
            var why = r switch
            {
                2 => "Earnings below the tax threshold",
                3 => "Directors' fees for a resident non-executive director",
                _ => "",
            };
            sb.Append($"<p>Reason no tax was deducted (code 4150): {r:00} {Enc(why)}</p>");
        }

        sb.Append("<p class='note'>Produced by FloPay from the finalised payslips. The same certificate was submitted to ")
          .Append("SARS on the employer's EMP501 reconciliation. Keep it for your tax return.</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes empty text before HTML encoding, so missing fields render blank.
    /// </summary>
    internal static string Enc(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Formats with the invariant culture and then swaps the comma separators for spaces, so
    /// 12345.6 gives R 12 345.60.
    /// </summary>
    internal static string Money(decimal v) => "R " + v.ToString("#,##0.00", CultureInfo.InvariantCulture).Replace(",", " ");
}
