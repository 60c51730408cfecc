/*
 * Turns a NoCompanyScreen into one dialog, with the screen's State choosing the title, body text
 * and what the primary button does. The constructor stores that action in _primaryChoice, and
 * Primary_Click reads it back when the button is pressed. Each button handler sets Answer and then
 * DialogResult, which closes the dialog. If the person closes the window another way, Answer keeps
 * its Close default. Non-blank Info and Error values from the screen are shown under the main
 * text.
 */
using System.Windows;
using Syderio.Services.CompanyJoin;

namespace Syderio.Views
{
    /// <summary>
    /// The screen SydeRio puts in front of the person when their account is
    /// not tied to a company. Reads and writes nothing but the controls and
    /// the <see cref="Answer"/> the caller was given.
    /// </summary>
    public partial class NoCompanyWindow : Window
    {
        /// <summary>
        /// What the person chose, for the caller to act on once the window
        /// has gone. Default: they closed it, which is not a choice.
        /// </summary>
        public NoCompanyAnswer Answer { get; private set; } =
            new NoCompanyAnswer(NoCompanyChoice.Close, null);

        /// <summary>
        /// Every branch of the switch below overwrites this, either directly or through
        /// ShowSignOutOnly, so the Close value never reaches Primary_Click.
        /// </summary>
        private NoCompanyChoice _primaryChoice = NoCompanyChoice.Close;

        public NoCompanyWindow(NoCompanyScreen screen)
        {
            InitializeComponent();

            BtnCreate.Content = "Create my own company";
            BtnSignOut.Content = "Sign out";

            switch (screen.State)
            {
                case NoCompanyScreenState.JoinPrompt:
                    // A null or blank name falls back to "this company", so the title and body
                    // never read with an empty gap.
                    string company = string.IsNullOrWhiteSpace(screen.CompanyName)
                        ? "this company"
                        : screen.CompanyName;
                    TxtTitle.Text = JoinText.JoinTitle(company);
                    TxtBody.Text = JoinText.JoinBody(company);
                    BtnPrimary.Content = "Ask to join";
                    _primaryChoice = NoCompanyChoice.AskToJoin;
                    break;

                case NoCompanyScreenState.AskAdmin:
                    TxtTitle.Text = "Ask your company's admin";
                    TxtBody.Text = "Type the email address of the person who runs SydeRio at your " +
                                   "company. We will tell them you want to join.";
                    LblAdminEmail.Text = "Admin's email address";
                    // Only this state shows the email box, and Primary_Click reads it only when
                    // the choice is SendToAdmin.
                    AdminPanel.Visibility = Visibility.Visible;
                    TxtAdminEmail.Text = screen.PrefilledEmail ?? "";
                    BtnPrimary.Content = "Send";
                    _primaryChoice = NoCompanyChoice.SendToAdmin;
                    // Focus waits for Loaded so the box can take it once the window is up, and the
                    // person can type the address straight away.
                    Loaded += (_, _) => TxtAdminEmail.Focus();
                    break;

                case NoCompanyScreenState.ConfirmEmail:
                    TxtTitle.Text = "Please confirm your email address";
                    TxtBody.Text = "We sent you an email when you created your account. Open it, " +
                                   "confirm your address, then sign in again.";
                    ShowSignOutOnly();
                    break;

                // Any state not listed above lands here, not just SeeSupport.
                default: // SeeSupport
                    TxtTitle.Text = "Your account is linked to another company";
                    TxtBody.Text = "Please email help@support.example and we will sort it out.";
                    ShowSignOutOnly();
                    break;
            }

            // The info box stays collapsed unless the screen carries non-blank text.
            if (!string.IsNullOrWhiteSpace(screen.Info))
            {
                TxtInfo.Text = screen.Info;
                InfoBox.Visibility = Visibility.Visible;
            }
            // Called even when Error is null, which blanks and hides the error line.
            ShowError(screen.Error);

            // Bring the window to the front.
            Loaded += (_, _) => Activate();
        }

        /// <summary>
        /// Leaves sign-out as the only way forward, on the primary button, and hides the separate
        /// Create and Sign out buttons so sign-out is not offered twice.
        /// </summary>
        private void ShowSignOutOnly()
        {
            BtnPrimary.Content = "Sign out";
            _primaryChoice = NoCompanyChoice.SignOut;
            BtnCreate.Visibility = Visibility.Collapsed;
            BtnSignOut.Visibility = Visibility.Collapsed;
        }

        private void ShowError(string message)
        {
            TxtError.Text = message ?? "";
            // A whitespace-only message counts as no error and stays hidden.
            TxtError.Visibility = string.IsNullOrWhiteSpace(message)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            if (_primaryChoice == NoCompanyChoice.SendToAdmin)
            {
                string email = TxtAdminEmail.Text.Trim();
                // A loose check: "a@b" passes (length 3, has '@') and "ab" fails. On failure the
                // error shows, Answer is unchanged and the window stays open.
                if (email.Length < 3 || !email.Contains('@'))
                {
                    ShowError(JoinMessages.Describe("invalid_email", JoinContext.Request));
                    return;
                }
                // The caller gets the trimmed address, not the raw box text.
                Answer = new NoCompanyAnswer(NoCompanyChoice.SendToAdmin, email);
            }
            else
            {
                Answer = new NoCompanyAnswer(_primaryChoice, null);
            }
            DialogResult = true;
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // Works the same whatever State the screen was built with.
            Answer = new NoCompanyAnswer(NoCompanyChoice.CreateOwn, null);
            DialogResult = true;
        }

        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            Answer = new NoCompanyAnswer(NoCompanyChoice.SignOut, null);
            DialogResult = true;
        }
    }
}
