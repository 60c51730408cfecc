/*
 * Lets the user decide which outputs of a finished desktop meeting recording to keep, and which
 * directly linked project owns it. With that answer the window either discards the whole local
 * session or publishes a shared copy and claims its processing. On load it fetches the user's
 * projects, and if the metadata already carries a shared id it restores and locks the saved
 * choices. Continue reads all four Yes/No answers, builds a plan and checks it against any saved
 * choices. PublishAndClaimAsync then saves each status (UploadingSharedCopy, SharedReady,
 * Processing) to the session store before the next remote step, so a failure or closed window
 * leaves the last durable state. A bindable speaker row type with Name and Label sits alongside.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views;

public partial class MeetingRecordingPlanWindow : Window
{
    /// <summary>
    /// Set only when the processing claim is won, just before DialogResult becomes true, so the
    /// caller can read it after the dialog returns true.
    /// </summary>
    public MeetingRecordingPlanResult? Result { get; private set; }
    /// <summary>
    /// True only after the session store reports the whole session was discarded.
    /// </summary>
    public bool WasDiscarded { get; private set; }

    private readonly DesktopMeetingRecordingResult _recording;
    private readonly MeetingRecordingSessionStore _sessionStore;
    private readonly MeetingSharedRecordingService _sharedService;
    /// <summary>
    /// Shared by every await in the window; it is cancelled and disposed in Window_Closed.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Replaced with a `with` copy only after SaveMetadata succeeds, so the in-memory copy tracks
    /// the last saved state.
    /// </summary>
    private MeetingRecordingSessionMetadata _metadata;
    private IReadOnlyList<SharedMeetingProject> _projects = Array.Empty<SharedMeetingProject>();
    /// <summary>
    /// Lease length requested when claiming processing; after success the main window must renew or
    /// release the claim.
    /// </summary>
    private static readonly TimeSpan ProcessingLease = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Blocks re-entry into Continue and Keep unfinished, and makes Window_Closing cancel a close.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Lets the close caused by setting DialogResult go through even though _busy is still true
    /// until the finally block runs.
    /// </summary>
    private bool _closingAfterSuccess;

    public MeetingRecordingPlanWindow(DesktopMeetingRecordingResult recording, MeetingRecordingSessionMetadata metadata,
        MeetingRecordingSessionStore sessionStore, MeetingSharedRecordingService? sharedService = null)
    {
        // Arguments are checked before InitializeComponent, so a null argument fails before any UI
        // is built.
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(sessionStore);
        InitializeComponent();
        _recording = recording;
        _metadata = metadata;
        _sessionStore = sessionStore;
        _sharedService = sharedService ?? new MeetingSharedRecordingService();
        Loaded += Window_Loaded;
        Closing += Window_Closing;
        Closed += Window_Closed;
        ShowMeetingDescription();
    }

    /// <summary>
    /// Event handler is async void, so every failure must be caught here; only cancellation caused
    /// by the window closing is let through.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        TxtStatus.Text = "Checking which projects you are directly linked to and whether this meeting is already shared...";
        try
        {
            _projects = await _sharedService.ListDirectProjectsAsync(_lifetimeCancellation.Token);
            CmbProject.ItemsSource = _projects;
            // Runs after ItemsSource is set so a saved project can be selected from the freshly
            // loaded list.
            RestoreImmutableChoiceIfPresent();
            TxtStatus.Text = _projects.Count == 0
                ? "Flo could not find an active project linked directly to your user account. You can keep this meeting unfinished, but it cannot be shared until you are linked to a project."
                : "Choose what Flo may keep. Recording and Minutes require a project.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_lifetimeCancellation.IsCancellationRequested)
        {
            // On failure _projects stays empty, so Continue will refuse any project.
            TxtStatus.Text = "Flo could not check project access just now. Please keep this unfinished recording and try again when the connection is available.";
        }
        finally { SetBusy(false); }
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // A missing answer is not treated as No; all four must be answered explicitly.
        if (!TryReadExplicitSelection(out var selection))
        {
            MessageBox.Show(this, "Please answer Yes or No for Recording, Transcript, Minutes and Summary.", "Answer every item", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // All four answered No means nothing is kept, which is handled as discarding the whole
        // meeting.
        if (!selection.HasAnySelection)
        {
            DiscardEntireMeeting();
            return;
        }
        if (CmbProject.SelectedItem is not SharedMeetingProject project)
        {
            MessageBox.Show(this, "Choose the project this meeting belongs to. Only projects you are directly linked to are shown.",
                "Choose a project", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The selection is matched by Id against the list loaded in Window_Loaded.
        var projectStillAvailable = _projects.Any(candidate => candidate.Id == project.Id);
        if (!projectStillAvailable)
        {
            MessageBox.Show(this, "Flo cannot verify that you are linked to this project. Reload the window and try again.",
                "Project access could not be verified", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        MeetingOutputPlan plan;
        try
        {
            // Create may throw ArgumentException and EnsureExistingPlanMatches throws
            // InvalidOperationException; both become a warning and nothing is uploaded.
            plan = MeetingOutputPlanningService.Create(selection, project.Id);
            EnsureExistingPlanMatches(plan, project);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(this, PlainError(ex), "Meeting choices cannot be changed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await PublishAndClaimAsync(plan, project);
    }

    /// <summary>
    /// Discard is refused once a shared id exists. The confirmation defaults to No, and only a
    /// successful store discard closes the window with DialogResult false.
    /// </summary>
    private void DiscardEntireMeeting()
    {
        if (_metadata.SharedRecordingId is not null)
        {
            MessageBox.Show(this,
                "This meeting is already shared with its project. Its saved choices cannot be changed to discard. Open it from Unfinished recordings to finish processing it.",
                "Meeting is already shared", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(this,
            "Discard this entire meeting permanently?\n\nFlo will remove every local recording and its recovery copy. No recording, transcript, minutes or summary will be kept.\n\nThis cannot be undone.",
            "Permanently discard the entire meeting?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        if (!_sessionStore.TryDiscardEntireSession(_recording, out var error))
        {
            TxtStatus.Text = error;
            MessageBox.Show(this, error, "The meeting was not fully discarded", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        WasDiscarded = true;
        _closingAfterSuccess = true;
        DialogResult = false;
    }

    private async Task PublishAndClaimAsync(MeetingOutputPlan plan, SharedMeetingProject project)
    {
        SetBusy(true);
        // Reusing a saved shared id means a retry targets the same shared recording instead of
        // creating a second one.
        var sharedSessionId = _metadata.SharedRecordingId ?? Guid.NewGuid();
        SharedMeetingProcessingClaim? ownedClaim = null;
        try
        {
            TxtStatus.Text = "Preparing one safe combined recording. The original recordings remain protected.";
            UploadProgress.Visibility = Visibility.Visible; UploadProgress.IsIndeterminate = true;
            // The durable playback file's Path, Length and Sha256Hex are later compared with what
            // the server reports.
            var durablePlayback = await AudioCompressor.PrepareDurableMeetingPlaybackAsync(
                _recording.TranscriptionWavPath, _recording.SessionDirectory, _lifetimeCancellation.Token);
            // The id, project and choices are saved before the upload starts, so an interrupted
            // upload still leaves them recorded and locked.
            var uploading = _metadata with
            {
                SharedRecordingId = sharedSessionId,
                ProjectId = project.Id,
                Project = project.Name,
                OutputSelection = plan.Selection,
                Status = MeetingRecordingSessionStatus.UploadingSharedCopy,
                Error = ""
            };
            var sharedMetadata = MeetingSharedWorkflowMetadata.Create(uploading, sharedSessionId, project, plan.Selection);
            // Saving before assigning _metadata keeps memory unchanged if the save throws.
            _sessionStore.SaveMetadata(_recording, uploading);
            _metadata = uploading;
            LockChoices();
            // Progress<T> raises its callback on the thread that created it, here the UI thread,
            // so the controls can be updated directly; a Percentage of 42.4 shows as "42%".
            var progress = new Progress<SharedMeetingUploadProgress>(update =>
            {
                UploadProgress.IsIndeterminate = false;
                UploadProgress.Value = update.Percentage;
                TxtStatus.Text = $"Saving the unfinished recording: {update.Percentage:0}%";
            });
            var sharedRecording = await _sharedService.CreateAndUploadAsync(project.Id, sharedSessionId,
                durablePlayback.Path, plan.Selection, sharedMetadata.ToJsonElement(), progress, _lifetimeCancellation.Token);
            // Verification runs before SharedReady is saved, so unverified server values never
            // reach the local metadata.
            ValidateUploadedRecording(sharedRecording, durablePlayback, project, sharedSessionId, sharedMetadata);
            var keptOnDevice = _metadata with
            {
                SharedAudioObjectPath = sharedRecording.StoragePath,
                SharedAudioFileLength = sharedRecording.AudioBytes,
                SharedAudioSha256 = sharedRecording.AudioSha256,
                Status = MeetingRecordingSessionStatus.SharedReady,
                Error = ""
            };
            _sessionStore.SaveMetadata(_recording, keptOnDevice);
            _metadata = keptOnDevice;
            TxtStatus.Text = "The recording is safe. Claiming it for you...";
            var claimantName = ResolveClaimantName();
            var claim = await _sharedService.ClaimAsync(sharedSessionId,
                claimantName, ProcessingLease, _lifetimeCancellation.Token);
            // A lost claim keeps the status SharedReady with an error naming the holder; the
            // window stays open and usable because finally clears busy.
            if (!claim.Won)
            {
                var blocker = string.IsNullOrWhiteSpace(claim.ClaimantName) ? "another project member" : claim.ClaimantName!;
                var blockedMetadata = _metadata with
                {
                    Status = MeetingRecordingSessionStatus.SharedReady,
                    Error = $"{blocker} is already processing this meeting."
                };
                _sessionStore.SaveMetadata(_recording, blockedMetadata);
                _metadata = blockedMetadata;
                UploadProgress.Visibility = Visibility.Collapsed;
                TxtStatus.Text = $"{blocker} is already processing this meeting. It remains safe under Unfinished recordings.";
                return;
            }
            // Tracked so that a failure from here on releases the claim instead of holding it
            // until the lease expires.
            ownedClaim = claim;
            var claimedMetadata = _metadata with { Status = MeetingRecordingSessionStatus.Processing, Error = "" };
            _sessionStore.SaveMetadata(_recording, claimedMetadata);
            _metadata = claimedMetadata;
            // Later processing uses the durable playback file rather than the original
            // transcription WAV.
            var processingRecording = _recording with { TranscriptionWavPath = durablePlayback.Path };
            var sharedContext = new MeetingSharedProcessingContext(sharedRecording, claim, _sharedService, LocalRecorderOwnsSession: true);
            Result = new MeetingRecordingPlanResult(processingRecording, _metadata, sharedContext);
            _closingAfterSuccess = true;
            // Setting DialogResult closes the window; _closingAfterSuccess was set first so
            // Window_Closing does not cancel it.
            DialogResult = true;
            // The main window now owns and must renew or release this claim.
            ownedClaim = null;
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // The close path preserves the last durable state.
        }
        catch (Exception ex)
        {
            // Released with CancellationToken.None so the release is not cut short by the window's
            // own token.
            if (ownedClaim is not null)
            {
                try { await _sharedService.ReleaseAsync(ownedClaim, CancellationToken.None); }
                catch { /* Lease expiry will recover this meeting. */ }
            }
            var message = "Flo could not finish saving this recording. The protected local copy remains under Unfinished recordings. " + PlainError(ex);
            try
            {
                // This save is wrapped so a failing store does not replace the message shown to
                // the user.
                var attention = _metadata with { Status = MeetingRecordingSessionStatus.NeedsAttention, Error = message };
                _sessionStore.SaveMetadata(_recording, attention);
                _metadata = attention;
            }
            catch { /* Preserve the original recording and error. */ }
            UploadProgress.Visibility = Visibility.Collapsed;
            TxtStatus.Text = message;
            MessageBox.Show(this, message, "Recording remains unfinished", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Only applies once sharing has started. For example, saved project A with Recording Yes
    /// against a plan for project B, or with Recording No, throws and blocks the upload.
    /// </summary>
    private void EnsureExistingPlanMatches(MeetingOutputPlan plan, SharedMeetingProject project)
    {
        if (_metadata.SharedRecordingId is null)
            return;
        var sameProject = _metadata.ProjectId == project.Id;
        // A missing saved selection never matches, even if the project matches.
        var sameSelection = _metadata.OutputSelection is not null && _metadata.OutputSelection == plan.Selection;
        if (!sameProject || !sameSelection)
        {
            throw new InvalidOperationException("This unfinished recording already has different saved choices. Those choices cannot be changed after sharing starts.");
        }
    }

    /// <summary>
    /// Every server field must agree with the expected id, project, audio length, hash, storage
    /// path, upload time and all four keep flags; the hash comparison ignores case so upper or
    /// lower hex both pass.
    /// </summary>
    private static void ValidateUploadedRecording(SharedMeetingRecording shared, AudioCompressor.DurableMeetingPlayback durable,
        SharedMeetingProject project, Guid sharedSessionId, MeetingSharedWorkflowMetadata expectedMetadata)
    {
        var workflow = MeetingSharedWorkflowMetadata.FromJsonElement(shared.Metadata);
        if (shared.Id != sharedSessionId ||
            shared.ProjectId != project.Id ||
            shared.AudioBytes != durable.Length ||
            !string.Equals(shared.AudioSha256, durable.Sha256Hex, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(shared.StoragePath) ||
            shared.UploadedAt is null ||
            workflow.SharedSessionId != expectedMetadata.SharedSessionId ||
            workflow.ProjectId != expectedMetadata.ProjectId ||
            shared.KeepRecording != expectedMetadata.OutputSelection.Recording ||
            shared.KeepTranscript != expectedMetadata.OutputSelection.Transcript ||
            shared.KeepMinutes != expectedMetadata.OutputSelection.Minutes ||
            shared.KeepSummary != expectedMetadata.OutputSelection.Summary ||
            workflow.OutputSelection != expectedMetadata.OutputSelection)
        {
            throw new InvalidDataException("The shared recording did not pass Flo's verification checks. Its saved choices were not changed.");
        }
    }

    private bool TryReadExplicitSelection(out MeetingOutputSelection selection)
    {
        // Only meaningful when the method returns true.
        selection = null!;
        // Short-circuits at the first unanswered pair.
        if (!TryReadChoice(RecordingYes, RecordingNo, out var recording) ||
            !TryReadChoice(TranscriptYes, TranscriptNo, out var transcript) ||
            !TryReadChoice(MinutesYes, MinutesNo, out var minutes) ||
            !TryReadChoice(SummaryYes, SummaryNo, out var summary))
        {
            return false;
        }
        selection = new MeetingOutputSelection(recording, transcript, minutes, summary);
        return true;
    }

    /// <summary>
    /// Succeeds only when exactly one button of the pair is checked; neither or both returns false.
    /// </summary>
    private static bool TryReadChoice(RadioButton yes, RadioButton no, out bool value)
    {
        if (yes.IsChecked == true && no.IsChecked != true)
        {
            value = true;
            return true;
        }
        if (no.IsChecked == true && yes.IsChecked != true)
        {
            value = false;
            return true;
        }
        value = false;
        return false;
    }

    private void RestoreImmutableChoiceIfPresent()
    {
        if (_metadata.SharedRecordingId is null)
            return;
        // Incomplete saved details lock the controls without filling them, so the user can only
        // keep the meeting unfinished.
        if (_metadata.ProjectId is null || _metadata.OutputSelection is null)
        {
            LockChoices();
            TxtStatus.Text = "This unfinished recording has incomplete saved details. Flo will keep it safe and will not guess or overwrite them.";
            return;
        }
        var selection = _metadata.OutputSelection;
        RecordingYes.IsChecked = selection.Recording;
        RecordingNo.IsChecked = !selection.Recording;
        TranscriptYes.IsChecked = selection.Transcript;
        TranscriptNo.IsChecked = !selection.Transcript;
        MinutesYes.IsChecked = selection.Minutes;
        MinutesNo.IsChecked = !selection.Minutes;
        SummaryYes.IsChecked = selection.Summary;
        SummaryNo.IsChecked = !selection.Summary;
        // Null if the saved project is no longer in the list, in which case Continue asks for a
        // project that the locked box cannot supply.
        CmbProject.SelectedItem = _projects.FirstOrDefault(candidate => candidate.Id == _metadata.ProjectId);
        LockChoices();
    }

    /// <summary>
    /// Nothing re-enables these controls during the window's lifetime.
    /// </summary>
    private void LockChoices()
    {
        CmbProject.IsEnabled = false;
        RecordingYes.IsEnabled = RecordingNo.IsEnabled = false;
        TranscriptYes.IsEnabled = TranscriptNo.IsEnabled = false;
        MinutesYes.IsEnabled = MinutesNo.IsEnabled = false;
        SummaryYes.IsEnabled = SummaryNo.IsEnabled = false;
    }

    /// <summary>
    /// Also used after success; the progress bar stays visible when Result is set so it remains
    /// shown as the window closes.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnContinue.IsEnabled = !busy;
        BtnKeepUnfinished.IsEnabled = !busy;
        if (!busy)
        {
            UploadProgress.IsIndeterminate = false;
            if (Result is null) UploadProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowMeetingDescription()
    {
        // The explicit meeting date wins; otherwise the start time is converted to local time, and
        // Date drops the time of day.
        var meetingDate = (_metadata.MeetingDate ?? _metadata.StartedUtc.ToLocalTime().DateTime).Date;
        // A blank source falls back to "Meeting".
        var source = string.IsNullOrWhiteSpace(_metadata.Source) ? "Meeting" : _metadata.Source.Trim();
        TxtMeeting.Text = $"{source} · {meetingDate:dd MMMM yyyy} · {FormatDuration(_recording.Duration)}";
    }

    /// <summary>
    /// Falls back from the timesheet user name to the signed-in user's email, then to "Syderio
    /// user"; the result is trimmed.
    /// </summary>
    private string ResolveClaimantName()
    {
        var app = Application.Current as App;
        var name = app?.TimesheetSync?.UserName;
        if (string.IsNullOrWhiteSpace(name)) name = app?.Supabase?.CurrentUser?.Email;
        return string.IsNullOrWhiteSpace(name) ? "Syderio user" : name.Trim();
    }

    /// <summary>
    /// 1h 5m 30s gives "1h 5m"; 2m 10s rounds up to "3 min"; anything under a minute, including
    /// zero, gives "1 min".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}h {duration.Minutes}m"
            : $"{Math.Max(1, (int)Math.Ceiling(duration.TotalMinutes))} min";
    }

    private static string PlainError(Exception ex)
    {
        // Uses the innermost exception so wrapped errors show their root message.
        var error = ex.GetBaseException();
        // Network failures get a fixed message instead of the raw exception text.
        if (error is HttpRequestException)
            return "Flo cannot reach the secure unfinished-recordings area right now. Please try again when the connection is available.";
        return string.IsNullOrWhiteSpace(error.Message)
            ? "Please try again when the connection is available."
            : error.Message.Trim();
    }

    /// <summary>
    /// Closes without touching metadata, leaving the session under Unfinished recordings; ignored
    /// while busy.
    /// </summary>
    private void KeepUnfinished_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        DialogResult = false;
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Refuses to close mid-upload unless the close comes from the success or discard path.
        if (_busy && !_closingAfterSuccess)
        {
            e.Cancel = true;
            TxtStatus.Text = "Flo is still protecting and saving this recording. Please wait for this step to finish.";
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // Cancel before disposing the source so pending work observes the
        // cancellation rather than a disposed source.
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }
}

/// <summary>
/// The Name setter turns null into an empty string and raises PropertyChanged on every set, even
/// when the value is unchanged. Label is init-only and never raises a notification.
/// </summary>
public sealed class SpeakerNameRow : System.ComponentModel.INotifyPropertyChanged
{
    public string Name
    {
        get => _name;
        set { _name = value ?? ""; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Name))); }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Label { get; init; } = "";
    private string _name = "";
}
