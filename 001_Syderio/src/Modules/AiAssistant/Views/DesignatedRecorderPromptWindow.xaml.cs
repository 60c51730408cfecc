/*
 * Asks whether this computer should record a detected call for a family and occurrence, and tracks
 * other machines that claim it first. Yes runs the injected claim delegate. A one-second timer
 * also polls the active claim, and on a remote winner it shows the winner and closes with false.
 * RecorderPromptState numbers every claim, poll and completion with a shared generation counter,
 * so a late result from an overtaken operation is dropped. A call that ends, or a closed window,
 * completes the state and cancels the shared token, which stops any awaits still running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    public partial class DesignatedRecorderPromptWindow : Window
    {
        private readonly MeetingRecorderClaimService _claims = new();
        private readonly CancellationTokenSource _cancellation = new();
        private readonly RecorderPromptState _state = new();
        private readonly string _family;
        private readonly DispatcherTimer _pollTimer;
        private readonly long _occurrence;
        /// <summary>
        /// Injected by the caller and returns both the claim outcome and a lease generation. The
        /// constructor throws if it is null, as it does for the occurrence check.
        /// </summary>
        private readonly Func<string, long, CancellationToken, Task<RecorderPromptClaimResult>> _claimRecorderAsync;
        private readonly Func<string, long, bool> _isOccurrenceCurrent;
        private bool _claimAccepted;
        private long? _claimLeaseGeneration;

        internal DesignatedRecorderPromptWindow(string family, string appName, long occurrence,
            Func<string, long, CancellationToken, Task<RecorderPromptClaimResult>> claimRecorderAsync,
            Func<string, long, bool> isOccurrenceCurrent)
        {
            InitializeComponent();
            _family = family;
            _occurrence = occurrence;
            _claimRecorderAsync = claimRecorderAsync ?? throw new ArgumentNullException(nameof(claimRecorderAsync));
            _isOccurrenceCurrent = isOccurrenceCurrent ?? throw new ArgumentNullException(nameof(isOccurrenceCurrent));
            TxtTitle.Text = $"{appName} call detected";
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _pollTimer.Tick += async (_, _) => await CheckForWinnerAsync();
            Loaded += async (_, _) =>
            {
                _pollTimer.Start();
                await CheckForWinnerAsync();
            };
            // Completing the state on close makes any claim or poll still awaiting fail its
            // currency check, so it never writes to the closed window.
            Closed += (_, _) =>
            {
                _state.Complete();
                _pollTimer.Stop();
                _cancellation.Cancel();
                _cancellation.Dispose();
            };
        }

        /// <summary>
        /// Read by the caller after the dialog closes. It is true only when a claim was won, or was
        /// already held by this machine.
        /// </summary>
        internal bool ClaimAccepted => _claimAccepted;
        internal long? ClaimLeaseGeneration => _claimLeaseGeneration;

        private async void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            if (!_isOccurrenceCurrent(_family, _occurrence))
            {
                InvalidateForCallEnd(_occurrence);
                return;
            }
            // Refused while a claim is already in flight or after completion, so a double click
            // sends only one claim.
            if (!_state.TryBeginClaim(out var attempt)) return;
            BtnYes.IsEnabled = false;
            BtnNo.IsEnabled = false;
            TxtStatus.Text = "Reserving this computer as the recorder...";
            try
            {
                var result = await _claimRecorderAsync(_family, _occurrence, _cancellation.Token);
                _claimLeaseGeneration = result.LeaseGeneration;
                var claim = result.Claim;
                // The claim may have been overtaken while it was awaited, by completion or by the
                // call ending. In that case the result is dropped without touching the UI.
                if (!_state.IsCurrentClaim(attempt) || !_isOccurrenceCurrent(_family, _occurrence)) return;
                // A claim that names this machine counts as accepted even if it was not newly won,
                // because an earlier reservation from this computer is reused.
                if (claim.Won || IsThisComputer(claim))
                {
                    _claimAccepted = true;
                    _state.Complete();
                    DialogResult = true;
                    return;
                }

                TxtStatus.Text = RecorderMessage(claim);
                // Ends the claim before the delayed close, because CanCompleteRemoteWinner refuses
                // while a claim is still flagged. The buttons stay disabled on this path.
                _state.EndClaim(attempt);
                await CloseForAnotherRecorderAsync(attempt);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // An error from a claim that is no longer current is ignored. Otherwise the
                // buttons are re-enabled so the user can retry.
                if (!_state.IsCurrentClaim(attempt)) return;
                TxtStatus.Text = ex.Message + " Please try again.";
                BtnYes.IsEnabled = true;
                BtnNo.IsEnabled = true;
            }
            finally
            {
                // Repeating EndClaim after the earlier call is harmless, because it only clears
                // the flag when the attempt still matches.
                _state.EndClaim(attempt);
            }
        }

        internal void InvalidateForCallEnd(long occurrence)
        {
            // Only acts for this dialog's own occurrence, and only once.
            if (occurrence != _occurrence || _state.IsCompleted) return;
            _state.Complete();
            _pollTimer.Stop();
            TxtStatus.Text = "This call ended before a recorder was selected.";
            BtnYes.IsEnabled = false;
            BtnNo.IsEnabled = false;
            _cancellation.Cancel();
            // Assigning DialogResult is what closes a dialog shown modally, so it is skipped while
            // the window is not visible.
            if (IsVisible) DialogResult = false;
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            _state.Complete();
            DialogResult = false;
        }

        private async Task CheckForWinnerAsync()
        {
            if (!_isOccurrenceCurrent(_family, _occurrence))
            {
                InvalidateForCallEnd(_occurrence);
                return;
            }
            // Polls are skipped during a claim or while another poll is still running. A poll
            // takes the current generation without bumping it.
            if (!_state.TryBeginPoll(out var generation)) return;
            try
            {
                var claim = await _claims.GetActiveAsync(_family, _cancellation.Token);
                if (!_state.CanApplyPoll(generation) || claim == null) return;
                // A claim by this machine does not close the prompt. It only tells the user that
                // pressing Yes will reuse it.
                if (IsThisComputer(claim))
                {
                    TxtStatus.Text = "This computer has an earlier recorder reservation. Press Yes to use it for this call.";
                    return;
                }
                TxtStatus.Text = RecorderMessage(claim);
                BtnYes.IsEnabled = false;
                BtnNo.IsEnabled = false;
                await CloseForAnotherRecorderAsync(generation);
            }
            catch (OperationCanceledException) { }
            // A failed lookup is skipped; the next tick polls again.
            catch (Exception) { }
            finally
            {
                _state.EndPoll(generation);
            }
        }

        private async Task CloseForAnotherRecorderAsync(long operation)
        {
            // Leaves the winner's message on screen for 700 ms before closing. If the token is
            // cancelled during the wait, the caller's cancellation catch absorbs it.
            await Task.Delay(700, _cancellation.Token);
            if (_state.CanCompleteRemoteWinner(operation))
            {
                _state.Complete();
                DialogResult = false;
            }
        }

        private static bool IsThisComputer(MeetingRecorderClaimService.RecorderClaim claim) =>
            string.Equals(claim.ClaimantMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        private static string RecorderMessage(MeetingRecorderClaimService.RecorderClaim claim) =>
            $"{claim.ClaimantName} on {claim.ClaimantMachine} is recording this call.";
    }

    /// <summary>
    /// Example: a poll starts at generation 0, and then Yes bumps the generation to 1. When the
    /// poll returns, CanApplyPoll sees generation 1 and an active claim, so it discards the result.
    /// </summary>
    internal sealed class RecorderPromptState
    {
        private long _generation;
        private long _claimGeneration;
        private long _pollGeneration;
        private bool _claiming;
        private bool _polling;
        private bool _completed;

        public bool IsCompleted => _completed;

        public bool TryBeginClaim(out long attempt)
        {
            if (_completed || _claiming)
            {
                attempt = 0;
                return false;
            }
            _claiming = true;
            // Each claim bumps the shared generation, which stales any poll that started earlier.
            attempt = ++_generation;
            _claimGeneration = attempt;
            return true;
        }

        public void EndClaim(long attempt)
        {
            if (_claimGeneration == attempt) _claiming = false;
        }

        public bool IsCurrentClaim(long attempt) =>
            !_completed && _claiming && _claimGeneration == attempt && _generation == attempt;

        public bool TryBeginPoll(out long poll)
        {
            if (_completed || _claiming || _polling)
            {
                poll = 0;
                return false;
            }
            poll = _generation;
            _pollGeneration = poll;
            _polling = true;
            return true;
        }

        public void EndPoll(long poll)
        {
            if (_pollGeneration == poll) _polling = false;
        }

        public bool CanApplyPoll(long poll) =>
            !_completed && !_claiming && _polling && _pollGeneration == poll && _generation == poll;

        public bool CanCompleteRemoteWinner(long operation) =>
            !_completed && !_claiming && _generation == operation;

        public void Complete()
        {
            _completed = true;
            // Bumping the generation on completion makes every outstanding attempt or poll number
            // stale at once.
            _generation++;
        }
    }
}
