/*
 * Records microphone audio and saves it as a diary audio note, either a meeting recording or a
 * voice note for one target and date. The Record button toggles between starting the recorder,
 * with a 250 ms timer that refreshes the elapsed time, and stopping it through StopRecordingAsync,
 * which stores the take in _result. Save needs that result: for a voice note it first resolves an
 * entry for the date, then creates the note and exposes it as CreatedNote. Every way of closing
 * the window ends in Cleanup, which stops the timer and disposes the recorder.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

public partial class RecordAudioDialog : Window
{
    private readonly DiaryWriteService _write;
    /// <summary>
    /// Only the exact string "meeting" gives the meeting title, and only "voice_note" makes Save
    /// resolve an entry.
    /// </summary>
    private readonly string _kind;                 // "meeting" | "voice_note"
    private readonly Guid _targetId;
    private readonly DateTime _date;
    /// <summary>
    /// Not readonly because Save fills it once, so a retry after a failed create reuses the entry
    /// already made.
    /// </summary>
    private Guid? _entryId;                        // resolved on save for voice notes
    private readonly AudioRecorder _recorder = new();
    private readonly System.Windows.Threading.DispatcherTimer _tick;
    /// <summary>
    /// Null means there is nothing to save; it is cleared each time a new take starts.
    /// </summary>
    private RecordingResult? _result;              // set after Stop

    /// <summary>
    /// Set only after a successful save, so the caller should read it only when the dialog returns
    /// true.
    /// </summary>
    public DiaryAudioNote? CreatedNote { get; private set; }

    public RecordAudioDialog(
        DiaryWriteService write,
        string kind,
        Guid targetId,
        Guid? entryId,
        string siteName,
        DateTime date)
    {
        InitializeComponent();
        _write = write;
        _kind = kind;
        _targetId = targetId;
        _entryId = entryId;
        // The time of day is dropped so EnsureEntryAsync receives the calendar day alone.
        _date = date.Date;

        bool isMeeting = kind == "meeting";
        Title = isMeeting ? "Meeting recording" : "Voice note";
        TxtTitle.Text = Title;
        TxtSubtitle.Text = $"{siteName} · {date:dddd, d MMMM yyyy}";

        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _tick.Tick += (_, _) => TxtTimer.Text = Format(_recorder.Elapsed);

        // With no input device, Record stays disabled and the dialog can only be cancelled or
        // closed.
        if (!AudioRecorder.HasInputDevice())
        {
            BtnRecord.IsEnabled = false;
            TxtStatus.Text = "No microphone detected on this PC.";
        }

        // Closed also fires when DialogResult is set, so the recorder is disposed after save,
        // cancel or window close alike.
        Closed += (_, _) => Cleanup();
    }

    private void BtnRecord_Click(object sender, RoutedEventArgs e)
    {
        // One button both starts and stops; the stop task is discarded because StopRecordingAsync
        // catches its own errors.
        if (_recorder.IsRecording)
        {
            _ = StopRecordingAsync();
            return;
        }

        // A new take discards the previous result, and Save stays off until a stop produces bytes.
        _result = null;
        BtnSave.IsEnabled = false;
        TxtError.Visibility = Visibility.Collapsed;
        try
        {
            _recorder.Start();
            _tick.Start();
            BtnRecord.Content = "■  Stop";
            BtnRecord.Background = Brushes.DimGray;
            TxtStatus.Text = "Recording… click Stop when done.";
            BtnCancel.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // The timer is started after Start, so a failed start leaves the timer and button
            // label unchanged.
            Logger.Warn("RecordAudioDialog start failed: " + ex.Message);
            ShowError(ex.Message);
        }
    }

    private async Task StopRecordingAsync()
    {
        // The timer stops and Record is disabled before the await, so the display freezes and a
        // second click cannot re-enter while encoding.
        _tick.Stop();
        BtnRecord.IsEnabled = false;
        TxtStatus.Text = "Encoding…";

        try
        {
            _result = await _recorder.StopAsync();
            TxtTimer.Text = Format(_recorder.Elapsed);

            // Integer division rounds down: 1,536 bytes shows "1 KB" and anything under 1,024
            // shows "0 KB".
            string size = $"{_result.Bytes.Length / 1024} KB";
            // The label is taken from the MIME type: "audio/mp4" gives AAC, "audio/wav" gives WAV,
            // and anything else gives "audio".
            string enc = _result.MimeType.Contains("mp4") ? "AAC" :
                          _result.MimeType.Contains("wav") ? "WAV" : "audio";
            TxtStatus.Text = $"Recorded {Format(_recorder.Elapsed)} · {size} · {enc}. Save or re-record.";
            // A zero-byte result still reports its status but keeps Save disabled.
            BtnSave.IsEnabled = _result.Bytes.Length > 0;
            BtnRecord.Content = "↻  Re-record";
        }
        catch (Exception ex)
        {
            Logger.Warn("RecordAudioDialog stop failed: " + ex.Message);
            ShowError("Could not finish the recording: " + ex.Message);
            BtnRecord.Content = "●  Record";
        }
        finally
        {
            // Record is re-enabled on both outcomes; the gray background stays only while the
            // recorder still reports that it is recording.
            BtnRecord.IsEnabled = true;
            BtnRecord.Background = _recorder.IsRecording
                ? Brushes.DimGray
                : (Brush)new BrushConverter().ConvertFromString("#DC2626")!;
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_result == null) return;

        // All three buttons are locked while the awaits run, so the note cannot be saved twice or
        // cancelled halfway.
        BtnSave.IsEnabled = false;
        BtnCancel.IsEnabled = false;
        BtnRecord.IsEnabled = false;
        TxtStatus.Text = "Saving…";
        try
        {
            // A voice note attaches to an entry — create one for this date if needed.
            if (_kind == "voice_note" && _entryId == null)
            {
                var entry = await _write.EnsureEntryAsync(_targetId, _date);
                _entryId = entry.Id;
            }

            // A blank or whitespace-only subject is sent as null; any other subject is trimmed.
            string? subject = string.IsNullOrWhiteSpace(TxtSubject.Text) ? null : TxtSubject.Text.Trim();
            CreatedNote = await _write.CreateAudioNoteAsync(
                _kind, _targetId, _entryId, _result.Bytes,
                _result.MimeType, _result.DurationSeconds, subject);
            // Setting DialogResult closes the modal window, which in turn runs Cleanup.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Logger.Warn("RecordAudioDialog save failed: " + ex.Message);
            ShowError(ex.Message);
            // The buttons are re-enabled and _result is kept, so the same take can be saved again.
            BtnSave.IsEnabled = true;
            BtnCancel.IsEnabled = true;
            BtnRecord.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // An active recording is cancelled before the window closes; disposal then follows through
        // Closed.
        if (_recorder.IsRecording) _recorder.Cancel();
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.Visibility = Visibility.Visible;
    }

    private static string Format(TimeSpan t)
        => $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";

    private void Cleanup()
    {
        // Each step has its own try, so a failure in the timer cannot skip disposing the recorder.
        try { _tick.Stop(); } catch { /* ignore */ }
        try { _recorder.Dispose(); } catch { /* ignore */ }
    }
}
