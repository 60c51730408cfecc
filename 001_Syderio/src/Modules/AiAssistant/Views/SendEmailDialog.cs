/*
 * Modal email composer prefilled from the constructor's arguments, with null arguments shown as
 * empty. After a true result the caller reads the trimmed To, Cc and Subject and the untrimmed
 * Body straight from the text boxes.
 */
using System.Windows;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class SendEmailDialog : Window
    {
        public string To => TxtTo.Text.Trim();
        public string Cc => TxtCc.Text.Trim();
        public string Subject => TxtSubject.Text.Trim();
        public string Body => TxtBody.Text;

        public SendEmailDialog(string to, string cc, string subject, string body)
        {
            InitializeComponent();
            TxtTo.Text = to ?? "";
            TxtCc.Text = cc ?? "";
            TxtSubject.Text = subject ?? "";
            TxtBody.Text = body ?? "";
            Loaded += (_, _) => TxtTo.Focus();
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            // A whitespace-only recipient counts as blank, and the window stays open so the user
            // can correct it.
            if (string.IsNullOrWhiteSpace(To))
            {
                MessageBox.Show("Please enter a recipient.", "Send email", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
