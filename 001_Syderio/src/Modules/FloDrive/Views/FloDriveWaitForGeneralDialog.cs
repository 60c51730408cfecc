using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Syderio.Modules.FloDrive.Services;

namespace Syderio.Modules.FloDrive.Views;

/// <summary>
/// A modal window that waits for the General folder to sync onto the Flo drive (Q:).
///
/// It checks on a timer and closes by itself once the folder is ready. The person can also go back to the
/// Flo drive setup, pick a shared folder by hand, or exit.
/// </summary>
public static class FloDriveWaitForGeneralDialog
{
    public enum WaitOutcome
    {
        /// <summary>The General folder synced and is now the shared folder.</summary>
        Ready,
        /// <summary>Go back and try the Flo drive setup again.</summary>
        OpenSetupAgain,
        /// <summary>Stop waiting and choose a shared folder by hand instead.</summary>
        ChooseManually,
        /// <summary>Close the program.</summary>
        Exit,
    }

    /// <summary>
    /// Waits until <paramref name="isReady"/> is true, asking every <paramref name="pollInterval"/>.
    /// <paramref name="elapsed"/> reports how long the sync has been running and <paramref name="limit"/> is
    /// when it stops checking (the dialog then offers to keep waiting for another <paramref name="limit"/>).
    /// </summary>
    public static WaitOutcome Show(
        Func<bool> isReady,
        Func<TimeSpan> elapsed,
        TimeSpan limit,
        TimeSpan pollInterval)
    {
        var secondary = (Brush)new BrushConverter().ConvertFrom("#1E1E2E")!;
        var panel = (Brush)new BrushConverter().ConvertFrom("#2A2A3E")!;
        var accent = (Brush)new BrushConverter().ConvertFrom("#7C3AED")!;
        var muted = (Brush)new BrushConverter().ConvertFrom("#9CA3AF")!;

        var dlg = new Window
        {
            Title = "Setting up the Flo drive",
            Width = 580,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = secondary,
            WindowStyle = WindowStyle.ToolWindow,
            Topmost = true
        };

        var root = new StackPanel { Margin = new Thickness(20) };

        root.Children.Add(new TextBlock
        {
            Text = "Waiting for the General folder to finish syncing...",
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });

        root.Children.Add(new TextBlock
        {
            Text = "The Flo drive (Q:) is connected and Resilio is copying the company General folder onto this " +
                   "computer. Syderio needs that folder before it can start, so it waits here and continues by " +
                   "itself as soon as the folder is ready.\n\n" +
                   "Leave this window open. Resilio's own window shows the download progress.",
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });

        var status = new TextBlock { Text = "Checking...", Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        root.Children.Add(new Border
        {
            Background = panel,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = status
        });

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        Button Make(string text, Brush background, bool isDefault = false)
        {
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(8, 0, 0, 0),
                Background = background,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                IsDefault = isDefault
            };
            buttons.Children.Add(b);
            return b;
        }

        var keepWaiting = Make("Keep waiting", accent, isDefault: true);
        var openSetup = Make("Open Flo drive setup again", panel);
        var chooseManual = Make("Choose a folder manually", panel);
        var exitSyderio = Make("Exit Syderio", panel);
        root.Children.Add(buttons);

        dlg.Content = root;

        // Closing the window any other way (title bar close) leaves this default, so the caller
        // treats it as choosing a folder by hand.
        var result = WaitOutcome.ChooseManually;
        DispatcherTimer? timer = null;

        // Guards against a second outcome: a button click, a timer tick and the Closed handler can
        // all reach Finish, and only the first one sets the result.
        bool finished = false;
        void Finish(WaitOutcome outcome)
        {
            if (finished) return;
            finished = true;
            result = outcome;
            timer?.Stop();
            dlg.Close();
        }

        openSetup.Click += (_, _) => Finish(WaitOutcome.OpenSetupAgain);
        chooseManual.Click += (_, _) => Finish(WaitOutcome.ChooseManually);
        exitSyderio.Click += (_, _) => Finish(WaitOutcome.Exit);

        TimeSpan budget = limit;
        // Each click adds another full limit to the budget, so with a 20-minute limit the second
        // deadline is 40 minutes of total elapsed time, not 20 from now.
        keepWaiting.Click += (_, _) =>
        {
            if (finished) return;
            budget += limit;
            keepWaiting.Visibility = Visibility.Collapsed;
            // Checks at once so the person sees fresh status instead of waiting a full poll
            // interval; the timer restarts only when that check did not already close the window.
            Check();
            if (!finished) timer?.Start();
        };

        void Check()
        {
            if (finished) return;

            bool ready;
            // A throwing readiness probe counts as not ready, so a transient IO error keeps the
            // dialog waiting instead of crashing it.
            try { ready = isReady(); }
            catch { ready = false; }

            if (ready)
            {
                Finish(WaitOutcome.Ready);
                return;
            }

            // Elapsed comes from the caller's clock, not from when this window opened, so time
            // spent before the dialog counts against the budget.
            TimeSpan waited = elapsed();
            if (!FirstRunBootstrapPolicy.ShouldKeepWaiting(waited, budget))
            {
                // Polling stops once the budget is spent; only Keep waiting starts it again.
                timer?.Stop();
                keepWaiting.Visibility = Visibility.Visible;
                status.Text =
                    $"The General folder still is not here after {(int)waited.TotalMinutes} minutes. " +
                    "Resilio may still be downloading a big folder, or the General folder may not be connected " +
                    "on this PC yet. Open Flo drive setup again to check the folder list, or keep waiting.";
                return;
            }

            keepWaiting.Visibility = Visibility.Collapsed;
            // Example: 125 seconds waited with a 20-minute budget and 15-second polls reads
            // "Waited 2 min 05 s of 20 min. Next check in 15 seconds."
            status.Text =
                $"Still syncing. Waited {(int)waited.TotalMinutes} min {waited.Seconds:00} s of " +
                $"{(int)budget.TotalMinutes} min. Next check in {(int)pollInterval.TotalSeconds} seconds.";
        }

        timer = new DispatcherTimer { Interval = pollInterval };
        timer.Tick += (_, _) => Check();

        // The first check runs once the window is on screen; the timer starts only if it is still waiting.
        dlg.ContentRendered += (_, _) =>
        {
            Check();
            // If the first check already ran out of budget, the Keep waiting button is visible and
            // the timer stays stopped.
            if (!finished && keepWaiting.Visibility != Visibility.Visible) timer.Start();
        };
        dlg.Closed += (_, _) =>
        {
            // Marks the dialog finished so a tick already queued on the dispatcher does nothing
            // after close.
            finished = true;
            timer.Stop();
        };

        dlg.ShowDialog();
        return result;
    }
}
