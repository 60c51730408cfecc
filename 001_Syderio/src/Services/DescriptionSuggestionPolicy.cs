/*
 * Suggests the trimmed last description, or returns null when it is blank or already equals the
 * trimmed current text.
 */
namespace Syderio.Services;

public static class DescriptionSuggestionPolicy
{
    public static string? Offer(string? currentText, string? lastDescription)
    {
        var last = (lastDescription ?? "").Trim();
        if (last.Length == 0) return null;
        if (string.Equals((currentText ?? "").Trim(), last, System.StringComparison.Ordinal)) return null;
        return last;
    }
}
