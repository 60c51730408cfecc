using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Parsing and comparing the dotted versions Syderio ships.
/// </summary>
/// <remarks>
/// Only the leading two to four numeric parts are read, so a plus-version or a 5-part one is
/// still readable as long as what follows the leading part is not a letter or digit.
/// Comparison is by <see cref="Version"/>.
/// </remarks>
public static class FloSyncAppVersion
{
    /// <summary>
    /// Anchored only at the start: "1.3.18+abc" matches "1.3.18", and a single number such as "7"
    /// never matches because at least one dot is required.
    /// </summary>
    private static readonly Regex Leading = new(@"^\d{1,9}(\.\d{1,9}){1,3}", RegexOptions.CultureInvariant);

    /// <summary>"1.3.18". Null when there is nothing sensible to report.</summary>
    public static string? Normalize(string? version)
    {
        if (!TryParse(version, out var parsed))
        {
            return null;
        }

        // Three parts, and the fourth only when it is set.
        return parsed.Revision > 0
            ? parsed.Major + "." + parsed.Minor + "." + parsed.Build + "." + parsed.Revision
            : parsed.Major + "." + parsed.Minor + "." + parsed.Build;
    }

    public static bool TryParse(string? version, out Version parsed)
    {
        parsed = new Version(0, 0, 0, 0);
        var value = (version ?? "").Trim();
        // Empty input and anything longer than 64 characters are refused before the regex runs.
        if (value.Length is 0 or > 64)
        {
            return false;
        }

        var match = Leading.Match(value);
        if (!match.Success)
        {
            return false;
        }

        // "1.3.5abc" is diagnostic, not a version — reading only the leading part would invent.
        if (match.Length < value.Length && char.IsLetterOrDigit(value[match.Length]))
        {
            return false;
        }

        // Each part is at most nine digits, yet a value above int.MaxValue, such as "9999999999"
        // trimmed to nine digits, still fits; this call only fails if a part overflows Int32.
        if (!Version.TryParse(match.Value, out var numeric))
        {
            return false;
        }

        parsed = new Version(numeric.Major, numeric.Minor, Math.Max(numeric.Build, 0), Math.Max(numeric.Revision, 0));
        return parsed > new Version(0, 0, 0, 0);
    }

    /// <summary>-1/0/+1, or null when either side is not a version — honesty over guessing.</summary>
    public static int? Compare(string? a, string? b)
        => TryParse(a, out var left) && TryParse(b, out var right) ? left.CompareTo(right) : null;
}
