using System;
using System.Globalization;

namespace Syderio.Helpers;

/// <summary>
/// The one text form of a time block's start and end in the database, the history and the slot
/// keys: local wall-clock time as yyyy-MM-ddTHH:mm:ss.fffffff (27 characters, no zone), so equal
/// times always give equal text and text order is time order. Older rows may carry a round-trip
/// zone suffix after those 27 characters; it is ignored on reading.
/// </summary>
public static class BlockTime
{
    public const string StorageFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";

    public static string Format(DateTime value) =>
        value.ToString(StorageFormat, CultureInfo.InvariantCulture);

    public static DateTime Parse(string text) =>
        TryParse(text, out var value, null)
            ? value
            : throw new FormatException("Not a block time: " + text);

    public static bool TryParse(string? text, out DateTime value, IFormatProvider? provider)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();
        if (trimmed.Length >= StorageFormat.Length
            && DateTime.TryParseExact(trimmed.Substring(0, StorageFormat.Length), StorageFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            return true;
        return DateTime.TryParse(trimmed, provider ?? CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>Stored text in the one form, so old and new rows of the same time compare equal.</summary>
    public static string Normalize(string? text) =>
        TryParse(text, out var value, null) ? Format(value) : (text ?? "").Trim();
}
