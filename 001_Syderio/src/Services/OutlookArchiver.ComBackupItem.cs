using System;
using System.Runtime.InteropServices;
using Syderio.Helpers;
using Syderio.Modules.EmailArchive.Services;

namespace Syderio.Services;

/// <summary>
/// Outlook access for the Email Archive.
///
/// Everything runs over the Outlook <i>classic</i> desktop COM object model (late binding
/// via IDispatch).
/// </summary>
public partial class OutlookArchiver : IDisposable
{
    // ---------------------------------------------------------------------------------
    // Folder resolution
    // ---------------------------------------------------------------------------------

    /// <summary>
    /// Resolves a backslash-separated path (store name first, then folder names) to an
    /// Outlook folder; doubled separators are collapsed. Returns null when it can't be found.
    /// </summary>
    private static object GetFolderByPath(dynamic ns, string folderPath)
    {
        try
        {
            // RemoveEmptyEntries drops the empty pieces from leading, trailing or doubled
            // backslashes, so "\\Store\\\\Inbox" gives ["Store", "Inbox"].
            var parts = folderPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // A store name alone returns null, not the store's root folder.
            if (parts.Length < 2) return null; // need a store name and at least one folder

            // The first part is looked up among the namespace's top-level folders (the stores),
            // and each later part one level deeper. Any name that is missing makes the indexer
            // throw, which ends in the null return below.
            dynamic folders = ns.Folders[parts[0]];
            for (int i = 1; i < parts.Length; i++)
                folders = folders.Folders[parts[i]];
            return folders;
        }
        catch { return null; }
    }

    /// <summary>
    /// A snapshot of a mail item's main fields.
    /// </summary>
    public sealed record ActiveEmail(
        string Subject,
        string Body,
        string SenderName,
        string SenderEmail,
        DateTime? ReceivedTime,
        string To,
        string Cc,
        int SelectedCount);

    /// <summary>
    /// Outcome of sending a message.
    /// </summary>
    public sealed record SendResult(
        bool Ok,
        string Message,
        string ResolvedTo);

    // ---------------------------------------------------------------------------------
    // Teardown
    // ---------------------------------------------------------------------------------

    public void Dispose()
    {
        if (_outlookApp != null)
        {
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(_outlookApp); }
            catch (Exception ex) { Logger.Warn($"Outlook COM: {ex.Message}"); }
            // The field is cleared even when the release throws, so a second Dispose does nothing.
            _outlookApp = null;
        }
    }

    /// <summary>
    /// Backup pipeline: wraps one Outlook item read over COM.
    /// </summary>
    private sealed partial class ComBackupItem : IEmailBackupItem
    {
        /// <summary>
        /// Both tags end in 001F, the MAPI Unicode string type, so the values read through them are
        /// strings.
        /// </summary>
        private const string PR_IN_REPLY_TO_ID   = "http://schemas.microsoft.com/mapi/proptag/0x1042001F";
        private const string PR_INTERNET_REFERENCES = "http://schemas.microsoft.com/mapi/proptag/0x1039001F";

        private readonly dynamic _item;
        private readonly bool _isSentFolder;
        private readonly string _folderPath;
        private int? _class;
        private DateTime? _date;
        private string _messageId;

        public ComBackupItem(dynamic item, bool isSentFolder, string folderPath)
        {
            _item = item;
            _isSentFolder = isSentFolder;
            _folderPath = folderPath;
        }

        private int ItemClass
        {
            get
            {
                if (_class == null)
                {
                    try { _class = (int)_item.Class; }
                    catch (Exception ex) { Logger.Warn($"Outlook COM: {ex.Message}"); _class = 0; }
                }
                // Class is read over COM at most once per wrapper; if the read throws, the class
                // is cached as 0, so IsMail stays false and later calls don't retry or log again.
                return _class!.Value;
            }
        }

        public bool IsMail => ItemClass == 43; // olMail
    }
}
