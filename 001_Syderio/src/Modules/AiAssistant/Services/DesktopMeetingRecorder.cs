using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The desktop meeting recorder: it records the microphone and the computer's own audio (what the
/// default output device plays) into a session folder, one lane file each. Each lane is one WAV,
/// or a run of segments "name.wav", "name-2.wav", "name-3.wav"… when capture restarted; the
/// transcription copy is one 16 kHz mono mix of both lanes. Listeners hear of a capture failure
/// through <see cref="Faulted"/>. Capture runs on Windows only.
/// </summary>
public sealed class DesktopMeetingRecorder : IDisposable
{
    public const int TranscriptionSampleRate = 16000;

    // A mix may fall short of its inputs by rounding in the resampler, never by more.
    private static readonly TimeSpan MixTolerance = TimeSpan.FromMilliseconds(250);

    private readonly object _gate = new();
    private readonly List<CaptureLane> _lanes = new();
    private RecorderState _state = RecorderState.Idle;
    private string _sessionDirectory = "";

    public event EventHandler<RecorderStateChangedEventArgs>? StateChanged;

    public event EventHandler<RecorderFaultEventArgs>? Faulted;

    /// <summary>
    /// Starts both lanes into the session folder: the default microphone as 44.1 kHz 16-bit mono
    /// (as the diary's recorder takes it) and the default output device looped back in its own
    /// format. A recorder records once; if either lane cannot start, nothing is left running.
    /// </summary>
    public void Start(string sessionDirectory)
    {
        lock (_gate)
        {
            if (_state != RecorderState.Idle)
                throw new InvalidOperationException("This recorder has already recorded.");
            _sessionDirectory = sessionDirectory;
        }
        try
        {
            if (WaveInEvent.DeviceCount == 0)
                throw new InvalidOperationException("No microphone / audio input device was found on this PC.");
            StartLane(new WaveInEvent { WaveFormat = new WaveFormat(44100, 16, 1) },
                MeetingRecordingSessionStore.MicrophoneFileName);
            StartLane(new WasapiLoopbackCapture(), MeetingRecordingSessionStore.SystemAudioFileName);
        }
        catch
        {
            Dispose();
            SetState(RecorderState.Failed);
            throw;
        }
        SetState(RecorderState.Recording);
    }

    private void StartLane(IWaveIn capture, string fileName)
    {
        CaptureLane lane;
        try
        {
            lane = new CaptureLane(capture, new WaveFileWriter(Path.Combine(_sessionDirectory, fileName), capture.WaveFormat));
        }
        catch
        {
            capture.Dispose();
            throw;
        }
        lock (_gate) _lanes.Add(lane);
        capture.DataAvailable += (_, e) =>
        {
            try
            {
                lock (lane.Writer)
                {
                    if (lane.Failed) return;
                    lane.Writer.Write(e.Buffer, 0, e.BytesRecorded);
                }
            }
            catch (Exception ex)
            {
                // A lane whose file cannot take more audio is stopped and reported once; the
                // other lane goes on.
                lane.Failed = true;
                try { capture.StopRecording(); } catch { }
                Faulted?.Invoke(this, new RecorderFaultEventArgs(ex));
            }
        };
        capture.RecordingStopped += (_, e) =>
        {
            // The capture's last audio has been written, so the file's header is finished here.
            lock (lane.Writer) lane.Writer.Dispose();
            lane.Stopped.TrySetResult();
            // A capture that stops with an error has failed by itself, for example when its
            // device was removed.
            if (e.Exception is not null && !lane.Failed)
            {
                lane.Failed = true;
                Faulted?.Invoke(this, new RecorderFaultEventArgs(e.Exception));
            }
        };
        capture.StartRecording();
    }

