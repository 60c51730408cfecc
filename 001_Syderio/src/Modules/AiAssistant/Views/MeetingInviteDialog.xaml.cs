/*
 * Lets the user review a drafted meeting or private calendar entry before it is sent. The
 * constructor fills the fields with normalised defaults, relabels the window as a calendar
 * reminder when there are no attendees, and picks a meeting mode from the hints it was given. A
 * live preview re-parses the start time and duration on each edit. Send validates the input and
 * only then fixes Start, DurationMinutes and ReminderMinutes, so the caller should read the
 * properties only after DialogResult is true; the text properties always read the boxes live.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syderio.Modules.AiAssistant.Views;

/// <summary>
/// Confirm a meeting the agent has drafted so the user can change the subject / time /
/// length / attendees / location before it's sent as an Outlook invite.
/// </summary>
public partial class MeetingInviteDialog : Window
{
    public string Subject => TxtSubject.Text.Trim();
    /// <summary>
    /// Holds its default value until Send_Click succeeds; it is never set from the constructor
    /// argument.
    /// </summary>
    public DateTime Start { get; private set; }
    public int DurationMinutes { get; private set; } = 30;
    public string Attendees => TxtAttendees.Text.Trim();
    public string Location => TxtLocation.Text.Trim();
    public string Body => TxtBody.Text;
    public int ReminderMinutes { get; private set; } = 15;
    /// <summary>
    /// Teams is the fallback whenever neither the link option nor the in-person option is checked.
    /// </summary>
    public string OnlineMode => RbLink.IsChecked == true ? "link" : RbInPerson.IsChecked == true ? "in_person" : "teams";
    public string MeetingLink => TxtLink.Text.Trim();

    public MeetingInviteDialog(string subject, DateTime start, int durationMinutes, string attendees, string location, string body, int reminderMinutes = 15, string? onlineMode = null, string? meetingLink = null)
    {
        InitializeComponent();
        TxtSubject.Text = subject ?? "";
        TxtWhen.Text = start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // A zero or negative draft duration is shown as 30.
        TxtDuration.Text = (durationMinutes > 0 ? durationMinutes : 30).ToString();
        TxtAttendees.Text = attendees ?? "";
        TxtLocation.Text = location ?? "";
        TxtBody.Text = body ?? "";
        TxtLink.Text = meetingLink ?? "";
        // Only a negative reminder becomes 15; zero is kept as zero.
        TxtReminder.Text = (reminderMinutes >= 0 ? reminderMinutes : 15).ToString();
        // No attendees means the entry goes only to the user's own calendar, so the window title,
        // texts and button are relabelled.
        bool selfInvite = string.IsNullOrWhiteSpace(attendees);
        if (selfInvite)
        {
            Title = "Add calendar reminder";
            TxtHeading.Text = "Review calendar reminder";
            TxtIntro.Text = "Adds a private appointment to your own calendar. Check the time and reminder before saving.";
            BtnSend.Content = "Add to calendar";
        }
        var mode = (onlineMode ?? "").Trim().ToLowerInvariant();
        // Checks run in order: an explicit link mode, or no mode but a link; then any spelling of
        // in-person, or no mode with a location that does not look online; then Teams for a
        // meeting with attendees; otherwise in-person. For example, no mode with location "Zoom
        // call" and attendees gives Teams.
        if (mode == "link" || (mode.Length == 0 && !string.IsNullOrWhiteSpace(meetingLink))) RbLink.IsChecked = true;
        else if (mode == "in_person" || mode == "inperson" || mode == "in-person" || (mode.Length == 0 && !string.IsNullOrWhiteSpace(location) && !LooksOnline(location))) RbInPerson.IsChecked = true;
        else if (!selfInvite) RbTeams.IsChecked = true;   // real meeting with people → Teams by default
        else RbInPerson.IsChecked = true;                 // private reminder → keep it simple
        UpdateLinkEnabled();
        UpdatePreview();
        Loaded += (_, _) => TxtSubject.Focus();
    }

    /// <summary>
    /// Case-insensitive substring test, so any location text containing one of the four words
    /// counts as online.
    /// </summary>
    private static bool LooksOnline(string s) =>
        s.IndexOf("teams", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("online", StringComparison.OrdinalIgnoreCase) >= 0 ||
        s.IndexOf("zoom", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("meet", StringComparison.OrdinalIgnoreCase) >= 0;

    private void Mtype_Changed(object sender, RoutedEventArgs e) => UpdateLinkEnabled();

    /// <summary>The pasted-link box is only meaningful for the "paste a link" option.</summary>
    private void UpdateLinkEnabled()
    {
        // Radio-button events can fire during InitializeComponent, before TxtLink is assigned, so
        // the method exits if it is null.
        if (TxtLink == null) return;
        bool link = RbLink.IsChecked == true;
        TxtLink.IsEnabled = link;
        TxtLink.Opacity = link ? 1.0 : 0.45;
    }

    private void When_Changed(object sender, TextChangedEventArgs e) => UpdatePreview();

    /// <summary>Live confirmation: parse the typed start + duration and show the resulting end time, so an agent mistake (e.g. Friday 16:00 when asked 17:00, or a 60-minute meeting that should be 1 hour) is obvious before the invite goes out.</summary>
    private void UpdatePreview()
    {
        // Same null guard: the TextChanged event can fire while the window is still being built.
        if (TxtWhenPreview == null) return;
        var ok = new SolidColorBrush(Color.FromRgb(0xA7, 0xF3, 0xD0));    // mint
        var warn = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));  // amber
        if (!DateTime.TryParse((TxtWhen.Text ?? "").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
        {
            TxtWhenPreview.Foreground = warn;
            TxtWhenPreview.Text = "⚠ I can't read that date/time — use e.g. 2026-06-05 10:00.";
            return;
        }
        // A duration that cannot be read, or is not positive, becomes 30, the same rule Send_Click
        // applies.
        int duration = int.TryParse((TxtDuration.Text ?? "").Trim(), out var d) && d > 0 ? d : 30;
        var end = start.AddMinutes(duration);
        // For example, 120 gives "2 hours", 60 gives "1 hour" and 90 gives "90 min".
        string len = duration % 60 == 0 ? $"{duration / 60} hour{(duration / 60 == 1 ? "" : "s")}" : $"{duration} min";
        bool sameDay = end.Date == start.Date;
        // An end time on a later day also shows its weekday and date.
        string endTxt = sameDay ? end.ToString("HH:mm", CultureInfo.InvariantCulture) : end.ToString("dddd, dd MMM, HH:mm", CultureInfo.InvariantCulture);
        string line = $"📅 {start.ToString("dddd, dd MMM yyyy, HH:mm", CultureInfo.InvariantCulture)} → {endTxt}  ({len})";
        // The day-span warning comes before the past-time warning. For example, a start at 23:30
        // with 60 minutes crosses midnight, and Math.Ceiling on 1/24 of a day reports 1 day.
        if (!sameDay || duration > 12 * 60)
        {
            int days = (int)Math.Ceiling((end - start).TotalDays);
            TxtWhenPreview.Foreground = warn;
            TxtWhenPreview.Text = line + $"\n⚠ This meeting runs over {days} day(s) — check the length (60 = one hour).";
        }
        else if (start < DateTime.Now)
        {
            TxtWhenPreview.Foreground = warn;
            TxtWhenPreview.Text = line + "\n⚠ This is in the past.";
        }
        else
        {
            TxtWhenPreview.Foreground = ok;
            TxtWhenPreview.Text = line;
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // Subject, date and link are checked in that order, and each failure shows a message and
        // leaves the dialog open.
        if (string.IsNullOrWhiteSpace(Subject)) { MessageBox.Show("Please enter a subject.", "Send invite", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!DateTime.TryParse(TxtWhen.Text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            MessageBox.Show("Couldn't read the date/time. Use the format yyyy-MM-dd HH:mm, e.g. 2026-06-05 14:00.", "Send invite", MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        if (RbLink.IsChecked == true && string.IsNullOrWhiteSpace(MeetingLink))
        { MessageBox.Show("Paste the meeting link, or choose 'Create Teams link' or 'In-person'.", "Send invite", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Start, duration and reminder are assigned only after every check passes.
        Start = dt;
        DurationMinutes = int.TryParse(TxtDuration.Text.Trim(), out var mins) && mins > 0 ? mins : 30;
        // Unlike the constructor, a reminder that is zero, negative or unreadable becomes 0 here.
        ReminderMinutes = int.TryParse((TxtReminder.Text ?? "").Trim(), out var rem) && rem > 0 ? rem : 0;
        // Setting DialogResult to true closes a dialog opened with ShowDialog and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
}
