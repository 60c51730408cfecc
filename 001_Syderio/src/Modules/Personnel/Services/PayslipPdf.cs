using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Modules.Diary.Services;
using Syderio.Modules.Personnel.Models;

namespace Syderio.Modules.Personnel.Services;

/// <summary>
/// Payslip PDF generator.
///
/// Top block: company name + PAYSLIP subtitle, plus a 4-column header info grid
/// (Employee code / Employee name / Period date / Cost centre and Position /
/// Gender / Marital state / Employment start). Income table with Qty + Rate columns
/// even though Qty/Rate are blank — keeps the visual rhythm of an invoice.
///
/// Deductions list medical aid and pension with a "MEMBER RESPONSIBLE" placeholder
/// instead of an amount. Annual totals row at the bottom (Gross remuneration /
/// Total employees tax / Medical aid contr / Pension fund contr).
///
/// Generation goes through the existing <see cref="HtmlToPdfRenderer"/> (WebView2
/// printToPdf) — same path the Diary PDFs already use, so nothing new to ship.
/// </summary>
public static class PayslipPdf
{
    /// <summary>
    /// Render a payslip to a temporary PDF and return its path.
    ///
    /// <paramref name="leaveDaysDue"/> is the staff member's available leave balance
    /// — surfaces directly on the payslip's "LEAVE DAYS DUE" cell. Pass null when the
    /// caller hasn't looked it up or the value isn't available; the cell then renders
    /// a dash rather than a misleading zero.
    /// </summary>
    public static async Task<string?> RenderToTempAsync(
        string companyName, Models.StaffMember staff, PayslipRow row, decimal? leaveDaysDue = null)
    {
        try
        {
            string html = BuildHtml(companyName, staff, row, leaveDaysDue);
            string folder = PayslipTempFiles.Folder;
            // Old payslips are cleared before each render, so the temp folder does not grow across
            // sessions.
            PayslipTempFiles.Cleanup(PayslipTempFiles.KeepFor);
            // Invalid filename characters are removed rather than replaced. For example, "A/B"
            // becomes "AB". Two staff whose names differ only in such characters would write to
            // the same file for a period.
            string safeName = string.Concat((staff.Name ?? "staff")
                .Split(Path.GetInvalidFileNameChars()));
            string dest = Path.Combine(folder, $"Payslip_{safeName}_{row.Period}.pdf");
            await HtmlToPdfRenderer.RenderAsync(html, dest);
            // The file is scheduled for removal after it is returned, so callers must open or copy
            // it promptly.
            PayslipTempFiles.DeleteLater(dest);
            return dest;
        }
        catch (Exception ex)
        {
            // Any failure in the HTML build or the render becomes null instead of an exception, so
            // callers must check for null.
            Logger.Warn("PayslipPdf.RenderToTempAsync failed — " + ex.Message);
            return null;
        }
    }

    // ---- HTML construction ----

    /// <summary>
    /// Pull a single decimal out of the breakdown JSON, defaulting to the fallback when
    /// the key is missing or not a number. Used to populate the income/deductions tables
    /// — those numbers are already in the JSON via <see cref="PayrollTaxService.Calculate"/>,
    /// so the PDF simply mirrors what the engine persisted.
    /// </summary>
    private static decimal B(JsonElement? bd, string key, decimal fallback = 0m)
    {
        // Non-number values, including numbers stored as JSON strings, fall back to the default
        // rather than being parsed.
        if (!bd.HasValue || !bd.Value.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.Number)
            return fallback;
        return el.GetDecimal();
    }

