using System.Globalization;
using System.Windows;

namespace Syderio.Modules.AiAssistant.Views
{
    /// <summary>
    /// Review of a meeting invite before it is sent: the title, start, length, reminder and body
    /// can be changed; the attendees and the meeting type are shown as they will go out.
    /// </summary>
    public partial class SendMeetingInviteDialog : Window
    {
        public string EventTitle => TxtTitle.Text.Trim();
        public DateTime StartAt { get; private set; }
        public int DurationMinutes { get; private set; }
        public int ReminderMinutes { get; private set; }
        public string Body => TxtBody.Text;

        public SendMeetingInviteDialog(string subject, DateTime start, int durationMinutes, string? attendees,
            string body, bool online, int reminderMinutes)
        {
            InitializeComponent();
            TxtTitle.Text = subject ?? "";
            TxtStart.Text = start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            TxtDuration.Text = durationMinutes.ToString(CultureInfo.InvariantCulture);
            TxtReminder.Text = reminderMinutes.ToString(CultureInfo.InvariantCulture);
            TxtAttendees.Text = string.IsNullOrWhiteSpace(attendees) ? "(none — saved to your own calendar)" : attendees;
            TxtType.Text = online ? "Online (Teams)" : "In person";
            TxtBody.Text = body ?? "";
            Loaded += (_, _) => TxtTitle.Focus();
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            // The same limits as the tool: one meeting of 5 minutes to 12 hours, a reminder of up
            // to a month.
            if (string.IsNullOrWhiteSpace(EventTitle)
                || !DateTime.TryParseExact(TxtStart.Text.Trim(), new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                || !int.TryParse(TxtDuration.Text.Trim(), out var duration) || duration < 5 || duration > 720
                || !int.TryParse(TxtReminder.Text.Trim(), out var reminder) || reminder < 0 || reminder > 60 * 24 * 30)
            {
                MessageBox.Show("Please give a title, a start as yyyy-MM-dd HH:mm, a length of 5 to 720 minutes and a reminder of 0 or more minutes.",
                    "Send meeting invite", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            StartAt = start;
            DurationMinutes = duration;
            ReminderMinutes = reminder;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
