using System;
using System.Windows;
using System.Windows.Media;

namespace Syderio.Views
{
    /// <summary>
    /// Create an account without leaving the app.
    ///
    /// It only creates the identity. Joining the company is the next step
    /// and is its own door.
    /// </summary>
    public partial class CreateAccountDialog : Window
    {
        /// <summary>
        /// The address that was given at create, so the caller can put it
        /// straight into the sign in box instead of asking for it twice.
        /// </summary>
        public string? CreatedEmail { get; private set; }

        public CreateAccountDialog()
        {
            InitializeComponent();
            Title = Services.CompanyJoin.JoinText.CreateAccountTitleFor(App.FaceNow);
            TxtTitle.Text = Title;
            LblPassword.Text = "Password (at least 8 characters)";
            BtnCreate.Content = "Create account";
            Loaded += (_, _) => TxtName.Focus();
        }

        private void ShowMessage(string text, bool error)
        {
            TxtMessage.Text = text;
            TxtMessage.Foreground = error ? Brushes.IndianRed : Brushes.LightGreen;
            TxtMessage.Visibility = Visibility.Visible;
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtName.Text.Trim();
            var email = TxtEmail.Text.Trim();
            var password = TxtPassword.Password;

            if (name.Length == 0) { ShowMessage("Please type your name.", true); return; }
            if (email.Length < 5 || !email.Contains('@') || !email.Contains('.'))
            { ShowMessage("That does not look like an email address.", true); return; }
            if (password.Length < 8)
            { ShowMessage(
                "Please choose a password with at least 8 characters.",
                true);
                return; }

            // The whole window is disabled while the request runs, so a second Create or an edit
            // cannot start a second sign-up. The finally turns it back on even if SignUpAsync
            // throws; the exception itself is not caught here.
            IsEnabled = false;
            Services.CompanyJoin.SignUpOutcome outcome;
            try
            { outcome = await Services.CompanyJoin.DesktopSignUp.SignUpAsync(name, email, password, null); }
            finally
            { IsEnabled = true; }

            ShowMessage(
                Services.CompanyJoin.DesktopSignUp.Describe(outcome),
                outcome != Services.CompanyJoin.SignUpOutcome.Created);
            // On success the address is kept for the caller and Create is turned off so the same
            // account is not submitted twice. Cancel becomes Close.
            if (outcome == Services.CompanyJoin.SignUpOutcome.Created)
            {
                CreatedEmail = email;
                BtnCreate.IsEnabled = false;
                BtnClose.Content = "Close";
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // True only once an account was created, so the caller can tell a created account from
            // a cancel and read CreatedEmail only then.
            DialogResult = CreatedEmail != null;
        }
    }
}
