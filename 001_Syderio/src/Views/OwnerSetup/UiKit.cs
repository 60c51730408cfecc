/*
 * Static helpers build every control of the owner setup pages with one palette and one set of
 * sizes and margins. The brushes are parsed once from hex strings and frozen, and each factory
 * applies them along with its defaults. Message builds a text block that starts hidden, and Show
 * reveals or hides it by its text, so a page clears a message by showing an empty string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Syderio.Views.OwnerSetup;

/// <summary>
/// Shared look for every step of the owner setup window. Nothing here changes what a page does;
/// it only builds UI.
/// </summary>
internal static class UiKit
{
    internal static readonly Brush Background = Frozen("#1E1E2E");
    /// <summary>
    /// Card and Field share one value but are separate fields, so either can be changed on its own.
    /// </summary>
    internal static readonly Brush Card = Frozen("#2A2A3E");
    internal static readonly Brush Field = Frozen("#2A2A3E");
    internal static readonly Brush Primary = Frozen("#7C3AED");
    internal static readonly Brush Secondary = Frozen("#3A3A5E");
    internal static readonly Brush White = Frozen("#FFFFFF");
    internal static readonly Brush Body = Frozen("#E5E7EB");
    internal static readonly Brush Muted = Frozen("#9CA3AF");
    internal static readonly Brush Accent = Frozen("#C4B5FD");
    internal static readonly Brush Warn = Frozen("#F59E0B");
    internal static readonly Brush Error = Frozen("#EF4444");

    private static Brush Frozen(string hex)
    {
        // A frozen brush cannot be modified, so one instance can be shared by all the controls and
        // threads that use it.
        SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// By default a label is 13 point, uses the Body brush, has no margin and wraps, so long hints
    /// fit the window width.
    /// </summary>
    internal static TextBlock Label(string text, double size = 13, Brush? foreground = null, bool bold = false, Thickness? margin = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = foreground ?? Body,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = margin ?? new Thickness(0)
    };

    internal static TextBlock Title(string text) => Label(text, 20, White, true, new Thickness(0, 0, 0, 6));

    internal static TextBlock Hint(string text) => Label(text, 12, Muted, margin: new Thickness(0, 0, 0, 10));

    /// <summary>
    /// Messages default to the Warn brush and start collapsed until Show is given non-blank text.
    /// </summary>
    internal static TextBlock Message(Brush? foreground = null) => new()
    {
        FontSize = 12,
        Foreground = foreground ?? Warn,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
        Visibility = Visibility.Collapsed
    };

    internal static void Show(TextBlock message, string text)
    {
        message.Text = text;
        // The text is set even when blank, so a hidden message keeps no stale wording.
        message.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    internal static Button MakeButton(string text, RoutedEventHandler click, bool primary = false)
    {
        // A primary button gets wider padding, bold text and the Primary brush. The right margin
        // of 8 spaces buttons placed side by side in a row.
        Button button = new()
        {
            Content = text,
            Padding = new Thickness(primary ? 18 : 12, 7, primary ? 18 : 12, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = White,
            Background = primary ? Primary : Secondary,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            FontWeight = primary ? FontWeights.Bold : FontWeights.Normal
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The NaN default leaves the height to layout. Multiline boxes accept Return, wrap, and show a
    /// scrollbar only when needed.
    /// </summary>
    internal static TextBox MakeBox(bool multiline = false, double height = double.NaN) => new()
    {
        Background = Field,
        Foreground = White,
        CaretBrush = White,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(8),
        FontSize = 13,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
        Height = height
    };

    /// <summary>
    /// The content can be any element, such as a panel holding a name and a note. A disabled box
    /// still shows its ticked state.
    /// </summary>
    internal static CheckBox MakeCheck(object content, bool isChecked, bool enabled = true) => new()
    {
        Content = content,
        IsChecked = isChecked,
        IsEnabled = enabled,
        Foreground = Body,
        FontSize = 13,
        Margin = new Thickness(0, 3, 0, 3)
    };

    /// <summary>Put a panel in its own rounded card.</summary>
    internal static Border CardAround(UIElement child) => new()
    {
        Background = Card,
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12),
        Margin = new Thickness(0, 0, 0, 10),
        Child = child
    };
}
