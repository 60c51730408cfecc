using System.Globalization;
using System.Runtime.InteropServices;
using Syderio.Helpers;
using Syderio.Modules.EmailArchive.Services;

namespace Syderio.Services;

public partial class OutlookArchiver
{
    /// <summary>
    /// Archives one Outlook folder into its project's disk folder: the items the plan leaves
    /// to read (Outlook's restrict filter cuts the rest), each saved once by its Message-ID hash.
    /// </summary>
    private void ArchiveFolder(
        dynamic folder,
        string diskPath,
        EmailBackupScanPlan plan,
        EmailBackupCounts counts,
        List<string> errors,
        List<SkippedDetail>? skippedDetails,
        IProgress<string>? progress,
        Action<string, string, DateTime>? onConversationSeen)
    {
        dynamic? items = null, restricted = null;
        try
        {
            string folderPath = (string)folder.FolderPath;
            string folderName = (string)folder.Name;
            items = folder.Items;
            int total = (int)items.Count;
            restricted = RestrictToPlan(items, plan, folderName);
            // When the restriction returns null, the whole folder is read unfiltered.
            var source = restricted ?? items;
            int candidates = (int)source.Count;
            if (restricted != null) counts.NotChecked += Math.Max(0, total - candidates);

            // The hashes on disk before this run tell an archived email from a copy of one met
            // twice in this run.
            var existingHashes = EmailFormatter.LoadExistingHashes(diskPath);
            var diskHashesBefore = new HashSet<string>(existingHashes, StringComparer.OrdinalIgnoreCase);

            EmailBackupScan.ProcessFolder(
                EnumerateItems(source, candidates, IsSentFolder(folderName), folderPath, progress, errors),
                diskPath, folderName, plan, existingHashes, diskHashesBefore, counts, errors,
                skippedDetails, onConversationSeen);
        }
        finally
        {
            foreach (var o in new object?[] { restricted, items })
                if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        }
    }

    /// <summary>
    /// Archives the sent-mail subfolders under a linked folder into the same disk folder, each
    /// with its own cut-off, the way CountEligibleFolderTree counts them: a subfolder already
    /// linked on its own is left to its own link.
    /// </summary>
    private void ArchiveEligibleSubfolders(
        dynamic folder,
        string diskPath,
        HashSet<string> explicitPaths,
        EmailBackupCounts counts,
        List<string> errors,
        List<SkippedDetail>? skippedDetails,
        IProgress<string>? progress,
        Action<string, string, DateTime>? onConversationSeen,
        ArchiveResult result)
    {
        dynamic? subFolders = null;
        try
        {
            subFolders = folder.Folders;
            int subCount = (int)subFolders.Count;
            for (int i = 1; i <= subCount; i++)
            {
                dynamic? sub = null;
                try
                {
                    sub = subFolders.Item(i);
                    string subName = (string)sub.Name;
                    string subPath = (string)sub.FolderPath;
                    if (!ShouldArchiveSubfolder(subName) || explicitPaths.Contains(NormalizeOutlookPath(subPath)))
                        continue;

                    var whenUtc = DateTime.Now;
                    var cutoffKey = BuildSubfolderCutoffKey(subPath, diskPath);
                    var fullScanKey = BuildStampKey(SubfolderFullScanKeyPrefix, subPath, diskPath);
                    var plan = EmailBackupScanPlan.Create(
                        EmailBackupScanPlan.ParseStamp(_db.GetSetting(cutoffKey)),
                        EmailBackupScanPlan.ParseStamp(_db.GetSetting(fullScanKey)),
                        whenUtc,
                        IgnoreCutoff);
                    if (plan.FullScan) result.FullChecks++;

                    progress?.Report($"Processing: {subName}");
                    var errorsBefore = errors.Count;
                    ArchiveFolder(sub, diskPath, plan, counts, errors, skippedDetails, progress, onConversationSeen);

                    // As for the linked folder itself, the cut-off moves only after a pass without
                    // item errors.
                    if (errors.Count == errorsBefore)
                    {
                        var stampedAt = whenUtc.ToString("yyyy-MM-dd HH:mm:ss");
                        _db.SetSetting(cutoffKey, stampedAt);
                        if (plan.FullScan) _db.SetSetting(fullScanKey, stampedAt);
                    }

                    ArchiveEligibleSubfolders(sub, diskPath, explicitPaths, counts, errors, skippedDetails,
                        progress, onConversationSeen, result);
                }
                catch (Exception ex)
                {
                    errors.Add("Subfolder error: " + ex.Message);
                }
                finally
                {
                    if (sub != null && Marshal.IsComObject(sub)) Marshal.ReleaseComObject(sub);
                }
            }
        }
        finally
        {
            if (subFolders != null && Marshal.IsComObject(subFolders)) Marshal.ReleaseComObject(subFolders);
        }
    }

    /// <summary>
    /// Outlook's own cut of a folder to the items changed since the plan's cut-off, or null to
    /// read the whole folder (a full scan, or a filter Outlook refuses).
    /// </summary>
    private static dynamic? RestrictToPlan(dynamic items, EmailBackupScanPlan plan, string label)
    {
        if (plan.FullScan || plan.ChangedSince == null) return null;
        try
        {
            // Outlook reads the date in the filter in this PC's own date format.
            return items.Restrict(plan.RestrictFilter(CultureInfo.CurrentCulture));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[EmailArchive] '{label}': Outlook refused the date filter, reading every item ({ex.Message}).");
            return null;
        }
    }

    /// <summary>
    /// The items of an Outlook collection one at a time (Outlook counts from 1), each released
    /// once it has been handled. An item that cannot be read is an error for this pass and is
    /// skipped.
    /// </summary>
    private static IEnumerable<IEmailBackupItem> EnumerateItems(dynamic source, int count, bool isSentFolder,
        string folderPath, IProgress<string>? progress, List<string> errors)
    {
        for (int i = 1; i <= count; i++)
        {
            object? item;
            try { item = source[i]; }
            catch (Exception ex)
            {
                errors.Add("Email error: " + ex.Message);
                continue;
            }
            try
            {
                yield return new ComBackupItem(item, isSentFolder, folderPath);
            }
            finally
            {
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
            }
            if (i % 100 == 0) progress?.Report($"  {i:N0} of {count:N0} read");
        }
    }
}
