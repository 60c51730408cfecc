using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// The questions asked before anything is deleted or taken away: a plain danger question with
/// the yes spelled out, and the choice between deleting a folder and only stopping its sync.
/// Every window starts on the safe answer; closing it counts as no.
/// </summary>
public static class FloSyncDeleteDialogs
{
    private static readonly Brush Card = Frozen("#1E1E2E");
    private static readonly Brush Ink = Frozen("#FFFFFF");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush Red = Frozen("#F87171");

    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>The question for taking folders off one computer.</summary>
    public static string OneComputerQuestion(string subject, string computer)
        => subject + " will be deleted from " + computer + ", after it has sent any changes it has not sent yet. "
           + "The other computers keep their copies. Delete it from " + computer + "?";

    /// <summary>
    /// A danger question: the red button says exactly what happens; Cancel is the default.
    /// </summary>
    public static bool ConfirmDanger(Window? owner, string title, string question, string confirmText, string? warning = null)
    {
        var win = NewWindow(owner, title);
        var stack = Body(question, warning);
        bool yes = false;
        var row = Buttons();
        var cancel = FloSyncAccessView.BuildButton("Cancel", 12, new Thickness(0), double.NaN, 30);
        cancel.IsCancel = true;
        cancel.IsDefault = true;
        cancel.Tag = "danger-cancel";
        var confirm = FloSyncAccessView.BuildButton(confirmText, 12, new Thickness(8, 0, 0, 0), double.NaN, 30, accent: true);
        confirm.Background = Red;
        confirm.Tag = "danger-confirm";
        confirm.Click += (_, _) => { yes = true; win.Close(); };
        row.Children.Add(cancel);
        row.Children.Add(confirm);
        stack.Children.Add(row);
        win.Content = stack;
        win.ShowDialog();
        return yes;
    }

    /// <summary>
    /// Delete a folder for everyone, or only stop syncing it. With a reason why stopping is
    /// refused, only deleting and cancelling are offered, and the reason is shown.
    /// </summary>
    public static FloSyncDeleteChoice Choose(Window? owner, string name, string? stopRefusal)
        => ChooseCore(owner, "Delete " + name,
            "What should happen to \"" + name + "\"?\n\nDelete for everyone: every computer removes it and the "
            + "server keeps it in FloDrive Deleted Items for a while.\nStop syncing: every copy stays where it is "
            + "but is no longer kept up to date.",
            "Delete for everyone", stopRefusal, null);

    /// <summary>Delete folders from one computer, or only stop syncing them there.</summary>
    public static FloSyncDeleteChoice ChooseForComputer(Window? owner, string subject, string computer, string? stopRefusal, string? small)
        => ChooseCore(owner, "Take folders away from " + computer,
            OneComputerQuestion(subject, computer) + "\n\nOr stop syncing: the copy stays on " + computer
            + " but is no longer kept up to date.",
            "Delete from " + computer, stopRefusal, small);

    private static FloSyncDeleteChoice ChooseCore(Window? owner, string title, string question, string deleteText, string? stopRefusal, string? small)
    {
        var win = NewWindow(owner, title);
        var stack = Body(question, small);
        if (!string.IsNullOrEmpty(stopRefusal))
            stack.Children.Add(new TextBlock { Text = stopRefusal, Foreground = Grey, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var choice = FloSyncDeleteChoice.Cancel;
        var row = Buttons();
        var cancel = FloSyncAccessView.BuildButton("Cancel", 12, new Thickness(0), double.NaN, 30);
        cancel.IsCancel = true;
        cancel.IsDefault = true;
        row.Children.Add(cancel);
        if (string.IsNullOrEmpty(stopRefusal))
        {
            var stop = FloSyncAccessView.BuildButton("Stop syncing", 12, new Thickness(8, 0, 0, 0), double.NaN, 30);
            stop.Tag = "choice-stop";
            stop.Click += (_, _) => { choice = FloSyncDeleteChoice.StopSyncing; win.Close(); };
            row.Children.Add(stop);
        }
        var delete = FloSyncAccessView.BuildButton(deleteText, 12, new Thickness(8, 0, 0, 0), double.NaN, 30, accent: true);
        delete.Background = Red;
        delete.Tag = "choice-delete";
        delete.Click += (_, _) => { choice = FloSyncDeleteChoice.Delete; win.Close(); };
        row.Children.Add(delete);
        stack.Children.Add(row);
        win.Content = stack;
        win.ShowDialog();
        return choice;
    }

    private static Window NewWindow(Window? owner, string title) => new()
    {
        Title = title,
        Width = 460,
        SizeToContent = SizeToContent.Height,
        ResizeMode = ResizeMode.NoResize,
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        Owner = owner,
        ShowInTaskbar = false,
        Background = Card,
    };

    private static StackPanel Body(string question, string? small)
    {
        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(new TextBlock { Text = question, Foreground = Ink, FontSize = 13, TextWrapping = TextWrapping.Wrap, Tag = "danger-question" });
        if (!string.IsNullOrEmpty(small))
            stack.Children.Add(new TextBlock { Text = small, Foreground = Grey, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        return stack;
    }

    private static StackPanel Buttons() => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 16, 0, 0),
    };
}
