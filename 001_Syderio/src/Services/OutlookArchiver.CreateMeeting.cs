/*
 * Builds an Outlook meeting request through the class's `_outlookApp` connection, which must be
 * set before calling. It fills in the subject, time and details, then adds every attendee as a
 * required recipient. It sends only when there is at least one attendee and all of them resolve.
 * Every exception after the connection check is logged and returned as a failed SendResult rather
 * than thrown.
 */
using Syderio.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Services
{
    public partial class OutlookArchiver : IDisposable
    {
        /// <summary>
        /// Create an Outlook meeting request and send it to the attendees. Throws if not connected to Outlook.
        /// Returns a SendResult that lists who was invited (for confirmation text).
        /// </summary>
        public SendResult CreateMeeting(string subject, DateTime start, int durationMinutes,
            string location, string body, string attendees, int reminderMinutes = 0)
        {
            // This check sits outside the try, so a missing connection throws instead of becoming
            // a failed SendResult.
            if (_outlookApp == null) throw new InvalidOperationException("Not connected to Outlook");

            try
            {
                // olAppointmentItem = 1
                var appt = _outlookApp.CreateItem(1);
                appt.MeetingStatus = 1; // olMeeting = 1  — this converts the appointment into a meeting request
                appt.Subject      = subject ?? "";
                appt.Start        = start;
                // A zero or negative duration falls back to 30 minutes, so 0 becomes 30.
                appt.Duration     = durationMinutes > 0 ? durationMinutes : 30;
                // A reminderMinutes of 0 or less turns the reminder off, and any failure to set it
                // is swallowed so it can't stop the invite.
                try { appt.ReminderSet = reminderMinutes > 0; if (reminderMinutes > 0) appt.ReminderMinutesBeforeStart = reminderMinutes; } catch { }
                if (!string.IsNullOrWhiteSpace(location)) appt.Location = location;
                if (!string.IsNullOrWhiteSpace(body))     appt.Body     = body;

                var rcps = SplitRecipients(attendees);
                foreach (var r in rcps)
                {
                    var rec = appt.Recipients.Add(r);
                    rec.Type = 1; // olRequired = 1
                }

                // If anyone couldn't be resolved, stop here and tell the user who to fix.
                bool unresolved = !appt.Recipients.ResolveAll();
                var resolved = new List<string>();
                var unresolved2 = new List<string>();
                // Outlook's Recipients collection is 1-based, so the loop runs from 1 to cnt
                // inclusive.
                int cnt = (int)appt.Recipients.Count;
                for (int i = 1; i <= cnt; i++)
                {
                    var rec = appt.Recipients[i];
                    string nm = SafeStr(() => (string)rec.Name);
                    bool ok = true;
                    // If the Resolved flag can't be read, the recipient counts as resolved.
                    try { ok = (bool)rec.Resolved; } catch { }
                    // This list collects every recipient name, resolved or not, for the
                    // confirmation text.
                    resolved.Add(nm);
                    if (!ok) unresolved2.Add(nm);
                }
                var who = string.Join(", ", resolved);
                if (cnt == 0) return new SendResult(false, "No attendees — who should I invite?", "");
                if (unresolved || unresolved2.Count > 0)
                    return new SendResult(false,
                        "Outlook couldn't find an address for: " + string.Join(", ", unresolved2) +
                        ". Give me their email and I'll try again.", who);

                appt.Send();
                return new SendResult(true, "Meeting invite sent.", who);
            }
            catch (Exception ex)
            {
                Logger.Warn("OutlookArchiver.CreateMeeting: " + ex.Message);
                // Here the raw attendees string stands in for the joined names.
                return new SendResult(false, ex.Message, attendees ?? "");
            }
        }
    }
}
