using System.Text.RegularExpressions;
using Syderio.Services;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One decision for the words inside Flo Sync. A Prilebex company keeps the
/// FloSync word; every other company gets FloDrive as the sync word.
/// </summary>
public sealed record FloSyncTrayBranding(string SyncName, string AppName, bool ShareMainIcon)
{
    static readonly Regex SyncWord = new(@"\bFloSync\b", RegexOptions.CultureInvariant);
    static readonly Regex AppWord = new(@"\bSyderio\b", RegexOptions.CultureInvariant);

    public static readonly FloSyncTrayBranding Prilebex = new("FloSync", "Syderio", false);

    public static FloSyncTrayBranding For(ProductFace face, bool? prilebexCompany, bool cloudCompany)
        => face switch
        {
            _ when prilebexCompany ?? (!cloudCompany && face != ProductFace.FloDrive) =>
                Prilebex with { AppName = ProductPlanPolicy.ProductName(face) },
            ProductFace.FloDrive => new("FloDrive", ProductPlanPolicy.ProductName(face), true),
            _ => new FloSyncTrayBranding("FloDrive", ProductPlanPolicy.ProductName(face), false),
        };

    /// <summary>
    /// Swaps the sync word and the product word in the text for this branding.
    /// </summary>
    public string Apply(string text)
    {
        // Empty and null both give "", as null becomes an empty string.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Whole words only, case-sensitive, so "FloSyncer" or "flosync" are left as they are.
        var s = SyncName == "FloSync" ? text : SyncWord.Replace(text, SyncName);
        return AppName == "Syderio" ? s : AppWord.Replace(s, AppName);
    }
}
