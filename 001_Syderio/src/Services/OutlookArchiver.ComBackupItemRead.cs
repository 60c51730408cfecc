/*
 * Turns one backed-up item into an ArchivedEmail for saving. Subject, body, recipients and sender
 * are read from the wrapped item, and any read that fails falls back to a default. Items whose
 * class value is not 43 get a subject prefix chosen by that value.
 */
using System;
using Syderio.Models;
using Syderio.Modules.EmailArchive.Services;

namespace Syderio.Services
{
    public partial class OutlookArchiver : IDisposable
    {
        private sealed partial class ComBackupItem : IEmailBackupItem
        {
            public ArchivedEmail ReadForSave(out bool isNonMail)
            {
                string subject;
                // Each property read has its own try, so one failing read gives a default instead
                // of dropping the whole item.
                try { subject = (string)(_item.Subject ?? "(No Subject)"); } catch { subject = "(No Subject)"; }

                string body;
                try { body = (string)(_item.Body ?? ""); } catch { body = ""; }

                var itemClass = ItemClass;
                // Only class value 43 takes the plain path; every other value is flagged and
                // prefixed below.
                isNonMail = itemClass != 43;

                string to, from, cc;
                if (!isNonMail)
                {
                    try { to = (string)(_item.To ?? ""); } catch { to = ""; }
                    // CC falls back to null, not an empty string like To.
                    try { cc = (string)_item.CC; } catch { cc = null; }
                    // Here a failure in sender extraction reaches the caller, unlike in the other
                    // branch.
                    from = OutlookArchiver.ExtractSenderEmail(_item);
                }
                else
                {
                    try { to = (string)(_item.To ?? ""); } catch { to = ""; }
                    try { cc = (string)_item.CC; } catch { cc = null; }
                    try { from = OutlookArchiver.ExtractSenderEmail(_item); } catch { from = ""; }

                    // For example, class 54 turns "Hello" into "[Meeting Cancel] Hello"; any
                    // unlisted value gets "[Note] ".
                    var prefix = itemClass switch
                    {
                        53 => "[Meeting Request] ",
                        54 => "[Meeting Cancel] ",
                        55 => "[Meeting Response] ",
                        56 => "[Meeting Response] ",
                        46 => "[Report] ",
                        26 => "[Journal] ",
                        48 => "[Task] ",
                        _  => "[Note] "
                    };
                    subject = prefix + subject;
                }

                return new ArchivedEmail
                {
                    Subject           = subject,
                    From              = from,
                    To                = to,
                    Cc                = cc,
                    ReceivedDate      = ItemDate,
                    Body              = body,
                    MessageId         = MessageId,
                    OutlookFolderPath = _folderPath
                };
            }
        }
    }
}
