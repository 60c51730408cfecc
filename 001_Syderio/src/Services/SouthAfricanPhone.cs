using System.Text.RegularExpressions;

namespace Syderio.Services;

/// <summary>
/// Normalizes South African mobile sign-ins to the canonical <c>+27XXXXXXXXX</c> shape.
/// </summary>
public static class SouthAfricanPhone
{
    /// <summary>
    /// Rejects letters and other symbols up front so that text like "0821abc4567" fails rather than
    /// having its digits pulled out.
    /// </summary>
    private static readonly Regex Allowed = new(@"^[+0-9\s()\-]+$", RegexOptions.CultureInvariant);
    private static readonly Regex Separators = new(@"[\s()\-]", RegexOptions.CultureInvariant);
    private static readonly Regex NineDigits = new(@"^[0-9]{9}$", RegexOptions.CultureInvariant);

    /// <summary>User-facing text for invalid input.</summary>
    public const string InvalidMessage = "Enter a valid South African phone number or email address.";

    /// <summary>Returns the E.164 form (<c>+27XXXXXXXXX</c>) for input made of digits, <c>+</c>, spaces,
    /// hyphens and parentheses with a <c>+27</c>, <c>27</c> or <c>0</c> prefix followed by nine digits not
    /// starting with <c>0</c>. Throws <see cref="FormatException"/> with <see cref="InvalidMessage"/> for
    /// anything else.</summary>
    public static string Normalize(string? input)
    {
        string raw = (input ?? "").Trim();
        if (raw.Length == 0 || !Allowed.IsMatch(raw)) throw new FormatException(InvalidMessage);

        // Example: "+27 (82) 123-4567" compacts to "+27821234567".
        string compact = Separators.Replace(raw, "");
        // "+27" is tested before "27" so the plus is stripped too; input with no recognised prefix
        // yields an empty rest, which then fails the nine-digit check.
        string rest = compact.StartsWith("+27", StringComparison.Ordinal) ? compact[3..]
            : compact.StartsWith("27", StringComparison.Ordinal) ? compact[2..]
            : compact.StartsWith('0') ? compact[1..]
            : "";
        // Rejects a leading zero so "0270821234567"-style doubled prefixes and "+270..." never
        // give a twelve-digit or zero-led result; "0821234567" gives "+27821234567".
        if (!NineDigits.IsMatch(rest) || rest.StartsWith('0')) throw new FormatException(InvalidMessage);
        return "+27" + rest;
    }

    /// <summary><see cref="Normalize"/> without throwing: false and an empty
    /// <paramref name="e164"/> for invalid input.</summary>
    public static bool TryNormalize(string? input, out string e164)
    {
        // Only FormatException is caught; anything else from Normalize would still propagate.
        try { e164 = Normalize(input); return true; }
        catch (FormatException) { e164 = ""; return false; }
    }

    /// <summary>Reads a sign-in name: input containing <c>@</c> is taken as an email as typed (trimmed);
    /// anything else normalizes as a phone number, or fails with <paramref name="problem"/> set to
    /// <see cref="InvalidMessage"/>.</summary>
    public static bool TryReadSignInName(string? input, out SignInName name, out string? problem)
    {
        string raw = (input ?? "").Trim();
        // Any "@" routes to email with no further validation, so "a@" is accepted as typed.
        if (raw.Contains('@'))
        {
            name = new SignInName(raw, false);
            problem = null;
            return true;
        }
        if (TryNormalize(raw, out string e164))
        {
            name = new SignInName(e164, true);
            problem = null;
            return true;
        }
        // The empty name is returned alongside false so callers always get a definite out value.
        name = new SignInName("", false);
        problem = InvalidMessage;
        return false;
    }
}
