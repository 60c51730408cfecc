using System;

namespace Syderio.Services;

public partial class OutlookArchiver: IDisposable
{
    public SendResult SendMail(string to, string? cc, string subject, string body)
    {
        if (_outlookApp == null) throw new InvalidOperationException("Not connected to Outlook");
        try
        {
            var mail = _outlookApp.CreateItem(0) as dynamic; // 0 = MailItem
            mail.To = to ?? "";
            if (!string.IsNullOrWhiteSpace(cc)) mail.CC = cc;
            mail.Subject = subject ?? "";
            mail.Body = body ?? "";

            // Validate the recipient list. Outlook will queue an unresolvable
            // address into the Outbox and silently move on, leaving the user
            // waiting indefinitely for a delivery failure that may never come.
            // Catching it here lets the caller say "couldn't find that person"
            // and ask for a real email address instead.
            bool allResolved = mail.Recipients.ResolveAll();
            var unresolved = new System.Collections.Generic.List<string>();
            var resolved   = new System.Collections.Generic.List<string>();
            int count = (int)mail.Recipients.Count;
            // Outlook's Recipients collection is 1-based, so the loop runs from 1 to Count
            // inclusive.
            for (int i = 1; i <= count; i++)
            {
                var rec = mail.Recipients[i];
                string? recName = SafeStr(() => (string)rec.Name);
                bool recResolved = true;
                // If reading Resolved throws, the recipient counts as resolved here. ResolveAll's
                // own result still blocks the send.
                try { recResolved = (bool)rec.Resolved; } catch { }
                // Every recipient's name goes into this list, so the display string shows the
                // whole recipient list.
                resolved.Add(recName);
                if (!recResolved)
                    unresolved.Add(recName);
            }
            string resolvedDisplay = string.Join(", ", resolved);

            // Either check alone stops the send. The message then lists only names whose Resolved
            // flag read false, and that list can be empty.
            if (!allResolved || unresolved.Count > 0)
            {
                return new SendResult(false,
                    $"Outlook couldn't find an address for: {string.Join(", ", unresolved)}. " +
                    "Give me their email address and I'll try again.",
                    resolvedDisplay);
            }

            mail.Send();
            return new SendResult(true, "Sent.", resolvedDisplay);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn($"OutlookArchiver.SendMail: {ex.Message}");
            // No recipient names are available on failure, so the raw To string is echoed back
            // instead.
            return new SendResult(false, ex.Message, to ?? "");
        }
    }

    /// <summary>
    /// COM property reads can throw or return null. Both come back as an empty string, so one bad
    /// recipient doesn't abort the loop.
    /// </summary>
    private static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }

    private static string HtmlToPlainText(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Strip script/style blocks first so their contents don't leak through.
        var s = System.Text.RegularExpressions.Regex.Replace(html,
            @"<(script|style)[^>]*>.*?</\1>", " ",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Singleline);
        // Replace every remaining tag with a space.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"<[^>]+>", " ");
        // Decode entities, then collapse the whitespace runs the tag-strip left behind.
        s = System.Net.WebUtility.HtmlDecode(s);
        // For example, "a \n\t b" becomes "a b".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");
        return s.Trim();
    }

}
