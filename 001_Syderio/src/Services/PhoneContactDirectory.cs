using System.Text.RegularExpressions;

namespace Syderio.Services;

/// <summary>
/// Maps normalized phone numbers to contact names in memory. A number shared
/// by differing names is kept unmapped.
/// </summary>
public static class PhoneContactDirectory
{
    private static readonly object Gate = new();
    private static Dictionary<string, string?> _names = new(StringComparer.Ordinal); // normalized phone → resolved contact; null = conflict/unknown

    public static void Replace(IEnumerable<(string Name, string Phone)> contacts)
    {
        // Names are trimmed only for comparison after the blank check, and a contact whose number
        // fails Normalize is dropped.
        var map = contacts
            .Select(c => (Name: c.Name, Phone: Normalize(c.Phone)))
            .Where(c => !string.IsNullOrWhiteSpace(c.Name) && c.Phone != null)
            .GroupBy(c => c.Phone!, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Duplicate entries that differ only in letter case count as one name, so they
                    // still map.
                    var names = g.Select(c => c.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    return names.Count == 1 ? names[0] : null; // ambiguous drops to unmapped
                },
                StringComparer.Ordinal);

        // The whole map is built outside the lock and swapped in one assignment, so Resolve sees
        // either the old or the new directory, never a partial one.
        lock (Gate) _names = map;
    }

    public static string? Resolve(string phone)
    {
        var normalized = Normalize(phone);
        if (normalized == null) return null;

        lock (Gate)
        {
            return _names.TryGetValue(normalized, out var name) ? name : null;
        }
    }

    public static bool LooksLikePhone(string? value) => Normalize(value) != null;

    /// <summary>Digits only, or null when too short or too long to be a real number.</summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var digits = Regex.Replace(value, "[^0-9]", "");
        // An international "00" prefix is dropped, so 0027... and +27... normalize to the same
        // digits.
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        // Local SA 0xxxxxxxxx (10 digits) → 27 + 9. Shorter numbers are not phones.
        if (digits.StartsWith("0", StringComparison.Ordinal) && digits.Length == 10) digits = "27" + digits[1..];
        var length = digits.Length;
        // A result outside 10 to 15 digits is rejected, so Resolve and LooksLikePhone treat it as
        // not a phone.
        return length is >= 10 and <= 15 ? digits : null;
    }
}
