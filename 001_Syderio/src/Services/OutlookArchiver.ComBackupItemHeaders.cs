/*
 * Exposes an Outlook COM item's header fields (date, IDs, threading references, subject, sender)
 * as read-only properties of the backup item. Each getter reads through the late-bound _item and
 * turns COM failures into a fallback value or null instead of throwing. Only the date and message
 * ID are cached in fields; the rest are read again on every access.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Syderio.Modules.EmailArchive.Services;

namespace Syderio.Services
{
    public partial class OutlookArchiver : IDisposable
    {
        private sealed partial class ComBackupItem : IEmailBackupItem
        {
            public DateTime ItemDate
            {
                get
                {
                    // The result, including a DateTime.Now fallback, is cached in _date, so later
                    // reads return the same value.
                    if (!_date.HasValue)
                    {
                        try
                        {
                            // Sent-folder mail is dated by SentOn, other mail by ReceivedTime, and
                            // non-mail items by CreationTime.
                            if (IsMail)
                                _date = _isSentFolder ? (DateTime)_item.SentOn : (DateTime)_item.ReceivedTime;
                            else
                                _date = (DateTime)_item.CreationTime;
                        }
                        catch
                        {
                            // Reached on any failure above, including a null that cannot be cast
                            // to DateTime; the last modification time is tried first, then the
                            // current clock.
                            try { _date = (DateTime)_item.LastModificationTime; }
                            catch { _date = DateTime.Now; }
                        }
                    }
                    return _date.Value;
                }
            }

            public DateTime? LastModified
            {
                get
                {
                    try { return (DateTime)_item.LastModificationTime; }
                    catch { return null; }
                }
            }

            /// <summary>
            /// A null result is not cached, so GetMessageId runs again on the next read.
            /// </summary>
            public string MessageId => _messageId ??= GetMessageId(_item);

            public string ConversationId
            {
                get
                {
                    try { return (string)_item.ConversationID; }
                    catch { return null; }
                }
            }

            public string InReplyTo => ReadStringProperty(PR_IN_REPLY_TO_ID);

            public string References => ReadStringProperty(PR_INTERNET_REFERENCES);

            public string Subject
            {
                get
                {
                    // A null subject gives "(No Subject)", while a COM failure gives "(unknown)",
                    // which keeps the two cases apart.
                    try { return (string)_item.Subject ?? "(No Subject)"; }
                    catch { return "(unknown)"; }
                }
            }

            public string Sender
            {
                get
                {
                    try { return ExtractSenderEmail(_item); }
                    catch { return "(unknown)"; }
                }
            }

            private string ReadStringProperty(string schemaName)
            {
                dynamic propertyAccessor = null;
                try
                {
                    propertyAccessor = _item.PropertyAccessor;
                    // The as cast yields null when the property exists but is not a string.
                    return propertyAccessor.GetProperty(schemaName) as string;
                }
                catch
                {
                    return null;
                }
                finally
                {
                    // The accessor is released on both the success and failure paths; if fetching
                    // it threw, it is still null and nothing is released.
                    if (propertyAccessor != null)
                        Marshal.ReleaseComObject(propertyAccessor);
                }
            }
        }
    }
}
