/*
 * Shows a tip that closes by itself after a delay scaled to its length, with a visible countdown
 * and a button to close it early. The timer starts only when the window has loaded, and it is
 * stopped on any close.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class DidYouKnowDialog : Window
    {
        private const double AutoCloseWpm = 200;
        private int _elapsed, _autoCloseAt;
        private DispatcherTimer? _timer;

        public DidYouKnowDialog(string tip)
        {
            InitializeComponent();
            TxtTip.Text = tip ?? "";
            // Proportional to its own text at the same 200 WPM reading speed,
            // floored at 3 s for a very short tip.
            int wordCount = (tip ?? "").Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            // Words are read at 200 per minute and the result is rounded up, with a floor of 3 s.
            // For example, 25 words gives 7.5 s, rounded up to 8 s. A 5-word tip gives 1.5 s,
            // which becomes 2 s and is then raised to the 3 s floor.
            _autoCloseAt = Math.Max(3, (int)Math.Ceiling(wordCount / AutoCloseWpm * 60));
            BtnGotIt.IsEnabled = true;

            Loaded += (_, _) =>
            {
                UpdateCountdown();
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += (_, _) =>
                {
                    _elapsed++;
                    // Closes on the tick where the elapsed seconds reach the limit, so the
                    // countdown never shows 0.
                    if (_elapsed >= _autoCloseAt) { _timer?.Stop(); Close(); return; }
                    UpdateCountdown();
                };
                _timer.Start();
            };
        }

        private void UpdateCountdown() =>
            TxtCountdown.Text = $"(closes automatically in {Math.Max(0, _autoCloseAt - _elapsed)}s)";

        private void BtnGotIt_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(CancelEventArgs e)
        {
            // Stopping here also covers closing with Got it, so no tick fires after the window is
            // gone.
            _timer?.Stop();
            base.OnClosing(e);
        }
    }
}
