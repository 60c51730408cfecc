/*
 * Runs a password reset in two steps against the client it is given. Send_Click checks the address
 * and asks for a reset email. Set_Click checks the pasted proof, the new password's length and
 * that both password boxes match, then calls CompletePasswordResetAsync. The dialog succeeds only
 * when that call reports ok and the client ends up signed in; it then keeps the password in
 * NewPassword and sets DialogResult. Email is read live from the box each time, so an edit between
 * steps changes which address is used.
 */
using System.Windows;
using System.Windows.Media;
using Syderio.Services;

namespace Syderio.Views
{
    /// <summary>
    /// Forgot-password dialog.
    /// Two steps: send a reset email; then the person pastes the link from
    /// that email and chooses a new password, which signs them in.
    /// </summary>
    public partial class ResetPasswordDialog : Window
    {
        /// <summary>
        /// Say picks Ok or Bad as the status line colour.
        /// </summary>
        private static readonly Brush Ok = new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99));
        private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));

        private readonly SupabaseClient _supabase;

        /// <summary>The email the reset is for (valid once the reset worked).</summary>
        public string Email { get { return TxtEmail.Text.Trim(); } }

        /// <summary>The new password (valid once the reset worked).</summary>
        internal string NewPassword { get; private set; } = "";

        /// <summary>
        /// The given email fills the box, and Loaded focuses the box if it is empty, otherwise the
        /// Send button.
        /// </summary>
        public ResetPasswordDialog(SupabaseClient supabase, string email)
        {
            InitializeComponent();
            _supabase = supabase;
            TxtEmail.Text = email;
            Loaded += (_, _) =>
            {
                if (string.IsNullOrEmpty(TxtEmail.Text)) TxtEmail.Focus();
                else BtnSend.Focus();
            };
        }

        private void Say(string text, bool ok)
        {
            TxtStatus.Text = text;
            TxtStatus.Foreground = ok ? Ok : Bad;
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (!LooksLikeEmail(Email))
            {
                Say("Type the email address you sign in with.", false);
                return;
            }
            // The whole window is disabled while the request runs, so neither button can start a
            // second call.
            IsEnabled = false;
            var (ok, reason) = await _supabase.RequestPasswordResetAsync(Email);
            IsEnabled = true;

            // The wording is the same whether or not the account exists.
            if (ok)
                Say("If " + Email + " has a Syderio account, a reset email is on its way. "
                    + "In it, click the link and choose a new password, then sign in here. "
                    + "If the page that opens has no password box, copy that page's address "
                    + "(or right-click the link, Copy link) and paste it in the box below. "
                    + "Check the junk folder if it does not arrive in a few minutes.", true);
            else
                Say("The reset email could not be sent: " + reason, false);
        }

        private async void Set_Click(object sender, RoutedEventArgs e)
        {
            if (!LooksLikeEmail(Email))
            {
                Say("Type the email address you sign in with.", false);
                return;
            }
            // This only checks that the pasted text can be read; the raw TxtLink.Text is what gets
            // sent below.
            if (PasswordResetProof.Read(TxtLink.Text) == null)
            {
                Say("Paste the reset link from the email (right-click it, Copy link), " +
                    "the address it opened, or the code in it.", false);
                return;
            }
            if (PwdNew.Password.Length < 8)
            {
                Say("The new password must be at least 8 characters.", false);
                return;
            }
            if (PwdNew.Password != PwdConfirm.Password)
            {
                Say("The two passwords do not match. Please type them again.", false);
                return;
            }

            IsEnabled = false;
            // Kept in a local before the await so NewPassword holds exactly what was sent.
            string newPassword = PwdNew.Password;
            var (ok, reason) = await _supabase.CompletePasswordResetAsync(Email, TxtLink.Text, newPassword);
            IsEnabled = true;

            // Both conditions are needed. An ok result without a signed-in client shows the
            // reason, or a fallback if it is null.
            if (ok && _supabase.IsSignedIn)
            {
                NewPassword = newPassword;
                DialogResult = true;
            }
            else
            {
                Say(reason ?? "The password could not be reset.", false);
            }
        }

        /// <summary>True for something shaped like an email: at least name@domain.x.</summary>
        internal static bool LooksLikeEmail(string s)
        {
            s = s.Trim();
            int at = s.IndexOf('@');
            return at > 0 && at < s.Length - 3
                && s.IndexOf('.', at) > at + 1
                && !s.Contains(' ');
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting false closes the dialog and leaves NewPassword empty.
            DialogResult = false;
        }
    }
}
