namespace Syderio.Services;

/// <summary>
/// Identifies the suggestion rules that are keyed on a person rather than a
/// project, and so cannot match a new correspondent.
///
/// Pure and side-effect free so callers and tests share one answer.
/// </summary>
public static class PersonKeyedSignalPolicy
{
    /// <summary>
    /// Reason recorded beside a person-keyed rule when it is retired.
    /// </summary>
    public const string RetireReason = "Person-keyed rule retired 2026-09-04";

    /// <summary>
    /// True when a stored rule is keyed on a person and so cannot match a new
    /// correspondent.
    ///
    /// Every WhatsApp rule is treated as person-keyed. An Outlook rule is
    /// person-keyed when its signal starts with "from:" or contains "|from:".
    ///
    /// A Teams rule (tag "Teams", "ms-teams" or "msteams") is not person-keyed
    /// when the optional known-project predicate recognises the signal;
    /// otherwise it is classified by the shape of the signal alone.
    /// </summary>
    public static bool IsPersonKeyed(
        string tag,
        string signal,
        Func<string, bool>? isKnownProject = null)
    {
        // Null and surrounding whitespace both collapse to empty, so a blank tag or blank signal
        // is never person-keyed.
        var safeTag = (tag ?? "").Trim();
        var safeSignal = (signal ?? "").Trim();
        if (safeTag.Length == 0 || safeSignal.Length == 0)
        {
            return false;
        }

        // Tag matching ignores case: "whatsapp" takes this branch whatever the signal holds.
        if (safeTag.Equals("WhatsApp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (safeTag.Equals("Outlook", StringComparison.OrdinalIgnoreCase))
        {
            if (safeSignal.StartsWith("from:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Catches a sender clause placed after other clauses, e.g. "subject:x|from:y"; "from:"
            // elsewhere without the leading pipe does not count.
            return safeSignal.Contains("|from:", StringComparison.OrdinalIgnoreCase);
        }

        if (safeTag.Equals("Teams", StringComparison.OrdinalIgnoreCase)
            || safeTag.Equals("ms-teams", StringComparison.OrdinalIgnoreCase)
            || safeTag.Equals("msteams", StringComparison.OrdinalIgnoreCase))
        {
            // The project lookup runs before the shape test, so a known project whose name looks
            // like a person, e.g. "Blue Harbour", stays project-keyed.
            if (isKnownProject is not null && isKnownProject(safeSignal))
            {
                return false;
            }

            return LooksLikePersonName(safeSignal);
        }

        // Any tag not listed above is never person-keyed.
        return false;
    }

    /// <summary>
    /// Shape test for a Teams signal that no known project explains.
    ///
    /// Deliberately narrow: at most 40 characters, no digits, and exactly two or
    /// three words, each starting with an upper-case letter and made only of
    /// letters, apostrophes, hyphens and dots.
    /// </summary>
    public static bool LooksLikePersonName(string? value)
    {
        var safeValue = (value ?? "").Trim();
        if (safeValue.Length == 0 || safeValue.Length > 40)
        {
            return false;
        }

        if (safeValue.Any(char.IsDigit))
        {
            return false;
        }

        // Only the space character separates words; a tab stays inside a token and then fails the
        // letter test.
        var tokens = safeValue.Split(
            new[] { ' ' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length is < 2 or > 3)
        {
            return false;
        }

        foreach (var token in tokens)
        {
            if (token.Length == 0)
            {
                return false;
            }

            // "Anna Berg" passes; "anna berg" fails here, and a single word "Anna" already failed
            // the word count.
            if (!char.IsUpper(token[0]))
            {
                return false;
            }

            foreach (var character in token)
            {
                // IsLetter accepts non-ASCII letters, so "Zoë O'Neill" passes.
                if (!char.IsLetter(character)
                    && character != '\''
                    && character != '-'
                    && character != '.')
                {
                    return false;
                }
            }
        }

        return true;
    }
}
