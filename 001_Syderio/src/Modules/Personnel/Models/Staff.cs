/*
 * Plain data rows for staff profiles, pay packages, tax-year settings, tax brackets, CPI figures,
 * payslips, addresses, banking, documents, emergency contacts, charge-out rates and salaries. Most
 * types only hold values, plus read-only properties that turn dates, amounts, sizes and flags into
 * display strings. Those properties fall back to the raw stored text when a date does not parse,
 * and to an empty string or a dash when a value is missing. The bracket row is the only type that
 * raises change notifications, so an edited grid cell updates its linked column.
 */
using System.Globalization;

namespace Syderio.Modules.Personnel.Models;

public sealed class PayPackageRow
{
    public Guid      Id                        { get; set; }
    public Guid      StaffId                   { get; set; }
    public string    EffectiveFrom             { get; set; } = "";
    public decimal   AnnualGrossSalary         { get; set; }
    public decimal   PensionMonthly            { get; set; }
    public decimal   CarAllowanceMonthly       { get; set; }
    public decimal   NontaxAllowanceMonthly    { get; set; }
    public decimal   MedicalAidMonthly         { get; set; }
    public int       MedicalDependants         { get; set; }
    public int       MedicalMainBeneficiaries  { get; set; } = 2;
    public decimal?  MedicalCreditAnnualOverride { get; set; }
    public bool      BonusEnabled              { get; set; }
    /// <summary>
    /// The default of 12 shows as "Dec" through MonthAbbr.
    /// </summary>
    public int       BonusMonth                { get; set; } = 12;
    public decimal?  BonusAmountOverride       { get; set; }
    public bool      ExtraBonusEnabled         { get; set; }
    public decimal?  ExtraBonusAmount          { get; set; }
    public int?      ExtraBonusMonth           { get; set; } = 12;
    public bool      IsDirectorsFees           { get; set; }

    /// <summary>
    /// The date is parsed with the current culture, and "2024-03-01" shows as "01 Mar 2024" with
    /// that culture's month name. Text that does not parse is shown unchanged.
    /// </summary>
    public string EffectiveFromDisplay => DateOnly.TryParse(EffectiveFrom, out var d) ? d.ToString("dd MMM yyyy") : EffectiveFrom;
    public string GrossDisplay => $"R {AnnualGrossSalary:N2} / yr";
    public string TypeDisplay => IsDirectorsFees ? "Director's fees" : "Employee";

    public string BonusDisplay
    {
        get
        {
            // There are three cases: disabled, a full bonus when no override amount is set, or the
            // override amount. For example, enabled with no override and month 12 gives "13th:
            // full (Dec)".
            string s = !BonusEnabled ? "No 13th"
                : BonusAmountOverride == null ? "13th: full (" + MonthAbbr(BonusMonth) + ")"
                : $"13th: R {BonusAmountOverride.Value:N2} ({MonthAbbr(BonusMonth)})";
            // A null amount counts as 0, so the null-forgiving read below only runs when a
            // positive value exists. A null month falls back to 12.
            if (ExtraBonusEnabled && (ExtraBonusAmount ?? 0) > 0)
                s += $" · Bonus: R {ExtraBonusAmount!.Value:N2} ({MonthAbbr(ExtraBonusMonth ?? 12)})";
            return s;
        }
    }

    /// <summary>
    /// A value outside 1 to 12 shows as the bare number, so 13 becomes "13".
    /// </summary>
    private static string MonthAbbr(int m) => m switch
    {
        1 => "Jan", 2 => "Feb", 3 => "Mar", 4 => "Apr", 5 => "May", 6 => "Jun",
        7 => "Jul", 8 => "Aug", 9 => "Sep", 10 => "Oct", 11 => "Nov", 12 => "Dec",
        _ => m.ToString(),
    };
}

public sealed class TaxYearRow
{
    public Guid    Id                     { get; set; }
    public int     TaxYear                { get; set; }
    public decimal PrimaryRebate          { get; set; }
    public decimal SecondaryRebate        { get; set; }
    public decimal TertiaryRebate         { get; set; }
    public decimal UifRate                { get; set; } = 0.01m;
    public decimal UifMonthlyCeiling      { get; set; } = 17712m;
    public decimal SdlRate                { get; set; } = 0.01m;
    public decimal MedicalCreditMain      { get; set; } = 376m;
    public decimal MedicalCreditDependant { get; set; } = 254m;
    /// <summary>
    /// TaxYear 2025 gives "2025  (2024/25)". D2 keeps two digits, so 2100 ends in "/00".
    /// </summary>
    public string TaxYearLabel => $"{TaxYear}  ({TaxYear - 1}/{TaxYear % 100:D2})";
}

