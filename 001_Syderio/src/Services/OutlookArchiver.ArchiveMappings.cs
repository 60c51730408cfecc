#pragma warning disable IL2026 // Ignore latebound warnings for automation libraries
using System.IO;
using System.Runtime.InteropServices;
using Syderio.Models;
using Syderio.Modules.EmailArchive.Services;
using Syderio.Helpers;
using Syderio.Data;
using Syderio.Modules.EmailArchive;

namespace Syderio.Services;

public partial class OutlookArchiver : IDisposable
{
    public ArchiveResult ArchiveMappings(
        IEnumerable<FolderMapping> mappings,
        IProgress<string>? progress = null)
    {
        // Checked before anything is read, so a call without a connection fails before any
        // database writes.
        if (_outlookApp == null)
            throw new InvalidOperationException("Not connected to Outlook");

        var result = new ArchiveResult();
        // Ignored and unmapped entries are dropped once here. Orphans stay in the list so each one
        // is logged as skipped.
        var mapped = mappings.Where(m => m.IsMapped && !m.IsIgnored).ToList();

        // Snapshot the mailbox's own stores up front, before any item is touched in this run.
        dynamic session = _outlookApp.GetNamespace("MAPI");
        RecordOwnMailboxStores(session);

        // Outlook paths actually present in this run — the boundary the Sent Items pass keeps
        // its conversations inside. Orphans never get a folder, so they stay out of it.
        var archivedOutlookPaths = mapped
            .Where(m => !m.IsOrphan && !string.IsNullOrWhiteSpace(m.OutlookPath))
            .Select(m => NormalizeOutlookPath(m.OutlookPath!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var successfulMappings = new List<FolderMapping>();

        // (ConversationID, project disk) for every message archived this run, so the Sent Items pass
        // can archive the replies the user has sent — they can't be tied to an email by anything
        // but the conversation it belongs to.
        var conversationsSeen = new List<(string ConversationID, string DiskPath, DateTime WhenUtc)>();
        // Called once for each archived message. Duplicates are kept, since the Sent Items pass
        // works from the whole list.
        Action<string, string, DateTime> NoteConversation = (conversationId, diskPath, whenUtc) =>
            conversationsSeen.Add((conversationId, diskPath, whenUtc));

        foreach (var mapping in mapped)
        {
            progress?.Report($"Processing: {mapping.OutlookName}");

            // An orphan points at no project, so there is no folder to copy into: leave whatever
            // it already has alone. The check runs before the disk check because an orphan may
            // still carry its old "Pending_..." DiskPath.
            if (mapping.IsOrphan)
            {
                Logger.Info($"[EmailArchive] Skipping '{mapping.OutlookName}' — not linked to any project.");
                continue;
            }

            if (string.IsNullOrWhiteSpace(mapping.DiskPath))
            {
                Logger.Info($"[EmailArchive] Skipping '{mapping.OutlookName}' — project's disk folder isn't set.");
                continue;
            }

            // Probe the destination before doing any work, so an unreachable project folder is
            // reported as missing instead of passing for a quiet day with nothing new to archive.
            if (!Directory.Exists(mapping.DiskPath))
            {
                Logger.Info($"[EmailArchive] Skipping '{mapping.OutlookName}' — disk folder doesn't exist on this PC ({mapping.DiskPath}).");
                result.MissingDiskFolders.Add(mapping.OutlookName);
                continue;
            }

            // Declared outside the try so the finally block can release it, and null when
            // resolving failed, so there is nothing to release.
            dynamic? folder = null;
            try
            {
                // Resolve the Outlook folder.
                folder = GetFolderByPath(session, mapping.OutlookPath!);

                if (folder == null)
                {
                    Logger.Info($"[EmailArchive] Skipping '{mapping.OutlookName}' — Outlook folder not on this PC.");
                    // Outlook is the authority: a mapping marked as resolved whose folder is gone
                    // this time loses the marker.
                    if (mapping.IsResolved)
                        _db.SetFolderMappingResolved(mapping.OutlookPath!, false);
                    continue;
                }

                // The folder is known to exist right now, so the mapping is marked as resolved.
                if (!mapping.IsResolved)
                    _db.SetFolderMappingResolved(mapping.OutlookPath!, true);

                var whenUtc = DateTime.Now;
                var stampKey = BuildStampKey(FullScanKeyPrefix, mapping.OutlookPath, mapping.DiskPath);
                var plan = EmailBackupScanPlan.Create(
                    EmailBackupScanPlan.ParseStamp(mapping.LastArchiveDate),
                    EmailBackupScanPlan.ParseStamp(_db.GetSetting(stampKey)),
                    whenUtc,
                    IgnoreCutoff);

                var counts = new EmailBackupCounts();

                // Errors from this folder's items are counted from here, so the cutoff below only
                // advances when none were added.
                var errorsBeforeFolder = result.ErrorMessages.Count;

                // One string serves both stamps, so the last-archive date and the full-scan stamp
                // always match when both are written in the same pass.
                var stampedAt = whenUtc.ToString("yyyy-MM-dd HH:mm:ss");
                if (plan.FullScan)
                {
                    // Count the full scans, so a folder whose backlog was never checked can be told
                    // from one that was.
                    result.FullChecks++;
                }

                ArchiveFolder(
                    folder,
                    mapping.DiskPath,
                    plan,
                    counts,
                    result.ErrorMessages,
                    IgnoreCutoff ? result.SkippedDetails : null,
                    progress,
                    NoteConversation);

                // Only advance the per-folder cutoff when every item from this folder made it. If any
                // item errored (a transient file lock, network hiccup), HOLD the date: the next pass
                // re-scans the same window and copies that failed email again.
                //
                // The date stamped is THIS PASS's date, not the newest message seen in the folder.
                if (result.ErrorMessages.Count == errorsBeforeFolder)
                {
                    // Only reached when no item failed, so a failed email stays inside the next
                    // pass's window.
                    _db.UpdateFolderMappingLastArchiveDate(mapping.OutlookPath!, stampedAt);

                    // The full-scan stamp is only written when this pass was a full scan.
                    if (plan.FullScan)
                        _db.SetSetting(stampKey, stampedAt);
                }
                else
                {
                    // Only this folder's new messages are counted. For example, with 3 messages
                    // before the folder and 5 after, it reports 2 item errors.
                    var itemErrors = result.ErrorMessages.Count - errorsBeforeFolder;
                    Logger.Warn($"[EmailArchive] '{mapping.OutlookName}': {itemErrors} item error(s) — cutoff NOT advanced; failed emails retry on the next pass.");
                }

                // Subfolders run whether or not the parent's cutoff was held, and their errors
                // land after the check above, so they never hold the parent's date.
                ArchiveEligibleSubfolders(
                    folder,
                    mapping.DiskPath,
                    archivedOutlookPaths,
                    counts,
                    result.ErrorMessages,
                    IgnoreCutoff ? result.SkippedDetails : null,
                    progress,
                    NoteConversation,
                    result);

                // The mapping is listed here even when some items errored, so the Sent Items pass
                // still looks for replies in its conversations. A mapping that threw before this
                // point is left out.
                successfulMappings.Add(mapping);
                result.FoldersProcessed++;
                AddCounts(result, counts);

                var nonMail = counts.NonMail > 0 ? $", {counts.NonMail} non-mail" : "";
                progress?.Report($"  -> {counts.Saved} saved, {counts.AlreadyOnDisk} already on disk, {counts.NotChecked} unchanged since the last backup{nonMail}");
            }
            catch (Exception ex)
            {
                result.Errors++;
                // An exception from any step above, including the resolve or a database write,
                // costs the whole mapping. The cutoff is not advanced unless its update already
                // ran.
                result.ErrorMessages.Add($"{mapping.OutlookName}: {ex.Message}");
            }
            finally
            {
                // Always release the folder so it doesn't outlive this pass.
                if (folder != null && Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
            }
        }

        // Archive the replies the user has sent — see ArchiveSentItemsByConversation.
        try
        {
            // A failure in this pass is only logged. It adds nothing to ErrorMessages, so it does
            // not change Errors and cannot hold back any folder's cutoff.
            ArchiveSentItemsByConversation(session, successfulMappings, archivedOutlookPaths, conversationsSeen, result, progress);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[EmailArchive] Sent Items pass failed: {ex.Message}");
        }

        // The final total is taken from the message list, so it counts item errors and
        // whole-folder failures alike and overrides the increments made along the way.
        result.Errors = result.ErrorMessages.Count;

        return result;
    }
}
