using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Data;
using Syderio.Services;

namespace Syderio.Views;

/// <summary>
/// The account box behind the badge at the bottom left: the name kept on this computer, who is
/// signed in, and the choice the caller acts on (<see cref="Action"/>): the profile, sign in, or
/// sign out to change account.
/// </summary>
public sealed class AccountDialog : Window
{
    private readonly SyderioDatabase _db;
    private readonly TextBox _firstName = new() { Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBox _surname = new() { Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>What the person chose; None when the box was just closed.</summary>
    public AccountAction Action { get; private set; } = AccountAction.None;

    public AccountDialog(SyderioDatabase db, string? signedInEmail, SupabaseClient? supabase, bool farmOnly, bool offerChangeAccount)
    {
        _db = db;
        Title = "Your account";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E));

        bool signedIn = supabase?.IsSignedIn == true;
        _firstName.Text = db.GetSetting("FirstName") ?? "";
        _surname.Text = db.GetSetting("Surname") ?? "";

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "First name", Foreground = Brushes.White });
        panel.Children.Add(_firstName);
        panel.Children.Add(new TextBlock { Text = "Surname", Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(_surname);
        panel.Children.Add(new TextBlock
        {
            Text = signedIn ? "Signed in as " + (string.IsNullOrWhiteSpace(signedInEmail) ? supabase!.CurrentPhone ?? "" : signedInEmail) : "Not signed in.",
            Foreground = Brushes.LightGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0),
        });

        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        if (signedIn && !farmOnly)
            buttons.Children.Add(Choice("My profile", AccountAction.OpenProfile));
        if (!signedIn)
            buttons.Children.Add(Choice("Sign in", AccountAction.SignIn));
        else if (offerChangeAccount || farmOnly)
            buttons.Children.Add(Choice("Sign out", AccountAction.SignOut));
        var save = new Button { Content = "Save", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 8), IsDefault = true };
        save.Click += (_, _) => { SaveName(); Close(); };
        buttons.Children.Add(save);
        panel.Children.Add(buttons);
        Content = panel;
    }

    private Button Choice(string text, AccountAction action)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 8) };
        button.Click += (_, _) => { SaveName(); Action = action; Close(); };
        return button;
    }

    // The name is written only when it is not blank, so a cleared box never wipes it.
    private void SaveName()
    {
        if (!string.IsNullOrWhiteSpace(_firstName.Text)) _db.SetSetting("FirstName", _firstName.Text.Trim());
        if (!string.IsNullOrWhiteSpace(_surname.Text)) _db.SetSetting("Surname", _surname.Text.Trim());
    }
}
