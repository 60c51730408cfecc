using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Services;

namespace Syderio.Views;

/// <summary>
/// Sign-in window. Start-up requires a connected account; afterwards the window
/// can be cancelled and the app keeps working with local files.
/// </summary>
public partial class SignInDialog : Window
{
    private readonly SupabaseClient _supabase;

    /// <summary>
    /// The wording the sign-in window shows for a given situation. <paramref name="neutral"/>
    /// is a launch that chose neither app (Options &gt; System &gt; Show start-up choice) — that
    /// window talks about Syderio rather than naming an app the user has not chosen yet.
    /// </summary>
    internal static SignInWording WordingFor(ProductFace face, bool neutral, bool prilebexOffice, bool firstRun, bool signedOutByUser)
    {
        var productName = ProductPlanPolicy.ProductName(face);
        var drive = face == ProductFace.FloDrive;

        var subtitle = drive ? "Sign in to your FloDrive account."
            : neutral ? NeutralSubtitleText : FullAppSubtitleText;

        // The office banner is only used when the app was named (not neutral) and prilebexOffice
        // is set.
        var banner = !neutral && prilebexOffice ? PrilebexOfficeBannerText : NeutralBannerText;
        var openAtCompanyStep = firstRun;
        if (signedOutByUser)
        {
            banner = SignedOutBannerText.Replace("using Syderio", "using " + productName);
            openAtCompanyStep = true;
        }

        return new SignInWording(
            "Sign in to " + productName,
            subtitle,
            banner,
            openAtCompanyStep,
            "Make your " + (drive ? "FloDrive" : "SydeRio") + " login. After you confirm your email you can join your company or start one");
    }

    /// <summary>
    /// ShowBanner is true on a first run or after a sign-out by the user.
    /// </summary>
    internal sealed record SignInWording(string Title, string Subtitle, string Banner, bool ShowBanner, string CreateAccountTip);
    internal const string NeutralBannerText = "Sign in with your email address or phone number and your password.";
    internal const string NeutralSubtitleText = "Sign in to your Syderio account.";
    internal const string SignedOutBannerText = "You are signed out. Sign in again below, or press Cancel to keep using Syderio signed out. You can sign in later by clicking your initial at the bottom left.";
    internal const string PrilebexOfficeBannerText = "Sign in with your work email address or your phone number. The starting password for office staff is SyderioUser. You can change it later in Settings.";
    internal const string FullAppSubtitleText = "Your Syderio account syncs the Planner and Diary modules with Supabase.";

    // The last password filled from the saved password. If it is the one that is
    // then rejected, it is removed so a stale saved password stops being reused.
    private string? _savedPassword;

    public SignInDialog(SupabaseClient supabase, bool firstRun, bool neutral = false, bool prilebexOffice = false)
    {
        InitializeComponent();

        _supabase = supabase;

        var wording = WordingFor(App.FaceNow, neutral, prilebexOffice, firstRun, _supabase.WasSignedOutByUser);
        Title = wording.Title;
        TxtSubtitle.Text = wording.Subtitle;
        TxtBanner.Text = wording.Banner;
        BtnCreateAccount.ToolTip = wording.CreateAccountTip;

        if (wording.ShowBanner)
            InfoBanner.Visibility = Visibility.Visible;

        // Pre-fill last email/phone, and the saved password if one was stored.
        var saved = SavedSignIn.Load(_supabase.LastSignInName);
        if (saved != null)
        {
            TxtEmail.Text = saved.Name;
            if (!string.IsNullOrEmpty(saved.Password))
            {
                _savedPassword = saved.Password;
                TxtPassword.Password = saved.Password;
                ChkRememberPassword.IsChecked = true;
            }
        }

        Loaded += (_, _) =>
        {
            // Focus goes to the first field that still needs typing.
            if (string.IsNullOrEmpty(TxtEmail.Text)) TxtEmail.Focus();
            else TxtPassword.Focus();
        };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        TxtError.Text = "";
        var typed = TxtEmail.Text.Trim();
        var password = TxtPassword.Password;

        if (string.IsNullOrWhiteSpace(typed) || string.IsNullOrWhiteSpace(password))
        {
            TxtError.Text = "Please enter your email or phone number, and your password.";
            return;
        }

        // The same field takes either a phone number or an email address.
        // A phone that is not a valid South African number (for example a
        // Dutch code) is refused here instead of being sent onward.
        if (!SouthAfricanPhone.TryReadSignInName(typed, out var signIn, out var refused))
        {
            TxtError.Text = refused ?? "Enter a valid South African phone number or email address.";
            return;
        }

        IsEnabled = false;
        bool ok;
        string? error;
        // signIn.Value is the normalised form, while the raw typed text is what gets remembered
        // for pre-filling.
        if (signIn.IsPhone)
        {
            (ok, error) = await _supabase.SignInWithPhoneAsync(signIn.Value, password);
        }
        else
        {
            (ok, error) = await _supabase.SignInAsync(signIn.Value, password);
        }
        // The window is enabled again before any result is handled, so it is also re-enabled when
        // sign-in fails.
        IsEnabled = true;

        // Both checks must pass. A call that reports success but leaves no session is treated as a
        // failure.
        if (ok && _supabase.IsSignedIn)
        {
            _supabase.LastSignInName = typed;
            // The remember-password choice is passed on here.
            SavedSignIn.AfterSuccessfulSignIn(typed, password, ChkRememberPassword.IsChecked == true);
            DialogResult = true;
            return;
        }

        var message = FriendlySignInError(error, signIn.IsPhone);

        // Drop a password that no longer matches, so the form stops pre-filling
        // one that will only be rejected again.
        if (_savedPassword != null && password == _savedPassword && IsWrongPassword(error))
        {
            SavedSignIn.Forget();
            _savedPassword = null;
            TxtPassword.Clear();
            ChkRememberPassword.IsChecked = false;
            message += " The password saved on this computer was not accepted, so it has been forgotten.";
        }

        TxtError.Text = message;
    }

