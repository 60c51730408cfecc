using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Views;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The app's one meeting lifecycle: watches for Teams or WhatsApp calls, asks one computer per
/// call to be the recorder, holds that computer's recorder reservation until the call ends, and
/// answers the update and exit paths whether a meeting is active.
/// </summary>
public sealed class MeetingRecordingCoordinator : IDisposable
{
    private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(5);

    public static MeetingRecordingCoordinator Instance { get; } = new();

    private readonly object _gate = new();
    private readonly MeetingRecorderClaimService _claims = new();
    private readonly MeetingRecorderClaimLease _recorderLease = new();
    private readonly CallFamilyOccurrenceLease _occurrence = new();
    private readonly MeetingAutomaticUpdateGate _updateGate = new();
    private CallAudioDetector? _detector;
    private DesignatedRecorderPromptWindow? _prompt;
    private string? _callFamily;
    private bool _promptOpen;

    private MeetingRecordingCoordinator()
    {
    }

    /// <summary>
    /// True while this computer holds the recorder reservation for a call or is asking whether to.
    /// </summary>
    public bool HasActiveRecording
    {
        get { lock (_gate) return _recorderLease.HasActiveLease || _promptOpen; }
    }

    public void StartMonitoring()
    {
        lock (_gate)
        {
            if (_detector is not null) return;
            _detector = new CallAudioDetector { DetectionGate = CommunicationCallStateDetector.IsActiveCall };
            _detector.CallDetected += OnCallDetected;
            _detector.CallEnded += OnCallEnded;
            _detector.PollFaulted += (_, ex) => Logger.Warn("[Meeting] call detection: " + ex.Message);
            _detector.Start();
        }
        Logger.Info("[Meeting] call monitoring started.");
    }

    /// <summary>
    /// Once reserved, no meeting may start; refused while a meeting is active.
    /// </summary>
    public bool TryReserveAutomaticUpdateExitWithoutStoppingMeeting()
    {
        lock (_gate) return _updateGate.TryReserve(_recorderLease.HasActiveLease || _promptOpen);
    }

    /// <summary>
    /// Ends this computer's recorder reservation before the app exits, so another computer can
    /// record the call. False, with the reservation kept, when the release cannot be confirmed.
    /// </summary>
    public bool PreserveForShutdown(Window? owner)
    {
        MeetingRecorderClaimRelease? release;
        lock (_gate)
        {
            if (_prompt is { } prompt) prompt.InvalidateForCallEnd(_occurrence.EndCurrent());
            release = _recorderLease.TakeForRelease();
        }
        if (release is not { } taken) return true;
        try
        {
            if (Task.Run(() => _claims.ReleaseAsync(taken.Family, CancellationToken.None)).Wait(ReleaseTimeout))
                return true;
            Logger.Warn("[Meeting] the recorder reservation release did not finish before exit.");
        }
        catch (Exception ex)
        {
            Logger.Warn("[Meeting] the recorder reservation could not be released at exit: " + ex.Message);
        }
        lock (_gate)
        {
            // Held again only while nothing has started since, so a newer call keeps its own.
            if (_recorderLease.IsReleaseCurrent(taken)) _recorderLease.Start(taken.Family);
        }
        return false;
    }

    private void OnCallDetected(object? sender, CallAudioEventArgs call)
    {
        string family = CommunicationCallStateDetector.Family(call.ProcessName);
        long occurrence;
        lock (_gate)
        {
            if (!_updateGate.CanStartMeeting || _callFamily is not null) return;
            _callFamily = family;
            occurrence = _occurrence.Begin();
            _promptOpen = true;
        }
        Logger.Info($"[Meeting] {family} call detected; asking whether this computer records it.");
        Application.Current?.Dispatcher.InvokeAsync(() => MeetingUiHandoffGuard.Run(
            () => ShowRecorderPrompt(family, call.ProcessName, occurrence),
            () => { lock (_gate) _promptOpen = false; }));
    }

    private void ShowRecorderPrompt(string family, string appName, long occurrence)
    {
        var prompt = new DesignatedRecorderPromptWindow(family, appName, occurrence, ClaimRecorderAsync, IsOccurrenceCurrent);
        lock (_gate)
        {
            // The call may have ended while the prompt was queued.
            if (!_occurrence.IsCurrent(occurrence))
            {
                _promptOpen = false;
                return;
            }
            _prompt = prompt;
        }
        try
        {
            prompt.ShowDialog();
        }
        finally
        {
            lock (_gate)
            {
                _prompt = null;
                _promptOpen = false;
                // A Yes answered too late leaves no reservation behind for an ended call.
                if (!prompt.ClaimAccepted && prompt.ClaimLeaseGeneration is long generation)
                    _recorderLease.Invalidate(family, generation);
            }
        }
        if (prompt.ClaimAccepted)
            Logger.Info($"[Meeting] this computer is the recorder for the {family} call.");
    }

    private async Task<RecorderPromptClaimResult> ClaimRecorderAsync(string family, long occurrence, CancellationToken cancellationToken)
    {
        var app = Application.Current as App;
        string name = app?.TimesheetSync?.UserName ?? "";
        if (string.IsNullOrWhiteSpace(name)) name = app?.Supabase?.CurrentUser?.Email ?? Environment.UserName;
        var claim = await _claims.ClaimAsync(family, name.Trim(), cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            bool ours = claim.Won || string.Equals(claim.ClaimantMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            long generation = ours && _occurrence.IsCurrent(occurrence) ? _recorderLease.Start(family) : 0;
            return new RecorderPromptClaimResult(claim, generation);
        }
    }

    private bool IsOccurrenceCurrent(string family, long occurrence)
    {
        lock (_gate) return string.Equals(_callFamily, family, StringComparison.Ordinal) && _occurrence.IsCurrent(occurrence);
    }

    private void OnCallEnded(object? sender, CallAudioEventArgs call)
    {
        string family = CommunicationCallStateDetector.Family(call.ProcessName);
        MeetingRecorderClaimRelease? release;
        DesignatedRecorderPromptWindow? prompt;
        long ended;
        lock (_gate)
        {
            if (!string.Equals(_callFamily, family, StringComparison.Ordinal)) return;
            _callFamily = null;
            ended = _occurrence.EndCurrent();
            prompt = _prompt;
            release = _recorderLease.TakeForRelease(family);
        }
        Logger.Info($"[Meeting] {family} call ended.");
        if (prompt is not null)
            Application.Current?.Dispatcher.InvokeAsync(() => prompt.InvalidateForCallEnd(ended));
        if (release is { } taken)
            _ = ReleaseQuietlyAsync(taken);
    }

    private async Task ReleaseQuietlyAsync(MeetingRecorderClaimRelease release)
    {
        try { await _claims.ReleaseAsync(release.Family, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { Logger.Warn("[Meeting] the recorder reservation could not be released: " + ex.Message); }
    }

    public void Dispose()
    {
        CallAudioDetector? detector;
        lock (_gate)
        {
            detector = _detector;
            _detector = null;
        }
        if (detector is null) return;
        detector.CallDetected -= OnCallDetected;
        detector.CallEnded -= OnCallEnded;
        detector.Dispose();
    }
}
