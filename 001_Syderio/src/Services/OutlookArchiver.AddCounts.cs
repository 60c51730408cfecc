using System;
using Syderio.Modules.EmailArchive.Services;

namespace Syderio.Services;

public partial class OutlookArchiver : IDisposable
{
    /// <summary>
    /// Folds one folder's export counts into a handoff-wide result.
    /// Mapping notes:
    /// - AlreadyOnDisk counts BOTH pre-existing content addresses from a
    ///   previous run AND in-run cross-folder duplicates — both genuinely
    ///   "already archived" from this run's perspective. DuplicateInOutlook
    ///   (the same message in two mail folders) is NOT pre-existing data,
    ///   so it folds into Skipped instead: archived once, counted as a skip.
    /// - NotChecked is the path-cap pressure gauge — what the Outlook-closed
    ///   warning keys off — so it sums across folders.
    /// Step-state rule this must keep satisfying: any Saved > 0 → Completed,
    /// every folder Failed → Failed, and NotChecked/NonMail alone never
    /// demote a zero-save folder to Failed.
    /// </summary>
    private static void AddCounts(ArchiveResult result, EmailBackupCounts counts)
    {
        // Saved is a plain running sum, so any single folder with a save keeps the overall total
        // above zero.
        result.Saved += counts.Saved;
        result.AlreadyOnDisk += counts.AlreadyOnDisk;
        // Skipped takes AlreadyOnDisk as well as DuplicateInOutlook, so it already contains the
        // AlreadyOnDisk total; adding the two fields double-counts. For example, 3 on disk and 2
        // duplicates give AlreadyOnDisk 3 and Skipped 5.
        result.Skipped += counts.AlreadyOnDisk + counts.DuplicateInOutlook;
        result.NotChecked += counts.NotChecked;
        result.NonMailItems += counts.NonMail;
    }
}
