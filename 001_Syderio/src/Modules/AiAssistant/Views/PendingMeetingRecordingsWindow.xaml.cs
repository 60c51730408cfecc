/*
 * Shows meeting recordings that are still waiting, merging sessions kept on this computer with
 * unfinished recordings shared with the user's projects, and passes the chosen one to whoever
 * subscribes to the review or processing events. Each refresh reads the local store first and then
 * the shared list. It discards local copies whose shared recording has a matching completion
 * receipt and verified project files, then rebuilds the grid rows from what remains. Refreshes may
 * overlap, so a version counter and a linked cancellation source let only the newest one update
 * the window, and closing the window cancels pending work. The nested row type turns a local
 * session or a shared recording into the text, button labels and permissions the grid shows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views
{
    /// <summary>
    /// Lets a person find a meeting recording safely kept on this computer and pick
    /// up the transcript and storage steps without needing to record again.
    /// </summary>
    public partial class PendingMeetingRecordingsWindow : Window
    {
        /// <summary>
        /// Bound to the grid once in the constructor; ReplaceRows clears and refills this same
        /// collection, so the binding never has to be reset.
        /// </summary>
        private readonly ObservableCollection<PendingMeetingRecordingRow> _rows = new();
        private readonly MeetingRecordingSessionStore _store;
        private readonly MeetingSharedRecordingService _sharedRecordings;
        /// <summary>
        /// Cancelled when the window closes; every refresh token is linked to it, and download and
        /// cleanup calls use its token directly.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCancellation = new();
        /// <summary>
        /// Source for the refresh now running; a new refresh swaps itself in here and cancels the
        /// one it replaces.
        /// </summary>
        private CancellationTokenSource? _refreshCancellation;
        /// <summary>
        /// Incremented at the start of each refresh; a refresh may update the window only if its
        /// number is still the latest when it finishes.
        /// </summary>
        private int _refreshVersion;
        /// <summary>
        /// Set on close so that work finishing late stops touching controls.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Local sessions from the last refresh that reached the display step; empty until then.
        /// </summary>
        private IReadOnlyList<MeetingRecordingSession> _localSessions = Array.Empty<MeetingRecordingSession>();

        public event EventHandler<MeetingRecordingReviewRequestedEventArgs>? ReviewRequested;
        public event EventHandler<SharedMeetingProcessingRequestedEventArgs>? SharedProcessingRequested;

        /// <summary>
        /// Returns a new list on each call, so callers cannot change the stored sessions through
        /// it.
        /// </summary>
        public IReadOnlyList<MeetingRecordingSession> Sessions => _localSessions.ToList();

        public PendingMeetingRecordingsWindow(
            MeetingRecordingSessionStore? store = null,
            MeetingSharedRecordingService? sharedRecordings = null)
        {
            InitializeComponent();
            // Services that are not passed in are created here.
            _store = store ?? new MeetingRecordingSessionStore();
            _sharedRecordings = sharedRecordings ?? new MeetingSharedRecordingService();
            RecordingGrid.ItemsSource = _rows;

            // The first refresh starts once the window has loaded; RefreshSessionsAsync handles
            // its own failures.
            Loaded += async (_, _) => await RefreshSessionsAsync();
            Closed += (_, _) =>
            {
                // The window is marked closed before cancelling, so any refresh woken by the
                // cancellation already sees _closed and leaves the controls alone.
                _closed = true;
                _lifetimeCancellation.Cancel();
                _refreshCancellation?.Cancel();
            };
        }

        public void RefreshSessions()
        {
            // Starts a refresh without waiting for it and discards the task.
            _ = RefreshSessionsAsync();
        }

        /// <summary>
        /// Loads both lists, trims completed local copies and redraws the window, with every step
        /// bounded by a cancellation source linked to the window's lifetime.
        /// </summary>
        public async Task RefreshSessionsAsync()
        {
            // Example: with overlapping refreshes numbered 3 and 4, only refresh 4 may write rows,
            // problems or the loading state.
            int version = Interlocked.Increment(ref _refreshVersion);
            var cancellation = CancellationTokenSource
                .CreateLinkedTokenSource(_lifetimeCancellation.Token);
            // The new source is stored before the old one is cancelled, so the earlier refresh
            // stops at its next cancellation check.
            Interlocked.Exchange(ref _refreshCancellation, cancellation)?.Cancel();
            SetLoading(true);

            IReadOnlyList<MeetingRecordingSession> localSessions =
                Array.Empty<MeetingRecordingSession>();
            IReadOnlyList<SharedMeetingRecording> sharedSessions =
                Array.Empty<SharedMeetingRecording>();
            // Problems are collected instead of thrown, so a failure in one list still lets the
            // other list be shown.
            string? localProblem = null;
            string? sharedProblem = null;
            // Becomes true only after the shared list has come back; while it stays false,
            // BuildRowsForDisplay pauses processing of linked local copies.
            bool sharedListWasRead = false;

            try
            {
                try
                {
                    localSessions = _store.EnumeratePendingSessions();
                }
                catch (Exception ex)
                {
                    // A failed local read leaves the local list empty, and the refresh carries on
                    // to the shared list.
                    localProblem =
                        "Flo could not read the safe recording copies on this computer. " +
                        "No recording was changed. " + FriendlyDetails(ex);
                }

                // Stops before contacting the shared service if a newer refresh or closing the
                // window has cancelled this one.
                cancellation.Token.ThrowIfCancellationRequested();

                try
                {
                    sharedSessions = await _sharedRecordings.ListPendingAndCleanupPlaybackCachesAsync(cancellation.Token);
                    sharedListWasRead = true;
                    // Local copies are trimmed only after the shared list is known, because a copy
                    // whose recording is still listed is never removed. If this step throws, the
                    // shared list and the flag stay set and the rows are built from the untrimmed
                    // local list.
                    localSessions = await RemoveSafelyCompletedLocalCopiesAsync(
                        localSessions,
                        sharedSessions,
                        cancellation.Token);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    // This refresh's own cancellation goes to the outer handler, which ignores it,
                    // instead of being shown as a shared-list problem.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, including one from the local cleanup step, becomes a
                    // readable message.
                    sharedProblem = FriendlySharedListProblem(ex);
                }

                cancellation.Token.ThrowIfCancellationRequested();

                // A closed or superseded refresh drops its results, so an older, slower refresh
                // cannot overwrite newer rows.
                if (_closed || version != Volatile.Read(ref _refreshVersion))
                    return;

                // Stored only here, so Sessions always matches the refresh that filled the grid.
                _localSessions = localSessions;
                ReplaceRows(localSessions, sharedSessions, sharedListWasRead, sharedProblem);
                ShowProblems(localProblem, sharedProblem);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Unexpected failures are shown only by the latest refresh of an open window, and
                // any local problem already found is kept alongside.
                if (!_closed && version == Volatile.Read(ref _refreshVersion))
                {
                    ShowProblems(localProblem,
                        "Flo could not finish checking the unfinished recordings. " +
                        "No recording was changed or deleted. " + FriendlyDetails(ex));
                }
            }
            finally
            {
                // Only the latest refresh clears the loading state; otherwise an older one
                // finishing first would re-enable Refresh while the newer one still runs.
                if (!_closed && version == Volatile.Read(ref _refreshVersion))
                    SetLoading(false);
                // The field is reset only if no newer refresh has replaced it; the source is
                // disposed here in every outcome.
                if (ReferenceEquals(_refreshCancellation, cancellation))
                    Interlocked.CompareExchange(ref _refreshCancellation, null, cancellation);
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// A local copy is removed only when the server holds a completion receipt for
        /// the same shared recording in this project and the filed project files still
        /// match the outputs chosen locally.
        /// </summary>
        private async Task<IReadOnlyList<MeetingRecordingSession>> RemoveSafelyCompletedLocalCopiesAsync(
            IReadOnlyList<MeetingRecordingSession> localSessions,
            IReadOnlyList<SharedMeetingRecording> sharedSessions,
            CancellationToken cancellationToken)
        {
            // Works on a copy so removals do not disturb the loop over localSessions; the copy is
            // what is returned.
            var stillPending = localSessions.ToList();
            // Ids still listed as unfinished on the shared side; empty ids are left out so they
            // can never match a local copy.
            var unfinishedIds = sharedSessions
                .Select(recording => recording.Id)
                .Where(id => id != Guid.Empty)
                .ToHashSet();

            foreach (var local in localSessions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!local.Metadata.SharedRecordingId.HasValue)
                    continue;
                Guid sharedRecordingId = local.Metadata.SharedRecordingId.Value;
                // A local copy whose shared recording is still listed is kept, since the shared
                // side has not finished with it.
                if (sharedRecordingId == Guid.Empty || unfinishedIds.Contains(sharedRecordingId))
                    continue;

                // Receipts are fetched one at a time, one request for each remaining linked copy;
                // a null receipt keeps the copy.
                var completion = await _sharedRecordings
                    .GetCompletionReceiptAsync(sharedRecordingId, cancellationToken);
                if (completion is null || !CompletionFilesMatchThisProject(local.Metadata, completion))
                    continue;

                // A failed discard keeps the row and only logs the reason, so the copy stays
                // listed and is tried again on the next refresh.
                if (_store.TryDiscardEntireSession(local.Recording, out string reason))
                    stillPending.Remove(local);
                else
                    Logger.Warn("[PendingMeetings] completed local cleanup: " + reason);
            }

            return stillPending;
        }

        /// <summary>
        /// Returns true only when the receipt's project, its four selected outputs and the files on
        /// disk all agree with the local metadata; expected parsing or file errors are logged and
        /// count as no match.
        /// </summary>
        private static bool CompletionFilesMatchThisProject(
            MeetingRecordingSessionMetadata metadata,
            SharedMeetingCompletionReceipt completion)
        {
            try
            {
                // A missing or empty project id, a receipt for a different project or no saved
                // output selection all mean no match.
                if (!metadata.ProjectId.HasValue
                    || metadata.ProjectId.Value == Guid.Empty
                    || completion.ProjectId != metadata.ProjectId.Value
                    || metadata.OutputSelection is null)
                    return false;

                // GetProperty throws KeyNotFoundException for a missing key, and GetBoolean throws
                // InvalidOperationException for a value that is not a boolean; both are caught
                // below and give false.
                JsonElement selected = completion.OutputReceipt.GetProperty("selected_outputs");
                // Example: local choices of recording and transcript only, against a receipt that
                // also marks minutes true, give false, and the local copy is kept.
                if (selected.GetProperty("recording").GetBoolean() != metadata.OutputSelection.Recording
                    || selected.GetProperty("transcript").GetBoolean() != metadata.OutputSelection.Transcript
                    || selected.GetProperty("minutes").GetBoolean() != metadata.OutputSelection.Minutes
                    || selected.GetProperty("summary").GetBoolean() != metadata.OutputSelection.Summary)
                    return false;

                // The project's meetings folder comes from the app's folder templates; with no App
                // instance or no templates the result is null and the check fails.
                string? root = (App.Current as App)?.FolderTemplates
                    ?.ResolvePath(metadata.Project, "meetings", metadata.ProjectId.Value);
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                    return false;
                // The method returns true as soon as Verify finishes, so a mismatch can only make
                // it return false by throwing.
                MeetingSharedCompletionFileVerifier.Verify(completion.OutputReceipt, metadata.OutputSelection, root);
                return true;
            }
            catch (Exception ex) when (
                ex is IOException or InvalidDataException or UnauthorizedAccessException
                or JsonException or KeyNotFoundException or InvalidOperationException
                or ArgumentException)
            {
                // Exceptions outside the filtered types are not caught here; they reach the
                // refresh and become a shared-list problem.
                Logger.Warn("[PendingMeetings] verify completed project files: " + ex.Message);
                return false;
            }
        }

        private void ReplaceRows(
            IReadOnlyList<MeetingRecordingSession> localSessions,
            IReadOnlyList<SharedMeetingRecording> sharedSessions,
            bool sharedListWasRead,
            string? sharedProblem)
        {
            // Rows are built first, so the visible collection changes only in the short
            // clear-and-fill below.
            var rows = BuildRowsForDisplay(localSessions, sharedSessions, sharedListWasRead);

            _rows.Clear();
            foreach (var row in rows)
                _rows.Add(row);

            // The summary counts the refilled rows, so it has to run after them.
            UpdateSummary(sharedProblem);
        }

        /// <summary>
        /// Static and free of window state, so the merge works apart from any window; null lists
        /// throw ArgumentNullException.
        /// </summary>
        internal static IReadOnlyList<PendingMeetingRecordingRow> BuildRowsForDisplay(
            IReadOnlyList<MeetingRecordingSession> localSessions,
            IReadOnlyList<SharedMeetingRecording> sharedSessions,
            bool sharedListWasRead)
        {
            ArgumentNullException.ThrowIfNull(localSessions);
            ArgumentNullException.ThrowIfNull(sharedSessions);

            // Shared entries with an empty id stay out of this lookup, and for a duplicate id the
            // first entry wins.
            var sharedById = sharedSessions
                .Where(recording => recording.Id != Guid.Empty)
                .GroupBy(recording => recording.Id)
                .ToDictionary(group => group.Key, group => group.First());

            // While a shared copy is still uploading, the local row is shown in its place.
            // Once the upload has finished, the shared row replaces the local one.
            var hiddenUploadingSharedIds = new HashSet<Guid>();
            var rows = new List<PendingMeetingRecordingRow>();
            foreach (var local in localSessions)
            {
                // Example: a local copy linked to shared id S, while S has no UploadedAt, gives
                // one local row and hides S; once S has UploadedAt, the local copy is skipped and
                // only the S row remains.
                if (local.Metadata.SharedRecordingId is Guid sharedRecordingId
                    && sharedById.TryGetValue(sharedRecordingId, out var shared))
                {
                    if (shared.UploadedAt is not null)
                        continue;
                    hiddenUploadingSharedIds.Add(sharedRecordingId);
                    rows.Add(PendingMeetingRecordingRow.FromLocal(local, null));
                    continue;
                }

                // A linked local copy with no match in the shared list is flagged only when that
                // list could not be read; if the list was read, it is shown as an ordinary local
                // row.
                bool localCopyIsProtectedFromCleanup =
                    local.Metadata.SharedRecordingId is Guid sharedId
                    && sharedId != Guid.Empty
                    && !sharedListWasRead;
                // A non-null message here blocks CanProcess and replaces the row's status, help
                // and problem text.
                string? coordinationProblem = localCopyIsProtectedFromCleanup
                    ? "Flo could not check whether another project member is processing this shared recording. " +
                      "You can still play the safe local copy, but processing is paused."
                    : null;

                rows.Add(PendingMeetingRecordingRow.FromLocal(local, coordinationProblem));
            }

            // Shared recordings follow the local rows, including any with an empty id, which never
            // match a local copy.
            rows.AddRange(sharedSessions
                .Where(recording => !hiddenUploadingSharedIds.Contains(recording.Id))
                .Select(PendingMeetingRecordingRow.FromShared));

            // Newest meetings first, then by project name.
            return rows
                .OrderByDescending(row => row.SortStartedUtc)
                .ThenBy(row => row.ProjectText, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void UpdateSummary(string? sharedProblem)
        {
            int total = _rows.Count;
            int localCount = _rows.Count(row => !row.IsShared);
            int sharedCount = total - localCount;

            // Example: three rows with two local give "3 recordings are waiting: 2 on this
            // computer and 1 shared with your projects."; zero rows with a shared problem say the
            // project list could not be checked.
            SummaryText.Text = total switch
            {
                0 => sharedProblem is null
                    ? "No recordings are waiting on this computer or in your projects."
                    : "No local recordings are waiting. The project list could not be checked.",
                1 when localCount == 1 => "1 recording on this computer is waiting.",
                1 => "1 shared project recording is waiting.",
                _ => $"{total} recordings are waiting: {localCount} on this " +
                     $"computer and {sharedCount} shared with your projects."
            };

            // The empty panel and the grid are shown alternately, never both at once.
            EmptyPanel.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
            RecordingGrid.Visibility = total == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowProblems(string? localProblem, string? sharedProblem)
        {
            // Blank problems are dropped and the rest are joined with a blank line between them;
            // with none left the panel is hidden, so a clean refresh clears an earlier message.
            string text = string.Join("\n\n",
                new[] { localProblem, sharedProblem }
                    .Where(problem => !string.IsNullOrWhiteSpace(problem)));

            SharedProblemText.Text = text;
            SharedProblemPanel.Visibility =
                string.IsNullOrWhiteSpace(text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        }

        private void SetLoading(bool loading)
        {
            LoadingText.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            // Refresh stays disabled while loading, so this button cannot start overlapping
            // refreshes.
            RefreshButton.IsEnabled = !loading;
        }

        private async void Review_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries its row; a row that cannot be processed does
            // nothing, even if its button was enabled.
            var row = (sender as Button)?.Tag as PendingMeetingRecordingRow;
            if (row is null || !row.CanProcess)
                return;

            var shared = row.SharedRecording;
            if (shared is not null)
            {
                // An abandoned upload is offered for removal instead of being processed.
                if (row.IsAbandonedUpload)
                {
                    await RemoveAbandonedUploadAsync(shared);
                    return;
                }
                // The window only raises events, and subscribers do the processing or review; with
                // no subscriber nothing happens.
                SharedProcessingRequested?.Invoke(this, new SharedMeetingProcessingRequestedEventArgs(shared));
            }
            else if (row.LocalSession is { } session)
            {
                ReviewRequested?.Invoke(this, new MeetingRecordingReviewRequestedEventArgs(session));
            }
        }

        /// <summary>
        /// Asks for confirmation, asks the service to remove the failed upload under the user's
        /// visible name, reports the outcome and refreshes.
        /// </summary>
        private async Task RemoveAbandonedUploadAsync(SharedMeetingRecording recording)
        {
            // The dialog's default answer is No, so pressing Enter removes nothing.
            var answer = MessageBox.Show(this,
                "Remove this failed cloud upload?\n\n" +
                "It has been incomplete for more than 25 hours and can no longer resume with its old upload link. This removes only the failed cloud attempt. It does not delete any recording still kept on the recorder's computer.",
                "Remove failed upload?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
                return;

            try
            {
                SetLoading(true);
                // The name shown to other members comes from the timesheet user name, then the
                // signed-in email, then a fixed fallback, and is trimmed before sending.
                string? visibleName = (App.Current as App)?.TimesheetSync?.UserName;
                if (string.IsNullOrWhiteSpace(visibleName))
                    visibleName = (App.Current as App)?.Supabase?.CurrentUser?.Email;
                // A false result means this call did not do the cleanup; the message then says
                // another member is already cleaning it up.
                bool removed = await _sharedRecordings.CleanupAbandonedUploadAsync(recording,
                    string.IsNullOrWhiteSpace(visibleName) ? "Syderio user" : visibleName.Trim(),
                    _lifetimeCancellation.Token);
                MessageBox.Show(this, removed
                    ? "The failed cloud upload was removed. Any protected recording on the recorder's computer was not changed."
                    : "Another project member is already cleaning up this failed upload. Refresh the list shortly.",
                    removed ? "Failed upload removed" : "Cleanup already running", MessageBoxButton.OK, MessageBoxImage.Information);
                // Refreshed after both success and failure, so the row matches the shared side
                // again.
                await RefreshSessionsAsync();
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The row stays listed, and the exception detail is shown before refreshing.
                MessageBox.Show(this, "Flo could not prove that the failed cloud upload was fully removed. " +
                    "It remains listed for another safe attempt.\n\n" + FriendlyDetails(ex),
                    "Failed upload remains", MessageBoxButton.OK, MessageBoxImage.Warning);
                await RefreshSessionsAsync();
            }
            finally { if (!_closed) SetLoading(false); }
        }

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: PendingMeetingRecordingRow row } button || !row.CanPlay)
                return;

            // The button is disabled during the attempt, so repeated clicks cannot start a second
            // one.
            button.IsEnabled = false;
            try
            {
                string audioPath;
                if (row.SharedRecording is { } shared)
                {
                    LoadingText.Text = "Safely downloading the recording...";
                    LoadingText.Visibility = Visibility.Visible;
                    audioPath = await _sharedRecordings.DownloadVerifiedPlaybackCopyAsync(shared, _lifetimeCancellation.Token);
                }
                else if (row.LocalSession is { } local)
                {
                    // Local rows play the best audio file the session reports.
                    audioPath = local.BestAvailableAudioPath;
                }
                else
                {
                    return;
                }

                // Checked again here because the file may have been removed since the row was
                // built.
                if (!File.Exists(audioPath))
                    throw new FileNotFoundException("The safe recording copy is no longer available.", audioPath);

                // With UseShellExecute the file opens in whatever program the system associates
                // with its type.
                Process.Start(new ProcessStartInfo(audioPath) { UseShellExecute = true });
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The message depends on the row kind and is always followed by the exception
                // detail.
                var message = row.IsShared
                    ? "Flo could not safely download and play this project recording. The shared recording was not changed or deleted."
                    : "Flo could not play this recording. The recording was not changed or deleted.";
                MessageBox.Show(this,
                    message + "\n\n" + FriendlyDetails(ex),
                    "Play meeting recording", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (!_closed)
                {
                    // CanPlay is read again, so a file that has disappeared leaves the button
                    // disabled; the loading text goes back to its usual wording and is hidden.
                    button.IsEnabled = row.CanPlay;
                    LoadingText.Text = "Checking project recordings...";
                    LoadingText.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Only rows with a local session have a folder; any other row returns at once.
            if ((sender as Button)?.Tag is not PendingMeetingRecordingRow { LocalSession: { } session })
                return;

            try
            {
                // The audio folder is preferred, and the session folder is used when no audio
                // folder is recorded.
                var directory = string.IsNullOrWhiteSpace(session.AudioDirectory)
                    ? session.SessionDirectory
                    : session.AudioDirectory;

                if (!Directory.Exists(directory))
                    throw new DirectoryNotFoundException("The recording folder is no longer available.");

                // With UseShellExecute a folder path opens in the system's file browser.
                Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Flo could not open this recording folder. Nothing was changed or deleted.\n\n" +
                    FriendlyDetails(ex),
                    "Open meeting recording folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Overlapping clicks are held off because SetLoading disables this button while a
            // refresh runs.
            await RefreshSessionsAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Cases are tried in order; an InvalidOperationException counts as a sign-in problem only
        /// when its message contains "sign" in any letter case, and otherwise falls to the general
        /// message with its detail.
        /// </summary>
        private static string FriendlySharedListProblem(Exception ex) => ex switch
        {
            UnauthorizedAccessException =>
                "Flo could not show shared project recordings because this account is not linked to the project. " +
                "Local recordings remain safe.",
            SharedMeetingBackendUnavailableException =>
                "Flo could not reach the secure unfinished-recordings service. Local recordings remain safe. " +
                FriendlyDetails(ex),
            InvalidOperationException operationException when
                operationException.Message.Contains("sign", StringComparison.OrdinalIgnoreCase) =>
                "Sign in to Syderio to see unfinished recordings shared with your projects. Local recordings remain safe.",
            HttpRequestException =>
                "Flo could not reach the secure project recordings right now. Check the connection and select Refresh. " +
                "Local recordings remain safe.",
            _ => "Flo could not check unfinished recordings shared with your projects. " +
                 "No recording was changed or deleted. " + FriendlyDetails(ex)
        };

        private static string FriendlyDetails(Exception ex)
        {
            // Uses the trimmed exception message, or a retry prompt when that message is blank.
            var message = ex.Message.Trim();
            return string.IsNullOrWhiteSpace(message)
                ? "Please try again."
                : message;
        }

        internal sealed partial class PendingMeetingRecordingRow
        {
            /// <summary>
            /// Set only for local rows linked to a shared recording whose status could not be
            /// checked; when present it blocks processing and overrides the status, help and
            /// problem text.
            /// </summary>
            private readonly string? _coordinationProblem;

            /// <summary>
            /// The constructor is private, and the two factories each pass exactly one of the local
            /// session and the shared recording.
            /// </summary>
            private PendingMeetingRecordingRow(MeetingRecordingSession? localSession,
                SharedMeetingRecording? sharedRecording, string? coordinationProblem)
            {
                LocalSession = localSession;
                SharedRecording = sharedRecording;
                _coordinationProblem = coordinationProblem;
            }

            public static PendingMeetingRecordingRow FromLocal(MeetingRecordingSession session,
                string? coordinationProblem = null)
            {
                return new PendingMeetingRecordingRow(session
                    ?? throw new ArgumentNullException(nameof(session)), null, coordinationProblem);
            }

            public static PendingMeetingRecordingRow FromShared(SharedMeetingRecording recording)
            {
                return new PendingMeetingRecordingRow(null,
                    recording ?? throw new ArgumentNullException(nameof(recording)), null);
            }

            public MeetingRecordingSession? LocalSession { get; }
            public SharedMeetingRecording? SharedRecording { get; }
            public bool IsShared => SharedRecording is not null;

            /// <summary>
            /// Shared rows use the started_utc metadata value when it parses, and the recording's
            /// CreatedAt otherwise.
            /// </summary>
            public DateTimeOffset SortStartedUtc =>
                IsShared ? MetadataDateTimeOffset("started_utc") ?? SharedMeeting.CreatedAt
                         : Local.Metadata.StartedUtc;

            /// <summary>
            /// Shown in local time as day, short month name, year and 24-hour time.
            /// </summary>
            public string StartedText => SortStartedUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm");

            public string DurationText
            {
                get
                {
                    // Shared rows read duration_seconds from metadata; local rows use the
                    // recording's duration.
                    double seconds = IsShared
                        ? MetadataDouble("duration_seconds")
                        : Local.Recording.Duration.TotalSeconds;
                    // The negated comparison treats NaN as unknown, along with zero and negative
                    // values.
                    return !(seconds > 0) ? "Not known" : FormatDuration(TimeSpan.FromSeconds(seconds));
                }
            }

            public string LocationText => IsShared ? "Shared project" : "This computer";

            /// <summary>
            /// Shared rows can be processed when abandoned, which leads to removal, or when fully
            /// uploaded with no live claim; local rows follow the session's CanReview.
            /// </summary>
            public bool CanProcess =>
                string.IsNullOrWhiteSpace(_coordinationProblem) &&
                (IsShared
                    ? IsAbandonedUpload || (SharedMeeting.UploadedAt is not null && !IsActiveClaim)
                    : Local.CanReview);

            /// <summary>A local row whose review audio is on this computer can be played here.</summary>
            public bool CanPlay =>
                !IsShared && !string.IsNullOrWhiteSpace(Local.BestAvailableAudioPath)
                && File.Exists(Local.BestAvailableAudioPath);

            /// <summary>
            /// Labels follow the same split as Review_Click: remove an abandoned upload, process
            /// other shared rows, resume a local upload that has a shared id, a project and chosen
            /// outputs, or open review.
            /// </summary>
            public string PrimaryButtonText =>
                IsShared
                    ? IsAbandonedUpload ? "Remove failed upload" : "Process"
                    : IsResumableLocalUpload ? "Resume saving" : "Review";

            public string ProcessHelpText
            {
                get
                {
                    // A coordination problem outranks every other help text.
                    if (!string.IsNullOrWhiteSpace(_coordinationProblem))
                        return _coordinationProblem!;

                    if (!IsShared)
                    {
                        if (IsResumableLocalUpload)
                            return "Continue saving this protected recording with the same project and the same choices.";
                        return Local.CanReview
                            ? "Open the recording details and transcript."
                            : "Flo could not yet make a safe transcription copy. You can still play the audio that remains.";
                    }

                    // An unfinished upload either offers removal, when abandoned, or is described
                    // as still in progress.
                    if (SharedMeeting.UploadedAt is null)
                        return IsAbandonedUpload
                            ? "Remove only this expired incomplete cloud attempt. A local recording on the recorder's computer is not deleted."
                            : "The recorder is still finishing the secure upload.";

                    return IsActiveClaim
                        ? $"{ProcessorName} is processing this recording. Playing it will not interrupt their work."
                        : "Claim this recording for processing. The first project member who claims it can work on it.";
                }
            }

            public string PlayButtonText
            {
                get
                {
                    if (IsShared)
                        return "Play recording";

                    // The label is picked by exact file name, compared without regard to letter
                    // case; any other name gets a general label.
                    var fileName = Path.GetFileName(Local.BestAvailableAudioPath);
                    if (fileName.Equals("transcription-16khz-mono.wav", StringComparison.OrdinalIgnoreCase))
                        return "Play mixed audio";
                    if (fileName.Equals("system-audio.wav", StringComparison.OrdinalIgnoreCase))
                        return "Play computer audio";
                    if (fileName.Equals("microphone.wav", StringComparison.OrdinalIgnoreCase))
                        return "Play microphone audio";
                    return "Play available audio";
                }
            }

            /// <summary>
            /// Only local rows have a folder to open.
            /// </summary>
            public Visibility OpenFolderVisibility => IsShared ? Visibility.Collapsed : Visibility.Visible;

            public string ProjectText
            {
                get
                {
                    if (!IsShared)
                        return string.IsNullOrWhiteSpace(Local.Metadata.Project)
                            ? "Not chosen yet"
                            : Local.Metadata.Project;

                    return string.IsNullOrWhiteSpace(SharedMeeting.ProjectName)
                        ? "Project name unavailable"
                        : SharedMeeting.ProjectName;
                }
            }

            public string DescriptionText
            {
                get
                {
                    if (!IsShared)
                        return string.IsNullOrWhiteSpace(Local.Metadata.Description)
                            ? "No description saved"
                            : Local.Metadata.Description;

                    // Shared rows use the metadata description, then the type and number joined by
                    // a space, so meeting_type "Site" with meeting_number 12 gives "Site 12", and
                    // finally a general label.
                    string description = MetadataString("description");
                    if (!string.IsNullOrWhiteSpace(description))
                        return description;

                    string meetingType = MetadataString("meeting_type");
                    string meetingNumber = MetadataString("meeting_number");
                    string fallback = string.Join(" ", new[] { meetingType, meetingNumber }
                        .Where(value => !string.IsNullOrWhiteSpace(value)));
                    return string.IsNullOrWhiteSpace(fallback) ? "Meeting recording" : fallback;
                }
            }

            public string StatusText
            {
                get
                {
                    // Checks run in order, so a coordination problem hides every other status, and
                    // for local rows incompleteness is reported before the saved status.
                    if (!string.IsNullOrWhiteSpace(_coordinationProblem))
                        return "Shared status needs checking";

                    if (IsShared)
                    {
                        if (SharedMeeting.UploadedAt is null)
                            return IsAbandonedUpload ? "Failed upload - safe cleanup available"
                                                     : "Secure upload is still finishing";
                        if (IsActiveClaim)
                            return "Being processed by " + ProcessorName;
                        // Reached only when there is no live claim, so a finalising or processing
                        // status is shown as ready to resume.
                        return SharedMeeting.Status switch
                        {
                            "finalising" => "Previous filing was interrupted - ready to resume",
                            "processing" => "Previous processing stopped - ready to resume",
                            _ => "Ready to process"
                        };
                    }

                    if (!Local.IsComplete && Local.CanReview) return "Recovered - ready to review";
                    if (!Local.IsComplete) return "Incomplete - some audio is safe";
                    if (IsResumableLocalUpload) return "Safe locally - finish sharing";
                    // Statuses not listed here fall back to "Ready to review".
                    return Local.Metadata.Status switch
                    {
                        MeetingRecordingSessionStatus.Recording => "Recording",
                        MeetingRecordingSessionStatus.Finalising => "Saving the audio",
                        MeetingRecordingSessionStatus.ChoosingOutputs => "Waiting for save choices",
                        MeetingRecordingSessionStatus.UploadingSharedCopy => "Securing for the project team",
                        MeetingRecordingSessionStatus.SharedReady => "Ready for the project team",
                        MeetingRecordingSessionStatus.Processing => "Processing",
                        MeetingRecordingSessionStatus.ReadyToReview => Local.IsLegacy
                            ? "Ready to review (older)" : "Ready to review",
                        MeetingRecordingSessionStatus.Transcribing => "Transcribing",
                        MeetingRecordingSessionStatus.TranscriptionFailed => "Transcription failed - audio safe",
                        MeetingRecordingSessionStatus.TranscriptReady => "Transcript ready",
                        MeetingRecordingSessionStatus.DraftReady => "Draft ready",
                        MeetingRecordingSessionStatus.FinalisingOutputs => "Checking the project files",
                        MeetingRecordingSessionStatus.NeedsAttention => "Details need attention",
                        MeetingRecordingSessionStatus.Filed => "Filed",
                        _ => "Ready to review"
                    };
                }
            }

            public string ProblemText
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(_coordinationProblem))
                        return _coordinationProblem!;

                    if (IsShared)
                    {
                        // The claim expiry is shown as local hours and minutes.
                        if (IsActiveClaim && SharedMeeting.ClaimExpiresAt is { } expiresAt)
                            return $"The processing claim is held until {expiresAt.ToLocalTime():HH:mm}.";
                        return SharedMeeting.UploadedAt is null
                            ? "The recording remains safe on the recorder's computer while its project copy finishes uploading."
                            : "";
                    }

                    // Complete local sessions show the saved error; incomplete ones show the
                    // recovery note, or the audio problems joined with spaces when there is no
                    // note.
                    return Local.IsComplete
                        ? Local.Metadata.Error
                        : Local.RecoveryNote ?? string.Join(" ", Local.AudioProblems);
                }
            }

            /// <summary>
            /// A claim counts only with a non-blank name and an expiry still in the future; once it
            /// expires, the row becomes processable again without any change on the server.
            /// </summary>
            private bool IsActiveClaim =>
                !string.IsNullOrWhiteSpace(SharedMeeting.ClaimName) &&
                SharedMeeting.ClaimExpiresAt is { } expiresAt &&
                expiresAt > DateTimeOffset.UtcNow;

            /// <summary>
            /// Example: with last upload activity at time T, a row with status "uploading" and no
            /// UploadedAt becomes abandoned once the current time reaches T plus
            /// AbandonedUploadAge.
            /// </summary>
            public bool IsAbandonedUpload =>
                IsShared && SharedMeeting.UploadedAt is null
                && SharedMeeting.Status.Equals("uploading", StringComparison.OrdinalIgnoreCase)
                && SharedMeeting.UploadActivityAt <= DateTimeOffset.UtcNow
                    - MeetingSharedRecordingService.AbandonedUploadAge;

            /// <summary>
            /// Needs a non-empty shared id, a non-empty project id and at least one chosen output;
            /// this decides the resume label and status.
            /// </summary>
            private bool IsResumableLocalUpload => !IsShared &&
                Local.Metadata.SharedRecordingId is Guid sharedRecordingId && sharedRecordingId != Guid.Empty &&
                Local.Metadata.ProjectId is Guid projectId && projectId != Guid.Empty &&
                Local.Metadata.OutputSelection is { HasAnySelection: true };

            private string ProcessorName =>
                string.IsNullOrWhiteSpace(SharedMeeting.ClaimName)
                    ? "Another project member"
                    : SharedMeeting.ClaimName.Trim();

            /// <summary>
            /// These accessors throw on the wrong kind of row, so every caller checks IsShared
            /// first.
            /// </summary>
            private MeetingRecordingSession Local =>
                LocalSession ?? throw new InvalidOperationException("This is not a local recording row.");

            private SharedMeetingRecording SharedMeeting =>
                SharedRecording ?? throw new InvalidOperationException("This is not a shared recording row.");

            private string MetadataString(string propertyName)
            {
                if (!TryMetadataProperty(propertyName, out var value))
                    return "";
                // Numbers come back as their raw JSON text, so 12 becomes "12"; every other kind
                // gives an empty string.
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString()?.Trim() ?? "",
                    JsonValueKind.Number => value.GetRawText(),
                    _ => ""
                };
            }

            private double MetadataDouble(string propertyName)
            {
                if (!TryMetadataProperty(propertyName, out var value))
                    return 0;
                // Negative values become zero, and numeric strings such as "90.5" are parsed with
                // the invariant culture.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number))
                    return Math.Max(0, number);
                return value.ValueKind == JsonValueKind.String &&
                    double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out number)
                        ? Math.Max(0, number)
                        : 0;
            }

            /// <summary>
            /// A missing or unparsable value gives null, so SortStartedUtc falls back to CreatedAt.
            /// </summary>
            private DateTimeOffset? MetadataDateTimeOffset(string propertyName) =>
                DateTimeOffset.TryParse(MetadataString(propertyName),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var value) ? value : null;

            private bool TryMetadataProperty(
                string propertyName, out JsonElement value)
            {
                var metadata = SharedMeeting.Metadata;
                // The kind is checked first because TryGetProperty throws on a JsonElement that is
                // not an object.
                if (metadata.ValueKind == JsonValueKind.Object
                    && metadata.TryGetProperty(propertyName, out value))
                    return true;
                value = default;
                return false;
            }

            private static string FormatDuration(TimeSpan duration)
            {
                // Example: 3725 seconds gives "1 hr 2 min", 75 seconds gives "1 min 15 sec", and
                // anything under one second shows "1 sec".
                int hours = (int)duration.TotalHours;
                if (hours > 0)
                    return $"{hours} hr {duration.Minutes} min";
                if (duration.Minutes > 0)
                    return $"{duration.Minutes} min {duration.Seconds} sec";
                return $"{Math.Max(1, duration.Seconds)} sec";
            }
        }
    }
}
