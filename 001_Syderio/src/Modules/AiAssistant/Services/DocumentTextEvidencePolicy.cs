/*
 * Holds the limits, prefixes and helpers shared by the locator and the reader. These are the
 * supported-extension check, unwrapping a stored active-work capture and building a single-line
 * evidence string.
 */
namespace Syderio.Modules.AiAssistant.Services;

public static class DocumentTextEvidencePolicy
{
    public const int MaxEvidenceChars = 6000;
    public const long MaxFileBytes = 20 * 1024 * 1024;
    public const int ExtractionTimeoutMs = 2000;
    public const string EvidencePrefix = "document=";
    public const string ActiveWorkPrefix = "[ACTIVE WORK CAPTURE] ";

    /// <summary>
    /// Extensions match regardless of case, so ".PDF" counts as supported.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".docx", ".xlsx", ".txt", ".md"
    };

    /// <summary>
    /// Strips an optional evidence prefix and then requires the active-work prefix. For example,
    /// "document=[ACTIVE WORK CAPTURE] notes" gives "notes", while text without the active-work
    /// prefix gives null.
    /// </summary>
    public static string ExtractActiveWorkText(string storedText)
    {
        var text = (storedText ?? "").Trim();
        if (text.StartsWith(EvidencePrefix, StringComparison.Ordinal))
            text = text.Substring(EvidencePrefix.Length).Trim();
        if (!text.StartsWith(ActiveWorkPrefix, StringComparison.Ordinal))
            return null;

        var work = text.Substring(ActiveWorkPrefix.Length).Trim();
        return work.Length != 0 ? work : null;
    }

    public static bool IsSupportedDocument(string pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName))
            return false;

        string ext;
        // Any exception from extension parsing counts as unsupported rather than propagating.
        try { ext = Path.GetExtension(pathOrName.Trim()); }
        catch { return false; }

        return !string.IsNullOrEmpty(ext) && SupportedExtensions.Contains(ext);
    }

    public static string BuildEvidenceLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        // A null separator splits on whitespace, so newlines, tabs and runs of spaces collapse to
        // single spaces.
        var normalized = string.Join(
            ' ',
            text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        normalized = normalized.Replace('|', '/').Trim();
        if (normalized.Length == 0)
            return "";
        // The 6000-character cap applies after normalization, and the prefix is added after it, so
        // the result can reach 6009 characters.
        if (normalized.Length > MaxEvidenceChars)
            normalized = normalized.Substring(0, MaxEvidenceChars).TrimEnd();
        return EvidencePrefix + normalized;
    }
}
