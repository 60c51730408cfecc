using System;
using System.Runtime.InteropServices;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// Outlook local archiver.
/// </summary>
public partial class OutlookArchiver : IDisposable
{



    /// <summary>
    /// Extracts the sender's email address from an Outlook MailItem.
    /// Handles both SMTP (returns address directly) and Exchange (EX) formats —
    /// for internal/Exchange senders the SenderEmailAddress is typically an X.500 DN
    /// string starting with "/o=", so we always prefer PrimarySmtpAddress when available.
    /// </summary>
    private static string ExtractSenderEmail(dynamic item)
    {
        try
        {
            dynamic sender = item.Sender;
            if (sender != null)
            {
                try
                {
                    // Zero is the Outlook value for an Exchange user entry; only that type is
                    // resolved through GetExchangeUser, since its SenderEmailAddress is an X.500
                    // DN rather than SMTP.
                    int exchType = sender.AddressEntryUserType;
                    if (exchType == 0)
                    {
                        dynamic exchUser = sender.GetExchangeUser();
                        // A null Exchange user falls through, after the finally, to the
                        // last-resort SenderEmailAddress lookup below.
                        if (exchUser != null)
                        {
                            string smtp = exchUser.PrimarySmtpAddress ?? "Unknown";
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(exchUser);
                            return smtp;
                        }
                    }
                    else
                    {
                        dynamic senderEmail = item.SenderEmailAddress;
                        if (senderEmail == null)
                        {
                            senderEmail = item.SenderName ?? "Unknown";
                        }
                        return (string)senderEmail;
                    }
                }
                finally
                {
                    // The sender is released on every exit from the inner block, including both
                    // returns.
                    if (sender != null)
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sender);
                }
            }

            // Last resort: use whatever SenderEmailAddress gives us
            dynamic fallbackSenderEmail = item.SenderEmailAddress;
            if (fallbackSenderEmail == null)
            {
                // The display name stands in when no address exists, so the result is not always
                // an address.
                fallbackSenderEmail = item.SenderName ?? "Unknown";
            }
            return (string)fallbackSenderEmail;
        }
        catch
        {
            // Fallback to simple SenderEmailAddress if COM extension fails
            try { return item.SenderEmailAddress ?? "Unknown"; } catch { return "Unknown"; }
        }
    }

    /// <summary>
    /// Returns a stable identity key for a MailItem, preferring the internet Message-ID
    /// and falling back to the EntryID when needed.
    /// </summary>
    private static string GetMessageId(dynamic mail)
    {
        try
        {
            // PR_INTERNET_MESSAGE_ID_W = 0x1035001F
            dynamic accessor = mail.PropertyAccessor;
            string messageId = accessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x1035001F") as string;
            System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
            // An empty or missing Message-ID falls through to the EntryID, so the key type can
            // differ between messages.
            if (!string.IsNullOrEmpty(messageId))
                return messageId;
        }
        catch (System.Exception ex)
        {
            // A failure here is logged and not rethrown, so the EntryID fallback still runs.
            Logger.Warn("Outlook COM: " + ex.Message);
        }

        try
        {
            return (string)mail.EntryID;
        }
        catch
        {
            // A fresh GUID differs on every call, so a message reaching this branch gets a new key
            // each time it is seen.
            return System.Guid.NewGuid().ToString();
        }
    }
}
