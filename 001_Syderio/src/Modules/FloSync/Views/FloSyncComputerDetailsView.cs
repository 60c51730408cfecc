using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// The card a computer on the ring opens: whether it is connected, which program and version it
/// runs and what is wrong with it, its drive encryption and load, and the way on to its folders.
/// The server's card also lists the cloud speed limits and, for the owner, every computer's drive
/// encryption and whether the server drive is shown as FloDrive.
/// </summary>
internal sealed class FloSyncComputerDetailsView : UserControl
{
    private static readonly Brush Ink = Frozen("#FFFFFF");
    private static readonly Brush Grey = Frozen("#9CA3AF");
    private static readonly Brush Green = Frozen("#34D399");
    private static readonly Brush Red = Frozen("#F87171");
    private static readonly Brush Line = Frozen("#3A3A5E");

    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private readonly TextBlock _title = new() { Foreground = Ink, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Tag = "details-title" };
    private readonly TextBlock _state = new() { FontSize = 12, Margin = new Thickness(0, 2, 0, 0), Tag = "details-state" };
    private readonly StackPanel _health = new() { Margin = new Thickness(0, 8, 0, 0), Tag = "details-health" };
    private readonly TextBlock _encryption = new() { Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Tag = "details-encryption" };
    private readonly TextBlock _load = new() { Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Tag = "details-load" };
    private readonly TextBlock _message = new() { Foreground = Red, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };

    public FloSyncComputerDetailsView(string deviceId, string name, bool server, ComputerHealth? health,
        bool connected, bool isThisPc, DateTime? lastSeenUtc, bool canOpenAccess,
        IReadOnlyList<string>? speedLimits, IReadOnlyList<DriveEncryptionEntry>? driveEncryption,
        MachineLoad? load, IReadOnlyList<string>? fleet, bool? shownAsFloDrive, Func<bool, string>? setShownAsFloDrive)
    {
        DeviceId = deviceId;
        var stack = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(_title);
        var close = FloSyncAccessView.BuildButton("×", 14, new Thickness(8, 0, 0, 0), 28, 26);
        close.Tag = "details-close";
        close.ToolTip = "Close";
        close.Click += (_, _) => CloseRequested?.Invoke();
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        stack.Children.Add(head);
        stack.Children.Add(_state);
        stack.Children.Add(_health);
        stack.Children.Add(_encryption);
        stack.Children.Add(_load);

        if (speedLimits is { Count: > 0 })
        {
            stack.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 10, 0, 6) });
            foreach (var line in speedLimits)
                stack.Children.Add(new TextBlock { Text = line, Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Tag = "details-speed" });
        }
        if (fleet is { Count: > 0 })
        {
            stack.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 10, 0, 6) });
            stack.Children.Add(new TextBlock { Text = "Drive encryption on every computer", Foreground = Ink, FontSize = 12, FontWeight = FontWeights.SemiBold });
            foreach (var line in fleet)
                stack.Children.Add(new TextBlock { Text = line, Foreground = Grey, FontSize = 12, TextWrapping = TextWrapping.Wrap, Tag = "details-fleet" });
        }
        if (shownAsFloDrive is { } shown && setShownAsFloDrive is not null)
        {
            var check = new CheckBox
            {
                Content = "Show the server's drive as FloDrive",
                IsChecked = shown,
                Foreground = Grey,
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0),
                Tag = "details-shown-as-flodrive",
            };
            check.Click += (_, _) =>
            {
                var on = check.IsChecked == true;
                var error = setShownAsFloDrive(on);
                if (!string.IsNullOrEmpty(error))
                {
                    check.IsChecked = !on;
                    ShowMessage(error);
                }
                else ShowMessage("");
            };
            stack.Children.Add(check);
        }
        stack.Children.Add(_message);

        if (canOpenAccess)
        {
            var folders = FloSyncAccessView.BuildButton(server ? "Folders on the server..." : "Folders on this computer...", 12, new Thickness(0, 12, 0, 0), double.NaN, 28, accent: true);
            folders.HorizontalAlignment = HorizontalAlignment.Left;
            folders.Tag = "details-folders";
            folders.Click += (_, _) => FoldersRequested?.Invoke();
            stack.Children.Add(folders);
        }

        Content = stack;
        SetTitle(name);
        SetState(connected, isThisPc, lastSeenUtc);
        SetHealth(health);
        SetEncryption(driveEncryption);
        SetLoad(load);
    }

    /// <summary>The computer this card shows, upper case.</summary>
    public string DeviceId { get; }

    public event Action? CloseRequested;

    /// <summary>The folder card of this computer is wanted instead.</summary>
    public event Action? FoldersRequested;

    public void SetTitle(string name) => _title.Text = name;

    public void SetState(bool connected, bool isThisPc, DateTime? lastSeenUtc)
    {
        _state.Text = isThisPc ? "This PC"
            : connected ? "Connected"
            : lastSeenUtc is { } seen ? "Not connected. Last seen " + FloSyncText.When(seen) : "Not connected";
        _state.Foreground = isThisPc || connected ? Green : Grey;
    }

    public void SetHealth(ComputerHealth? health)
    {
        _health.Children.Clear();
        if (health is null) return;
        _health.Children.Add(new TextBlock { Text = health.VersionLine, Foreground = Ink, FontSize = 12, Tag = "details-version" });
        if (health.VersionDetail is { } detail)
            _health.Children.Add(new TextBlock { Text = detail, Foreground = Grey, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
        foreach (var line in health.IssueLines)
            _health.Children.Add(new TextBlock { Text = line, Foreground = Red, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), Tag = "details-issue" });
    }

    public void SetEncryption(IReadOnlyList<DriveEncryptionEntry>? entries)
        => _encryption.Text = DriveEncryptionJson.Line(entries);

    public void SetLoad(MachineLoad? load)
    {
        _load.Text = load is null ? "" : LoadLine(load);
        _load.Visibility = load is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The load of the last minutes in one line: the machine's CPU, Syderio's and the sync's, and
    /// the free memory. Values not reported are left out.
    /// </summary>
    internal static string LoadLine(MachineLoad load)
    {
        var parts = new List<string>();
        if (load.CpuMachine is { } cpu) parts.Add("CPU " + cpu.ToString("0") + "%");
        if (load.CpuSyderio is { } syderio) parts.Add("Syderio " + syderio.ToString("0.#") + "%");
        if (load.CpuSync is { } sync) parts.Add("sync " + sync.ToString("0.#") + "%");
        if (load.FreeRamMb is { } free) parts.Add(free.ToString("0") + " MB memory free");
        return parts.Count == 0
            ? "Load: not reported"
            : "Load over " + load.Minutes + " min: " + string.Join(", ", parts);
    }

    private void ShowMessage(string text)
    {
        _message.Text = text;
        _message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
