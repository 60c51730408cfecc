using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloDrive.Services;

namespace Syderio.Modules.FloDrive.Views;

/// <summary>
/// The small window over an editor that opened a file someone else is editing: keep it open
/// read-only, be told when it is free, or close this copy. Once the file is free, the same window
/// offers to open it again. Closing the window without a choice keeps the file read-only.
/// </summary>
internal sealed class FileInUseWindow : Window
{
    private static readonly Brush Back = Frozen("#1E1E2E");
    private static readonly Brush Ink = Frozen("#FFFFFF");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush Purple = Frozen("#7C3AED");
    private static readonly Brush ButtonBack = Frozen("#3A3A5E");

    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private readonly StackPanel _buttons;

    private FileInUseWindow(string title, string line, string hint)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        ShowInTaskbar = true;
        Background = Back;
        var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
        stack.Children.Add(new TextBlock { Text = line, Foreground = Ink, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Tag = "file-in-use-line" });
        stack.Children.Add(new TextBlock { Text = hint, Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        stack.Children.Add(_buttons);
        Content = stack;
    }

    /// <summary>What the person chose for a locked file; read-only until they choose otherwise.</summary>
    public FileInUseChoice Choice { get; private set; } = FileInUseChoice.ReadOnly;

    /// <summary>For a file that became free: whether to open it again.</summary>
    public bool OpenChosen { get; private set; }

    /// <summary>The window for a file locked by someone else, placed beside the editor when its bounds are known.</summary>
    public static FileInUseWindow ForLocked(string fileName, string owner, DateTime? sinceLocal, Rect? editor)
    {
        var w = new FileInUseWindow("File in use",
            FloDriveLockPolicy.LockedForEditingLine(fileName, owner, sinceLocal),
            "You can read it, but changes you save would clash with theirs.");
        w.AddButton("Keep reading", false, () => w.Choice = FileInUseChoice.ReadOnly, "file-in-use-read-only");
        w.AddButton("Tell me when it is free", false, () => w.Choice = FileInUseChoice.Notify, "file-in-use-notify");
        w.AddButton("Close my copy", true, () => w.Choice = FileInUseChoice.Cancel, "file-in-use-cancel");
        if (editor is { } r)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = Math.Max(r.Left, r.Right - w.Width - 24);
            w.Top = r.Top + 64;
        }
        return w;
    }

    /// <summary>The window for a file that is free again.</summary>
    public static FileInUseWindow ForAvailable(string fileName)
    {
        var w = new FileInUseWindow("File available", FloDriveLockPolicy.AvailableNowLine(fileName),
            "Open it again to make changes.");
        w.AddButton("Not now", false, () => w.OpenChosen = false, "file-available-later");
        w.AddButton("Open", true, () => w.OpenChosen = true, "file-available-open");
        return w;
    }

    private void AddButton(string text, bool primary, Action choose, string tag)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, Foreground = Ink, FontSize = 12, FontWeight = FontWeights.SemiBold },
            Background = primary ? Purple : ButtonBack,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(8, 0, 0, 0),
            Tag = tag,
        };
        button.Click += (_, _) =>
        {
            choose();
            Close();
        };
        _buttons.Children.Add(button);
    }
}
