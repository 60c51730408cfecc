using System.Linq;

namespace Syderio.Services;

/// <summary>
/// What the pasted proof actually is, so the page can choose the correct
/// Supabase call instead of trying them all.
/// </summary>
public enum ResetProofKind
{
    /// <summary>Bare 6-10 digit code from the reset e-mail.</summary>
    Code,
    /// <summary>A full recovery link carrying access_token + refresh_token.</summary>
    Session,
    /// <summary>A token_hash or recovery token, verified as a recovery.</summary>
    TokenHash,
}

/// <summary>
/// Proof pasted when resetting a password: either the bare numeric code or
/// the values taken from a recovery link.
/// </summary>
public readonly record struct ResetProof(
    ResetProofKind Kind,
    string Value,
    string? Refresh = null)
{
    public bool IsCode => Kind == ResetProofKind.Code;
}

/// <summary>
/// Parses either a reset code or a recovery link. It never sends anything to
/// Supabase itself and never logs the token.
/// </summary>
public static class PasswordResetProof
{
    /// <summary>
    /// Null when the input is not recognisable proof at all, so the UI can
    /// say so instead of sending junk to Supabase and getting a confusing
    /// error back.
    /// </summary>
    public static ResetProof? Read(string? pasted)
    {
        string text = (pasted ?? "").Trim();
        if (text.Length == 0) return null;

        // Collapse the whitespace email clients insert when they line-wrap a
        // long URL. Done before anything else so a wrapped link still parses.
        string compact = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

        // 6-10 digits is a Supabase email OTP.
        if (compact.Length is >= 6 and <= 10 && compact.All(char.IsDigit))
            return new ResetProof(ResetProofKind.Code, compact);

        // Link protection may have wrapped the real target, so one pass of
        // decoding can still leave the parameters encoded. Unescape again
        // until it settles.
        string working = compact;
        // At most three decoding passes; the loop also stops early once unescaping no longer
        // changes the text.
        for (int pass = 0; pass < 3; pass++)
        {
            var found = ReadParameters(working);
            if (found is not null) return found;
            string next = Uri.UnescapeDataString(working);
            if (next == working) break;
            working = next;
        }
        return null;
    }

    private static ResetProof? ReadParameters(string text)
    {
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        // Query (?) and fragment (#) parameters are read alike, since recovery links may carry
        // tokens in either.
        foreach (string part in text.Split(['?', '&', '#']))
        {
            int at = part.IndexOf('=');
            if (at <= 0) continue;
            string key = part[..at];
            // The first occurrence of a key wins; later duplicates are ignored.
            if (!seen.ContainsKey(key)) seen[key] = part[(at + 1)..];
        }

        // A link meant for sign-up or e-mail change proves nothing here.
        if (seen.TryGetValue("type", out var type)
            && !string.Equals(type, "recovery", StringComparison.OrdinalIgnoreCase))
            return null;

        // A session needs both tokens non-empty and an explicit type of recovery; tokens without a
        // type are not accepted as a session.
        if (seen.TryGetValue("access_token", out var access)
            && seen.TryGetValue("refresh_token", out var refresh)
            && access.Length > 0 && refresh.Length > 0
            && type is not null)
            return new ResetProof(ResetProofKind.Session, access, refresh);

        // A token_hash is accepted even when no type is present.
        if (seen.TryGetValue("token_hash", out var hash) && hash.Length > 0)
            return new ResetProof(ResetProofKind.TokenHash, hash);

        // A bare token needs an explicit recovery type, because without one nothing shows what it
        // was issued for.
        if (type is not null && seen.TryGetValue("token", out var token) && token.Length > 0)
            return new ResetProof(ResetProofKind.TokenHash, token);

        return null;
    }
}