    /// <summary>
    /// Stops both lanes, waits until each lane's file is finished, then mixes the transcription
    /// copy. The recorder ends Stopped with the recording, or Failed when the mix fails.
    /// </summary>
    public async Task<DesktopMeetingRecordingResult> StopAsync()
    {
        CaptureLane[] lanes;
        lock (_gate)
        {
            if (_state != RecorderState.Recording)
                throw new InvalidOperationException("The recorder is not recording.");
            lanes = _lanes.ToArray();
        }
        SetState(RecorderState.Stopping);
        foreach (var lane in lanes) lane.Capture.StopRecording();
        await Task.WhenAll(lanes.Select(lane => lane.Stopped.Task)).ConfigureAwait(false);
        SetState(RecorderState.Mixing);
        try
        {
            var recording = await Task.Run(() => CommitSessionMix(_sessionDirectory)).ConfigureAwait(false);
            SetState(RecorderState.Stopped);
            return recording;
        }
        catch
        {
            SetState(RecorderState.Failed);
            throw;
        }
    }

    /// <summary>
    /// Ends any capture still running without mixing; each lane's file is finished and the session
    /// folder stays as recorded.
    /// </summary>
    public void Dispose()
    {
        CaptureLane[] lanes;
        lock (_gate)
        {
            lanes = _lanes.ToArray();
            _lanes.Clear();
        }
        foreach (var lane in lanes)
        {
            // Marked first, so audio still arriving is dropped and the ending is not reported as
            // a fault.
            try
            {
                lock (lane.Writer)
                {
                    lane.Failed = true;
                    lane.Writer.Dispose();
                }
            }
            catch { }
            try { lane.Capture.Dispose(); } catch { }
        }
    }

    private void SetState(RecorderState state)
    {
        RecorderState previous;
        lock (_gate)
        {
            previous = _state;
            _state = state;
        }
        if (previous != state)
            StateChanged?.Invoke(this, new RecorderStateChangedEventArgs(previous, state));
    }

    /// <summary>
    /// Mixes the session folder's two lanes, each in segment order, into the folder's
    /// transcription copy, and returns the recording. Throws when a lane's segments have a gap.
    /// </summary>
    public static DesktopMeetingRecordingResult CommitSessionMix(string sessionDirectory)
    {
        IReadOnlyList<string> Lane(string fileName) =>
            TryGetOrderedCaptureSegmentPaths(sessionDirectory, fileName, out var paths, out var issue)
                ? paths
                : throw new InvalidDataException(issue);
        var microphone = Lane(MeetingRecordingSessionStore.MicrophoneFileName);
        var systemAudio = Lane(MeetingRecordingSessionStore.SystemAudioFileName);
        var mixPath = Path.Combine(sessionDirectory, MeetingRecordingSessionStore.MixedAudioFileName);
        var duration = CreateAndCommitCombinedMix(microphone, systemAudio, mixPath);
        return new DesktopMeetingRecordingResult(sessionDirectory,
            Path.Combine(sessionDirectory, MeetingRecordingSessionStore.MicrophoneFileName),
            Path.Combine(sessionDirectory, MeetingRecordingSessionStore.SystemAudioFileName),
            mixPath, duration);
    }

    private sealed class CaptureLane(IWaveIn capture, WaveFileWriter writer)
    {
        public IWaveIn Capture { get; } = capture;
        public WaveFileWriter Writer { get; } = writer;
        public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Failed { get; set; }
    }

