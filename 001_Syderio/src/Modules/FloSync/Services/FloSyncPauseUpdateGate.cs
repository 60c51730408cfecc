using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

// The fleet-update and pause interlock, agent side: a pause holds the fleet update.
public static class FloSyncPauseUpdateGate
{
    // The pause live on disk, null when none. The file, read through FloSyncPauseRules.
    public static DateTime? PausedUntil(string? path = null, DateTime? nowUtc = null)
    {
        try
        {
            var file = path ?? FloSyncPauseStore.DefaultPath;
            // With no pause file there is no pause, so the update is free to go on.
            if (!File.Exists(file)) return null;
            return FloSyncPauseRules.Effective(FloSyncPauseStore.Read(file), nowUtc ?? DateTime.UtcNow)?.UntilUtc;
        }
        catch
        {
            // A pause the file did not clearly carry is no pause, and the update goes on.
            return null;
        }
    }

    // The log line written when the update waits rather than install.
    public static string LogLine(DateTime untilUtc) =>
        "Syncing is paused on this PC until " + untilUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) +
        " UTC, so the update waits (nothing is downloaded).";

    // Pause outranks update: a pause holds any desktop version newer than what is running.
    // An unknown comparison does not hold the update.
    public static bool UpdateWaits(FloSyncPause? pause, string runningVersion, FloSyncLatestVersions? latest)
    {
        // Only whether a pause exists is checked here; its end time is not compared with now.
        if (pause is null) return false;
        var desk = latest?.Desktop;
        // With no known desktop release there is nothing to hold.
        if (desk is null) return false;
        var c = FloSyncAppVersion.Compare(runningVersion, desk.Version);
        // A null comparison, an unparsed version, lets the update go on; only a strictly newer
        // desktop version waits.
        return c is not null && c < 0;
    }
}
