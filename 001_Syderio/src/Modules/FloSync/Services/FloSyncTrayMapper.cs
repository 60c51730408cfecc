/*
 * Maps a snapshot plus the started and installed flags to a tray state and tooltip, checked in a
 * fixed order: not installed, no snapshot, error or late disk warning, not started, syncing, no
 * other PC connected, uploading, then synced. The overload taking a pause lays a paused state over
 * that result unless FloSync is not installed or in error. Tooltips that may run long go through
 * Clip to stay within MaxTooltip characters.
 */
using System.Globalization;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Turns a FloSync snapshot into the tray icon's state and tooltip.
/// </summary>
/// <remarks>
/// Tooltips longer than MaxTooltip are shortened and, if still too long, cut.
/// </remarks>
public static class FloSyncTrayMapper
{
    public const int MaxTooltip = 127;

    public const string PausedIconName = "paused-bolt";

    /// <summary>The tray icon for a state.</summary>
    public static string IconFile(FloSyncTrayState s) =>
        s == FloSyncTrayState.Synced ? "badge-synced-32.png" :
        s == FloSyncTrayState.Syncing ? "badge-syncing-32.png" :
        s == FloSyncTrayState.Error ? "badge-error-32.png" :
        s == FloSyncTrayState.Paused ? PausedIconName :
        "badge-offline-32.png";

    /// <summary>
    /// Below a gigabyte, integer division truncates: 1536 gives "1 KB" and 5,500,000 gives "5 MB".
    /// From 1073741824 up, one decimal with invariant culture, so 1610612736 gives "1.5 GB"
    /// whatever the locale.
    /// </summary>
    public static string Bytes(long b)
    {
        return
            // Gigabytes at one decimal.
            b < 1024 ? b + " B" :
            b < 1024L * 1024 ? (b / 1024) + " KB" :
            b < 1073741824L ? (b / 1024 / 1024) + " MB" :
            (b / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>
    /// A long text is first passed to FloSyncTransferAmounts.Short, and only cut to MaxTooltip
    /// characters if it is still too long.
    /// </summary>
    public static string Clip(string s) => s.Length <= MaxTooltip
        ? s
        : ((Func<string>)(() => { var counted = FloSyncTransferAmounts.Short(s); return counted.Length > MaxTooltip ? counted.Substring(0, MaxTooltip) : counted; }))();

    public static FloSyncTrayInfo Map(FloSyncSnapshot s, bool started, bool installed, FloSyncPause pause,
        DateTime? nowUtc = null)
    {
        var info = Map(s, started, installed);
        // Otherwise the pause replaces any state, offline and syncing included.
        if (pause is null || !installed || info.State == FloSyncTrayState.Error) return info;
        // Taken over "Up to date", which reads as if there is nothing to do.
        return new FloSyncTrayInfo(FloSyncTrayState.Paused, Clip(FloSyncPauseText.TrayTooltip(pause.UntilUtc, nowUtc)));
    }

    public static FloSyncTrayInfo Map(FloSyncSnapshot s, bool started, bool installed)
    {
        if (!installed) return new FloSyncTrayInfo(FloSyncTrayState.Offline, "FloSync: not installed on this PC");
        if (s is null) return new FloSyncTrayInfo(FloSyncTrayState.Offline, "FloSync: starting");
        var status = s.FolderStatus ?? "";
        // An error shows the disk warning as its tooltip when there is one.
        if (!string.IsNullOrEmpty(s.Problem) || status.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            return new FloSyncTrayInfo(FloSyncTrayState.Error, !string.IsNullOrEmpty(s.DiskWarning) ? Clip(s.DiskWarning) : "FloSync: problem, open Syderio");
        // A warning flagged early does not turn the icon to error and falls through to the checks
        // below.
        if (!string.IsNullOrEmpty(s.DiskWarning) && !s.DiskWarningEarly)
            return new FloSyncTrayInfo(FloSyncTrayState.Error, Clip(s.DiskWarning));
        // Not started is tested after the error checks, so errors show even before start.
        if (!started) return new FloSyncTrayInfo(FloSyncTrayState.Offline, "FloSync: starting");
        var busy = status.StartsWith("Syncing", StringComparison.OrdinalIgnoreCase) ||
                   status.StartsWith("Scanning", StringComparison.OrdinalIgnoreCase);
        // What THIS PC receives, and nothing else.
        var down = FloSyncTransferAmounts.ThisPcDownload(s.Folders);
        // The tooltip prefers the download text, then the needed byte count, then a bare
        // "syncing".
        if (s.NeedBytes > 0 || busy)
            return new FloSyncTrayInfo(FloSyncTrayState.Syncing,
                    Clip(down is not null ? "FloSync: " + Lower(down)
                    : s.NeedBytes > 0 ? "FloSync: syncing " + Bytes(s.NeedBytes) : "FloSync: syncing"));
        // With no other connected device the icon goes offline, even when nothing is left to sync.
        if (!s.Devices.Any(d => !d.IsThisPc && d.Connected)) return new FloSyncTrayInfo(FloSyncTrayState.Offline, "FloSync: no other PC connected");
        var up = FloSyncTransferAmounts.ThisPcUploadRate(s);
        if (FloSyncLinks.IsActive(up))
            return new FloSyncTrayInfo(FloSyncTrayState.Syncing, Clip("FloSync: " + Lower("Uploading") + " " + FloSyncText.Speed(up)));
        return new FloSyncTrayInfo(FloSyncTrayState.Synced, "FloSync: up to date");
    }

    /// <summary>
    /// Only the first character is lowered: "Uploading" becomes "uploading".
    /// </summary>
    static string Lower(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);
}