    public static string BuildHtml(string companyName, Models.StaffMember staff, PayslipRow row,
        decimal? leaveDaysDue)
    {
        // --- Pull the structured bits out of the breakdown JSON. The PayslipRow holds
        // gross/paye/uif etc. but NOT medical/pension/allowance/bonus split — those live in
        // the JSON envelope. Defensive: any read failure falls back to the row values or zeros.
        JsonElement? bd = null;
        if (!string.IsNullOrWhiteSpace(row.Breakdown))
        {
            // Clone detaches the element from the JsonDocument, which is never disposed here.
            // Malformed JSON is swallowed, so every field falls back to the row's values or to
            // zero.
            try { bd = JsonDocument.Parse(row.Breakdown!).RootElement.Clone(); }
            catch { }
        }

        decimal basicSalary = B(bd, "gross_salary", row.Gross ?? 0m);
        decimal bonus = B(bd, "bonus", 0m);
        decimal cellPhoneAdj = B(bd, "nontax_adjustment", 0m);          // can be negative
        decimal salaryPaye = B(bd, "paye_salary", 0m);
        decimal bonusPaye = B(bd, "paye_bonus", 0m);
        decimal payeComponents = salaryPaye + bonusPaye;
        // Prefer component-derived PAYE when present; fall back to stored cached value.
        decimal paye = payeComponents > 0 ? payeComponents : (row.Paye ?? 0m);
        decimal uif = B(bd, "uif_employee", row.UifEmployee ?? 0m);
        decimal pension = B(bd, "pension", row.Pension ?? 0m);
        decimal nett = B(bd, "net_pay", row.NetPay ?? 0m);

        // Income rows. Qty and Rate columns are blank; the car row only appears when
        // the breakdown carries a car allowance.
        decimal carAlw = B(bd, "car_allowance", 0m);
        decimal medicalAid = B(bd, "medical_aid", 0m);
        // Annual figures come from the breakdown when present, else monthly × 12.
        decimal annualGross = B(bd, "annual_gross", basicSalary * 12);
        decimal annualTax = B(bd, "annual_paye", paye * 12);
        decimal annualPension = B(bd, "annual_pension", pension * 12);
        decimal annualMedical = B(bd, "annual_medical", medicalAid * 12);
        // Defensive: if the staff package lumps the motor allowance into the gross
        // (legacy fixtures), the basic row would show the bigger number; rebase so
        // basic = gross - car_allowance when both are present.
        decimal adjustedBasic = basicSalary - carAlw;
        if (adjustedBasic < 0) { adjustedBasic = basicSalary; carAlw = 0; }

        var income = new StringBuilder();
        void IncomeRow(string label, decimal amount) =>
            income.Append($"<tr><td>{label}</td><td class='num'></td><td class='num'></td><td class='num'>{Money(amount)}</td></tr>");

        IncomeRow("BASIC SALARY", adjustedBasic);
        if (carAlw > 0) IncomeRow("VEHICLE ALLOWANCE", carAlw);
        if (bonus > 0) IncomeRow("BONUS", bonus);
        if (cellPhoneAdj > 0) IncomeRow("CELL PHONE ALLOWANCE", cellPhoneAdj);
        // This is computed from the displayed rows, not read from the engine, so it can differ
        // from the breakdown's gross when rows are suppressed.
        decimal totalIncome = adjustedBasic + carAlw + bonus + (cellPhoneAdj > 0 ? cellPhoneAdj : 0);

        // Deductions: medical aid and pension show "MEMBER RESPONSIBLE" instead of an
        // amount; PAYE, UIF and any negative non-tax adjustment show their figures.
        var deductions = new StringBuilder();
        void DeductionRow(string label, string amount) =>
            deductions.Append($"<tr><td>{label}</td><td class='num'>{amount}</td></tr>");

        // Medical aid and pension are listed but kept out of totalDeductions below. As a result,
        // gross minus total deductions need not equal nett.
        if (medicalAid > 0) DeductionRow("MEDICAL AID", "MEMBER RESPONSIBLE");
        if (pension > 0) DeductionRow("PENSION FUND", "MEMBER RESPONSIBLE");
        if (paye != 0) DeductionRow("PAYE TAX", Money(paye));
        if (uif != 0) DeductionRow("UIF CONTRIBUTION", Money(uif));
        // A negative non-tax adjustment shows as a positive deduction. For example, an adjustment
        // of -150 appears as "OTHER DEDUCTIONS R 150.00".
        decimal balanceAdj = cellPhoneAdj < 0 ? -cellPhoneAdj : 0;
        if (balanceAdj > 0) DeductionRow("OTHER DEDUCTIONS", Money(balanceAdj));
        decimal totalDeductions = paye + uif + balanceAdj;

        // The engine is the source of truth for `nett`; the PDF displays the engine values.
        string title = row.PeriodDisplay;
        string companyLabel = string.IsNullOrWhiteSpace(companyName)
            ? "PRILEBEX"
            : companyName;

        // In this interpolated verbatim string, CSS braces are doubled so they are not read as
        // holes. Dynamic text goes through Esc, while Money output and the built row HTML are
        // inserted as they are.
        var html = $@"<!DOCTYPE html><html><head><meta charset='utf-8'><style>
  * {{ font-family: 'Segoe UI', Arial, sans-serif; box-sizing: border-box; }}
  body {{ margin: 0; color: #14161f; font-size: 12px; }}
  .frame {{ border: 2px solid #14161f; margin: 4px; }}
  .title {{ text-align:center; font-size:16px; font-weight:700; letter-spacing:.06em;
            padding:10px 0 2px; }}
  .subtitle {{ text-align:center; font-size:11px; color:#444; padding-bottom:8px; }}
  table.hdr {{ width:100%; border-collapse:collapse; border-top:1px solid #14161f; }}
  table.hdr td {{ border:1px solid #14161f; padding:5px 8px; width:25%; }}
  table.hdr .lbl {{ font-size:9px; color:#555; text-transform:uppercase; letter-spacing:.05em; }}
  table.hdr .val {{ font-size:12px; font-weight:600; margin-top:1px; }}
  .section {{ font-weight:700; font-size:12px; letter-spacing:.05em;
              border-top:2px solid #14161f; border-bottom:1px solid #14161f;
              padding:5px 8px; background:#eef0f4; }}
  table.body {{ width:100%; border-collapse:collapse; }}
  table.body th {{ font-size:9px; text-transform:uppercase; color:#555; text-align:left;
                   padding:4px 8px; border-bottom:1px solid #999; }}
  table.body th.num, table.body td.num {{ text-align:right; }}
  table.body td {{ padding:4px 8px; font-size:12px; font-variant-numeric: tabular-nums; }}
  tr.total td {{ font-weight:700; border-top:1px solid #14161f; padding-top:6px; }}
  .nettrow {{ display:flex; align-items:stretch; border-top:2px solid #14161f; }}
  .leave {{ flex:1; padding:8px; font-size:12px; }}
  .leave b {{ font-size:14px; }}
  .nett {{ flex:1; border-left:2px solid #14161f; padding:8px; text-align:right; }}
  .nett .lbl {{ font-size:10px; text-transform:uppercase; color:#555; }}
  .nett .val {{ font-size:20px; font-weight:800; }}
  table.annual td {{ border:1px solid #14161f; padding:5px 8px; width:25%; }}
  .footnote {{ padding:6px 8px; font-size:9px; color:#888; }}
</style></head><body>
<div class='frame'>
  <div class='title'>{Esc(companyLabel.ToUpperInvariant())}</div>
  <div class='subtitle'>PAYSLIP — {Esc(title)}</div>

  <table class='hdr'>
    <tr>
      <td><div class='lbl'>Employee code</div><div class='val'>{Esc(staff.EmployeeCode ?? "—")}</div></td>
      <td><div class='lbl'>Employee name</div><div class='val'>{Esc((staff.Name ?? "").ToUpperInvariant())}</div></td>
      <td><div class='lbl'>Period date</div><div class='val'>{Esc(title)}</div></td>
      <td><div class='lbl'>Cost centre</div><div class='val'>{Esc((staff.Department ?? "—").ToUpperInvariant())}</div></td>
    </tr>
    <tr>
      <td><div class='lbl'>Position</div><div class='val'>{Esc((staff.JobTitle ?? "—").ToUpperInvariant())}</div></td>
      <td><div class='lbl'>Gender</div><div class='val'>—</div></td>
      <td><div class='lbl'>Marital state</div><div class='val'>—</div></td>
      <td><div class='lbl'>Employment start</div><div class='val'>—</div></td>
    </tr>
  </table>

  <div class='section'>INCOME</div>
  <table class='body'>
    <tr><th>Description</th><th class='num'>Qty</th><th class='num'>Rate</th><th class='num'>Amount</th></tr>
    {income}
    <tr class='total'><td>GROSS EARNINGS</td><td></td><td></td><td class='num'>{Money(totalIncome)}</td></tr>
  </table>

  <div class='section'>DEDUCTIONS</div>
  <table class='body'>
    <tr><th>Description</th><th class='num'>Amount</th></tr>
    {deductions}
    <tr class='total'><td>TOTAL DEDUCTIONS</td><td class='num'>{Money(totalDeductions)}</td></tr>
  </table>

  <div class='nettrow'>
    <div class='leave'>LEAVE DAYS DUE&nbsp;&nbsp;<b>{(leaveDaysDue is not null
        ? leaveDaysDue.Value.ToString("0.##", CultureInfo.InvariantCulture)
        : "—")}</b></div>
    <div class='nett'><div class='lbl'>Nett pay</div><div class='val'>{Money(nett)}</div></div>
  </div>

  <div class='section'>ANNUAL REMUNERATION</div>
  <table class='annual'>
    <tr>
      <td><div class='lbl'>Gross remuneration</div><div class='val'>{Money(annualGross)}</div></td>
      <td><div class='lbl'>Total employees tax</div><div class='val'>{Money(annualTax)}</div></td>
      <td><div class='lbl'>Medical aid contr</div><div class='val'>{Money(annualMedical)}</div></td>
      <td><div class='lbl'>Pension fund contr</div><div class='val'>{Money(annualPension)}</div></td>
    </tr>
  </table>

  <div class='footnote'>Computer-generated payslip — no signature required. Generated by Syderio from the payroll engine for {Esc(title)}.</div>
</div>
</body></html>";

        return html;
    }

    /// <summary>
    /// The invariant culture gives comma thousands and a dot decimal whatever the machine locale.
    /// For example, 12345.6 becomes "R 12,345.60".
    /// </summary>
    private static string Money(decimal v) => "R " + v.ToString("N2", CultureInfo.InvariantCulture);
    private static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");
}
