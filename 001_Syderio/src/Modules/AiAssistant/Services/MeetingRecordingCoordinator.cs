using System.Globalization;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Views;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The app's one meeting lifecycle: watches for Teams or WhatsApp calls, asks one computer per
/// call to be the recorder, records the call on the computer that said Yes and holds its recorder
/// reservation until the call ends; then stops the recording, asks in the plan window what the
/// meeting keeps, and has it transcribed and drafted. It answers the update and exit paths
/// whether a meeting is active.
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
    private ActiveMeetingRecording? _recording;
    // Recordings between the call's end and the end of their transcription and drafts.
    private int _finishing;

    private MeetingRecordingCoordinator()
    {
    }

    /// <summary>
    /// True while this computer holds the recorder reservation for a call or is asking whether to,
    /// records a call, or finishes one (its plan, transcript and drafts).
    /// </summary>
    public bool HasActiveRecording
    {
        get { lock (_gate) return MeetingLifecycleActive; }
    }

    // Read under _gate.
    private bool MeetingLifecycleActive =>
        _recorderLease.HasActiveLease || _promptOpen || _recording is not null || _finishing > 0;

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
        lock (_gate) return _updateGate.TryReserve(MeetingLifecycleActive);
    }

    /// <summary>
    /// Ends this computer's recorder reservation before the app exits, so another computer can
    /// record the call. A recording in progress is then ended with its files finished; it stays
    /// under Unfinished recordings. False, with the reservation and the recording kept, when the
    /// release cannot be confirmed.
    /// </summary>
    public bool PreserveForShutdown(Window? owner)
    {
        MeetingRecorderClaimRelease? release;
        lock (_gate)
        {
            if (_prompt is { } prompt) prompt.InvalidateForCallEnd(_occurrence.EndCurrent());
            release = _recorderLease.TakeForRelease();
        }
        if (release is not { } taken) return EndRecordingForExit();
        try
        {
            if (Task.Run(() => _claims.ReleaseAsync(taken.Family, CancellationToken.None)).Wait(ReleaseTimeout))
                return EndRecordingForExit();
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

    private bool EndRecordingForExit()
    {
        ActiveMeetingRecording? recording;
        lock (_gate)
        {
            recording = _recording;
            _recording = null;
        }
        if (recording is not null)
        {
            recording.Faults.Dispose();
            recording.Recorder.Dispose();
        }
        return true;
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
        {
            Logger.Info($"[Meeting] this computer is the recorder for the {family} call.");
            // Started off the UI thread, so the captures report their end on their own threads.
            _ = Task.Run(() => StartRecording(family, occurrence));
        }
    }

    /// <summary>
    /// Records the call into a new session folder of the pending recordings, its details saved
    /// first; a recorder that cannot start leaves no folder behind. A call that ended while the
    /// recorder started is finished at once.
    /// </summary>
    private void StartRecording(string family, long occurrence)
    {
        DesktopMeetingRecorder? recorder = null;
        MeetingCaptureFaultSubscription? faults = null;
        try
        {
            var store = new MeetingRecordingSessionStore();
            var started = DateTimeOffset.UtcNow;
            var sessionDirectory = Path.Combine(store.RootDirectory,
                started.UtcDateTime.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N"));
            var source = family == "teams" ? "Teams meeting" : "WhatsApp call";
            store.SaveMetadata(sessionDirectory, new MeetingRecordingSessionMetadata
            {
                Source = source,
                StartedUtc = started,
                MeetingDate = started.LocalDateTime.Date,
                Status = MeetingRecordingSessionStatus.Recording,
            });
            recorder = new DesktopMeetingRecorder();
            recorder.StateChanged += (_, change) => Logger.Info($"[Meeting] recorder {change.Previous} -> {change.Current}.");
            faults = new MeetingCaptureFaultSubscription(recorder, OnCaptureFaulted);
            try { recorder.Start(sessionDirectory); }
            catch
            {
                store.TryDeleteLocalSessionDirectory(sessionDirectory, out _);
                throw;
            }
            var recording = new ActiveMeetingRecording(family, source, store, recorder, faults);
            bool callGoesOn;
            lock (_gate)
            {
                callGoesOn = _occurrence.IsCurrent(occurrence);
                if (callGoesOn) _recording = recording;
                else _finishing++;
            }
            Logger.Info($"[Meeting] recording the {family} call into {sessionDirectory}.");
            if (!callGoesOn) _ = FinishRecordingAsync(recording, null);
        }
        catch (Exception ex)
        {
            faults?.Dispose();
            recorder?.Dispose();
            Logger.Warn("[Meeting] the call could not be recorded: " + ex.Message);
        }
    }

    private void OnCaptureFaulted(object? sender, RecorderFaultEventArgs fault) =>
        Logger.Warn("[Meeting] a recording lane stopped: " + fault.Exception.Message);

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
        ActiveMeetingRecording? recording;
        long ended;
        lock (_gate)
        {
            if (!string.Equals(_callFamily, family, StringComparison.Ordinal)) return;
            _callFamily = null;
            ended = _occurrence.EndCurrent();
            prompt = _prompt;
            release = _recorderLease.TakeForRelease(family);
            recording = _recording;
            _recording = null;
            if (recording is not null) _finishing++;
        }
        Logger.Info($"[Meeting] {family} call ended.");
        if (prompt is not null)
            Application.Current?.Dispatcher.InvokeAsync(() => prompt.InvalidateForCallEnd(ended));
        if (recording is not null)
            _ = FinishRecordingAsync(recording, release);
        else if (release is { } taken)
            _ = ReleaseQuietlyAsync(taken);
    }

    /// <summary>
    /// Stops the recorder (its lanes are finished and mixed) and releases the recorder reservation,
    /// then asks in the plan window what the meeting keeps and has that transcribed and drafted.
    /// A recording that cannot be finished here stays under Unfinished recordings.
    /// </summary>
    private async Task FinishRecordingAsync(ActiveMeetingRecording recording, MeetingRecorderClaimRelease? release)
    {
        try
        {
            var stopping = recording.Recorder.StopAsync();
            if (release is { } taken)
                await ReleaseQuietlyAsync(taken).ConfigureAwait(false);
            DesktopMeetingRecordingResult result;
            try { result = await stopping.ConfigureAwait(false); }
            finally
            {
                recording.Faults.Dispose();
                recording.Recorder.Dispose();
            }
            var store = recording.Store;
            var metadata = (store.LoadMetadata(result.SessionDirectory) ?? store.CreateMetadata(result, recording.Source)) with
            {
                DurationSeconds = result.Duration.TotalSeconds,
                Status = MeetingRecordingSessionStatus.ChoosingOutputs,
            };
            store.SaveMetadata(result, metadata);

            if (Application.Current?.Dispatcher is not { } dispatcher) return;
            var (plan, meetingsFolder) = await dispatcher.InvokeAsync(() =>
            {
                var window = new MeetingRecordingPlanWindow(result, metadata, store);
                var chosen = window.ShowDialog() == true ? window.Result : null;
                return (chosen, chosen is null ? "" : MeetingsFolder(chosen.Metadata));
            }).Task.ConfigureAwait(false);
            if (plan is null) return;
            var processed = await MeetingRecordingProcessingService.ProcessAsync(store, plan, recording.Family != "teams",
                meetingsFolder, new SyderioApiClient(), new MeetingMinutesService(), CancellationToken.None).ConfigureAwait(false);
            Logger.Info($"[Meeting] the {recording.Family} recording is {processed.Status}.");
        }
        catch (Exception ex)
        {
            Logger.Warn("[Meeting] the recording could not be finished; it stays under Unfinished recordings: " + ex.Message);
        }
        finally
        {
            lock (_gate) _finishing--;
        }
    }

    /// <summary>The folder chosen for this meeting, else the project's meetings folder.</summary>
    private static string MeetingsFolder(MeetingRecordingSessionMetadata metadata)
    {
        if (!string.IsNullOrWhiteSpace(metadata.ManualMeetingsFolder)) return metadata.ManualMeetingsFolder;
        return metadata.ProjectId is Guid projectId
            ? (Application.Current as App)?.FolderTemplates?.ResolvePath(metadata.Project, "meetings", projectId) ?? ""
            : "";
    }

    private async Task ReleaseQuietlyAsync(MeetingRecorderClaimRelease release)
    {
        try { await _claims.ReleaseAsync(release.Family, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { Logger.Warn("[Meeting] the recorder reservation could not be released: " + ex.Message); }
    }

    private sealed record ActiveMeetingRecording(string Family, string Source, MeetingRecordingSessionStore Store,
        DesktopMeetingRecorder Recorder, MeetingCaptureFaultSubscription Faults);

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
