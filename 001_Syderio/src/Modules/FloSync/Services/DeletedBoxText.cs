using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The words the shared Deleted folder uses, once, so every surface says the
/// same thing about the same set.
/// </summary>
public static class DeletedBoxText
{
    /// <summary>What the rule is called everywhere it is named.</summary>
    public const string BoxName = "the server's FloDrive Deleted Items";

    public static string Warning(string name, int keepDays)
        => $"This permanently deletes ‘{name}’ from every computer, the server and the cloud copies. The only way back is {BoxName} for {(keepDays > 0 ? keepDays : 90)} days (and the cloud's own bin).";

    public static string Deleted(string name, int keepDays)
        => $"“{name}” is being deleted from every computer, the server and the cloud copies. The server keeps it in its FloDrive Deleted Items for {(keepDays > 0 ? keepDays : 90)} days.";

    public const string PlaceholdersOnlySmall = "The server keeps only placeholders of this folder, so FloDrive Deleted Items gets only what the server had opened. The rest is only in the cloud's own bin.";

    public static string Size(long bytes)
    {
        if (bytes <= 0) return "0 bytes";
        string[] units = { "bytes", "KB", "MB", "GB", "TB" };
        double n = bytes;
        int u = 0;
        while (n >= 1024 && u < units.Length - 1) { n /= 1024; u++; }
        // Below 1024 the exact byte count is shown; above it one decimal is kept under 100 and
        // none from 100 up, e.g. 1536 gives "1.5 KB" and 150000 gives "146 KB". TB is the largest
        // unit, so larger sizes show as many TB.
        return u == 0 ? bytes + " bytes" : n.ToString(n >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[u];
    }

    /// <summary>How long until the service deletes it for good, from now.</summary>
    public static string DaysLeft(DateTime purgeAfterUtc, DateTime nowUtc)
    {
        double days = (purgeAfterUtc - nowUtc).TotalDays;
        // Anything under a full day, including a purge date already past, reads as "within the
        // day" rather than zero or a negative count.
        if (days < 1) return "Deleted for good within the day";
        // Days are floored, so 2.9 days left shows as "2 days left".
        int d = (int)Math.Floor(days);
        return d == 1 ? "1 day left" : d + " days left";
    }

    /// <summary>“Deleted {when} by {who}”, or “by someone” when nobody is recorded.</summary>
    public static string DeletedLine(DeletedBoxListedEntry e, DateTime nowUtc)
        => "Deleted " + FloSyncHistory.When(e.DeletedUtc, nowUtc) + " by " + (e.DeletedBy.Length > 0 ? e.DeletedBy : "someone");

    /// <summary>
    /// Why a restore cannot be asked for right now, or null when it can.
    /// </summary>
    public static string? RestoreRefusal(DeletedBoxListedEntry e, bool waiting)
    {
        // The order matters: a takeover entry gets its own refusal even while it is restoring or
        // waiting, and an entry being restored outranks a request still waiting.
        if (e.Takeover) return DeletedBox.TakeoverRestoreText(e.Name);
        if (e.Restoring) return "Being restored now.";
        if (waiting) return "Restore asked. The server does it within a few minutes.";
        return null;
    }

    public static string RestoreAsked(string name)
        => "The server restores “" + name + "” within a few minutes. It comes back for the server only; tick the computers that should get it.";
}
