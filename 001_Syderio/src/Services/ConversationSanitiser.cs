using System.Linq;
using System.Text.RegularExpressions;

namespace Syderio.Services;

/// <summary>
/// Cleans conversation messages before they are used as context: links, e-mail addresses and long
/// digit runs are replaced with placeholders, and message and total lengths are capped.
/// </summary>
public static class ConversationSanitiser
{
    private static readonly Regex LinkPattern = new(
        @"\b(?:https?://|ftp://|www\.)\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex EmailPattern = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    private static readonly Regex LongDigitRunPattern = new(
        @"\d{6,}", RegexOptions.Compiled);

    private static readonly Regex WhitespacePattern = new(
        @"\s+", RegexOptions.Compiled);

    /// <summary>Per-message character cap after neutralisation.</summary>
    public const int MaxMessageChars = 400;

    /// <summary>Message-count cap (most recent kept); a final total-chars guard may drop oldest lines further.</summary>
    public const int MaxMessages = 12;

    /// <summary>Total formatted-block character cap, applied in <see cref="CleanAll"/> by dropping its oldest lines.</summary>
    public const int MaxTotalMessageChars = 3600;

    /// <summary>
    /// Neutralises and cleans one message: replaces URLs, emails and long digit runs with bracketed
    /// placeholders, turns the generic list separator '|' into '/'
    /// so it can't forge a record boundary, collapses whitespace and caps the length.
    /// </summary>
    public static string Clean(string? raw)
    {
        string s = raw ?? "";
        if (s.Length == 0) return "";
        // Links are replaced before e-mails so an address inside a URL becomes part of "[link]"
        // rather than leaving a stray "[email]" inside it.
        s = LinkPattern.Replace(s, "[link]");
        s = EmailPattern.Replace(s, "[email]");
        // Digit runs go last, so digits already swallowed by "[link]" or "[email]" are not
        // counted; a run of five digits such as 12345 stays as it is.
        s = LongDigitRunPattern.Replace(s, "[number]");
        s = s.Replace('|', '/');
        s = WhitespacePattern.Replace(s, " ").Trim();
        // The cap applies after placeholders are inserted, so a 400-char result can hold shorter
        // placeholders in place of longer text.
        if (s.Length > MaxMessageChars) s = s[..MaxMessageChars].TrimEnd();
        return s;
    }

    /// <summary>
    /// Like <see cref="Clean"/> but the character cap is a parameter and line structure is
    /// preserved: runs of spaces and tabs within a line are collapsed, each line is trimmed,
    /// blank lines are dropped and the result is capped overall.
    /// </summary>
    public static string CleanLong(string? raw, int maxChars)
    {
        string s = raw ?? "";
        if (s.Length == 0) return "";

        s = LinkPattern.Replace(s, "[link]");
        s = EmailPattern.Replace(s, "[email]");
        s = LongDigitRunPattern.Replace(s, "[number]");
        // Carriage returns are removed first so CRLF input splits into the same lines as LF input.
        s = string.Join("\n", s.Replace("\r", "").Split('\n').Select(line =>
            Regex.Replace(line, @"[ \t]+", " ").Trim())
            .Where(line => line.Length > 0));
        if (s.Length > maxChars) s = s[..maxChars].TrimEnd();
        return s;
    }

    /// <summary>
    /// Cleans a list of raw messages (oldest-first), dropping <c>.Length &lt; 2</c> and
    /// case-insensitive duplicates, keeping only the most recent <see cref="MaxMessages"/>, then
    /// dropping OLDEST lines (whole lines) until the total is under <see cref="MaxTotalMessageChars"/>.
    /// </summary>
    public static IReadOnlyList<string> CleanAll(IEnumerable<string>? messages)
    {
        if (messages == null) return Array.Empty<string>();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        foreach (string raw in messages)
        {
            string c = Clean(raw);
            // Duplicates are judged on the cleaned text, so two messages differing only in a link
            // or a number collapse into one; the first occurrence wins.
            if (c.Length >= 2 && seen.Add(c)) lines.Add(c);
        }

        // Count cap runs before the character cap, so at most 12 lines are ever summed.
        if (lines.Count > MaxMessages) lines = lines.Skip(lines.Count - MaxMessages).ToList();

        int total = lines.Sum(m => m.Length);
        int drop = 0;
        // Whole lines are dropped from the oldest end; with 12 lines of 400 chars (4800) the first
        // three go, leaving 3600, which is no longer over the cap.
        while (drop < lines.Count && total > MaxTotalMessageChars)
        {
            total -= lines[drop].Length;
            drop++;
        }

        return drop == 0 ? lines : lines.Skip(drop).ToList();
    }
}
