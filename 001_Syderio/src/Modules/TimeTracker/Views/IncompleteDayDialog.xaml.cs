/*
 * Shows a message about an incomplete day and returns one of three answers: open, snooze or later.
 */
using System.Windows;

namespace Syderio.Modules.TimeTracker.Views
{
    public partial class IncompleteDayDialog : Window
    {
        /// <summary>
        /// Open and snooze both set DialogResult to true, so callers tell them apart by these
        /// flags; later returns false with both flags left false.
        /// </summary>
        public bool OpenRequested { get; private set; }
        public bool Snoozed { get; private set; }

        public IncompleteDayDialog(string message)
        {
            InitializeComponent();
            TxtMessage.Text = message;
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenRequested = true;
            DialogResult = true;
            Close();
        }

        private void BtnSnooze_Click(object sender, RoutedEventArgs e)
        {
            Snoozed = true;
            DialogResult = true;
            Close();
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
