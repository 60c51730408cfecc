/*
 * Lets an invited person create their own account. Create checks the email and passwords on the
 * screen, then signs up through the client. The dialog closes with true only when sign-up
 * succeeded and left the client signed in. When email confirmation is still needed it stays open
 * with a note instead, and the title follows the current product face.
 */
using System;
using System.Windows;
using Syderio.Services;

namespace Syderio.Views
{
    /// <summary>
    /// Create your own account when somebody has invited you onto a
    /// company.
    /// </summary>
    public partial class InvitedSignUpDialog : Window
    {
        private readonly SupabaseClient _supabase;

        public InvitedSignUpDialog(SupabaseClient supabase)
        {
            InitializeComponent();
            _supabase = supabase;
            Title = TitleFor(App.FaceNow);
        }

        /// <summary>
        /// Static, so the title can be built from a face without creating a window.
        /// </summary>
        internal static string TitleFor(ProductFace face)
        {
            return "Create your " + ProductPlanPolicy.ProductName(face) + " account";
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Text = "";
            var email = TxtEmail.Text.Trim();
            // The only address check is an '@', so "a@b" is accepted.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                TxtError.Text = "Please enter the email address you were invited with.";
                return;
            }
            if (TxtPassword.Password.Length < 6)
            {
                TxtError.Text = "Password must be at least 6 characters.";
                return;
            }
            if (TxtPassword.Password != TxtPassword2.Password)
            {
                TxtError.Text = "Passwords don't match.";
                return;
            }

            // The whole window is disabled during the call, so the form cannot be submitted twice.
            IsEnabled = false;
            var (ok, needsConfirm, err) = await _supabase.SignUpAsync(email, TxtPassword.Password);
            IsEnabled = true;
            if (!ok)
            {
                TxtError.Text = "Couldn't create your account: " + (err ?? "unknown error");
                return;
            }
            // Sign-up can succeed without a session, either because confirmation is pending or
            // because the client is not signed in. The dialog then stays open rather than
            // reporting success.
            if (needsConfirm || !_supabase.IsSignedIn)
            {
                TxtError.Text = "Account created — please confirm your email, then sign in.";
                return;
            }
            DialogResult = true;
        }

        /// <summary>
        /// Cancel always closes with false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
