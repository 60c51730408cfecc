/*
 * Shows a fixed-size window that polls a repair wait session and mirrors its state. After the
 * first render, a DispatcherTimer calls RefreshNow every five seconds. Each refresh passes the
 * session's view to Apply, which either closes the window or updates the status line, the Repair
 * now button and the problem text. The _closed flag is shared by every handler, so nothing reads
 * the session or touches controls once the window has closed, whether the user closed it or a view
 * asked for it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Modules.FloDrive.Services;

namespace Syderio.Modules.FloDrive.Views;

/// <summary>
/// WPF window for the standard repair wait UX.
/// </summary>
internal sealed class FloDriveRepairWaitWindow : Window
{
    /// <summary>
    /// Delay between timer ticks; the first refresh after render does not wait for it.
    /// </summary>
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    private readonly FloDriveRepairWaitSession _session;
    private readonly TextBlock _status;
    private readonly TextBlock _problem;
    private readonly Button _repairNow;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Set either by the Closed handler or by Apply on a closing view, and checked first by each
    /// entry point.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Result of the last Repair now click; it is never cleared, so it is appended to every later
    /// problem sentence until another click replaces it.
    /// </summary>
    private string _repairMessage = "";

    internal FloDriveRepairWaitWindow(FloDriveRepairWaitSession session)
    {
        _session = session;
        Brush accent = (Brush)new BrushConverter().ConvertFrom("#1E1E2E")!;
        Brush cardBg = (Brush)new BrushConverter().ConvertFrom("#2A2A3E")!;
        Brush buttonBg = (Brush)new BrushConverter().ConvertFrom("#7C3AED")!;
        Brush dim = (Brush)new BrushConverter().ConvertFrom("#9CA3AF")!;

        Title = "Syderio";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height;
        Width = 520;
        ResizeMode = ResizeMode.NoResize;
        Background = accent;
        WindowStyle = WindowStyle.ToolWindow;
        ShowInTaskbar = true;

        var card = new StackPanel { Margin = new Thickness(20) };
        card.Children.Add(new TextBlock
        {
            Text = FloDriveRepairWaitSession.Headline,
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        card.Children.Add(new TextBlock
        {
            Text = FloDriveRepairWaitSession.Explanation,
            Foreground = dim,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });

        _status = new TextBlock
        {
            Text = "Checking...",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        };
        card.Children.Add(new Border
        {
            Background = cardBg,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = _status
        });

        _problem = new TextBlock
        {
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 12, 0, 0)
        };
        card.Children.Add(_problem);

        _repairNow = new Button
        {
            Content = "Repair now",
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = buttonBg,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Visibility = Visibility.Collapsed
        };
        _repairNow.Click += (_, _) =>
        {
            if (_closed)
            {
                return;
            }

            // The repair runs on the UI thread, and the immediate refresh shows its outcome
            // without waiting for the next tick.
            _repairMessage = _session.RepairNow();
            Apply(_session.Refresh());
        };
        card.Children.Add(_repairNow);

        Content = card;
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = RefreshInterval };
        _timer.Tick += (_, _) => RefreshNow();

        ContentRendered += (_, _) =>
        {
            RefreshNow();
            // If the first view already asked to close, Apply has set _closed and the timer is
            // never started.
            if (!_closed)
            {
                _timer.Start();
            }
        };

        // Covers the user closing the window, so the timer stops on that path too.
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
        };
    }

    internal bool HasClosed => _closed;

    internal void RefreshNow()
    {
        if (_closed)
        {
            return;
        }

        Apply(_session.Refresh());
    }

    private void Apply(FloDriveRepairWaitView view)
    {
        if (_closed)
        {
            return;
        }

        if (view.ShouldClose)
        {
            // Set before Close so the Closed handler and any tick already queued find the window
            // closed.
            _closed = true;
            _timer.Stop();
            Close();
            return;
        }

        _status.Text = view.StatusLine;
        _repairNow.Visibility = view.ShowRepairNow ? Visibility.Visible : Visibility.Collapsed;

        // A sentence "A" with a repair message "B" gives "A B". An empty message leaves the
        // sentence as it is.
        string problem = string.IsNullOrEmpty(_repairMessage)
            ? view.ProblemSentence
            : view.ProblemSentence + " " + _repairMessage;
        _problem.Text = problem;
        // Hidden only when both parts are empty; a message with an empty sentence still shows,
        // with a leading space.
        _problem.Visibility = string.IsNullOrWhiteSpace(problem)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
