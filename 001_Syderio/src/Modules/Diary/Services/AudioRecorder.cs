/*
 * Records mono 16-bit 44.1 kHz microphone audio to a temporary WAV file. On stop, it converts the
 * file to AAC in an M4A container, or falls back to the raw WAV bytes if encoding fails. Start
 * opens the device and the file writer, and the capture callback appends each buffer to the file.
 * StopAsync waits for the stop callback to close the writer, then reads, encodes and deletes the
 * temporary file. Cancel and Dispose discard the recording without encoding it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Syderio.Helpers;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Syderio.Modules.Diary.Services;

public sealed class AudioRecorder : IDisposable
{
    private const int SampleRate = 44100;
    private const int Bits = 16;
    private const int Channels = 1;
    private const int AacBitrate = 64000;

    private WaveInEvent? _waveIn;
    private WaveFileWriter? _writer;
    private string? _wavPath;
    private TaskCompletionSource<bool>? _stopped;
    private DateTime _startedUtc;
    private bool _disposed;
    private TimeSpan _stoppedElapsed;

    public bool IsRecording { get; private set; }
    /// <summary>
    /// While recording, this is computed live from the start time. After stopping, it is the value
    /// saved by StopAsync, which becomes the WAV's real length when the file can be read.
    /// </summary>
    public TimeSpan Elapsed => IsRecording ? DateTime.UtcNow - _startedUtc : _stoppedElapsed;

    public static bool HasInputDevice() => WaveInEvent.DeviceCount > 0;

    public void Start()
    {
        if (IsRecording) return;
        if (!HasInputDevice())
            throw new InvalidOperationException("No microphone / audio input device was found on this PC.");

        var dir = Path.Combine(Path.GetTempPath(), "syderio_audio_capture");
        Directory.CreateDirectory(dir);
        _wavPath = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".wav");

        _waveIn = new WaveInEvent
        {
            WaveFormat = new WaveFormat(SampleRate, Bits, Channels)
        };
        _writer = new WaveFileWriter(_wavPath, _waveIn.WaveFormat);
        // RunContinuationsAsynchronously keeps StopAsync's continuation from running inline on the
        // capture thread that completes this source.
        _stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        _waveIn.StartRecording();
        // Setting the flag after StartRecording means a start that throws leaves IsRecording
        // false.
        _startedUtc = DateTime.UtcNow;
        IsRecording = true;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        try { _writer?.Write(e.Buffer, 0, e.BytesRecorded); }
        catch (Exception ex) { Logger.Warn("AudioRecorder.OnDataAvailable: " + ex.Message); }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Disposing the writer finalizes the WAV header. Completing _stopped in the finally block
        // lets StopAsync continue even if that disposal throws.
        try { _writer?.Dispose(); _writer = null; }
        catch (Exception ex) { Logger.Warn("AudioRecorder.OnRecordingStopped: " + ex.Message); }
        finally { _stopped?.TrySetResult(true); }
    }

    public async Task<RecordingResult> StopAsync()
    {
        if (!IsRecording || _waveIn == null || _wavPath == null)
            throw new InvalidOperationException("Not recording.");

        // The flag is cleared first, so Elapsed stops advancing and a repeated call throws.
        IsRecording = false;
        _stoppedElapsed = DateTime.UtcNow - _startedUtc;
        _waveIn.StopRecording();
        // Awaiting here guarantees the writer is closed before the file is reopened for reading.
        if (_stopped != null) await _stopped.Task;

        _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn.RecordingStopped -= OnRecordingStopped;
        _waveIn.Dispose();
        _waveIn = null;

        try
        {
            using var r = new WaveFileReader(_wavPath);
            // For example, 220500 data bytes of 2-byte mono samples at 44100 Hz give 2.5 seconds.
            _stoppedElapsed = r.TotalTime;
        }
        catch { /* keep elapsed-based duration */ }

        var (bytes, mime) = EncodeBest(_wavPath);

        try { File.Delete(_wavPath); } catch { /* best effort */ }
        _wavPath = null;

        return new RecordingResult(bytes, mime, _stoppedElapsed.TotalSeconds);
    }

    private static (byte[] bytes, string mime) EncodeBest(string wavPath)
    {
        // The encoded file sits beside the WAV with the same name, so abc.wav becomes abc.m4a.
        var m4a = Path.ChangeExtension(wavPath, ".m4a");
        try
        {
            MediaFoundationApi.Startup();
            using (var reader = new WaveFileReader(wavPath))
                MediaFoundationEncoder.EncodeToAac(reader, m4a, AacBitrate);
            var bytes = File.ReadAllBytes(m4a);
            // Empty output is treated as a failure, so the catch returns the WAV instead.
            if (bytes.Length == 0) throw new InvalidOperationException("AAC encoder produced 0 bytes.");
            return (bytes, "audio/mp4");
        }
        catch (Exception ex)
        {
            Logger.Warn("AudioRecorder: AAC encode unavailable, using WAV. " + ex.Message);
            return (File.ReadAllBytes(wavPath), "audio/wav");
        }
        finally
        {
            // The M4A is removed on success and on failure, because its bytes are already held in
            // memory.
            try { if (File.Exists(m4a)) File.Delete(m4a); } catch { }
        }
    }

    public void Cancel()
    {
        // Returns at once when idle, so Dispose after StopAsync does no further work.
        if (!IsRecording) return;
        IsRecording = false;
        try { _waveIn?.StopRecording(); } catch { }
        try { _writer?.Dispose(); _writer = null; } catch { }
        try { _waveIn?.Dispose(); _waveIn = null; } catch { }
        if (_wavPath != null)
        {
            try { File.Delete(_wavPath); } catch { }
            _wavPath = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag stops repeated Dispose calls from running Cancel again.
        _disposed = true;
        Cancel();
    }
}

public sealed record RecordingResult(byte[] Bytes, string MimeType, double DurationSeconds);
