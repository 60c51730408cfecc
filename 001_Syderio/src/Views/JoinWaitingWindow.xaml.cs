using System;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Services.CompanyJoin;

namespace Syderio.Views
{
    /// <summary>
    /// Shown after a join request is sent. SydeRio checks every thirty seconds
    /// whether an admin has reacted, and closes as soon as the request's state
    /// changes, or when the person cancels the request or closes the window.
    /// </summary>
    public partial class JoinWaitingWindow : Window
    {
        /// <summary>
        /// The timer interval and the rhythm the header promises both come from this one value.
        /// </summary>
        public static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(30);

        private readonly Func<Task<WaitingEvaluation>> _check;
        private readonly System.Windows.Threading.DispatcherTimer _timer =
            new() { Interval = CheckEvery };
        private bool _checking;
        private bool _finished;

        /// <summary>
        /// What happened, for the caller to act on once the window has gone.
        /// Default: closed without a verdict.
        /// </summary>
        public WaitingAnswer Answer { get; private set; } =
            new(WaitingEnd.Closed, null);

        public JoinWaitingWindow(WaitingScreen screen, Func<Task<WaitingEvaluation>> check)
        {
            InitializeComponent();
            _check = check;

            TxtTitle.Text = JoinText.WaitingTitle(screen.CompanyName);
            TxtBody.Text = screen.ByAdminEmail || string.IsNullOrWhiteSpace(screen.CompanyName)
                ? "Request sent. If that address runs a company on SydeRio, they " +
                  "will see your request. We will carry on as soon as an admin " +
                  "accepts you."
                : JoinText.WaitingBodyDomain(screen.CompanyName);
            TxtStatus.Text = JoinText.CheckedAt(DateTime.Now);

            BtnCancel.Content = "Cancel request";
            BtnCheck.Content = "Check now";
            BtnClose.Content = "Close";

            _timer.Tick += async (_, _) => await CheckAsync();
            Loaded += (_, _) =>
            {
                Activate();
                _timer.Start();
            };
            // A window closed from the title bar skips Finish, so the timer is stopped here too.
            // Answer then keeps its Closed default.
            Closed += (_, _) => _timer.Stop();
        }

        private async Task CheckAsync()
        {
            // DispatcherTimer ticks and the Check now button can overlap, and the window may
            // already be finishing. This guard makes sure only one request is ever out at once and
            // none starts after the verdict.
            if (_checking || _finished) return;
            _checking = true;
            BtnCheck.IsEnabled = false;
            try
            {
                var evaluation = await _check();
                TxtStatus.Text = JoinText.CheckedAt(DateTime.Now);
                // Only these four states end the wait. Any other state, the still-waiting one
                // included, only refreshes the status line and keeps polling.
                if (evaluation.State == WaitingState.Accepted ||
                    evaluation.State == WaitingState.Expired ||
                    evaluation.State == WaitingState.Declined ||
                    evaluation.State == WaitingState.Cancelled)
                {
                    Finish(new WaitingAnswer(WaitingEnd.StateChanged, evaluation));
                }
            }
            catch (Exception)
            {
                // A failed check is not a verdict. Stay put and try again.
            }
            finally
            {
                _checking = false;
                BtnCheck.IsEnabled = true;
            }
        }

        private void Finish(WaitingAnswer answer)
        {
            // Finish can be reached from a check, Cancel and Close. The first call wins and later
            // calls cannot overwrite Answer.
            if (_finished) return;
            _finished = true;
            Answer = answer;
            _timer.Stop();
            // Setting DialogResult closes the window, so Answer has to be stored before this line.
            // It only works while the window is shown with ShowDialog.
            DialogResult = true;
        }

        /// <summary>
        /// This is async void because it is an event handler. CheckAsync catches every failure
        /// itself, so nothing escapes onto the dispatcher.
        /// </summary>
        private async void CheckNow_Click(object sender, RoutedEventArgs e)
        {
            await CheckAsync();
        }

        private void CancelRequest_Click(object sender, RoutedEventArgs e)
        {
            Finish(new WaitingAnswer(WaitingEnd.CancelRequested, null));
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Finish(new WaitingAnswer(WaitingEnd.Closed, null));
        }
    }
}
