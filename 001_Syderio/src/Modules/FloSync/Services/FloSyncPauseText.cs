using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

// The local time every pause is worded in: always clock plus local hour, never a relative label, so it reads the same now as later.
public static class FloSyncPauseText
{
    // Clock plus local hour, day named: "12:49" / "tomorrow 12:49" / "Tue 09:00" two or more days out.
    public static string Until(DateTime untilUtc, DateTime? nowUtc = null)
    {
        // Both instants are forced to UTC before conversion, so an Unspecified or Local kind is
        // reinterpreted rather than shifted twice.
        var u = DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc).ToLocalTime();
        var now = DateTime.SpecifyKind(nowUtc ?? DateTime.UtcNow, DateTimeKind.Utc).ToLocalTime();
        var time = u.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Days are counted between local calendar dates, not elapsed hours: 23:50 to 00:10 next
        // day counts as 1.
        var days = (u.Date - now.Date).Days;
        // A time already past, or later today, prints the bare clock with no day.
        if (days <= 0) return time;
        if (days == 1) return "tomorrow " + time;
        // Two or more days out only the weekday is shown, so a pause eight or more days away names
        // a weekday that repeats.
        return u.ToString("ddd", CultureInfo.InvariantCulture) + " " + time;
    }

    // The lowercase form: "paused until 13:20" / "paused until tomorrow 09:00".
    public static string PausedUntil(DateTime untilUtc, DateTime? nowUtc = null) => "paused until " + Until(untilUtc, nowUtc);

    // The sentence shape: "Paused until 13:20" / "Paused until tomorrow 09:00".
    public static string BoxLine(DateTime untilUtc, DateTime? nowUtc = null) => "Paused until " + Until(untilUtc, nowUtc);
    public static string Tooltip(DateTime untilUtc, DateTime? nowUtc = null) =>
        "Syncing paused until " + Until(untilUtc, nowUtc) + ". Files download only when opened.";
    public static string Note(DateTime untilUtc, DateTime? nowUtc = null) =>
        "Paused until " + Until(untilUtc, nowUtc) +
        ". Files you open still download. Your changes stay on this PC until then. If this PC is lost before then, those changes are lost.";

    public static string Bar(DateTime untilUtc, FloSyncWaitingToSend waiting, DateTime? nowUtc = null) =>
        "Syncing paused until " + Until(untilUtc, nowUtc) +
        ". Files you open still download. Waiting to send: " + Waiting(waiting) + ".";

    // "nothing" / "1 file (4 KB)" / "12 files (160.0 MB)": the one-line count.
    public static string Waiting(FloSyncWaitingToSend w) =>
        w.Files <= 0 ? "nothing" : w.Files + (w.Files == 1 ? " file" : " files") + " (" + Size(w.Bytes) + ")";

    // Rounds up so anything non-empty never reads "0 KB".
    public static string Size(long bytes)
    {
        // Negative byte counts are clamped to zero and read "0 KB".
        double b = Math.Max(0, bytes);
        // Below 1 MiB the KB value is rounded up: 1 byte gives "1 KB", 1025 bytes give "2 KB".
        if (b < 1024.0 * 1024.0) return Math.Ceiling(b / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
        // From 1 MiB up, one decimal with normal rounding: 1,572,864 bytes give "1.5 MB".
        if (b < 1024.0 * 1024.0 * 1024.0) return (b / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return (b / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }

    // The tray line when an update is held rather than installed.
    public static string UpdateWaiting(DateTime untilUtc, DateTime? nowUtc = null) =>
        "Update waiting until " + Until(untilUtc, nowUtc) + ".";
    public static string TrayTooltip(DateTime untilUtc, DateTime? nowUtc = null) =>
        "FloSync: syncing paused until " + Until(untilUtc, nowUtc);

    // The choice list's word for a length, see FloSyncPauseRules.
    public static string Choice(FloSyncPauseLength length) => FloSyncPauseRules.TextOf(length);
}
