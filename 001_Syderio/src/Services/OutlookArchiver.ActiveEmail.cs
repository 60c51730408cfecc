/*
 * Reads the mail item the user is looking at in Outlook, preferring an open inspector window and
 * falling back to the first item selected in the active explorer. Failures in either lookup are
 * swallowed so the next source can be tried. Fields are read one by one so that a single
 * unreadable property does not lose the rest, and any other failure is logged and yields null.
 */
using System;
using Syderio.Helpers;

namespace Syderio.Services;

public partial class OutlookArchiver : IDisposable

{
    public ActiveEmail? ReadActiveEmail()
    {
        // Thrown before the try, so it reaches the caller instead of being logged and turned into
        // null.
        if (_outlookApp == null) throw new InvalidOperationException("Not connected to Outlook");
        try
        {
            object? item = null;
            int inspectorCount = 0;
            try
            {
                dynamic app = _outlookApp;
                dynamic active = app.ActiveInspector();
                var cur = active == null ? null : active.CurrentItem;
                if (cur != null && IsMailItem(cur) == true)
                {
                    item = cur;
                    inspectorCount = 1;
                }
            }
            catch { }

            if (item == null)
            {
                try
                {
                    dynamic app = _outlookApp;
                    dynamic explorer = app.ActiveExplorer();
                    var selection = explorer == null ? null : explorer.Selection;
                    if (selection != null && (int)selection.Count > 0)
                    {
                        int n = (int)selection.Count;
                        // Records how many items are selected, so three selected gives 3, though
                        // only the first is read; Outlook collections start at index 1.
                        inspectorCount = n;
                        if (IsMailItem(selection[1]) == true) item = selection[1];
                    }
                }
                catch { }
            }

            if (item == null) return null;

            dynamic d = item!;
            string Subject       = SafeStr(() => (string)d.Subject);
            string Body          = SafeStr(() => (string)d.Body);
            // When the plain-text body is blank, the text is derived from the HTML body instead.
            if (string.IsNullOrWhiteSpace(Body))
                Body = HtmlToPlainText(SafeStr(() => (string)d.HTMLBody));
            string SenderName    = SafeStr(() => (string)d.SenderName);
            string SenderAddress = ExtractSenderEmail(d);
            DateTime? ReceivedAt = null;
            // Stays null when the property cannot be read or cast.
            try { ReceivedAt = (DateTime)d.ReceivedTime; } catch { }
            string To            = SafeStr(() => (string)d.To);
            string CC            = SafeStr(() => (string)d.CC);

            return new ActiveEmail(
                Subject, Body, SenderName, SenderAddress, ReceivedAt, To, CC,
                inspectorCount);
        }
        catch (Exception ex)
        {
            Logger.Warn($"OutlookArchiver.ReadActiveEmail: {ex.Message}");
            return null;
        }
    }

}
