using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The desktop meeting recorder's files: each lane (microphone, computer audio) is one WAV, or
/// a run of segments "name.wav", "name-2.wav", "name-3.wav"… when capture restarted; the
/// transcription copy is one 16 kHz mono mix of both lanes. Listeners hear of a capture failure
/// through <see cref="Faulted"/>.
/// </summary>
public sealed class DesktopMeetingRecorder
{
    public const int TranscriptionSampleRate = 16000;

    // A mix may fall short of its inputs by rounding in the resampler, never by more.
    private static readonly TimeSpan MixTolerance = TimeSpan.FromMilliseconds(250);

    public event EventHandler<RecorderFaultEventArgs>? Faulted;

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
