/*
 * Turns audio files into compact, checked uploads for a speech-to-text service and keeps a
 * low-bitrate playback copy of each meeting. Voice attachments go through CompressForWhisperAsync,
 * which tries a 16 kHz mono Opus encode for WAV input and falls back to a MediaFoundation AAC
 * encode for any other readable media. Meetings go through PrepareMeetingUploadsAsync, which sends
 * a small WAV or Ogg source unchanged and otherwise splits it into equal sections of at most 20
 * minutes. An Ogg meeting is first decoded to a private WAV, and each section is encoded, checked
 * for duration and size, and returned as a MeetingUploadPart. PrepareUploadPiecesAsync and
 * PrepareSpeechUploadPartsAsync follow the same steps for any format under a byte limit the caller
 * chooses. Temporary outputs get random names under named folders in the system temp directory,
 * and callers must pass the returned parts to DeleteTemporaryUploads once they are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Concentus;

using Concentus.Oggfile;

using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Prepares voice attachments for Whisper. Utterance WAVs are encoded to
/// 12 kbps Ogg Opus; other media is encoded to AAC at 44.1 kHz mono, about
/// 96 kbps, the lowest the in-box encoder offers (MediaFoundation, in-box on
/// Windows).
///
/// Quality notes:
///   - Opus at 16 kHz, matching the rate Whisper uses internally; AAC at 44.1 kHz,
///     a rate the in-box encoder accepts.
///   - Mono. Stereo voice memos are downmixed (L+R)/2 (preserves both channels).
///   - Meeting sections use the highest bitrate, up to 24 kbps, that fits the upload limit.
///
/// Returns null if the source can't be encoded; caller uploads the original
/// unchanged.
/// </summary>
public static class AudioCompressor
{
    /// <summary>
    /// Longest aligned section of a meeting upload. Meetings longer than this
    /// are split into equal contiguous sections.
    /// </summary>
    public static readonly TimeSpan MeetingUploadPartDuration = TimeSpan.FromMinutes(20);

    /// <summary>
    /// The Opus encoder, the resample target and the Ogg-to-WAV decoder all use this rate. The
    /// resampler in CompressWavToOggOpus uses the literal 16000, so the two values must stay equal.
    /// </summary>
    private const int ManagedOpusSampleRate = 16000;
    /// <summary>
    /// Ogg Opus granule positions are counted at 48 kHz whatever rate the encoder was fed, so
    /// durations read from a container divide GranuleCount by this value. For example, 2,880,000
    /// granules is 60 seconds.
    /// </summary>
    private const int OggGranuleSampleRate = 48000;
    /// <summary>
    /// This is the per-second container overhead added to size estimates and subtracted when a
    /// bitrate is derived. Its value, 1000, also serves as the divisor that rounds bitrates down to
    /// whole kbps and turns them into kbps for the log.
    /// </summary>
    private const int OggContainerAllowanceBitsPerSecond = 1000;
    /// <summary>
    /// A one-off 65,536-byte allowance per file for headers and page overhead. The estimate adds
    /// it, the bitrate calculation subtracts it, and PrepareUploadPiecesAsync rejects any byte
    /// limit that does not exceed it.
    /// </summary>
    private const int OggFixedSizeAllowanceBytes = 64 * 1024;
    /// <summary>
    /// The bitrate, in bits per second, passed to MediaFoundationEncoder.EncodeToAac for attachment
    /// fallbacks.
    /// </summary>
    private const int AttachmentAacBitrate = 16000;
    /// <summary>
    /// Subfolder of the temp directory that holds WAVs decoded from Ogg meeting recordings. Each
    /// file gets a GUID name, so concurrent decodes do not collide.
    /// </summary>
    private const string MeetingDecodeFolderName = "flo-meeting-ogg-decode";

    /// <summary>
    /// Fixed name of the durable copy inside its destination folder. Because the name is fixed, an
    /// existing file there is verified and reused rather than replaced.
    /// </summary>
    public const string CombinedMeetingPlaybackFileName = "combined-recording.ogg";
    public const int DurableMeetingPlaybackBitrate = 16000;
    /// <summary>
    /// This is a decimal 50,000,000-byte cap, not 50 MiB. It is checked against the estimate before
    /// encoding and against the file after encoding, and it also limits Ogg sources accepted for
    /// decoding.
    /// </summary>
    public const long DurableMeetingPlaybackMaximumBytes = 50 * 1000 * 1000;

    /// <summary>Native Whisper retains its original compact voice-memo rate.</summary>
    public const int WhisperUploadBitrate = 12000;

    /// <summary>24 MiB conservative cloud-upload safety limit.</summary>
    public const long DirectMeetingUploadMaximumBytes = 24L * 1024L * 1024L;

    /// <summary>Highest bitrate used for one meeting upload section.</summary>
    public const int MaximumWhisperUploadBitrate = 24000;
    /// <summary>
    /// Prefixes for the PipelineIdentity carried by each upload part. They tell an untouched source
    /// apart from a managed Opus re-encode, and the re-encode identity also records the bitrate.
    /// </summary>
    private const string DirectUploadPipelineVersion = "direct-v1";
    private const string ManagedOpusUploadPipelineVersion = "managed-opus-cbr-v2";

    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    public const long CompressIfLargerThan = 10L * 1024 * 1024; // 10 MB
    /// <summary>
    /// Temp subfolder shared by the generic upload path for its saved source bytes, decoded WAVs
    /// and encoded pieces.
    /// </summary>
    private const string UploadPiecesFolderName = "flo-upload-pieces";
    /// <summary>
    /// Floor for the generic upload path: PrepareUploadPieces refuses any piece whose computed
    /// bitrate falls below 6 kbps rather than encode it.
    /// </summary>
    internal const int MinimumOpusUploadBitrate = 6000;

    /// <summary>
    /// Returns null when the path is empty or the file is missing, or when both encoders fail.
    /// Otherwise it returns a new temp file that the caller owns. The work runs on a thread-pool
    /// thread because both encoders are synchronous.
    /// </summary>
    public static async Task<string?> CompressForWhisperAsync(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return null;

        // Order matters here. CompressWavToOggOpus returns null at once for anything that is not a
        // .wav, so every other format goes to AAC. A WAV whose Opus encode or validation fails
        // also falls back to AAC. The Opus call passes a zero offset and no duration, so the whole
        // file is encoded at 12 kbps.
        return await Task.Run(() => CompressWavToOggOpus(sourcePath, TimeSpan.Zero, null, "flo-attachments", "compressed")
            ?? CompressForWhisperAac(sourcePath));
    }

    /// <summary>
    /// Unlike the attachment path, this throws on failure rather than returning null. The returned
    /// parts list is in time order, and temporary parts stay on disk until the caller hands them to
    /// DeleteTemporaryUploads.
    /// </summary>
    public static async Task<IReadOnlyList<MeetingUploadPart>> PrepareMeetingUploadsAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("The meeting recording was not found.", sourcePath);

        // For an Ogg file, GetDurationSeconds reads the Opus granule count. The "is not > 0" test
        // rejects null, zero, negative and NaN alike.
        var durationSeconds = GetDurationSeconds(sourcePath);
        if (durationSeconds is not > 0)
            throw new InvalidOperationException("The meeting recording duration could not be read.");
        var totalDuration = TimeSpan.FromSeconds(durationSeconds.Value);

        // A small WAV or Ogg source that already fits one upload is sent
        // as it is, without decoding and re-encoding.
        if (CanUploadMeetingSourceDirectly(sourcePath, totalDuration))
        {
            // A direct part is marked non-temporary, so DeleteTemporaryUploads skips it and the
            // user's source file is never deleted.
            return
            [
                new MeetingUploadPart(
                    sourcePath,
                    TimeSpan.Zero,
                    totalDuration,
                    IsTemporary: false,
                    BuildDirectUploadPipelineIdentity(sourcePath))
            ];
        }

        // An Ogg recording that needs splitting is decoded once into a
        // private temporary WAV and fed through the aligned-section path.
        if (!string.Equals(Path.GetExtension(sourcePath), ".ogg", StringComparison.OrdinalIgnoreCase))
            return await PrepareMeetingUploadsFromWavAsync(sourcePath, cancellationToken);

        // This is declared outside the try so the finally can remove the decoded WAV whether
        // decoding, planning or encoding fails. It stays null when decoding itself throws, and
        // TryDeleteFile ignores null. A source with any other extension, such as MP3, goes to the
        // WAV section path above, where CompressWavToOggOpus declines it and that path throws
        // InvalidOperationException.
        string? decodedWavPath = null;
        try
        {
            // Decoding is synchronous, so it is moved to the thread pool. The token is checked
            // before each packet inside the decoder.
            decodedWavPath = await Task.Run(
                () => DecodeManagedOggOpusToTemporaryWav(sourcePath, cancellationToken),
                cancellationToken);

            // The section path reads the duration again from the decoded WAV's own header, so the
            // plan matches the samples that will actually be encoded.
            return await PrepareMeetingUploadsFromWavAsync(decodedWavPath, cancellationToken);
        }
        finally
        {
            // The prepared upload pieces deliberately outlive this method.
            // Only Flo's private decoded source WAV is removed here.
            TryDeleteFile(decodedWavPath);
        }
    }

    /// <summary>
    /// Shared section path for original WAVs and decoded Ogg WAVs. It checks its input again
    /// because it is reached from both routes. Work runs in this order: plan, size pre-check of
    /// every section, then encoding one section at a time on the thread pool.
    /// </summary>
    private static async Task<IReadOnlyList<MeetingUploadPart>> PrepareMeetingUploadsFromWavAsync(
        string sourcePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("The meeting recording was not found.", sourcePath);

        var durationSeconds = GetDurationSeconds(sourcePath);
        if (durationSeconds is not > 0)
            throw new InvalidOperationException("The meeting recording duration could not be read.");

        var totalDuration = TimeSpan.FromSeconds(durationSeconds.Value);
        // For a 50-minute WAV, the plan is three sections of 16:40 each. Each section's bitrate is
        // computed from (25,165,824 − 65,536) × 8 / 1000 s − 1000 = 199,802 bps, rounded down to
        // 199,000 and then capped at 24,000.
        var plan = BuildMeetingUploadEncodingPlan(totalDuration);
        foreach (var section in plan)
        {
            // The whole plan is checked before any file is written. A full 20-minute section at 24
            // kbps estimates 1200 × 25,000 / 8 + 65,536 = 3,815,536 bytes, far under the
            // 25,165,824-byte limit.
            if (EstimateManagedOggUpperBoundBytes(section.Duration, section.Bitrate) > DirectMeetingUploadMaximumBytes)
                throw new InvalidOperationException(
                    $"A {section.Duration.TotalHours:F2}-hour meeting section cannot be prepared " +
                    "below the transcription service's 25 MB limit at the safe transcription duration.");
        }

        // A single section gets the prefix "meeting" rather than "meeting-part-1". Otherwise it
        // follows the same encode, wrap and size-check steps as the loop below.
        if (plan.Count == 1)
        {
            var onlySection = plan[0];
            var singlePath = await Task.Run(
                () => CompressWavToOggOpus(
                    sourcePath,
                    onlySection.StartOffset,
                    onlySection.Duration,
                    "flo-meeting-transcription",
                    "meeting",
                    onlySection.Bitrate,
                    cancellationToken),
                cancellationToken);

            // A null result means the encode or its validation failed, and the compressor has
            // already logged a warning with the reason.
            if (singlePath is null)
                throw new InvalidOperationException("Could not prepare the meeting recording as a validated Ogg Opus upload.");

            var singlePart = new MeetingUploadPart(
                singlePath,
                onlySection.StartOffset,
                onlySection.Duration,
                true,
                onlySection.PipelineIdentity);

            // The part is marked temporary, so if the size guard throws, DeleteTemporaryUploads
            // removes the encoded file before the exception propagates.
            try
            {
                EnsureUploadFits(singlePath);
                return [singlePart];
            }
            catch
            {
                DeleteTemporaryUploads([singlePart]);
                throw;
            }
        }

        // Sections are encoded one at a time. If any section fails, the
        // pieces prepared so far are removed.
        var prepared = new List<MeetingUploadPart>(plan.Count);
        try
        {
            foreach (var section in plan)
            {
                // The token is checked between sections. CompressWavToOggOpus also rethrows
                // cancellation after deleting its own partial file, so no half-written section is
                // left behind.
                cancellationToken.ThrowIfCancellationRequested();
                var uploadPath = await Task.Run(
                    () => CompressWavToOggOpus(
                        sourcePath,
                        section.StartOffset,
                        section.Duration,
                        "flo-meeting-transcription",
                        $"meeting-part-{section.PartNumber}",
                        section.Bitrate,
                        cancellationToken),
                    cancellationToken);
                if (uploadPath is null)
                    throw new InvalidOperationException($"Could not prepare meeting section {section.PartNumber} for transcription.");

                var part = new MeetingUploadPart(
                    uploadPath,
                    section.StartOffset,
                    section.Duration,
                    true,
                    section.PipelineIdentity);
                // The part is added before the size check so that an oversize file is also deleted
                // by the catch below.
                prepared.Add(part);
                EnsureUploadFits(uploadPath);
            }

            // Parts come back in plan order with contiguous offsets, so each part's StartOffset
            // maps its transcript back onto the full recording.
            return prepared;
        }
        catch
        {
            DeleteTemporaryUploads(prepared);
            throw;
        }
    }

    /// <summary>
    /// Creates or verifies the meeting's preserved, low-bitrate copy from the
    /// complete mixed-audio source. The method never rewrites an existing
    /// completed destination and cancels without publishing.
    /// </summary>
    public static Task<DurableMeetingPlayback> PrepareDurableMeetingPlaybackAsync(
        string sourceMixedWavPath,
        string destinationDirectory,
        CancellationToken cancellationToken = default)
    {
        // The token is passed to Task.Run as well, so a token already cancelled before the work
        // starts yields a cancelled task without touching any file.
        return Task.Run(
            () => PrepareDurableMeetingPlayback(sourceMixedWavPath, destinationDirectory, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Flow: check inputs, read the WAV duration, reject sources too long for the size cap, and
    /// reuse an existing output if it validates. Otherwise the method encodes to a hidden pending
    /// file, validates it, moves it to the fixed name and returns a SHA-256 receipt of the
    /// committed file.
    /// </summary>
    private static DurableMeetingPlayback PrepareDurableMeetingPlayback(
        string sourceMixedWavPath,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourceMixedWavPath) || !File.Exists(sourceMixedWavPath))
            throw new FileNotFoundException("The combined meeting WAV was not found.", sourceMixedWavPath);
        if (!string.Equals(Path.GetExtension(sourceMixedWavPath), ".wav", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The durable combined recording must be prepared from a WAV file.");
        if (string.IsNullOrWhiteSpace(destinationDirectory))
            throw new ArgumentException("A destination folder is required.", nameof(destinationDirectory));

        // Full paths are used so the receipt reports an absolute location, whatever the current
        // directory.
        var sourcePath = Path.GetFullPath(sourceMixedWavPath);
        var outputDirectory = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(outputDirectory);

        // Only the header duration is read here, and the reader is disposed at once. The encode
        // below opens its own reader from the start of the file.
        TimeSpan expectedDuration;
        using (var source = new WaveFileReader(sourcePath))
            expectedDuration = source.TotalTime;
        if (expectedDuration <= TimeSpan.Zero)
            throw new InvalidDataException("The combined meeting WAV has no readable duration.");
        // At 16 kbps plus 1 kbps of allowance, the cap allows (50,000,000 − 65,536) × 8 / 17,000 ≈
        // 23,498 seconds, about 6.5 hours. Anything longer is rejected before encoding starts.
        if (EstimateDurableMeetingPlaybackUpperBoundBytes(expectedDuration) > DurableMeetingPlaybackMaximumBytes)
            throw new InvalidOperationException(
                "The combined meeting is too long to keep its durable playback copy below the 50 MB safety limit.");

        var outPath = Path.Combine(outputDirectory, CombinedMeetingPlaybackFileName);
        // A completed copy is never rewritten. It is validated against this source's duration, and
        // the decoded duration from that check goes into the receipt. If validation throws, the
        // exception propagates and the existing file is left in place.
        if (File.Exists(outPath))
        {
            var _ = ValidateEncodedDurableOggOpus(outPath, expectedDuration);
            return BuildDurableMeetingPlaybackReceipt(outPath, _);
        }

        // The leading dot and the GUID give each attempt its own hidden pending file, and the
        // encoder opens it with CreateNew.
        var pendingPath = Path.Combine(
            outputDirectory,
            $".{CombinedMeetingPlaybackFileName}.{Guid.NewGuid():N}.pending");

        // A failed or cancelled candidate is removed without being published.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var source = new WaveFileReader(sourcePath))
            {
                // The audio is downmixed before resampling, so the resampler handles a single
                // channel.
                var mono = DownmixToMono(source.ToSampleProvider());
                if (mono.WaveFormat.SampleRate != ManagedOpusSampleRate)
                    mono = new WdlResamplingSampleProvider(mono, ManagedOpusSampleRate);

                // This caps the encode at the header duration, rounded up to a whole sample. For
                // example, one hour gives 3600 × 16,000 = 57,600,000 samples.
                var maximumSamples = checked((long)Math.Ceiling(
                    expectedDuration.TotalSeconds * ManagedOpusSampleRate));
                var encodedSamples = EncodeSamplesToOggOpus(
                    mono,
                    maximumSamples,
                    pendingPath,
                    DurableMeetingPlaybackBitrate,
                    cancellationToken);
                // The first check counts samples actually read. For a one-hour source, the
                // tolerance is min(2, 36) = 2 seconds, so a WAV that ends early by more than that
                // fails here.
                EnsureCredibleDuration(
                    TimeSpan.FromSeconds(encodedSamples / (double)ManagedOpusSampleRate),
                    expectedDuration,
                    maximumToleranceSeconds: 2);
            }

            // The second check reopens the finished pending file and trusts only its Ogg granule
            // count, so a container that was not finalised properly is caught before it is
            // published.
            var committedDuration = ValidateEncodedDurableOggOpus(pendingPath, expectedDuration);
            // Cancellation is checked once more after validation but before the move, so a
            // cancelled run publishes nothing and the finally removes the pending file.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Move refuses to overwrite. A same-named file here can only
                // have become valid during a rare race; keep and verify it.
                File.Move(pendingPath, outPath);
            }
            catch (IOException) when (File.Exists(outPath))
            {
                // In the race, this run's candidate is discarded by the finally. The file that won
                // the race is validated, and its duration goes into the receipt.
                committedDuration = ValidateEncodedDurableOggOpus(outPath, expectedDuration);
            }

            // The hash is taken from the committed path, not the pending file, so the receipt
            // describes whichever file actually ended up at outPath.
            var receipt = BuildDurableMeetingPlaybackReceipt(outPath, committedDuration);
            Logger.Info(
                $"[AudioCompressor] Prepared durable combined playback: " +
                $"{receipt.Length / 1024} KB, SHA-256 {receipt.Sha256Hex}.");
            return receipt;
        }
        finally
        {
            // After a successful move the pending path no longer exists, so this only removes
            // leftovers from failure, cancellation or a lost race.
            TryDeleteFile(pendingPath);
        }
    }

    /// <summary>
    /// Produces the deterministic aligned upload contract for one meeting WAV.
    /// Every section is a contiguous trim, not a concatenated excerpt: retained
    /// silence and room ambience remain intact. A meeting of up to 20 minutes
    /// remains one section; a longer meeting is split into equal sections of
    /// at most 20 minutes.
    /// </summary>
    public static IReadOnlyList<MeetingUploadPlanPart> BuildMeetingUploadPlan(TimeSpan totalDuration)
    {
        // Zero and negative durations are rejected. The result always covers exactly
        // totalDuration, with the first section starting at zero.
        if (totalDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(totalDuration));

        // Twenty minutes is 12,000,000,000 ticks. The count is the ceiling of the total divided by
        // that stride: 50 minutes gives 2 remainder 10, so 3 sections, and exactly 40 minutes
        // gives 2.
        const long overlapStride = 20L * TimeSpan.TicksPerMinute;
        var overlapTicks = totalDuration.Ticks;
        var sectionCount = checked((int)((overlapTicks / overlapStride) +
            (overlapTicks % overlapStride == 0 ? 0 : 1)));
        // The count is kept at one or more, so the divisions below never divide by zero.
        sectionCount = Math.Max(1, sectionCount);

        // For example, 50 minutes over 3 sections gives 10,000,000,000 ticks each, which is 16:40,
        // with no remainder. A remainder of 2 would give the first two sections one extra tick
        // each.
        var baseTicks = totalDuration.Ticks / sectionCount;
        var extraTicks = totalDuration.Ticks % sectionCount;
        var parts = new List<MeetingUploadPlanPart>(sectionCount);
        var offset = TimeSpan.Zero;

        for (var i = 0; i < sectionCount; i++)
        {
            // Spread the remainder one tick at a time so the sections stay
            // contiguous and cover the whole recording.
            var duration = TimeSpan.FromTicks(baseTicks + (i < extraTicks ? 1 : 0));
            // Part numbers start at 1 and appear in temp file prefixes and error messages.
            parts.Add(new MeetingUploadPlanPart(i + 1, offset, duration));
            offset += duration;
        }

        return parts;
    }

    /// <summary>
    /// Each plan part gets its own bitrate and an identity string that records that bitrate.
    /// Because sections are never longer than 20 minutes, the computed rate is at least 166 kbps
    /// before capping, so every section ends up at 24 kbps.
    /// </summary>
    public static IReadOnlyList<MeetingUploadEncodingPlanPart> BuildMeetingUploadEncodingPlan(
        TimeSpan totalDuration)
    {
        return BuildMeetingUploadPlan(totalDuration)
            .Select(part =>
            {
                var bitrate = GetHighestSafeWhisperUploadBitrate(part.Duration);
                return new MeetingUploadEncodingPlanPart(
                    part.PartNumber,
                    part.StartOffset,
                    part.Duration,
                    bitrate,
                    BuildManagedOpusUploadPipelineIdentity(bitrate));
            })
            .ToList();
    }

    /// <summary>
    /// The bitrate comes from the byte budget after the fixed allowance, spread over the section in
    /// bits per second. The method subtracts the per-second allowance, rounds down to a whole kbps
    /// and caps the result at 24 kbps. It throws once a section exceeds about 15,446 seconds (about
    /// 4.3 hours), where the rate drops below 12 kbps.
    /// </summary>
    public static int GetHighestSafeWhisperUploadBitrate(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));

        // Worked example for 1200 seconds: (25,165,824 − 65,536) × 8 / 1200 = 167,335 bps, minus
        // 1000 gives 166,335, and rounding down gives 166,000 bps.
        var highestAudioRate = (int)Math.Floor(
            ((DirectMeetingUploadMaximumBytes - OggFixedSizeAllowanceBytes) * 8d / duration.TotalSeconds - OggContainerAllowanceBitsPerSecond) /
            1000d) * OggContainerAllowanceBitsPerSecond;
        var rate = Math.Min(MaximumWhisperUploadBitrate, highestAudioRate);
        if (rate < WhisperUploadBitrate)
            throw new InvalidOperationException(
                $"A {duration.TotalHours:F2}-hour meeting section cannot fit " +
                "within Flo's safe transcription upload limit.");

        return rate;
    }

    /// <summary>
    /// Size estimate at the default 12 kbps upload rate, with the duration checked here.
    /// </summary>
    internal static long EstimateManagedOggUpperBoundBytes(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));

        return EstimateManagedOggUpperBoundBytes(duration, WhisperUploadBitrate);
    }

    /// <summary>
    /// This overload checks only the bitrate, and the caller must supply a positive duration.
    /// </summary>
    internal static long EstimateManagedOggUpperBoundBytes(TimeSpan duration, int audioBitrate)
    {
        if (audioBitrate <= 0)
            throw new ArgumentOutOfRangeException(nameof(audioBitrate));

        return EstimateManagedOggUpperBoundBytesCore(duration, audioBitrate);
    }

    internal static long EstimateDurableMeetingPlaybackUpperBoundBytes(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));

        return EstimateManagedOggUpperBoundBytesCore(duration, DurableMeetingPlaybackBitrate);
    }

    /// <summary>
    /// Upper bound = seconds × (audio rate + 1000) / 8, rounded up, plus 65,536 bytes. For example,
    /// 20 minutes at 12 kbps is 1200 × 13,000 / 8 = 1,950,000 bytes, plus 65,536 gives 2,015,536.
    /// </summary>
    private static long EstimateManagedOggUpperBoundBytesCore(TimeSpan duration, int audioBitrate)
    {
        var bits = duration.TotalSeconds * (audioBitrate + OggContainerAllowanceBitsPerSecond);
        return checked((long)Math.Ceiling(bits / 8d) + OggFixedSizeAllowanceBytes);
    }

    /// <summary>
    /// Removes only prepared pieces so a meeting can be retried without global
    /// temp-file pruning or touching the visible/source WAV.
    /// </summary>
    public static void DeleteTemporaryUploads(IEnumerable<MeetingUploadPart>? parts)
    {
        // A null list is treated as empty. Non-temporary parts, such as direct uploads of the
        // source, are skipped, and each deletion is tried separately so one failure does not stop
        // the rest.
        foreach (var part in parts ?? Array.Empty<MeetingUploadPart>())
        {
            if (!part.IsTemporary)
                continue;

            try
            {
                if (File.Exists(part.Path))
                    File.Delete(part.Path);
            }
            catch
            {
                // A cleanup failure must not mask the primary outcome of a
                // completed or abandoned upload.
            }
        }
    }

    /// <summary>
    /// Encode a timed section of a WAV as digital Ogg Opus while resampling to
    /// 16 kHz mono. This validated path preserves small Flo recordings before
    /// falling back to AAC.
    /// </summary>
    internal static string? CompressWavToOggOpus(
        string sourcePath,
        TimeSpan startOffset,
        TimeSpan? duration,
        string temporaryFolderName,
        string filePrefix,
        int bitrate = WhisperUploadBitrate,
        CancellationToken cancellationToken = default)
    {
        // A non-WAV returns null before any folder or file is created, which is what lets callers
        // fall back or fail cleanly.
        if (!string.Equals(Path.GetExtension(sourcePath), ".wav", StringComparison.OrdinalIgnoreCase))
            return null;

        // Each call writes to its own GUID-named file under the caller's chosen temp subfolder, so
        // sections and concurrent callers never share a path.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            temporaryFolderName,
            $"{filePrefix}-{Guid.NewGuid():N}.ogg");
        Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);

        try
        {
            using var reader = new WaveFileReader(sourcePath);
            // An offset outside the WAV throws here, but the general catch below turns it into a
            // logged null result rather than an exception.
            if (startOffset < TimeSpan.Zero || startOffset >= reader.TotalTime)
                throw new ArgumentOutOfRangeException(nameof(startOffset), "The meeting section starts outside the WAV recording.");
            reader.CurrentTime = startOffset;
            var remaining = reader.TotalTime - reader.CurrentTime;
            // A null duration, or one longer than what remains, encodes to the end of the file.
            // For example, a 10-minute WAV with a 9-minute offset and a 5-minute duration encodes
            // 1 minute.
            var encodedDuration = duration.HasValue && duration.Value <= remaining ? duration.Value : remaining;
            if (encodedDuration <= TimeSpan.Zero)
                throw new InvalidDataException("The WAV section has no readable duration.");

            var mono = DownmixToMono(reader.ToSampleProvider());

            // Audio is 16 kHz because Whisper resamples to 16 kHz
            // internally -- anything higher is wasted bandwidth. Resample with
            // WDL sinc (higher quality than linear) when the source rate
            // differs.
            if (mono.WaveFormat.SampleRate != 16000)
                mono = new WdlResamplingSampleProvider(mono, 16000);

            // The reader itself would keep going to the end of the file, so this sample cap is
            // what ends the section at its planned boundary.
            var maximumSamples = checked((long)Math.Ceiling(encodedDuration.TotalSeconds * ManagedOpusSampleRate));
            var encodedSamples = EncodeSamplesToOggOpus(mono, maximumSamples, tempPath, bitrate, cancellationToken);
            // Two checks run in turn. The first compares the samples actually fed to the encoder
            // with the section length, and the second reopens the Ogg file and compares its
            // granule duration. Either mismatch makes the method return null.
            EnsureCredibleDuration(
                TimeSpan.FromSeconds(encodedSamples / (double)ManagedOpusSampleRate),
                encodedDuration,
                maximumToleranceSeconds: 2);
            var _ = ValidateEncodedTemporaryOggOpus(tempPath, encodedDuration);

            var info = new FileInfo(tempPath);
            Logger.Info(
                $"[AudioCompressor] Prepared managed Ogg Opus at {startOffset:c} " +
                $"for {encodedDuration:c} at {bitrate / OggContainerAllowanceBitsPerSecond} kbps: {info.Length / 1024} KB.");
            return tempPath;
        }
        catch (OperationCanceledException)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[AudioCompressor] Managed Ogg Opus encode failed at {startOffset:c}: {ex.Message}");
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Convenience overload: 12 kbps and no cancellation.
    /// </summary>
    private static long EncodeSamplesToOggOpus(ISampleProvider samples, long maximumSamples, string outPath)
    {
        return EncodeSamplesToOggOpus(
            samples, maximumSamples, outPath, WhisperUploadBitrate, CancellationToken.None);
    }

    /// <summary>
    /// Creates a mono 16 kHz VoIP-mode encoder with variable bitrate off, so each packet uses the
    /// fixed rate the size estimates assume. It streams at most maximumSamples through Ogg pages
    /// and returns how many samples were written.
    /// </summary>
    private static long EncodeSamplesToOggOpus(
        ISampleProvider samples,
        long maximumSamples,
        string outPath,
        int bitrate,
        CancellationToken cancellationToken)
    {
        var encoder = OpusCodecFactory.CreateEncoder(
            ManagedOpusSampleRate,
            1,
            Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = bitrate;
        encoder.UseVBR = false;
        encoder.Complexity = 5;

        // CreateNew makes the open fail if the path already exists, so an existing file is never
        // overwritten.
        using var output = new FileStream(
            outPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            131072,
            FileOptions.SequentialScan);
        var opus = new OpusOggWriteStream(encoder, output, null, ManagedOpusSampleRate, 5, true);
        // Samples are read in chunks of one second, 16,000 floats. The PCM buffer has the same
        // length so each chunk converts index for index.
        var floatBuffer = new float[ManagedOpusSampleRate];
        var pcmBuffer = new short[floatBuffer.Length];
        long written = 0;
        while (written < maximumSamples)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last chunk is trimmed to what remains. For example, a cap of 24,000 samples
            // reads 16,000 and then 8,000.
            var count = (int)Math.Min(floatBuffer.Length, maximumSamples - written);
            // The source ends early when it returns zero. The shortfall shows up in the returned
            // count and is judged by the caller's duration check.
            var read = samples.Read(floatBuffer.AsSpan(0, count));
            if (read <= 0)
                break;

            for (var i = 0; i < read; i++)
            {
                // Clamping first keeps the short conversion in range for out-of-range floats. For
                // example, 0.5 becomes 16,384 and −1 becomes −32,768.
                var sample = Math.Clamp(floatBuffer[i], -1f, 1f);

                // Negative full scale maps to short.MinValue; positive full
                // scale rounds to short.MaxValue.
                pcmBuffer[i] = sample <= -1f
                    ? short.MinValue
                    : (short)Math.Round(sample * short.MaxValue);
            }

            opus.WriteSamples(pcmBuffer, 0, read);
            written += read;
        }

        // An empty section throws before Finish, so no header-only file is passed to validation.
        if (written == 0)
            throw new InvalidDataException("The WAV section contains no PCM samples.");

        // Finish writes the final Ogg pages, and flushing to disk makes sure the validation that
        // reopens the file sees every byte.
        opus.Finish();
        output.Flush(flushToDisk: true);
        return written;
    }

    /// <summary>
    /// Downmix any multi-channel audio to mono without dropping any channel.
    /// Stereo keeps the existing equal-weight mix; other channel layouts are
    /// averaged with equal weight.
    /// </summary>
    private static ISampleProvider DownmixToMono(ISampleProvider source)
    {
        // Mono input is returned unchanged, with no wrapper.
        if (source.WaveFormat.Channels == 1)
            return source;

        if (source.WaveFormat.Channels == 2)
        {
            return new StereoToMonoSampleProvider(source)
            {
                LeftVolume = 0.5f,
                RightVolume = 0.5f
            };
        }

        return new DownmixSampleProvider(source);
    }

    /// <summary>
    /// Averages each interleaved frame of any number of channels into one float sample, and reports
    /// a mono IEEE-float format at the source rate.
    /// </summary>
    private sealed class DownmixSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        /// <summary>
        /// The buffer grows only when a larger read is requested and is reused across reads.
        /// Because of this the provider is not meant for concurrent Read calls.
        /// </summary>
        private float[] _sourceBuffer = Array.Empty<float>();

        public DownmixSampleProvider(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            if (_channels < 1)
            {
                throw new ArgumentException(
                    "The audio source has no channels.",
                    nameof(source));
            }

            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(
                source.WaveFormat.SampleRate,
                channels: 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer)
        {
            var count = buffer.Length;
            // A request for N mono samples needs N × channels source samples. For example, 16,000
            // mono samples from 6 channels needs 96,000, and the checked product throws instead of
            // wrapping on overflow.
            var required = checked(count * _channels);
            if (_sourceBuffer.Length < required)
                _sourceBuffer = new float[required];

            // Integer division drops any trailing partial frame, so the method returns whole
            // frames only.
            var framesRead = _source.Read(_sourceBuffer.AsSpan(0, required)) / _channels;
            for (var i = 0; i < framesRead; i++)
            {
                double sum = 0;
                var baseIndex = i * _channels;
                for (var channel = 0; channel < _channels; channel++)
                    sum += _sourceBuffer[baseIndex + channel];

                // Summing in double and dividing by the channel count keeps equal weights. Six
                // channels at 0.3 each average to 0.3.
                buffer[i] = (float)(sum / _channels);
            }

            return framesRead;
        }
    }

    // ------------------------------------------------------------------
    // Fallback: AAC at 44.1 kHz mono, about 96 kbps, via MediaFoundation (handles any readable media)
    // ------------------------------------------------------------------
    private static string? CompressForWhisperAac(string sourcePath)
    {
        // Allow concurrent interactions; they write to distinct filenames.
        var tempPath = Path.Combine(Path.GetTempPath(), "flo-attachments",
            $"compressed-{Guid.NewGuid():N}.m4a");
        // Folder creation is done before the try, so a failure to create it propagates instead of
        // returning null.
        Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);

        try
        {
            // MediaFoundation must be started before its reader or encoder is used in this
            // process. The same call precedes every MediaFoundation use in this class.
            NAudio.MediaFoundation.MediaFoundationApi.Startup();
            using var reader = new MediaFoundationReader(sourcePath);
            // A zero duration is rejected here because the encoded result is later checked against
            // it.
            var sourceDuration = reader.TotalTime;
            if (sourceDuration <= TimeSpan.Zero)
                throw new InvalidDataException("The source audio has no readable duration.");

            // Mono at 44.1 kHz, a sample rate the in-box AAC encoder accepts
            var resampler = new MediaFoundationResampler(reader,
                new WaveFormat(44100, 16, 1))
            {
                ResamplerQuality = 60 // max quality
            };

            using (resampler)
            {
                // The encoder writes straight to the temp path. Validation follows at once, so an
                // incomplete or wrong-length file goes to the catch and is deleted.
                MediaFoundationEncoder.EncodeToAac(resampler, tempPath, AttachmentAacBitrate);
                // This check uses the default 60-second ceiling on tolerance. A 10-minute source
                // allows 1% = 6 seconds, and very long media is capped at 60 seconds.
                ValidateEncodedTemporaryM4a(tempPath, sourceDuration);
                var info = new FileInfo(tempPath);
                var originalSize = new FileInfo(sourcePath).Length;
                // The log shows the size change. For example, 2,000 KB to 500 KB is logged as a
                // 75% reduction.
                Logger.Info($"[AudioCompressor] {originalSize / 1024} KB → {info.Length / 1024} KB " +
                    $"({(int)((1 - (double)info.Length / originalSize) * 100)}% reduction).");
                return tempPath;
            }
        }
        catch (Exception ex)
        {
            // Any failure returns null with a warning and removes the partial file. The caller
            // then uploads the original unchanged.
            Logger.Warn("[AudioCompressor] Encode failed: " + ex.Message);
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return null;
        }
    }

    /// <summary>
    /// The limit, 26,214,400 bytes, is 25 × 1024 × 1024. That is looser than the 24 MiB used for
    /// planning, so a planned section only fails this guard on unexpected codec output.
    /// </summary>
    private static void EnsureUploadFits(string path)
    {
        // Defensive guard: the transcription service's limit is 25 MB. Prepared
        // parts are normally far smaller, but this catches unusual codec output.
        var size = new FileInfo(path).Length;
        if (size > 26_214_400)
            throw new InvalidOperationException(
                $"A prepared meeting section is {size / (1024 * 1024)} MB and still exceeds the transcription limit.");
    }

    /// <summary>
    /// Temporary uploads share the 26,214,400-byte guard above. The size message divides by
    /// 1,000,000, so that cap is reported as 26 MB.
    /// </summary>
    internal static TimeSpan ValidateEncodedTemporaryOggOpus(string path, TimeSpan expectedDuration)
    {
        return ValidateEncodedManagedOggOpus(
            path,
            expectedDuration,
            maximumBytes: 26_214_400,
            description: "The prepared Ogg audio section");
    }

    /// <summary>
    /// The durable copy is checked against the 50,000,000-byte cap with its own message text.
    /// </summary>
    internal static TimeSpan ValidateEncodedDurableOggOpus(string path, TimeSpan expectedDuration)
    {
        return ValidateEncodedManagedOggOpus(
            path,
            expectedDuration,
            DurableMeetingPlaybackMaximumBytes,
            "The durable combined recording");
    }

    /// <summary>
    /// Validates in this order: the file is at least 1024 bytes, it is within the size cap, it has
    /// packets and a positive granule count, the first packet decodes, and the granule duration is
    /// close enough to the expected one. Returns the duration computed from the granule count.
    /// </summary>
    private static TimeSpan ValidateEncodedManagedOggOpus(
        string path,
        TimeSpan expectedDuration,
        long maximumBytes,
        string description)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < 1024)
            throw new InvalidDataException(description + " is empty or incomplete.");
        if (info.Length > maximumBytes)
            throw new InvalidOperationException(
                $"{description} exceeds its {maximumBytes / (1000 * 1000)} MB size limit.");

        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            131072,
            FileOptions.SequentialScan);
        // The decoder runs at 48 kHz here. Only the first packet is decoded, which proves the
        // stream is playable without decoding the whole file.
        var opus = new OpusOggReadStream(
            OpusCodecFactory.CreateDecoder(OggGranuleSampleRate, 1),
            input);

        try
        {
            if (!opus.HasNextPacket || opus.GranuleCount <= 0)
                throw new InvalidDataException(description + " contains no readable Opus packets. " + opus.LastError);

            var firstPacket = opus.DecodeNextPacket();
            if (firstPacket is null || firstPacket.Length == 0)
                throw new InvalidDataException(
                    description + " could not decode its first Opus packet. " + opus.LastError);

            // The duration comes from the container's granule count, not from decoded samples. For
            // example, 57,600,000 granules is 1200 seconds.
            var decodedDuration = TimeSpan.FromSeconds(opus.GranuleCount / (double)OggGranuleSampleRate);
            EnsureCredibleDuration(decodedDuration, expectedDuration, maximumToleranceSeconds: 2);
            return decodedDuration;
        }
        finally
        {
            opus.Close();
        }
    }

    /// <summary>
    /// Decodes an Ogg Opus file to 16 kHz 16-bit mono PCM in a GUID-named temp WAV and returns its
    /// path, which the caller must delete. The file keeps a .pending name until its duration has
    /// been checked, and any failure removes both names.
    /// </summary>
    private static string DecodeManagedOggOpusToTemporaryWav(
        string sourcePath,
        CancellationToken cancellationToken)
    {
        var sourceInfo = new FileInfo(sourcePath);
        if (!sourceInfo.Exists || sourceInfo.Length < 1024)
            throw new InvalidDataException("The combined meeting recording is empty or incomplete.");
        // Inputs over 50,000,000 bytes are refused before any decoding, the same cap as the
        // durable copy this path usually reads.
        if (sourceInfo.Length > DurableMeetingPlaybackMaximumBytes)
            throw new InvalidOperationException(
                "The combined meeting recording exceeds the 50 MB safety limit.");

        var decodeDirectory = Path.Combine(Path.GetTempPath(), MeetingDecodeFolderName);
        Directory.CreateDirectory(decodeDirectory);
        var token = Guid.NewGuid().ToString("N");
        var pendingPath = Path.Combine(decodeDirectory, token + ".wav.pending");
        var finalPath = Path.Combine(decodeDirectory, token + ".wav");

        try
        {
            TimeSpan expectedDuration;
            long samplesWritten = 0;

            using (var input = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                131072,
                FileOptions.SequentialScan))
            {
                var opus = new OpusOggReadStream(
                    OpusCodecFactory.CreateDecoder(ManagedOpusSampleRate, 1),
                    input);
                try
                {
                    if (!opus.HasNextPacket || opus.GranuleCount <= 0)
                        throw new InvalidDataException(
                            "The combined meeting recording contains no readable Opus packets. " + opus.LastError);
                    // The expected length is taken from granules at 48 kHz before decoding, so the
                    // decoded WAV can be checked against it.
                    expectedDuration = TimeSpan.FromSeconds(opus.GranuleCount / (double)OggGranuleSampleRate);
                    using (var writer = new WaveFileWriter(
                        pendingPath,
                        new WaveFormat(ManagedOpusSampleRate, 16, 1)))
                    {
                        while (opus.HasNextPacket)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var packet = opus.DecodeNextPacket();
                            // An empty packet is tolerated only when it is the last one. An empty
                            // packet with more data after it aborts the decode.
                            if (packet is null || packet.Length == 0)
                            {
                                if (!opus.HasNextPacket)
                                    break;
                                throw new InvalidDataException(
                                    "The combined meeting recording contains an unreadable Opus packet. " + opus.LastError);
                            }

                            // Each decoded packet is written as 16-bit samples, and the running
                            // count catches a stream that produced nothing.
                            writer.WriteSamples(packet, 0, packet.Length);
                            samplesWritten += packet.Length;
                        }
                        writer.Flush();
                    }
                }
                finally
                {
                    opus.Close();
                }
            }

            if (samplesWritten <= 0)
                throw new InvalidDataException("The combined meeting recording decoded no audio samples.");

            // The WAV is reopened so its own header duration is compared with the granule
            // duration, within the shared 2-second-capped tolerance.
            using (var decodedWav = new WaveFileReader(pendingPath))
                EnsureCredibleDuration(decodedWav.TotalTime, expectedDuration, maximumToleranceSeconds: 2);

            // The move to the final name happens only after every check has passed. The catch
            // deletes both names in case the failure came after the move.
            File.Move(pendingPath, finalPath);
            return finalPath;
        }
        catch
        {
            TryDeleteFile(pendingPath);
            TryDeleteFile(finalPath);
            throw;
        }
    }

    /// <summary>
    /// Builds the receipt from the committed file: full path, name, size, lowercase hex SHA-256 of
    /// the full contents, the validated duration and the fixed 16 kbps bitrate.
    /// </summary>
    private static DurableMeetingPlayback BuildDurableMeetingPlaybackReceipt(
        string path,
        TimeSpan duration)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("The durable combined recording was not committed.", path);

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            131072,
            FileOptions.SequentialScan);
        var hash = System.Security.Cryptography.SHA256.HashData(stream);
        return new DurableMeetingPlayback(
            info.FullName,
            info.Name,
            info.Length,
            Convert.ToHexString(hash).ToLowerInvariant(),
            duration,
            DurableMeetingPlaybackBitrate);
    }

    /// <summary>
    /// Best-effort delete that ignores null or blank paths and swallows errors, so cleanup never
    /// replaces the caller's result or exception.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // The caller's original outcome must remain authoritative.
        }
    }

    /// <summary>
    /// Fails when either duration is non-positive or not finite, or when they differ by more than
    /// 1% of the expected duration, bounded to at least 0.5 seconds and at most
    /// maximumToleranceSeconds. For example, 30 s expected allows 0.5 s, 100 s allows 1 s, and 1200
    /// s allows 2 s under the cap of 2.
    /// </summary>
    private static void EnsureCredibleDuration(
        TimeSpan actualDuration,
        TimeSpan expectedDuration,
        double maximumToleranceSeconds = 60)
    {
        var actual = actualDuration.TotalSeconds;
        var expected = expectedDuration.TotalSeconds;
        if (!double.IsFinite(actual) || actual <= 0 ||
            !double.IsFinite(expected) || expected <= 0)
        {
            throw new InvalidDataException("The prepared audio section has no credible duration.");
        }

        var tolerance = Math.Max(0.5, Math.Min(maximumToleranceSeconds, expected * 0.01));
        if (Math.Abs(actual - expected) > tolerance)
            throw new InvalidDataException(
                $"The prepared audio section is {actual:F1} seconds long; {expected:F1} seconds were expected.");
    }

    /// <summary>
    /// Checks an AAC output by minimum size, the upload size guard and a MediaFoundation duration
    /// read, with the default 60-second tolerance cap.
    /// </summary>
    private static void ValidateEncodedTemporaryM4a(string path, TimeSpan expectedDuration)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < 1024)
            throw new InvalidDataException("The prepared audio section is empty or incomplete.");

        EnsureUploadFits(path);
        NAudio.MediaFoundation.MediaFoundationApi.Startup();
        using var reader = new MediaFoundationReader(path);
        EnsureCredibleDuration(reader.TotalTime, expectedDuration);
    }

    /// <summary>
    /// A missing file counts as length 0, which makes the answer false.
    /// </summary>
    private static bool CanUploadMeetingSourceDirectly(string sourcePath, TimeSpan duration)
    {
        var info = new FileInfo(sourcePath);
        return CanUploadMeetingSourceDirectly(
            Path.GetExtension(sourcePath),
            info.Exists ? info.Length : 0,
            duration);
    }

    internal static bool CanUploadMeetingSourceDirectly(
        string extension,
        long length,
        TimeSpan duration)
    {
        // Only .wav and .ogg qualify, in any letter case. The source must also be 1 to 25,165,824
        // bytes long and last more than zero and at most 20 minutes, so a 15-minute, 20 MB WAV is
        // sent as it is.
        if (!extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase))
            return false;

        return length > 0 &&
            length <= DirectMeetingUploadMaximumBytes &&
            duration > TimeSpan.Zero &&
            duration <= MeetingUploadPartDuration;
    }

    /// <summary>
    /// Produces identities such as "direct-v1:wav" or "direct-v1:ogg".
    /// </summary>
    private static string BuildDirectUploadPipelineIdentity(string sourcePath)
    {
        var extension = Path.GetExtension(sourcePath).Trim().TrimStart('.').ToLowerInvariant();
        return DirectUploadPipelineVersion + ":" + extension;
    }

    /// <summary>
    /// Produces identities such as "managed-opus-cbr-v2:mono-16khz:24000".
    /// </summary>
    private static string BuildManagedOpusUploadPipelineIdentity(int bitrate)
    {
        return $"{ManagedOpusUploadPipelineVersion}:mono-16khz:{bitrate}";
    }

    /// <summary>Reads duration from a WAV / M4A / MP3 source. Null on failure.</summary>
    public static double? GetDurationSeconds(string? sourcePath)
    {
        // Returns null for a missing path. Every failure inside the try is logged and also becomes
        // null, so callers only ever see a duration or null.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
        try
        {
            // WAV duration comes from the header through WaveFileReader, without decoding.
            if (string.Equals(Path.GetExtension(sourcePath), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                using var r = new WaveFileReader(sourcePath);
                return r.TotalTime.TotalSeconds;
            }

            if (string.Equals(Path.GetExtension(sourcePath), ".ogg", StringComparison.OrdinalIgnoreCase))
            {
                // Preserved meeting audio is Ogg Opus with a container pre-skip.
                // Its granule count is its exact playback duration, while the
                // generic MediaFoundation usually reports zero for Ogg.
                try
                {
                    using var input = new FileStream(
                        sourcePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 131072,
                        FileOptions.SequentialScan);
                    var opus = new OpusOggReadStream(
                        OpusCodecFactory.CreateDecoder(ManagedOpusSampleRate, 1),
                        input);
                    try
                    {
                        // An Ogg file with no packets or a zero granule count falls through to
                        // MediaFoundation as well, just like one that throws.
                        if (opus.HasNextPacket && opus.GranuleCount > 0)
                            return opus.GranuleCount / (double)OggGranuleSampleRate;
                    }
                    finally
                    {
                        opus.Close();
                    }
                }
                catch
                {
                    // Fall through to MediaFoundation for an Ogg container that
                    // is not managed Opus or whose first packet is unreadable.
                }
            }

            // Any other format, and any Ogg the managed reader could not time, is read through
            // MediaFoundation.
            NAudio.MediaFoundation.MediaFoundationApi.Startup();
            using var mf = new MediaFoundationReader(sourcePath);
            return mf.TotalTime.TotalSeconds;
        }
        catch (Exception ex)
        {
            Logger.Warn("[AudioCompressor] GetDuration failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Uses the same formula as GetHighestSafeWhisperUploadBitrate but with the caller's byte limit
    /// and no lower bound, so the result can be small or negative. For example, a 20-minute piece
    /// under 1,000,000 bytes gives 934,464 × 8 / 1200 − 1000 = 5,229, which rounds down to 5,000
    /// and which PrepareUploadPieces then rejects.
    /// </summary>
    internal static int GetHighestUploadBitrate(TimeSpan duration, long maxBytes)
    {
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));

        var highestAudioRate = (int)Math.Floor(
            ((maxBytes - OggFixedSizeAllowanceBytes) * 8d / duration.TotalSeconds - OggContainerAllowanceBitsPerSecond) /
            (double)OggContainerAllowanceBitsPerSecond) * OggContainerAllowanceBitsPerSecond;
        return Math.Min(MaximumWhisperUploadBitrate, highestAudioRate);
    }

    /// <summary>
    /// Splits the duration into exactly pieceCount contiguous parts, with the tick remainder spread
    /// over the first parts. For example, 60 minutes in 4 pieces gives 15 minutes each.
    /// </summary>
    internal static IReadOnlyList<MeetingUploadPlanPart> BuildEvenUploadPlan(
        TimeSpan totalDuration,
        int pieceCount)
    {
        if (totalDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(totalDuration));
        if (pieceCount < 1)
            throw new ArgumentOutOfRangeException(nameof(pieceCount));

        var baseTicks = totalDuration.Ticks / pieceCount;
        var extraTicks = totalDuration.Ticks % pieceCount;
        var parts = new List<MeetingUploadPlanPart>(pieceCount);
        var offset = TimeSpan.Zero;
        for (var i = 0; i < pieceCount; i++)
        {
            var duration = TimeSpan.FromTicks(baseTicks + (i < extraTicks ? 1 : 0));
            parts.Add(new MeetingUploadPlanPart(i + 1, offset, duration));
            offset += duration;
        }
        return parts;
    }

    /// <summary>
    /// Saves the bytes to a GUID-named temp file, keeping the name's extension or using .bin when
    /// there is none, because later steps choose a decoder by extension. The saved copy is deleted
    /// in the finally, while the returned pieces remain for the caller to delete.
    /// </summary>
    internal static async Task<IReadOnlyList<MeetingUploadPart>> PrepareSpeechUploadPartsAsync(
        byte[] audio,
        string fileName,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        if (audio is null || audio.Length == 0)
            throw new ArgumentException("Audio is required.", nameof(audio));
        var extension = Path.GetExtension(fileName ?? "");
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".bin";
        var tempRoot = Path.Combine(Path.GetTempPath(), UploadPiecesFolderName);
        Directory.CreateDirectory(tempRoot);
        var sourcePath = Path.Combine(tempRoot, $"source-{Guid.NewGuid():N}{extension}");
        try
        {
            await File.WriteAllBytesAsync(sourcePath, audio, cancellationToken).ConfigureAwait(false);
            return await PrepareUploadPiecesAsync(sourcePath, maxBytes, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            TryDeleteFile(sourcePath);
        }
    }

    /// <summary>
    /// This method is not async, so a missing file or a limit of 65,536 bytes or less throws
    /// straight to the caller instead of inside the returned task. A pieceCount of 0 means the
    /// 20-minute plan is used.
    /// </summary>
    internal static Task<IReadOnlyList<MeetingUploadPart>> PrepareUploadPiecesAsync(
        string sourcePath,
        long maxBytes,
        int pieceCount = 0,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("The audio file was not found.", sourcePath);
        if (maxBytes <= OggFixedSizeAllowanceBytes)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));

        return Task.Run<IReadOnlyList<MeetingUploadPart>>(
            () => PrepareUploadPieces(sourcePath, maxBytes, pieceCount, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Gets a WAV, plans the pieces, then for each piece derives a bitrate from the caller's limit,
    /// encodes, wraps and checks the size. If anything fails, the pieces made so far are deleted,
    /// and the decoded WAV is removed in every case.
    /// </summary>
    private static IReadOnlyList<MeetingUploadPart> PrepareUploadPieces(
        string sourcePath,
        long maxBytes,
        int pieceCount,
        CancellationToken cancellationToken)
    {
        string? decodedWav = null;
        var parts = new List<MeetingUploadPart>();
        try
        {
            var wavPath = sourcePath;
            var extension = Path.GetExtension(sourcePath);
            // A WAV is used directly. Ogg and .opus files try the managed decoder first, and any
            // failure there other than cancellation is logged before MediaFoundation is tried.
            if (!extension.Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                if (extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".opus", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        decodedWav = DecodeManagedOggOpusToTemporaryWav(sourcePath, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[AudioCompressor] Managed Ogg decode failed; trying Windows decoders: " + ex.Message);
                    }
                }

                // This also serves non-Ogg formats, which never enter the managed branch. A
                // MediaFoundation failure propagates and ends the whole preparation.
                decodedWav ??= DecodeWithMediaFoundationToTemporaryWav(sourcePath);
                wavPath = decodedWav;
            }

            TimeSpan totalDuration;
            using (var reader = new WaveFileReader(wavPath))
                totalDuration = reader.TotalTime;
            if (totalDuration <= TimeSpan.Zero)
                throw new InvalidDataException("The audio has no readable duration.");

            // A positive pieceCount splits into exactly that many parts. Otherwise the standard
            // 20-minute plan is used.
            var plan = pieceCount > 0
                ? BuildEvenUploadPlan(totalDuration, pieceCount)
                : BuildMeetingUploadPlan(totalDuration);
            foreach (var section in plan)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each piece gets its own rate, from its own duration, under the caller's byte
                // limit.
                var bitrate = GetHighestUploadBitrate(section.Duration, maxBytes);
                if (bitrate < MinimumOpusUploadBitrate)
                    throw new InvalidOperationException(
                        $"A {section.Duration.TotalMinutes:F0}-minute audio piece cannot fit the upload limit.");

                var uploadPath = CompressWavToOggOpus(
                    wavPath,
                    section.StartOffset,
                    section.Duration,
                    UploadPiecesFolderName,
                    $"upload-part-{section.PartNumber}",
                    bitrate,
                    cancellationToken);
                if (uploadPath is null)
                    throw new InvalidOperationException($"Could not prepare audio piece {section.PartNumber} for upload.");

                // The part is added before the size check so an oversize piece is also deleted by
                // the catch.
                parts.Add(new MeetingUploadPart(
                    uploadPath,
                    section.StartOffset,
                    section.Duration,
                    IsTemporary: true,
                    BuildManagedOpusUploadPipelineIdentity(bitrate)));
                var pieceSize = new FileInfo(uploadPath).Length;
                // The check is strict: any encoded piece larger than the caller's limit fails the
                // whole preparation.
                if (pieceSize > maxBytes)
                    throw new InvalidOperationException(
                        $"Audio piece {section.PartNumber} is {pieceSize} bytes, above the {maxBytes}-byte upload limit.");
            }

            return parts;
        }
        catch
        {
            DeleteTemporaryUploads(parts);
            throw;
        }
        finally
        {
            // Only the decoded intermediate is removed. A .wav source passed in directly is left
            // in place.
            TryDeleteFile(decodedWav);
        }
    }

    private static string DecodeWithMediaFoundationToTemporaryWav(string sourcePath)
    {
        var root = Path.Combine(Path.GetTempPath(), UploadPiecesFolderName);
        Directory.CreateDirectory(root);
        var outputPath = Path.Combine(root, $"decoded-{Guid.NewGuid():N}.wav");
        try
        {
            NAudio.MediaFoundation.MediaFoundationApi.Startup();
            using var reader = new MediaFoundationReader(sourcePath);
            // The decode outputs 16 kHz 16-bit mono, which already matches the Opus rate, so
            // CompressWavToOggOpus does not need to resample.
            var resampler = new MediaFoundationResampler(reader, new WaveFormat(16000, 16, 1))
            {
                ResamplerQuality = 60
            };
            using (resampler)
            {
                WaveFileWriter.CreateWaveFile(outputPath, resampler);
                return outputPath;
            }
        }
        catch
        {
            TryDeleteFile(outputPath);
            throw;
        }
    }

    /// <summary>
    /// A contiguous time slice of the source, numbered from 1, with no encoding settings.
    /// </summary>
    public sealed record MeetingUploadPlanPart(int PartNumber, TimeSpan StartOffset, TimeSpan Duration);

    /// <summary>
    /// A plan slice together with the bitrate chosen for it and the identity string recorded on the
    /// resulting upload part.
    /// </summary>
    public sealed record MeetingUploadEncodingPlanPart(
        int PartNumber,
        TimeSpan StartOffset,
        TimeSpan Duration,
        int Bitrate,
        string PipelineIdentity);

    /// <summary>
    /// One prepared upload file for a meeting section. Temporary parts are
    /// removed by <see cref="DeleteTemporaryUploads"/>; the source file of a
    /// direct upload is never deleted.
    /// </summary>
    public sealed record MeetingUploadPart(
        string Path,
        TimeSpan StartOffset,
        TimeSpan Duration,
        bool IsTemporary,
        string PipelineIdentity);

    /// <summary>
    /// Receipt for the committed durable combined-recording copy: its location,
    /// size, SHA-256 hash, decoded duration and bitrate.
    /// </summary>
    public sealed record DurableMeetingPlayback(
        string Path,
        string FileName,
        long Length,
        string Sha256Hex,
        TimeSpan Duration,
        int Bitrate);
}
