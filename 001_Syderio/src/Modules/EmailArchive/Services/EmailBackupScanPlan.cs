using System.Globalization;

namespace Syderio.Modules.EmailArchive.Services;

// Decides how much of an Outlook folder is worth reading on a normal run.
//
// An item that has not been received or changed since the last run that finished
// cleanly cannot have anything new about it, so it is not opened at all. Outlook's
// restrict filter on "[LastModificationTime]" does the same cut inside Outlook.
//
// Only a run that finished with no errors is remembered as the cut-off, so a run that
// failed part-way through does not move it. The cut-off gives up a day, so anything
// changed after the day before the last clean run is opened again; a one-day overlap
// costs very little.
//
// Once a week, or when no cut-off is known, one run reads every email again instead.
//
// Sent replies are looked for over a two-week window.
internal sealed record EmailBackupScanPlan(bool FullScan, DateTime? ChangedSince)
{
    public static readonly TimeSpan Margin = TimeSpan.FromDays(1);
    public static readonly TimeSpan FullScanInterval = TimeSpan.FromDays(7);
    public static readonly TimeSpan SentWindow = TimeSpan.FromDays(14);

    public static EmailBackupScanPlan Create(DateTime? lastCleanRun, DateTime? lastFullScan, DateTime now,
        bool ignoreCutoff)
    {
        // Any missing stamp forces a full scan, as does a full scan that is seven or more days
        // old.
        if (ignoreCutoff || lastCleanRun == null || lastFullScan == null ||
            now - lastFullScan.Value >= FullScanInterval)
            return new EmailBackupScanPlan(FullScan: true, ChangedSince: null);
        // A last clean run at noon on the 10th gives a cut-off of noon on the 9th.
        return new EmailBackupScanPlan(FullScan: false, ChangedSince: lastCleanRun.Value - Margin);
    }

    // A catch-up run forces the window back to at least the given span
    // before now, even when the normal cut-off is more recent.
    public EmailBackupScanPlan WithMinimumWindow(DateTime now, TimeSpan window)
    {
        if (FullScan || ChangedSince == null) return this;
        var floor = now - window;
        // Only widens the window: a cut-off already older than the floor is kept as it is.
        return ChangedSince.Value <= floor ? this : this with { ChangedSince = floor };
    }

    public bool ShouldConsider(DateTime itemDate, DateTime? lastModified)
    {
        if (FullScan || ChangedSince == null) return true;
        if (itemDate >= ChangedSince.Value) return true;
        // An old item with no modification time is read anyway, since there is no way to prove it
        // unchanged.
        return lastModified == null || lastModified.Value >= ChangedSince.Value;
    }

    public string RestrictFilter(CultureInfo culture)
        => "[LastModificationTime] >= '" + ChangedSince!.Value.ToString("g", culture) + "'";

    public static DateTime? ParseStamp(string? raw)
        => DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ||
           DateTime.TryParse(raw, out parsed)
                ? parsed
                : null;
}
