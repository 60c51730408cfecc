using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

// The per-item decision shared by every pass over an inbox folder or a
// Sent Items folder. Which folders are scanned is up to the caller.
namespace Syderio.Modules.EmailArchive.Services;

internal sealed class EmailBackupCounts
{
    /// <summary>
    /// Each pass adds to these counts; one instance can be shared by several folders of a run.
    /// </summary>
    public int Saved, AlreadyOnDisk, DuplicateInOutlook, NotChecked, NonMail = 0, SentNotProject = 0;
}

internal static class EmailBackupScan
{
    public static void ProcessFolder(IEnumerable<IEmailBackupItem> items, string diskPath,
        string folderName, EmailBackupScanPlan plan, HashSet<string> existingHashes,
        HashSet<string> diskHashesBefore, EmailBackupCounts counts, List<string> errors,
        List<SkippedDetail>? skippedDetails, Action<string, string, DateTime>? onConversationSeen)
    {
        foreach (var item in items)
        {
            try
            {
                // Skipped items are counted before any Outlook property is read, which is what
                // keeps incremental runs cheap.
                if (!plan.ShouldConsider(item.ItemDate, item.LastModified))
                {
                    counts.NotChecked++;
                    continue;
                }

                var messageIdHash = EmailFormatter.GetMessageIdHash(item.MessageId);

                if (item.IsMail)
                {
                    // Conversations are recorded even for items skipped as already saved, so the
                    // index learns from every folder pass.
                    var conversationId = item.ConversationId;
                    if (!string.IsNullOrWhiteSpace(conversationId))
                        onConversationSeen?.Invoke(conversationId, diskPath, item.ItemDate);
                }

                if (existingHashes.Contains(messageIdHash))
                {
                    // Clients re-send and forward messages, so the same hash
                    // is often in two Outlook folders at once; only a hash
                    // that was on disk before this run counts as archived.
                    var savedEarlier = diskHashesBefore.Contains(messageIdHash);
                    if (savedEarlier) counts.AlreadyOnDisk++; else counts.DuplicateInOutlook++;
                    skippedDetails?.Add(new SkippedDetail
                    {
                        FolderName = folderName, Subject = item.Subject, Sender = item.Sender,
                        ReceivedDate = item.ItemDate,
                        Reason = savedEarlier ? "AlreadyArchived" : "DuplicateInOutlook",
                    });
                    continue;
                }

                // An item is only marked as seen after it is written, so a failed save is tried
                // again on the next pass.
                var archived = item.ReadForSave(out var nonMail);
                Save(archived, diskPath);
                counts.Saved++;
                if (nonMail) counts.NonMail++;
                // Adding the hash here makes a later copy of the same message in this run count as
                // a duplicate, not a second file.
                existingHashes.Add(messageIdHash);
            }
            catch (Exception ex)
            {
                // One bad item is logged and the loop goes on; the message text is all that is
                // kept.
                errors.Add("Email error: " + ex.Message);
            }
        }
    }

    // Saves each sent reply into the project folder of the message it
    // answers, when that folder can be found.
    public static void ProcessSentItems(IEnumerable<IEmailBackupItem> items, EmailBackupScanPlan plan,
        SentItemProjectIndex index, EmailBackupCounts counts, List<string> errors)
    {
        foreach (var item in items)
        {
            try
            {
                if (!plan.ShouldConsider(item.ItemDate, item.LastModified))
                {
                    counts.NotChecked++;
                    continue;
                }

                if (!item.IsMail)
                {
                    // a calendar item or contact never counts as a sent email
                    counts.SentNotProject++;
                    continue;
                }

                // Reply headers first, then the conversation index.
                var target = SentItemConversationMatcher.FindProjectFolder(
                    item.InReplyTo, item.References, item.ConversationId, index);
                if (target == null)
                {
                    counts.SentNotProject++;
                    continue;
                }

                var hash = EmailFormatter.GetMessageIdHash(item.MessageId);
                // The index is checked instead of the disk, so it must already hold every folder's
                // hashes before this pass starts.
                if (index.FolderHasHash(target, hash))
                {
                    counts.AlreadyOnDisk++;
                    continue;
                }

                var archived = item.ReadForSave(out _);
                Save(archived, target);
                counts.Saved++;
                // Recording the saved hash stops a second copy of the reply landing in the same
                // folder within this run.
                index.AddSaved(target, hash);
            }
            catch (Exception ex)
            {
                errors.Add("Sent email error: " + ex.Message);
            }
        }
    }

