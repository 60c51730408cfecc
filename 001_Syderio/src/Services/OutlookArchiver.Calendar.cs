/*
 * Reads calendar entries from Outlook through late-bound COM calls, keeping those whose time span
 * overlaps a given range, and flattens each into a tuple of text, times and status flags. A single
 * restricted, sorted item collection is walked until the requested count is reached. Unreadable
 * optional properties fall back to defaults, a failing item is logged and skipped, and any other
 * failure is logged and ends the walk with whatever was already collected.
 */
using System.Globalization;
using Syderio.Helpers;
using Syderio.Views;
using ClosedXML.Excel;

namespace Syderio.Services
{
    public partial class OutlookArchiver : IDisposable
    {
        /// <summary>
        /// Reads appointment/meeting items from the default calendar folder whose date ranges
        /// overlap [<paramref name="from"/>, <paramref name="to"/>]. Returns at most
        /// <paramref name="maxItems"/> items.
        /// Recurring items are expanded by Outlook (IncludeRecurrences = true).
        /// </summary>
        public List<(string Subject, DateTime Start, DateTime End, string Location,
                     List<string> Attendees, string Organizer, string Body,
                     (bool IsMeeting, bool IsAllDay, int BusyStatus, int ResponseStatus, string Categories))>
            ReadCalendarItems(DateTime from, DateTime to, int maxItems = 10)
        {
            var results = new List<(string, DateTime, DateTime, string,
                                    List<string>, string, string,
                                    (bool, bool, int, int, string))>();
            // Without an Outlook application object, an empty list comes back rather than an
            // exception.
            if (_outlookApp == null) return results;
            try
            {
                dynamic mapi = _outlookApp.GetNamespace("MAPI");
                dynamic calFolder = mapi.GetDefaultFolder(9); // olFolderCalendar = 9
                dynamic items = calFolder.Items;
                // Outlook only expands recurring items when the collection is sorted by Start, so
                // this sort must come before IncludeRecurrences and Restrict.
                items.Sort("[Start]");
                items.IncludeRecurrences = true;
                // This is an overlap test with strict bounds: for a 9:00–10:00 range, an 8:00–9:00
                // item fails End > 9:00 and is excluded. The "g" format has minute precision, so
                // seconds in the bounds are dropped.
                string filter =
                    "[Start] < '" + to.ToString("g", CultureInfo.CurrentCulture) + "' " +
                    "AND [End] > '" + from.ToString("g", CultureInfo.CurrentCulture) + "'";
                dynamic restricted = items.Restrict(filter);

                foreach (dynamic calItem in (System.Collections.IEnumerable)restricted)
                {
                    // The limit is checked before each item is read, so a maxItems of zero or less
                    // yields an empty list.
                    if (results.Count >= maxItems) break;
                    try
                    {
                        // Attendees
                        var attendeeList = new List<string>();
                        // A failure partway through the recipients keeps the attendees already
                        // added, and the item is still returned.
                        try
                        {
                            foreach (dynamic r in (System.Collections.IEnumerable)calItem.Recipients)
                            {
                                string rName  = (string)(r.Name ?? "");
                                string rEmail = "";
                                try { rEmail = (string)(r.Address ?? ""); } catch { }
                                // For example, a recipient with an address containing '@' becomes
                                // "Name <address>". Otherwise only the name is kept.
                                string display = rEmail.Contains('@') ? rName + " <" + rEmail + ">" : rName;
                                if (!string.IsNullOrWhiteSpace(display)) attendeeList.Add(display.Trim());
                            }
                        }
                        catch { }

                        string body = "";
                        try { body = (string)(calItem.Body ?? ""); } catch { }
                        // Bodies are cut to their first 1500 characters.
                        if (body.Length > 1500) body = body.Substring(0, 1500);

                        bool isMeeting = false;
                        bool isAllDay  = false;
                        // Only MeetingStatus values 5 and 7 set the meeting flag.
                        try { int mt = (int)calItem.MeetingStatus; isMeeting = mt == 5 || mt == 7; } catch { }
                        try { isAllDay = (bool)calItem.AllDayEvent; } catch { }
                        // -1 marks a status that could not be read.
                        int busyStatus = -1, responseStatus = -1;
                        try { busyStatus    = (int)calItem.BusyStatus;    } catch { }
                        try { responseStatus = (int)calItem.ResponseStatus; } catch { }
                        string categories = "";
                        try { categories = (string)(calItem.Categories ?? ""); } catch { }

                        // The Start and End casts have no fallback of their own. If either fails,
                        // the outer catch logs the error and skips the item.
                        results.Add((
                            Subject:  (string)(calItem.Subject ?? ""),
                            Start:    (DateTime)calItem.Start,
                            End:      (DateTime)calItem.End,
                            Location: (string)(calItem.Location ?? ""),
                            Attendees: attendeeList,
                            Organizer: (string)(calItem.Organizer ?? ""),
                            Body:      body,
                            (isMeeting, isAllDay, busyStatus, responseStatus, categories)
                        ));
                    }
                    catch (Exception ex) { Logger.Warn("OutlookArchiver.ReadCalendarItems item: " + ex.Message); }
                }
            }
            catch (Exception ex) { Logger.Warn("OutlookArchiver.ReadCalendarItems: " + ex.Message); }
            // After an error, the items gathered before the failure are still returned.
            return results;
        }
    }
}
