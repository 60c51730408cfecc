namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>Everything about the payee the payroll calculation needs to know.</summary>
public sealed record PayrollPersonFacts
{
    /// <summary>
    /// Date of birth. Null for a company/trust account that cannot carry
    /// an individual's DOB.
    /// </summary>
    public DateOnly? DateOfBirth { get; init; }

    /// <summary>
    /// Snapshot of the person's free-form "Entity" field, taken from the
    /// person being paid. Nullable = unspecified.
    /// </summary>
    public string? Entity { get; init; }

    public DirectorKind? Director { get; init; }

    /// <summary>
    /// Whether the travel allowance was for ≥80% business use — decides
    /// the taxable portion of the allowance.
    /// </summary>
    public bool? TravelBusinessUseAtLeast80Pct { get; init; }

    /// <summary>
    /// True when the travel allowance is paid inside a Cost-to-Company
    /// gross. False/null for a fixed (non-CTC) contract.
    /// </summary>
    public bool? GrossIncludesTravel { get; init; }

    /// <summary>
    /// Resolves a date of birth from an ISO date or 13-digit SA ID number
    /// (its first six digits are the birth date). Null when neither is
    /// present/valid.
    /// </summary>
    public static DateOnly? DateOfBirthFrom(string? isoDate, string? saIdNumber,
        DateOnly? today = null)
    {
        // A valid ISO date always wins over the ID number. Anything not exactly yyyy-MM-dd falls
        // through to the ID number.
        if (!string.IsNullOrWhiteSpace(isoDate)
            && DateOnly.TryParseExact(isoDate.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return parsed;
        }

        // Non-digits such as spaces or dashes are stripped before the length check. So "800101
        // 5009 087" counts as 13 digits, and null is treated as empty.
        var id = new string((saIdNumber ?? "").Where(char.IsDigit).ToArray());
        if (id.Length != 13) return null;
        // Each pair must parse as a number, or no date can be built and the result is null.
        if (!int.TryParse(id[..2], out var yy) || !int.TryParse(id[2..4], out var mm)
            || !int.TryParse(id[4..6], out var dd))
        {
            return null;
        }

        // With today = 2024-06-01, yy 24 gives 2024 and yy 25 gives 1925.
        var now = today ?? DateOnly.FromDateTime(DateTime.Today);
        // two-digit year: a year greater than the current year's two-digit
        // value belongs to the 1900s, otherwise the 2000s
        var fullYear = (yy <= now.Year % 100 ? 2000 : 1900) + yy;
        // Bounds are checked before construction because new DateOnly throws on an impossible
        // date. With a full year in hand, 29 February passes only in a leap year.
        if (mm is < 1 or > 12 || dd < 1 || dd > DateTime.DaysInMonth(fullYear, mm)) return null;
        return new DateOnly(fullYear, mm, dd);
    }
}
