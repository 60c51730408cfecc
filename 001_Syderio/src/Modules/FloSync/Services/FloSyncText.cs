/*
 * Turns byte-per-second rates and UTC times into short invariant-culture status strings.
 */
namespace Syderio.Modules.FloSync.Services;

/// <summary>Plain-English status wording.</summary>
public static class FloSyncText
{
    public static string Speed(double bps)
    {
        // Any rate under 1024, including negative ones, reads as zero.
        if (bps < 1024) return "0 KB/s";
        if (bps < 1024 * 1024) return (bps / 1024).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB/s";

        // With one decimal place, 1572864 becomes "1.5 MB/s".
        return (bps / 1024 / 1024).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/s";
    }

    public static string When(DateTime utc) => utc.ToLocalTime().ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
