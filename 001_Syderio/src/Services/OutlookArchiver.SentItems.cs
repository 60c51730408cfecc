using System.IO;
using System.Runtime.InteropServices;
using Syderio.Helpers;
using Syderio.Modules.EmailArchive.Services;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// Collects emails from the local Outlook store (via COM Interop) and saves
/// them as .msg files into the project folders.
/// </summary>
public partial class OutlookArchiver : IDisposable
{
    /// <summary>
    /// Archives project mail from the Sent Items folder of each account a project is linked to.
    /// Each message is matched against the project folders through their saved hashes and the
    /// conversation index; a message that resolves to no project is left behind.
    /// </summary>
    private void ArchiveSentItemsByConversation(
        dynamic ns,
        List<Syderio.Models.FolderMapping> working,
        HashSet<string> explicitPaths,
        List<(string EntryId, string Store, DateTime Received)> conversationsSeen,
        ArchiveResult result,
        IProgress<string>? progress)
    {
        if (working.Count == 0) return;

        var started = DateTime.Now;

        // Feed the index first, so a reply that came back the same day is already there.
        var index = EmailConversationIndex.Load(_db);
        foreach (var c in conversationsSeen)
            index.Record(c.EntryId, c.Store, c.Received);
        // A failed save is only logged. The index already holds this run's conversations in
        // memory, so matching still uses them.
        try { index.Save(_db); } catch (Exception ex) { Logger.Warn("[EmailArchive] Could not save the conversation index: " + ex.Message); }

        var resolver = new SentItemProjectIndex(index.Lookup);
        // Paths that differ only in case share one folder entry in the resolver, so their hashes
        // are loaded once.
        foreach (var path in working.Select(m => m.DiskPath).Distinct(StringComparer.OrdinalIgnoreCase))
            resolver.AddFolder(path, EmailFormatter.LoadExistingHashes(path));

        // The Sent Items folders Outlook has for the same project may sit in any mailbox.
        var stores = working.Select(m => StoreOf(m.OutlookPath)).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // One pass per account's own Sent Items. olFolderSentMail = 5.
        foreach (var store in stores)
        {
            // Each of these is set to null before the try, so the finally can release whatever was
            // acquired before a failure or an early continue.
            dynamic? info = null, ownSent = null, store2 = null, items = null, restricted = null;
            try
            {
                try
                {
                    store2 = ns.Folders[store];
                    info = store2.Store;
                    ownSent = info.GetDefaultFolder(5);
                }
                catch (Exception ex)
                {
                    Logger.Info($"[EmailArchive] No Sent Items folder for '{store}': {ex.Message}");
                    // When a mailbox has no default Sent Items folder, only that mailbox is
                    // skipped and the others are still processed.
                    continue;
                }
                if (ownSent == null) continue;

                var folderPath = (string)ownSent.FolderPath;
                var sentPath = NormalizeOutlookPath(folderPath);
                // For example, "\\Mailbox\\Sent Items" gives "\\Mailbox". A path with no slash
                // after its first character gives an empty parent.
                var sentParent = sentPath.LastIndexOf('\\') is var slash && slash > 0 ? sentPath.Substring(0, slash) : "";

                // Skip when a project link already covers this Sent Items folder: the link
                // archives every item in it already.
                if (explicitPaths.Contains(sentPath) || explicitPaths.Contains(sentParent))
                {
                    Logger.Info($"[EmailArchive] Sent Items of '{store}' is covered by a project link.");
                    continue;
                }

                var cutoffKey = BuildStampKey(SentMatchCutoffKeyPrefix, folderPath, "");
                var fullScanKey = BuildStampKey(SentMatchFullScanKeyPrefix, folderPath, "");

                // Normal runs stop at old unchanged items; a periodic full scan reads the whole folder.
                var plan = EmailBackupScanPlan.Create(
                        EmailBackupScanPlan.ParseStamp(_db.GetSetting(cutoffKey)),
                        EmailBackupScanPlan.ParseStamp(_db.GetSetting(fullScanKey)),
                        started,
                        IgnoreCutoff)
                    .WithMinimumWindow(started, EmailBackupScanPlan.SentWindow);
                if (plan.FullScan) result.FullChecks++;

                progress?.Report($"Checking Sent Items in {store} for replies to project email");
                var counts = new EmailBackupCounts();

                // An enumeration failure means a partial backup. Do not save the Sent Items
                // high-water mark as though every item were reviewed.
                var errorsAtStart = result.ErrorMessages.Count;
                // Taken before enumeration and from the run's start time, so items that arrive
                // while the folder is being read are looked at again on the next run.
                var stampAtStart = started.ToString("yyyy-MM-dd HH:mm:ss");

                items = ownSent.Items;
                var total = (int)items.Count;

                restricted = RestrictToPlan(items, plan, "Sent Items");
                // When the restriction returns null, the whole folder is read unfiltered.
                var source = restricted ?? items;

                int candidates = (int)source.Count;
                // Items the restriction filtered out are still counted as not checked. For
                // example, 1200 items with 150 that match the plan adds 1050.
                if (restricted != null) counts.NotChecked += Math.Max(0, total - candidates);

                EmailBackupScan.ProcessSentItems(
                    EnumerateItems(source, candidates, true, folderPath, progress, result.ErrorMessages),
                    plan, resolver, counts, result.ErrorMessages);

                // The mark moves only when this pass added no error message. One failed item keeps
                // the old cutoff, and the next run reads that range again.
                if (result.ErrorMessages.Count == errorsAtStart)
                {
                    _db.SetSetting(cutoffKey, stampAtStart);
                    // The full-scan stamp is written only after a full scan that finished without
                    // errors. A run that failed keeps the next normal run scheduled as a full
                    // scan.
                    if (plan.FullScan) _db.SetSetting(fullScanKey, stampAtStart);
                }

                result.Saved += counts.Saved;
                result.SavedFromSentItems += counts.Saved;
                result.AlreadyOnDisk += counts.AlreadyOnDisk;
                // Items already on disk count both as already on disk and as skipped in the
                // overall totals.
                result.Skipped += counts.AlreadyOnDisk;

                Logger.Info($"[EmailArchive] Sent Items '{store}': {counts.Saved} project replies saved, " +
                            $"{counts.AlreadyOnDisk} already on disk, {counts.SentNotProject} not project mail " +
                            $"(left out), {counts.NotChecked} older and unchanged.");
            }
            finally
            {
                // Released in reverse order of acquisition, from the restricted view first back to
                // the mailbox folder last.
                foreach (var o in new object?[] { restricted, items, ownSent, info, store2 })
                    if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            }
        }
    }
}
