/*
 * Saves an Outlook calendar appointment through late-bound COM calls, returning success or the
 * caught exception's message as a SendResult, and splits recipient strings on semicolons and
 * commas.
 */
using Syderio.Helpers;

namespace Syderio.Services;

public partial class OutlookArchiver : IDisposable
{
    public SendResult CreateAppointment(string subject, DateTime start, int durationMinutes, string location, string body, int reminderMinutes = 0)
    {
        // A missing connection throws instead of returning a failed SendResult.
        if (_outlookApp == null) throw new InvalidOperationException("Not connected to Outlook");

        try
        {
            dynamic app = _outlookApp;
            dynamic appt = app.CreateItem(1); // olAppointmentItem
            appt.Subject = subject ?? "";
            appt.Start = start;
            // Zero or negative durations fall back to 30 minutes.
            appt.Duration = durationMinutes > 0 ? durationMinutes : 30;
            // The default reminderMinutes of 0 leaves the reminder off.
            appt.ReminderSet = reminderMinutes > 0;
            if (reminderMinutes > 0) appt.ReminderMinutesBeforeStart = reminderMinutes;
            if (!string.IsNullOrWhiteSpace(location)) appt.Location = location;
            if (!string.IsNullOrWhiteSpace(body)) appt.Body = body;
            appt.Save();
            return new SendResult(true, "Calendar reminder saved.", "");
        }
        catch (Exception ex)
        {
            Logger.Warn($"OutlookArchiver.CreateAppointment: {ex.Message}");
            return new SendResult(false, ex.Message, "");
        }
    }

    /// <summary>
    /// Null gives an empty list; "a; b,,c" gives a, b and c, since blank pieces are dropped.
    /// </summary>
    private static List<string> SplitRecipients(string? s)
    {
        var list = new List<string>();
        foreach (var p in (s ?? "").Split(new[] { ';', ',' }))
        {
            var t = p.Trim();
            if (t.Length > 0) list.Add(t);
        }
        return list;
    }
}
