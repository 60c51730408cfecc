/*
 * Cuts a stretch of a recorded WAV into a short mono 16-bit PCM clip, keeps one clip per speaker
 * under a single root folder, and returns stored clips as base64 data URLs. Saving parses the
 * source header, widens, narrows and centres the requested window to 2–10 seconds, and writes the
 * clip to a hidden temporary file. It then re-reads that file to confirm its length and swaps it
 * over any existing file of the same name. Lookups match file names case-insensitively. The
 * reference getters re-parse each file and skip any that fail to parse or fall outside the length
 * limits.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Manages reusable voice profiles as mono WAV clips extracted from a recorded mixed WAV.
/// Profiles are intentionally local-only.
/// </summary>
public sealed class SpeakerProfileStore
{
    /// <summary>
    /// Bounds on a stored clip's length. They are used when choosing the extraction window and
    /// again when judging whether a stored file may be returned as a reference.
    /// </summary>
    public const double MinimumReferenceSeconds = 2.0;
    public const double MaximumReferenceSeconds = 10.0;

    /// <summary>
    /// Fixed at construction and shared by every listing, lookup, save and delete. Only its top
    /// level is searched.
    /// </summary>
    private readonly string _rootPath;

    /// <summary>
    /// A relative rootPath is resolved against the current directory by Path.GetFullPath. A null or
    /// blank one falls back to the per-user local application data folder. The directory is created
    /// immediately so that later enumeration does not fail on a first run.
    /// </summary>
    public SpeakerProfileStore(string? rootPath = null)
    {
        string defaultRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio",
            "speaker-profiles");
        _rootPath = string.IsNullOrWhiteSpace(rootPath) ? defaultRoot : Path.GetFullPath(rootPath);
        Directory.CreateDirectory(_rootPath);
    }

    /// <summary>Root directory containing the speaker-profile WAV files.</summary>
    public string RootPath => _rootPath;

    /// <summary>Lists named profiles in deterministic order.</summary>
    public IReadOnlyList<SpeakerProfile> ListProfiles()
    {
        try
        {
            // Files that fail to parse as supported WAV become null and are dropped. Files whose
            // names are too short or symbol-only are hidden. Temporary files end in .tmp, so they
            // never match the *.wav pattern.
            return Directory.EnumerateFiles(_rootPath, "*.wav", SearchOption.TopDirectoryOnly)
                .Select(TryReadProfile)
                .Where(static profile => profile is not null)
                .Select(static profile => profile!)
                .Where(static profile => IsMeaningfulSpeakerName(profile.Name))
                .OrderBy(static profile => profile.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Any exception during enumeration, for example the folder being removed after
            // construction, produces an empty list rather than an error.
            return [];
        }
    }

    /// <summary>
    /// Saves one transcript-selected speaker as a reusable <=10s mono WAV profile.
    /// An existing profile with the same exact filename is replaced only after the new file is complete.
    /// </summary>
    public SpeakerProfile SaveProfile(
        string name,
        string mixedWavPath,
        MeetingTranscriptionService.TranscriptSegment selectedSegment)
    {
        if (selectedSegment is null) throw new ArgumentNullException(nameof(selectedSegment));
        return SaveProfile(name, mixedWavPath, selectedSegment.StartSeconds, selectedSegment.EndSeconds);
    }

    /// <summary>
    /// Saves a trusted diarized time range from a mixed WAV as a reusable mono profile.
    /// The range is defensively clamped to the recording duration and 2-to-10-second contract.
    /// </summary>
    public SpeakerProfile SaveProfile(string name, string mixedWavPath, double startSeconds, double endSeconds)
    {
        // Sanitizing first means the lookup, the stored file name and the returned profile name
        // all use the same cleaned form.
        string safeName = SanitizeName(name, requireMeaningfulName: true);
        if (!File.Exists(mixedWavPath)) throw new FileNotFoundException("The mixed WAV file was not found.", mixedWavPath);

        WavMetadata wav = ReadWavMetadata(mixedWavPath);
        (double clippedStart, double clippedEnd) = ClampReferenceWindow(startSeconds, endSeconds, wav.DurationSeconds);

        // The existing file is found case-insensitively. Saving "alice" when "Alice.wav" exists
        // therefore overwrites Alice.wav, and the profile keeps the name Alice.
        string profilePath = FindProfilePath(safeName) ?? Path.Combine(_rootPath, safeName + ".wav");
        // The leading dot, the random suffix and the .tmp extension keep the half-written file out
        // of listings and lookups and avoid collisions between concurrent saves.
        string tempPath = Path.Combine(_rootPath, $".{safeName}.{Guid.NewGuid():N}.tmp");
        try
        {
            ExtractMonoPcmWav(wav, clippedStart, clippedEnd, tempPath);
            SpeakerProfile? tempProfile = TryReadProfile(tempPath);
            // The clip is re-parsed from disk, so the duration check reflects what was actually
            // written after frame rounding and the 10-second frame cap.
            if (tempProfile is null || !IsUsableReferenceProfile(tempProfile))
            {
                throw new InvalidOperationException(
                    "The prepared speaker profile is outside the 2-to-10-second transcription limit.");
            }
            // The existing profile is touched only after the new clip has passed validation. A
            // failure before this point leaves the old file intact.
            ReplaceSafely(tempPath, profilePath);
            return TryReadProfile(profilePath)
                   ?? throw new InvalidOperationException("The saved speaker profile could not be read back.");
        }
        finally
        {
            // After a successful replace the temporary file no longer exists. On any failure it is
            // removed here, and errors from the removal itself are swallowed so they do not hide
            // the original exception.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>Deletes a profile by its exact sanitized filename; returns false when the profile is absent.</summary>
    public bool DeleteProfile(string name)
    {
        // Meaningfulness is not required here, so a file with a short name can still be deleted
        // even though ListProfiles hides it.
        string safeName = SanitizeName(name, requireMeaningfulName: false);
        string? profilePath = FindProfilePath(safeName);
        if (profilePath is null) return false;
        File.Delete(profilePath);
        return true;
    }

    /// <summary>
    /// Returns a data URL for the selected profile, or null when it is absent.
    /// Missing references are treated as unknown names rather than failing transcription.
    /// </summary>
    public string? GetReferenceDataUrl(string name)
    {
        string safeName;
        // Invalid or too-short names are treated as a missing profile, not as an error.
        try { safeName = SanitizeName(name, requireMeaningfulName: true); }
        catch (ArgumentException) { return null; }

        string? path = FindProfilePath(safeName);
        if (path is null) return null;
        SpeakerProfile? profile = TryReadProfile(path);
        if (profile is null || !IsUsableReferenceProfile(profile)) return null;
        return ToDataUrl(path);
    }

    /// <summary>
    /// Builds provider-agnostic, bounded speaker references for the requested response participants.
    /// Missing, empty or unknown names are ignored so a stale speaker tag never makes the request fail.
    /// </summary>
    public IReadOnlyList<MeetingTranscriptionService.KnownSpeakerReference> GetKnownSpeakerReferences(
        IEnumerable<string>? names = null)
    {
        // Null is treated as an empty request and yields an empty list.
        IEnumerable<string> uniqueRequestedNames = names ?? [];
        List<MeetingTranscriptionService.KnownSpeakerReference> references = [];
        foreach (string requested in uniqueRequestedNames.Where(static name => !string.IsNullOrWhiteSpace(name)))
        {
            string safeName;
            try { safeName = SanitizeName(requested, requireMeaningfulName: true); }
            catch (ArgumentException) { continue; }

            string? profilePath = FindProfilePath(safeName);
            if (profilePath is null) continue;
            SpeakerProfile? profile = TryReadProfile(profilePath);
            if (profile is null || !IsUsableReferenceProfile(profile)) continue;
            string? referenceAudio = ToDataUrl(profilePath);
            if (string.IsNullOrWhiteSpace(referenceAudio)) continue;

            // The returned name comes from the stored file rather than from the request, so the
            // stored casing is what the caller receives.
            references.Add(new MeetingTranscriptionService.KnownSpeakerReference(
                Path.GetFileNameWithoutExtension(profilePath), referenceAudio));
            // At most four references are returned. Any further valid names are ignored.
            if (references.Count == 4) break;
        }

        return references;
    }

    /// <summary>
    /// A size of exactly 44 bytes is a bare header with no samples, which is the header length
    /// WriteWavHeader produces.
    /// </summary>
    private static bool IsUsableReferenceProfile(SpeakerProfile profile)
    {
        return profile.SizeBytes > 44
               && profile.DurationSeconds >= MinimumReferenceSeconds
               && profile.DurationSeconds <= MaximumReferenceSeconds;
    }

    /// <summary>
    /// Any parse or file-system failure becomes null, so one corrupt file cannot break a listing or
    /// a lookup.
    /// </summary>
    private SpeakerProfile? TryReadProfile(string path)
    {
        try
        {
            WavMetadata wav = ReadWavMetadata(path);
            var info = new FileInfo(path);
            return new SpeakerProfile(Path.GetFileNameWithoutExtension(path), path, wav.DurationSeconds, info.Length, info.LastWriteTimeUtc);
        }
        catch
        {
            return null;
        }
    }

    private string? FindProfilePath(string safeName)
    {
        return Directory.EnumerateFiles(_rootPath, "*.wav", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path => string.Equals(Path.GetFileNameWithoutExtension(path), safeName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The whole file is embedded. A 10-second 16 kHz clip is 320,044 bytes, which becomes 426,728
    /// base64 characters.
    /// </summary>
    private static string? ToDataUrl(string path)
    {
        try
        {
            string base64 = Convert.ToBase64String(File.ReadAllBytes(path));
            return "data:audio/wav;base64," + base64;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// At least two letters or digits are required after trimming. "Al" passes, while "A." and "--"
    /// fail.
    /// </summary>
    internal static bool IsMeaningfulSpeakerName(string name)
    {
        string value = (name ?? "").Trim();
        if (value.Length < 2) return false;
        return value.Count(char.IsLetterOrDigit) >= 2;
    }

    /// <summary>
    /// Example: "  Bob/Smith.. " is trimmed, the slash becomes an underscore and the trailing dots
    /// are removed, giving "Bob_Smith".
    /// </summary>
    private static string SanitizeName(string name, bool requireMeaningfulName)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A speaker profile name is required.", nameof(name));

        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
        var builder = new StringBuilder(name.Trim().Length);
        foreach (char ch in name.Trim())
        {
            // Slashes are listed explicitly as well as the platform's invalid characters. This
            // keeps a name from creating a subfolder on platforms where one of them is a legal
            // file-name character.
            builder.Append(char.IsControl(ch) || invalid.Contains(ch) || ch is '/' or '\\' ? '_' : ch);
        }

        // Trailing dots are stripped, and names that reduce to "." or ".." are rejected.
        string safeName = builder.ToString().Trim().TrimEnd('.');
        if (safeName.Length == 0 || safeName is "." or "..") throw new ArgumentException("The speaker profile name is invalid.", nameof(name));
        if (requireMeaningfulName && !IsMeaningfulSpeakerName(safeName))
        {
            throw new ArgumentException(
                "Enter the person's real name; one-character or symbol-only names cannot be used as speaker profiles.", nameof(name));
        }
        // The result is capped at 100 characters after the meaningfulness check. The trailing trim
        // removes any space that the cut exposes.
        return safeName.Length <= 100 ? safeName : safeName[..100].TrimEnd();
    }

    /// <summary>
    /// The result always lies within [0, totalSeconds]. When the recording is long enough, its
    /// length is the selection clamped to 2–10 seconds, centred on the selection and then shifted
    /// to fit.
    /// </summary>
    private static (double Start, double End) ClampReferenceWindow(double startSeconds, double endSeconds, double totalSeconds)
    {
        if (double.IsNaN(startSeconds) || double.IsInfinity(startSeconds) ||
            double.IsNaN(endSeconds) || double.IsInfinity(endSeconds))
        {
            throw new ArgumentException("Transcript segment times must be finite.");
        }

        if (totalSeconds < MinimumReferenceSeconds)
        {
            throw new InvalidOperationException("The mixed WAV is shorter than the 2-second reference minimum.");
        }

        // Reversed bounds are swapped and both are clamped to the recording before any length is
        // measured.
        double start = Math.Clamp(Math.Min(startSeconds, endSeconds), 0, totalSeconds);
        double end = Math.Clamp(Math.Max(startSeconds, endSeconds), 0, totalSeconds);
        if (end <= start) throw new ArgumentException("The selected transcript segment has no duration.");

        // Example: a selection of 5.0–5.5 in a 60-second file is widened to 2 seconds around
        // centre 5.25, giving 4.25–6.25. A selection of 0–30 shrinks to 10–20.
        double length = Math.Clamp(end - start, MinimumReferenceSeconds, MaximumReferenceSeconds);
        double center = (start + end) / 2.0;
        start = center - length / 2.0;
        end = center + length / 2.0;

        // Example: a selection of 0.2–0.6 centres to -0.6–1.4 and is shifted right to 0–2.
        if (start < 0)
        {
            end -= start;
            start = 0;
        }
        // Example: a selection of 2.8–3.0 in a 3-second file centres to 1.9–3.9 and is shifted
        // left to 1.0–3.0.
        if (end > totalSeconds)
        {
            start -= end - totalSeconds;
            end = totalSeconds;
        }

        // A final clamp covers a window that cannot fit after shifting. The 2-second check above
        // guarantees that at least 2 seconds remain.
        start = Math.Max(0, start);
        end = Math.Min(totalSeconds, end);
        return (start, end);
    }

    /// <summary>
    /// A target that is absent is simply moved into place. An existing one is replaced, with an
    /// overwriting move as the fallback where File.Replace is unsupported or fails with an I/O
    /// error.
    /// </summary>
    private static void ReplaceSafely(string tempPath, string targetPath)
    {
        if (!File.Exists(targetPath))
        {
            File.Move(tempPath, targetPath);
            return;
        }

        // The new file takes the target's name in one operation, and no backup copy is kept.
        try { File.Replace(tempPath, targetPath, destinationBackupFileName: null, ignoreMetadataErrors: true); }
        catch (PlatformNotSupportedException) { File.Move(tempPath, targetPath, overwrite: true); }
        catch (IOException) { File.Move(tempPath, targetPath, overwrite: true); }
    }

    /// <summary>
    /// Each source frame, whatever its channel count, sample width or integer-or-float format, is
    /// averaged into one mono sample and written as 16-bit little-endian PCM at the source sample
    /// rate.
    /// </summary>
    private static void ExtractMonoPcmWav(WavMetadata wav, double startSeconds, double endSeconds, string outputPath)
    {
        long start = Math.Clamp((long)Math.Floor(startSeconds * wav.SampleRate), 0, wav.FrameCount);
        long end = Math.Clamp((long)Math.Ceiling(endSeconds * wav.SampleRate), start, wav.FrameCount);
        // Floor and Ceiling can stretch the window by one frame. The cap keeps it at most 10
        // seconds of frames; at 48 kHz, a window of 10.0–20.0 yields exactly 480,000 frames.
        long maxFrames = checked((long)Math.Floor(MaximumReferenceSeconds * wav.SampleRate));
        long framesToWrite = Math.Min(end, checked(start + maxFrames)) - start;

        // The upper limit keeps framesToWrite × 2, the data size written into the header, within
        // an int.
        if (framesToWrite <= 0 || framesToWrite > int.MaxValue / 2)
            throw new InvalidOperationException("The selected WAV reference window is invalid.");

        using var sourceStream = new FileStream(wav.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var outputStream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new BinaryWriter(outputStream, Encoding.ASCII, leaveOpen: true);
        // The header is written before the samples because the data size is already known from the
        // frame count.
        WriteWavHeader(writer, wav.SampleRate, checked((int)(framesToWrite * 2)));

        // The read starts at the first selected frame, located as the data chunk offset plus start
        // × BlockAlign.
        sourceStream.Position = wav.DataOffset + checked(start * wav.BlockAlign);
        var frame = new byte[wav.BlockAlign];
        var pcm = new byte[2];
        for (long i = 0; i < framesToWrite; i++)
        {
            ReadExactly(sourceStream, frame);
            double monoSample = 0;
            for (int channel = 0; channel < wav.Channels; channel++)
                monoSample += ReadSample(frame, channel * wav.BytesPerSample, wav.BytesPerSample, wav.AudioFormat);
            // Averaging keeps the mix within the source range. The clamp guards against float
            // input outside ±1.
            monoSample = Math.Clamp(monoSample / wav.Channels, -1.0, 1.0);
            // -1 maps to -32768. Other values are scaled by 32767 and rounded, so 0.5 becomes
            // 16384.
            short sample = monoSample <= -1 ? short.MinValue : (short)Math.Round(monoSample * short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(pcm, sample);
            writer.Write(pcm);
        }
    }

    /// <summary>
    /// Every result is a sample normalised to roughly -1..1. Format 3 is IEEE float. Other formats
    /// are signed integers, except 8-bit, which is unsigned around 128.
    /// </summary>
    private static double ReadSample(byte[] frame, int offset, int bytesPerSample, ushort audioFormat)
    {
        if (audioFormat == 3 && bytesPerSample == 4) return Math.Clamp(BitConverter.ToSingle(frame, offset), -1, 1);
        if (audioFormat == 3 && bytesPerSample == 8) return Math.Clamp(BitConverter.ToDouble(frame, offset), -1, 1);

        return bytesPerSample switch
        {
            1 => (frame[offset] - 128) / 128.0,
            2 => BinaryPrimitives.ReadInt16LittleEndian(frame.AsSpan(offset, 2)) / 32768.0,
            3 => Read24Bit(frame, offset) / 8_388_608.0,
            4 => BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(offset, 4)) / 2_147_483_648.0,
            _ => throw new InvalidDataException("Unsupported WAV sample width."),
        };
    }

    /// <summary>
    /// The three little-endian bytes are assembled and then sign-extended from bit 23, so FF FF FF
    /// reads as -1 and 00 00 80 reads as -8,388,608.
    /// </summary>
    private static int Read24Bit(byte[] bytes, int offset)
    {
        int value = bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16;
        return ((value & 0x800000) != 0) ? value | unchecked((int)0xFF000000) : value;
    }

    /// <summary>
    /// Writes the standard 44-byte canonical header for 16-bit mono PCM: a byte rate of sampleRate
    /// × 2 and a block align of 2.
    /// </summary>
    private static void WriteWavHeader(BinaryWriter writer, int sampleRate, int dataBytes)
    {
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after its own field: 36 further header bytes plus the
        // data.
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((ushort)1); // PCM
        writer.Write((ushort)1); // Mono
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((ushort)2);
        writer.Write((ushort)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataBytes);
    }

    /// <summary>
    /// Every chunk is walked rather than assuming a fixed layout, so extra chunks are skipped. If
    /// several data chunks exist, the last one wins.
    /// </summary>
    private static WavMetadata ReadWavMetadata(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        if (ReadFourCc(reader) != "RIFF") throw new InvalidDataException("Not a RIFF WAV file.");
        _ = reader.ReadUInt32();
        if (ReadFourCc(reader) != "WAVE") throw new InvalidDataException("Not a WAVE file.");

        ushort audioFormat = 0, channels = 0, bitsPerSample = 0;
        int sampleRate = 0, blockAlign = 0;
        long dataOffset = -1, dataSize = 0;

        // The loop stops once fewer than 8 bytes, which is one chunk header, remain.
        while (stream.Position + 8 <= stream.Length)
        {
            string chunkId = ReadFourCc(reader);
            uint chunkSize = reader.ReadUInt32();
            long payloadStart = stream.Position;
            // A declared size that runs past the end of the file is cut to the bytes actually
            // present.
            long payloadEnd = Math.Min(stream.Length, payloadStart + chunkSize);

            if (chunkId == "fmt ")
            {
                audioFormat = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = checked((int)reader.ReadUInt32());
                _ = reader.ReadUInt32();
                blockAlign = reader.ReadUInt16();
                bitsPerSample = reader.ReadUInt16();
                // In WAVE_FORMAT_EXTENSIBLE, the 24 extra bytes are the extension size, valid
                // bits, channel mask and 16-byte sub-format. The sub-format's first two bytes
                // carry the real format code, 1 or 3.
                if (audioFormat == 0xfffe && payloadEnd - stream.Position >= 24)
                {
                    _ = reader.ReadUInt16();
                    _ = reader.ReadUInt16();
                    _ = reader.ReadUInt32();
                    byte[] subFormat = reader.ReadBytes(16);
                    audioFormat = subFormat.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(subFormat) : (ushort)0;
                }
            }
            else if (chunkId == "data")
            {
                dataOffset = payloadStart;
                dataSize = payloadEnd - payloadStart;
            }

            // RIFF pads odd-sized chunks to an even length, so one padding byte is skipped after
            // them.
            stream.Position = payloadEnd + (chunkSize & 1);
        }

        if (audioFormat is not 1 and not 3 || channels == 0 || sampleRate <= 0 || blockAlign <= 0 || bitsPerSample == 0 || dataOffset < 0 || dataSize <= 0)
            throw new InvalidDataException("The WAV must contain supported PCM or IEEE-float audio data.");

        // The width is rounded up to whole bytes, so 20-bit samples read as 3 bytes. The channels
        // must fit within one block.
        int bytesPerSample = (bitsPerSample + 7) / 8;
        if (bytesPerSample <= 0 || bytesPerSample * channels > blockAlign) throw new InvalidDataException("The WAV channel layout is unsupported.");
        // A trailing partial frame is discarded by the integer division.
        long frameCount = dataSize / blockAlign;
        return new WavMetadata(path, audioFormat, channels, sampleRate, blockAlign, bytesPerSample, dataOffset, dataSize, frameCount);
    }

    private static string ReadFourCc(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so the loop keeps reading until the frame
    /// is full and fails at end of stream.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) throw new EndOfStreamException("Unexpected end of WAV data.");
            offset += read;
        }
    }

    /// <summary>
    /// Name is the stored file name without its extension, and SizeBytes includes the 44-byte
    /// header.
    /// </summary>
    public sealed record SpeakerProfile(string Name, string FilePath, double DurationSeconds, long SizeBytes, DateTime LastWriteTimeUtc);

    /// <summary>
    /// Holds everything the extractor needs to seek and decode frames. DataOffset is the byte
    /// position of the first sample.
    /// </summary>
    private sealed record WavMetadata(
        string Path,
        ushort AudioFormat,
        int Channels,
        int SampleRate,
        int BlockAlign,
        int BytesPerSample,
        long DataOffset,
        long DataSize,
        long FrameCount)
    {
        /// <summary>
        /// Example: 480,000 frames at 48,000 Hz give 10.0 seconds.
        /// </summary>
        public double DurationSeconds => FrameCount / (double)SampleRate;
    }
}