    /// <summary>
    /// The lane's segment files in capture order: the base file, then "-2", "-3"… with no gap.
    /// False with the reason when a numbered segment exists without every one before it.
    /// </summary>
    public static bool TryGetOrderedCaptureSegmentPaths(string folder, string fileName,
        out IReadOnlyList<string> orderedPaths, out string? issue)
    {
        orderedPaths = Array.Empty<string>();
        issue = null;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var pattern = new Regex("^" + Regex.Escape(stem) + @"-(\d+)" + Regex.Escape(extension) + "$", RegexOptions.IgnoreCase);
        var numbered = new SortedDictionary<int, string>();
        foreach (var path in Directory.EnumerateFiles(folder, stem + "-*" + extension))
        {
            var m = pattern.Match(Path.GetFileName(path));
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n >= 2) numbered[n] = path;
        }
        var first = Path.Combine(folder, fileName);
        var paths = new List<string>();
        if (File.Exists(first)) paths.Add(first);
        else if (numbered.Count > 0)
        {
            issue = $"{fileName} is missing, but later segments of it exist.";
            return false;
        }
        int expected = 2;
        foreach (var (number, path) in numbered)
        {
            if (number != expected)
            {
                issue = $"Segment {expected} of {fileName} is missing.";
                return false;
            }
            paths.Add(path);
            expected++;
        }
        orderedPaths = paths;
        return true;
    }

    /// <summary>
    /// Mixes the two lanes (each lane's segments played back to back) into one 16 kHz mono
    /// 16-bit WAV, written beside the output and moved into place only once complete. Returns the
    /// mix's length.
    /// </summary>
    public static TimeSpan CreateAndCommitCombinedMix(IReadOnlyList<string> microphonePaths,
        IReadOnlyList<string> systemAudioPaths, string outputPath)
    {
        if (microphonePaths.Count == 0 && systemAudioPaths.Count == 0)
            throw new InvalidDataException("There is no recorded audio to mix.");
        var readers = new List<WaveFileReader>();
        var temporaryPath = outputPath + ".partial";
        try
        {
            ISampleProvider Lane(IReadOnlyList<string> paths) => new ConcatenatingSampleProvider(paths.Select(path =>
            {
                var reader = new WaveFileReader(path);
                readers.Add(reader);
                return ToTranscriptionFormat(reader.ToSampleProvider());
            }).ToList());

            var lanes = new List<ISampleProvider>();
            if (microphonePaths.Count > 0) lanes.Add(Lane(microphonePaths));
            if (systemAudioPaths.Count > 0) lanes.Add(Lane(systemAudioPaths));
            // Each lane is halved so two loud lanes cannot clip when they add up.
            var mixer = new MixingSampleProvider(lanes.Select(lane => lanes.Count > 1
                ? new VolumeSampleProvider(lane) { Volume = 0.5f }
                : lane));
            WaveFileWriter.CreateWaveFile16(temporaryPath, mixer);
            foreach (var reader in readers) reader.Dispose();
            readers.Clear();
            var duration = ReadDuration(temporaryPath);
            File.Move(temporaryPath, outputPath, overwrite: true);
            return duration;
        }
        finally
        {
            foreach (var reader in readers) reader.Dispose();
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    /// <summary>
    /// The mix's length, after checking it is a 16 kHz mono WAV that covers the expected length;
    /// throws when it does not.
    /// </summary>
    public static TimeSpan ValidateCombinedMix(string path, TimeSpan expectedDuration)
    {
        using var reader = new WaveFileReader(path);
        if (reader.WaveFormat.SampleRate != TranscriptionSampleRate || reader.WaveFormat.Channels != 1)
            throw new InvalidDataException("The transcription copy is not 16 kHz mono audio.");
        if (reader.TotalTime + MixTolerance < expectedDuration)
            throw new InvalidDataException("The transcription copy is shorter than the recording.");
        return reader.TotalTime;
    }

    private static TimeSpan ReadDuration(string path)
    {
        using var reader = new WaveFileReader(path);
        return reader.TotalTime;
    }

    private static ISampleProvider ToTranscriptionFormat(ISampleProvider source)
    {
        var mono = source.WaveFormat.Channels switch
        {
            1 => source,
            2 => source.ToMono(0.5f, 0.5f),
            _ => throw new InvalidDataException("Only mono or stereo recordings can be mixed."),
        };
        return mono.WaveFormat.SampleRate == TranscriptionSampleRate
            ? mono
            : new WdlResamplingSampleProvider(mono, TranscriptionSampleRate);
    }
}
