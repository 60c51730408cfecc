using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syderio.Views;

/// <summary>
/// Asks the company's owner, once, which drive letter the company files use on every computer.
/// The window only draws: <see cref="Services.CompanyDriveLetterFlow"/> decides who is asked and
/// what happens with the answer.
/// </summary>
public sealed class CompanyDriveLetterDialog : Window
{
    private readonly ComboBox _letters = new() { Margin = new Thickness(0, 12, 0, 0), MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>The chosen letter, or null when the window was closed or the user is not the owner.</summary>
    public char? Chosen { get; private set; }

    private CompanyDriveLetterDialog(IReadOnlyList<char> offered)
    {
        Title = "Your company's drive letter";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E));

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "Choose the drive letter your company's files will have on every computer. " +
                   "Everyone who joins gets the same letter, so it cannot change later.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White,
        });
        foreach (char letter in offered)
            _letters.Items.Add(letter + ":");
        _letters.SelectedIndex = offered.Count > 0 ? 0 : -1;
        panel.Children.Add(_letters);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var notOwner = new Button { Content = "I am not the owner", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        notOwner.Click += (_, _) => { Chosen = null; DialogResult = false; };
        var use = new Button { Content = "Use this letter", Padding = new Thickness(12, 4, 12, 4), IsDefault = true };
        use.Click += (_, _) =>
        {
            if (_letters.SelectedItem is not string text || text.Length == 0) return;
            Chosen = text[0];
            DialogResult = true;
        };
        buttons.Children.Add(notOwner);
        buttons.Children.Add(use);
        panel.Children.Add(buttons);
        Content = panel;
    }

    /// <summary>Shows the window over the app and returns the owner's letter, or null.</summary>
    public static char? Ask(IReadOnlyList<char> offered)
    {
        var dialog = new CompanyDriveLetterDialog(offered);
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible && w != dialog);
        if (owner != null) dialog.Owner = owner;
        return dialog.ShowDialog() == true ? dialog.Chosen : null;
    }
}
