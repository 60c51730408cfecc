using System.Globalization;

namespace Syderio.Services;

/// <summary>
/// Numbers as the timesheet files write them, read the same on every machine whatever its
/// regional settings.
/// </summary>
public static class InvariantNumber
{
    /// <summary>
    /// Accepts a decimal point or a decimal comma and a trailing percent sign; blank or anything
    /// else is not a number.
    /// </summary>
    public static bool TryParseLenient(string? text, out double value)
    {
        var t = (text ?? "").Trim().TrimEnd('%').Trim().Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
