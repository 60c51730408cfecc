using System.Text.RegularExpressions;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Reads what Outlook shows from its window title.
/// </summary>
internal static class OutlookUiaReader
{
    private static readonly Regex BrowserSuffix = new(@"\s+-\s+(?:Google Chrome|Microsoft\W+Edge|Mozilla Firefox|Brave)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OutlookSuffix = new(@"\s+-\s+Outlook\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when the title, less a browser's own suffix, ends in " - Outlook".</summary>
    public static bool TitleEndsWithOutlook(string? title)
        => OutlookSuffix.IsMatch(BrowserSuffix.Replace(title ?? "", ""));
}