/// <summary>
/// Change events let a bound view refresh when any of the four amounts is edited.
/// </summary>
public sealed class BracketRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless a caller sets one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    private decimal _incomeFrom;
    private decimal _incomeTo;
    private decimal _baseTax;
    private decimal _marginalRate;
    public int TaxYear { get; set; }
    public decimal  IncomeFrom    { get => _incomeFrom;    set { _incomeFrom = value;   OnChanged(nameof(IncomeFrom)); } }
    public decimal  IncomeTo      { get => _incomeTo;      set { _incomeTo = value;     OnChanged(nameof(IncomeTo)); } }
    public decimal  BaseTax       { get => _baseTax;       set { _baseTax = value;      OnChanged(nameof(BaseTax)); } }
    public decimal  MarginalRate
    {
        get => _marginalRate;
        // Both names are raised because MarginalRatePct is derived from the same field, so the two
        // columns stay in step.
        set { _marginalRate = value; OnChanged(nameof(MarginalRate)); OnChanged(nameof(MarginalRatePct)); }
    }
    /// <summary>Rate displayed as a percentage (18 for 0.18). Edit this in the grid for a readable column.</summary>
    public decimal  MarginalRatePct
    {
        // Both properties share _marginalRate. Setting 18 here stores 0.18, and reading 0.18 back
        // gives 18.
        get => _marginalRate * 100m;
        set { _marginalRate = value / 100m; OnChanged(nameof(MarginalRate)); OnChanged(nameof(MarginalRatePct)); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    private void OnChanged(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

public sealed class CpiRow
{
    public Guid    Id         { get; set; }
    public int     TaxYear    { get; set; }
    public decimal CpiPct     { get; set; }
    public string? Notes      { get; set; }
}

public sealed class PayslipRow
{
    public Guid   Id              { get; set; }
    public Guid   StaffId         { get; set; }
    public string Period          { get; set; } = "";
    /// <summary>
    /// IsFinalised compares this text case-insensitively, so "Finalised" and "FINALISED" both
    /// count.
    /// </summary>
    public string Status          { get; set; } = "draft";   // draft | finalised
    public decimal? Gross         { get; set; }
    public decimal? Paye          { get; set; }
    public decimal? UifEmployee   { get; set; }
    public decimal? Pension       { get; set; }
    public decimal? OtherDeductions { get; set; }
    public decimal? NetPay        { get; set; }
    public string? Breakdown      { get; set; }
    public string? PdfPath        { get; set; }
    public DateTime GeneratedAt   { get; set; }

    /// <summary>Carried along by UI list projections; not persisted.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? StaffName { get; set; }

    public bool IsFinalised => string.Equals(Status, "finalised", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Period is expected as "yyyy-MM". Appending "-01" makes it an exact date, so "2024-03" shows
    /// as "March 2024". Any other text is shown as stored.
    /// </summary>
    public string PeriodDisplay => DateTime.TryParseExact(Period + "-01", "yyyy-MM-dd",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.ToString("MMMM yyyy", CultureInfo.InvariantCulture) : Period;
    public string StatusDisplay => IsFinalised ? "Finalised" : "Draft";
    public string GrossDisplay => Money(Gross);
    public string PayeDisplay => Money(Paye);
    public string NetDisplay => Money(NetPay);
    /// <summary>
    /// A null amount shows as an em dash, not as R 0.00.
    /// </summary>
    private static string Money(decimal? v) => v is null ? "—" : $"R {v.Value:N2}";
}

public sealed class StaffAddressRow
{
    public Guid StaffId { get; set; }
    public string? StreetAddress { get; set; }
    public string? Suburb { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }
    public string? PostalCode { get; set; }
    public string Country { get; set; } = "South Africa";
}

public sealed class StaffBankingRow
{
    public Guid StaffId { get; set; }
    public string? BankName { get; set; }
    public string? BranchCode { get; set; }
    public string? AccountNumber { get; set; }
    public string? AccountType { get; set; }
    public string? AccountHolder { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public sealed class StaffDocumentRow
{
    public Guid Id { get; set; }
    public Guid StaffId { get; set; }
    public string? Category { get; set; }
    public string? Title { get; set; }
    public string? StoragePath { get; set; }
    public string? MimeType { get; set; }
    public long? FileSizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Null or blank becomes "Other". Otherwise only the first character is upper-cased, so
    /// "payslip" becomes "Payslip".
    /// </summary>
    public string CategoryDisplay =>
        string.IsNullOrWhiteSpace(Category) ? "Other" : char.ToUpperInvariant(Category[0]) + Category[1..];
    /// <summary>
    /// An unset CreatedAt shows as an empty string. Any other value is converted to local time
    /// before formatting.
    /// </summary>
    public string CreatedDisplay => CreatedAt != default ? CreatedAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "";
    public string SizeDisplay
    {
        get
        {
            // The pattern is true for null, zero and negative sizes, and each of these shows as an
            // empty string.
            if (FileSizeBytes is not > 0) return "";
            long b = FileSizeBytes.Value;
            // Each unit starts at 1024 of the one below it. 1023 gives "1023 B", 1536 gives "1.5
            // KB", 2048 gives "2 KB" because "0.#" drops a trailing zero, and 5242880 gives "5
            // MB".
            return b < 1024 ? $"{b} B"
                : b < 1024 * 1024 ? $"{b / 1024.0:0.#} KB"
                : $"{b / (1024.0 * 1024.0):0.#} MB";
        }
    }
}

public sealed class StaffEmergencyContactRow
{
    public Guid StaffId { get; set; }
    public string? ContactName { get; set; }
    public string? Relationship { get; set; }
    public string? PhoneNumber { get; set; }
    public string? EmailAddress { get; set; }
}

public sealed class StaffMember
{
    public Guid   Id           { get; set; }
    public string Name         { get; set; } = "";
    public string? Email       { get; set; }
    public string? Department  { get; set; }
    public string? JobTitle    { get; set; }
    public bool   Active       { get; set; }

    // Additional master-profile fields.
    public string? Phone       { get; set; }
    public string? AvatarPath  { get; set; }
    public string? EmployeeCode { get; set; }
    public string? TaxNumber    { get; set; }
    public string? IdNumber     { get; set; }
    /// <summary>
    /// Kept as text, so no parsing happens when the row is loaded.
    /// </summary>
    public string? DateOfBirth  { get; set; }   // ISO date string, e.g. "1990-01-31"
    public string? PassportNumber { get; set; }
    public string? PassportCountry { get; set; }
    public string? CompanyEntity { get; set; }
    public string? EmploymentStartDate { get; set; } // ISO date string

    /// <summary>Pre-formatted secondary line for grid rows — no converters needed.</summary>
    public string DisplayLine =>
        string.IsNullOrWhiteSpace(JobTitle)
            ? Department ?? ""
            : string.IsNullOrEmpty(Department) ? JobTitle! : $"{JobTitle} · {Department}";
}

public sealed class StaffRateRow
{
    public Guid    Id                   { get; set; }
    public Guid    StaffId              { get; set; }
    public string  EffectiveFrom        { get; set; } = "";   // ISO date string
    public decimal ChargeoutRatePerHour { get; set; }
    /// <summary>
    /// In JSON this value is read and written under the name "notes", not under the property name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("notes")]
    public string? SourceNotes          { get; set; }
    public string? ChangedBy            { get; set; }
    public DateTime? ChangedAt          { get; set; }

    /// <summary>
    /// Parsing uses the current culture, and text that does not parse is shown unchanged.
    /// </summary>
    public string EffectiveFromDisplay =>
        DateTime.TryParse(EffectiveFrom, out var d) ? d.ToString("d MMM yyyy") : EffectiveFrom;
    public string RateDisplay => $"R {ChargeoutRatePerHour:N2}/h";
}

public sealed class StaffSalaryRow
{
    public Guid     Id                         { get; set; }
    public Guid     StaffId                    { get; set; }
    public string   EffectiveFrom              { get; set; } = "";  // ISO date string
    public decimal  TotalAnnualCost            { get; set; }
    public decimal? WorkingHoursPerYearOverride { get; set; }
    public decimal  WorkingHoursPerYearUsed    { get; set; }
    public decimal  CostRatePerHour            { get; set; }
    public decimal? MonthlyGross               { get; set; }
    public decimal? Benefits                   { get; set; }
    public string?  Notes                      { get; set; }
    public string?  ChangedBy                  { get; set; }
    public DateTime? ChangedAt                 { get; set; }

    // Display helpers
    public string EffectiveFromDisplay =>
        DateTime.TryParse(EffectiveFrom, out var d) ? d.ToString("d MMM yyyy") : EffectiveFrom;
    public string CostRateDisplay   => $"R {CostRatePerHour:N2}/h";
    public string AnnualCostDisplay => $"R {TotalAnnualCost:N2}";
    /// <summary>
    /// A null monthly gross shows as an em dash.
    /// </summary>
    public string MonthlyGrossDisplay => MonthlyGross is null ? "—" : $"R {MonthlyGross:N2}";
    /// <summary>
    /// N0 rounds the hours to a whole number for display only, and the stored value keeps its
    /// decimals.
    /// </summary>
    public string HoursDisplay => $"{WorkingHoursPerYearUsed:N0} h/yr";
}
