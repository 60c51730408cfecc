using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// Archives the employee's Outlook mail, reading only Outlook's own object model.
/// </summary>
public partial class OutlookArchiver : IDisposable
{
    /// <summary>
    /// Whether a subfolder is archived, judged by its name alone: only sent-mail
    /// folders are (see IsSentFolder).
    /// </summary>
    internal static bool ShouldArchiveSubfolder(string folderName) => IsSentFolder(folderName);

    internal static bool IsSentFolder(string folderName)
    {
        if (string.IsNullOrWhiteSpace(folderName)) return false;

        // Matching is case-insensitive and ignores surrounding spaces, so " Sent Items " counts,
        // while names such as "Sent Messages" do not.
        var name = folderName.Trim().ToLowerInvariant();
        return name is "sent" or "sent items" or "sent mail";
    }

    /// <summary>
    /// This folder's own cutoff key in the settings table. Keyed by where the
    /// folder is (its Outlook path and its disk path), not by its Outlook StoreID.
    /// </summary>
    internal static string BuildSubfolderCutoffKey(string outlookPath, string diskPath) =>
        BuildStampKey("EmailArchive.SubfolderCutoff.", outlookPath, diskPath);

    /// <summary>
    /// A per-folder settings key: <paramref name="prefix"/> + a truncated
    /// SHA-256 of the Outlook path plus the normalised disk path — stable
    /// across Outlook StoreID churn without carrying path characters into
    /// the settings table.
    /// </summary>
    internal static string BuildStampKey(string prefix, string outlookPath, string diskPath)
    {
        // An empty disk path adds nothing after the '|', so the key then rests on the Outlook path
        // alone. Otherwise the path is made absolute, loses trailing separators and is lowercased.
        var diskKey = string.IsNullOrWhiteSpace(diskPath)
            ? ""
            : Path.GetFullPath(diskPath).TrimEnd('\\', '/').ToLowerInvariant();

        // '/' reads the same as '\', so a key survives either separator.
        var combined = NormalizeOutlookPath(outlookPath) + "|" + diskKey;
        // Only the first 20 hex characters (80 bits) of the digest are kept, so a key is always
        // the prefix plus 20 uppercase hex characters, whatever the path lengths.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined)))[..20];
        return prefix + hash;
    }

    private static string NormalizeOutlookPath(string? path) =>
        (path ?? "").Replace('/', '\\').TrimEnd('\\').Trim();

    /// <summary>
    /// The root mailbox OF <paramref name="outlookPath"/>, for OwnMailboxStoresKey —
    /// everything up to the first folder separator: "user@mail.example\Inbox\X" →
    /// "user@mail.example".
    /// </summary>
    internal static string StoreOf(string? outlookPath)
    {
        var p = (outlookPath ?? "").Replace('/', '\\').TrimStart('\\');
        var i = p.IndexOf('\\');
        // With no separator the whole trimmed path is the store; null or empty input gives "".
        return (i < 0 ? p : p[..i]).Trim();
    }

    /// <summary>
    /// Records which root mailboxes (the delivery store of each account signed in
    /// to Outlook) belong to THIS computer, under OwnMailboxStoresKey.
    /// </summary>
    private void RecordOwnMailboxStores(dynamic ns)
    {
        var roots = new List<string>();
        try
        {
            var accounts = ns.Accounts;
            int count = accounts.Count;
            // Outlook collections are 1-based, so indexing runs from 1 to Count inclusive.
            for (var i = 1; i <= count; i++)
            {
                dynamic? account = null;
                try
                {
                    account = accounts[i];
                    var deliveryStore = account.DeliveryStore;
                    var rootFolder = deliveryStore.GetRootFolder();
                    string root = StoreOf((string)rootFolder.FolderPath);
                    // Roots are deduplicated ignoring case, so two accounts delivering to the same
                    // store are listed once.
                    if (!string.IsNullOrWhiteSpace(root) && !roots.Contains(root, StringComparer.OrdinalIgnoreCase))
                        roots.Add(root);
                    Marshal.ReleaseComObject(rootFolder);
                    Marshal.ReleaseComObject(deliveryStore);
                }
                catch { /* one unreadable account shouldn't lose the rest */ }
                finally { if (account != null) Marshal.ReleaseComObject(account); }
            }
            Marshal.ReleaseComObject(accounts);
        }
        catch (Exception ex)
        {
            Logger.Warn("[EmailArchive] Could not list this PC's mailboxes: " + ex.Message);
        }
        // An empty list is never saved, so a failed enumeration leaves the previously recorded
        // mailboxes in place.
        if (roots.Count == 0) return;

        try
        {
            var json = JsonSerializer.Serialize(roots);
            // Only rewrite on change.
            if (_db.GetSetting(OwnMailboxStoresKey) != json)
                _db.SetSetting(OwnMailboxStoresKey, json);
        }
        catch (Exception ex)
        {
            Logger.Warn("[EmailArchive] Could not record this PC's mailboxes: " + ex.Message);
        }
    }
}
