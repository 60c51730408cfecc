using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Syderio.Modules.AiAssistant.Views;

/// <summary>
/// A small floating control for a live laptop recording — shows how long it's been
/// running and lets the user stop it (which makes Syderio process the recording and
/// pop the review/send form) or discard it.
/// </summary>
public partial class MeetingRecorderWindow : Window
{
    /// <summary>Raised when the user clicks Stop; the host stops the recording and saves it.</summary>
    public event Func<Task>? StopRequested;

    /// <summary>Raised when the user clicks Discard (after confirming); the host cancels the recording.</summary>
    public event Action? DiscardRequested;

    private readonly DateTime _startedUtc;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _allowClose;

    public MeetingRecorderWindow(string source, DateTime startedUtc)
    {
        InitializeComponent();
        _startedUtc = startedUtc;
        TxtSource.Text = source;
        _timer.Tick += (_, _) => UpdateElapsed();
        Loaded += (_, _) =>
        {
            // The window is placed in the bottom-right corner 18 pixels inside the work area. This
            // runs on Loaded, when the size is known, and is clamped at 0 for very small screens.
            Left = Math.Max(0, SystemParameters.WorkArea.Right - Width - 18);
            Top = Math.Max(0, SystemParameters.WorkArea.Bottom - Height - 18);
            _timer.Start();
            UpdateElapsed();
        };
    }

    /// <summary>Switch the window to the "processing" state once the recording has been stopped.</summary>
    public void SetProcessing(string text)
    {
        // Stopping the timer freezes the elapsed time shown, and disabling both buttons prevents a
        // second Stop or Discard during processing.
        _timer.Stop();
        TxtSource.Text = text;
        BtnStop.IsEnabled = false;
        BtnDiscard.IsEnabled = false;
    }

    /// <summary>Close the window even though we'd otherwise block it (used once processing is done).</summary>
    public void CloseAfterStop()
    {
        _allowClose = true;
        Close();
    }

    private void UpdateElapsed()
    {
        var elapsed = DateTime.UtcNow - _startedUtc;
        // The hours field appears only from one hour on. A run longer than a day would lose the
        // whole days, because the hh format shows hours of the day only.
        TxtElapsed.Text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"hh\:mm\:ss") : elapsed.ToString(@"mm\:ss");
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        // The window doesn't close itself here; with no handler attached, Stop does nothing.
        if (StopRequested != null) await StopRequested();   // host stops + processes + closes us
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Discard this recording? Nothing from it will be kept.", "Discard recording",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            DiscardRequested?.Invoke();
    }

    // Don't let an accidental close abandon the recording; the host closes us deliberately.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused until CloseAfterStop sets the flag; the window is brought forward
        // instead so the running recording isn't lost from view.
        if (!_allowClose) { e.Cancel = true; Activate(); return; }
        _timer.Stop();
        base.OnClosing(e);
    }
}