    /// <summary>Whether Supabase rejected the email and password pair.</summary>
    private static bool IsWrongPassword(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return false;
        var lower = error.ToLowerInvariant();
        // This matches Supabase error text, so the check depends on that wording. The last test
        // catches a 400 status whose message mentions credentials.
        return lower.Contains("invalid_credentials")
            || lower.Contains("invalid login credentials")
            || lower.Contains("invalid_grant")
            || (lower.Contains("400") && lower.Contains("credential"));
    }

    /// <summary>True when Supabase refuses the sign-in because the email has not been confirmed yet.</summary>
    internal static bool IsEmailNotConfirmed(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return false;
        var lower = error.ToLowerInvariant();
        return lower.Contains("email_not_confirmed") || lower.Contains("email not confirmed");
    }

    private static string FriendlySignInError(string? error, bool isPhone = false)
    {
        var who = isPhone ? "phone number" : "email";
        if (string.IsNullOrWhiteSpace(error))
            return $"Sign-in failed. Check the {who} and password.";

        if (IsEmailNotConfirmed(error))
            return "Please confirm your email address first. Check your inbox for our email.";

        if (IsWrongPassword(error))
        {
            // A farm worker has no address to forget a password for — the
            // farm owner or the office sets a new one from the Team page.
            return isPhone
                ? "Phone number or password is wrong."
                : "Email or password is wrong, or this account has not been invited yet. Use \"Forgot password?\" to choose a new one.";
        }

        // Any other error is shown as Supabase returned it.
        return error;
    }

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        TxtError.Text = "";
        var typed = TxtEmail.Text.Trim();

        // A phone-number identity is not in Supabase Auth, so there is no
        // real mailbox to send a reset to.
        if (SouthAfricanPhone.TryReadSignInName(typed, out var signIn, out _) && signIn.IsPhone)
        {
            TxtError.Text = "A phone-number login cannot reset its own password. "
                + "Ask the farm owner or the office to set a new one.";
            return;
        }

        // The reset dialog is only pre-filled with text that looks like an email.
        var dlg = new ResetPasswordDialog(_supabase, typed.Contains('@') ? typed : "")
        {
            Owner = this
        };

        // A successful reset only counts when it also left a session.
        if (dlg.ShowDialog() == true && _supabase.IsSignedIn)
        {
            _supabase.LastSignInName = dlg.Email;
            SavedSignIn.AfterSuccessfulSignIn(dlg.Email, dlg.NewPassword, ChkRememberPassword.IsChecked == true);
            // They chose this password, so they are signed in with it.
            DialogResult = true;
        }
    }

    private void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CreateAccountDialog { Owner = this };
        dlg.ShowDialog();
        // CreatedEmail is null when the dialog was cancelled. The password is cleared so an old
        // one is not sent for the new account.
        if (dlg.CreatedEmail != null)
        {
            TxtEmail.Text = dlg.CreatedEmail;
            TxtPassword.Clear();
            TxtPassword.Focus();
        }
    }

    private void CreateCompany_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SetupWizard(_supabase) { Owner = this };
        // Completed is checked too, so the dialog closes only after the company has been created.
        if (dlg.ShowDialog() == true && dlg.Completed)
            DialogResult = true;
    }

    private void InvitedSignUp_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new InvitedSignUpDialog(_supabase) { Owner = this };
        if (dlg.ShowDialog() == true)
            DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