    private static void Save(ArchivedEmail email, string diskPath)
    {
        var fileName = EmailFormatter.GenerateFilename(email);
        var filePath = Path.Combine(diskPath, fileName);
        var content = EmailFormatter.FormatAsText(email);
        // An existing file of the same name is overwritten, so two emails must not give the same
        // filename.
        File.WriteAllText(filePath, content, Encoding.UTF8);
    }
}

// Which message hashes are on which project folder's disk, used to find
// the folder a sent reply belongs to. Conversations without a matching
// header fall back to the folder lookup passed in.
internal sealed class SentItemProjectIndex
{
    private readonly Func<string, string?> _conversationFolder;
    /// <summary>
    /// Disk paths compare ignoring case, as Windows paths do.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _folderHashes
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _hashFolders
        = new(StringComparer.OrdinalIgnoreCase);

    public SentItemProjectIndex(Func<string, string?> conversationFolder)
        => _conversationFolder = conversationFolder;

    public void AddFolder(string diskPath, IEnumerable<string> hashes)
    {
        // Registers the folder even with no hashes, so it still counts as known to
        // FolderForConversation.
        if (!_folderHashes.TryGetValue(diskPath, out var hashes0))
            _folderHashes[diskPath] = hashes0 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hash in hashes)
            AddSaved(diskPath, hash);
    }

    public void AddSaved(string diskPath, string hash)
    {
        if (!_folderHashes.TryGetValue(diskPath, out var hashes0))
            _folderHashes[diskPath] = hashes0 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        hashes0.Add(hash);
        if (!_hashFolders.TryGetValue(hash, out var folders))
            _hashFolders[hash] = folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        folders.Add(diskPath);
    }

    public bool FolderHasHash(string diskPath, string hash)
        => _folderHashes.TryGetValue(diskPath, out var hashes) && hashes.Contains(hash);

    // null unless exactly one folder holds that message
    public string? SingleFolderForHash(string hash)
        => _hashFolders.TryGetValue(hash, out var folders) && folders.Count == 1
            ? folders.First()
            : null;

    // only a folder already known to this PC counts as one of its projects
    public string? FolderForConversation(string? conversationId)
    {
        // Called only with a non-blank id, which FindProjectFolder makes sure of.
        var diskPath = _conversationFolder(conversationId!);
        return diskPath != null && _folderHashes.ContainsKey(diskPath) ? diskPath : null;
    }
}

internal static class SentItemConversationMatcher
{
    // "<a@x> <b@y>" -> both ids; anything else -> the whole field, once
    public static IReadOnlyList<string> ParseMessageIds(string? header)
    {
        var ids = new List<string>();
        if (string.IsNullOrWhiteSpace(header)) return ids;

        var pos = 0;
        while (pos < header.Length)
        {
            var open = header.IndexOf('<', pos);
            if (open < 0) break;
            var close = header.IndexOf('>', open + 1);
            if (close < 0) break;
            // Empty "<>" pairs are skipped; a '<' with no closing '>' stops the scan there.
            if (close > open + 1)
                ids.Add(header.Substring(open, close - open + 1));

            pos = close + 1;
        }

        if (ids.Count == 0)
            ids.Add(header.Trim());
        return ids;
    }

    public static string? FindProjectFolder(string? inReplyTo, string? references,
        string? conversationId, SentItemProjectIndex index)
    {
        var parsedIds = new List<string>(ParseMessageIds(inReplyTo));
        var refIds = ParseMessageIds(references);
        // References are walked newest first, after In-Reply-To, so the nearest parent is tried
        // before older ones.
        for (var i = refIds.Count - 1; i >= 0; i--)
            parsedIds.Add(refIds[i]);

        foreach (var parent in parsedIds)
        {
            if (string.IsNullOrWhiteSpace(parent)) continue;
            // A parent held by two folders gives no match here, and the next parent is tried.
            var folder = index.SingleFolderForHash(EmailFormatter.GetMessageIdHash(parent));
            if (folder != null) return folder;
        }

        // no header matched: fall back to the conversation's known folder
        return string.IsNullOrWhiteSpace(conversationId)
            ? null
            : index.FolderForConversation(conversationId);
    }
}
