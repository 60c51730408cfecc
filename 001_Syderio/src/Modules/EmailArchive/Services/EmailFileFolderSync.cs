/*
 * Describes one item read from a mail backup: its dates, threading identifiers, subject and
 * sender. ReadForSave turns the item into an ArchivedEmail and also reports, through its out flag,
 * whether the item is not mail.
 */
using System;
using System.Windows.Threading;
using Syderio.Models;
using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.EmailArchive.Services
{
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

        ArchivedEmail ReadForSave(out bool isNonMail);
    }
}
