using System;
using System.Windows.Threading;
using Syderio.Models;
using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.EmailArchive.Services
{
    /// <summary>
    /// Why an email's link to a folder no longer holds.
    /// </summary>
    public enum BrokenEmailLinkKind
    {
        /// <summary>No client or project behind this person at all.</summary>
        NotLinkedToProject,
        /// <summary>Had a disk folder, but it is no longer in the database.</summary>
        DiskFolderMissing,
        /// <summary>Had an Outlook folder, but it is no longer in the database.</summary>
        OutlookFolderMissing,
        /// <summary>The folder belongs to another mailbox now.</summary>
        OtherPersonsMailbox
    }
    /// <summary>
    /// One item to back up from a mailbox, whether or not it is mail.
    /// </summary>
    internal interface IEmailBackupItem
    {
        DateTime ItemDate { get; }
        DateTime? LastModified { get; }
        string MessageId { get; }
        string ConversationId { get; }
        string InReplyTo { get; }
        string References { get; }
        bool IsMail { get; }
        string Subject { get; }
        string Sender { get; }

        /// <summary>
        /// Reads the item for saving. The out flag reports whether it turned out not to be mail.
        /// </summary>
        ArchivedEmail ReadForSave(out bool isNonMail);
    }
}
