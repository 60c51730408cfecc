using System.IO;
using System.Security.Cryptography;
using System.Text;
using Syderio.Helpers;
using Syderio.Services;
using static Syderio.Services.MeetingTranscriptionService;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// What follows the plan window for a meeting this computer recorded: a frozen copy of the
/// planned recording is transcribed part by part (a part already transcribed from the same audio,
/// language and speakers is taken from the store), the transcript is saved, and the minutes or
/// summary chosen are drafted from it and receipted in the session's details. A call gets a call
/// summary, not formal minutes. Each step saves the session's status; a failure is saved as the
/// session's error and the recording stays unfinished. The shared processing claim the plan
/// window handed on is released at the end either way.
/// </summary>
public static class MeetingRecordingProcessingService
{
    public static async Task<MeetingRecordingSessionMetadata> ProcessAsync(MeetingRecordingSessionStore store,
        MeetingRecordingPlanResult plan, bool isCall, string meetingsFolder, SyderioApiClient api,
        MeetingMinutesService minutes, CancellationToken cancellationToken)
    {
        var recording = plan.Recording;
        var metadata = plan.Metadata;
        var selection = metadata.OutputSelection;
        MeetingTranscript? transcript = null;
        try
        {
            if (selection is null || !(selection.Transcript || selection.Minutes || selection.Summary))
                return metadata;
            metadata = Save(store, recording, metadata with { Status = MeetingRecordingSessionStatus.Transcribing, Error = "" });
            MeetingRecordingSourceIdentity sourceIdentity;
            (transcript, sourceIdentity) = await TranscribeAsync(store, recording, metadata, api, cancellationToken)
                .ConfigureAwait(false);
            metadata = Save(store, recording, store.BindMetadataToSourceIdentity(metadata, sourceIdentity)
                with { Status = MeetingRecordingSessionStatus.TranscriptReady });
            if (!selection.Minutes && !selection.Summary)
                return metadata;

            // Speakers named in the session's details are named in the text the drafts read.
            var labelled = FormatTranscript(transcript.Segments.Select(segment =>
                metadata.SpeakerNames.TryGetValue(segment.Speaker, out var name) && !string.IsNullOrWhiteSpace(name)
                    ? segment with { Speaker = name.Trim() }
                    : segment));
            var meetingDate = metadata.MeetingDate ?? metadata.StartedUtc.LocalDateTime.Date;
            if (isCall)
            {
                var summary = await minutes.BuildCallSummaryAsync(metadata.Project, meetingDate, metadata.Description,
                    labelled, cancellationToken).ConfigureAwait(false);
                metadata = metadata with { CurrentSummaryDraft = Receipt(summary, labelled) };
            }
            else
            {
                // Minutes that stop (unnamed speakers, say) leave the chosen summary to be drafted,
                // then the session needs attention with their message.
                Exception? minutesStop = null;
                if (selection.Minutes)
                {
                    try
                    {
                        var draft = await minutes.BuildDraftAsync(metadata.Project, metadata.MeetingType,
                            metadata.MeetingNumber ?? MeetingMinutesService.SuggestMeetingNumber(meetingsFolder), meetingDate,
                            metadata.Venue, metadata.Description, labelled, meetingsFolder,
                            metadata.UseHighestAssuranceModel, null, cancellationToken).ConfigureAwait(false);
                        metadata = metadata with { CurrentDraft = Receipt(draft, labelled) };
                    }
                    catch (Exception ex) when (selection.Summary && ex is not OperationCanceledException)
                    {
                        minutesStop = ex;
                    }
                }
                if (selection.Summary)
                {
                    var summary = await minutes.BuildMeetingSummaryAsync(metadata.Project, metadata.MeetingType,
                        metadata.MeetingNumber, meetingDate, metadata.Venue, metadata.Description, labelled,
                        cancellationToken).ConfigureAwait(false);
                    metadata = metadata with { CurrentSummaryDraft = Receipt(summary, labelled) };
                }
                if (minutesStop != null) throw minutesStop;
            }
            return Save(store, recording, metadata with { Status = MeetingRecordingSessionStatus.DraftReady });
        }
        catch (Exception ex)
        {
            Logger.Warn("[Meeting] processing the recording stopped: " + ex.Message);
            var failed = metadata with
            {
                Status = transcript is null
                    ? MeetingRecordingSessionStatus.TranscriptionFailed
                    : MeetingRecordingSessionStatus.NeedsAttention,
                Error = ex.Message,
            };
            try { return Save(store, recording, failed); }
            catch { return failed; }
        }
        finally
        {
            var context = plan.ProcessingContext;
            try { await context.Service.ReleaseAsync(context.Claim, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { Logger.Warn("[Meeting] the processing claim could not be released; it expires by itself: " + ex.Message); }
        }
    }

    /// <summary>
    /// Transcribes the frozen copy of the recording, never the original path, and saves the
    /// transcript under that copy's identity. The session's expected speakers are sent as known
    /// voices when they have a speaker profile.
    /// </summary>
    private static async Task<(MeetingTranscript Transcript, MeetingRecordingSourceIdentity SourceIdentity)> TranscribeAsync(
        MeetingRecordingSessionStore store, DesktopMeetingRecordingResult recording,
        MeetingRecordingSessionMetadata metadata, SyderioApiClient api, CancellationToken cancellationToken)
    {
        using var snapshot = store.CaptureTranscriptSourceSnapshot(recording);
        var speakers = new SpeakerProfileStore().GetKnownSpeakerReferences(metadata.SpeakerNames.Values);
        var speakerReferenceMode = MeetingRecordingSessionStore.BuildSpeakerReferenceMode(speakers);
        var parts = await AudioCompressor.PrepareMeetingUploadsAsync(snapshot.SnapshotPath, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var segments = new List<TranscriptSegment>();
            var rawText = new List<string>();
            for (int index = 0; index < parts.Count; index++)
            {
                var part = parts[index];
                if (!store.TryLoadTranscriptPart(recording, snapshot.SourceIdentity, metadata.Language, index + 1, part,
                        speakerReferenceMode, out var partTranscript))
                {
                    partTranscript = await MeetingTranscriptionService.TranscribeAsync(api, part.Path, part.StartOffset,
                        metadata.Language, speakers, cancellationToken).ConfigureAwait(false);
                    // A part in which nothing was said is not kept, so it is asked again next time.
                    if (partTranscript.Segments.Any(segment => !string.IsNullOrWhiteSpace(segment.Text)))
                        store.SaveTranscriptPart(recording, snapshot.SourceIdentity, metadata.Language, index + 1, part,
                            speakerReferenceMode, partTranscript);
                }
                segments.AddRange(partTranscript!.Segments);
                rawText.Add(partTranscript.RawText);
            }
            var transcript = new MeetingTranscript(segments, FormatTranscript(segments), string.Join("\n", rawText));
            store.SaveTranscript(recording, snapshot.SourceIdentity, metadata.Language, speakerReferenceMode, transcript);
            return (transcript, snapshot.SourceIdentity);
        }
        finally
        {
            AudioCompressor.DeleteTemporaryUploads(parts);
        }
    }

    private static MeetingRecordingSessionMetadata Save(MeetingRecordingSessionStore store,
        DesktopMeetingRecordingResult recording, MeetingRecordingSessionMetadata metadata)
    {
        store.SaveMetadata(recording, metadata);
        return metadata;
    }

    /// <summary>The draft's receipt: its file, the hash of the transcript it was drafted from, and its own length and hash.</summary>
    private static MeetingDraftReceipt Receipt(MeetingMinutesDraft draft, string labelledTranscript)
    {
        var bytes = File.ReadAllBytes(draft.DraftPath);
        return new MeetingDraftReceipt
        {
            DraftPath = draft.DraftPath,
            SuggestedFileName = draft.SuggestedFileName,
            SourceMinutesPath = draft.SourceMinutesPath,
            InputSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(labelledTranscript))),
            DraftFileLength = bytes.LongLength,
            DraftSha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            CreatedUtc = DateTimeOffset.UtcNow,
        };
    }
}

/// <summary>
/// Equal lengths and hashes mark the same recording content; SourcePath stays internal to this
/// assembly.
/// </summary>
public sealed record MeetingRecordingSourceIdentity
{
   internal MeetingRecordingSourceIdentity(
        long fileLength,
        string sha256,
        string sourcePath)
    {
        FileLength = fileLength;
        Sha256 = sha256;
        SourcePath = sourcePath;
    }

    public long FileLength { get; }
    public string Sha256 { get; }
    internal string SourcePath { get; }
}

/// <summary>
/// Holds an open stream on the original recording for its lifetime while work reads the separate
/// copy at SnapshotPath.
/// </summary>
public sealed class MeetingRecordingSourceSnapshot : IDisposable
{
    private FileStream? _sourceLease;
    private bool _disposed;

    internal MeetingRecordingSourceSnapshot(
        FileStream sourceLease,
        string sourcePath,
        string snapshotPath,
        MeetingRecordingSourceIdentity sourceIdentity)
    {
        _sourceLease = sourceLease;
        SourcePath = sourcePath;
        SnapshotPath = snapshotPath;
        SourceIdentity = sourceIdentity;
    }

    public string SourcePath { get; }
    public string SnapshotPath { get; }
    public MeetingRecordingSourceIdentity SourceIdentity { get; }

    /// <summary>
    /// Releasing the lease before deleting lets the original recording be opened by others again;
    /// only the first call does any work, later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        _sourceLease?.Dispose();
        _sourceLease = null;

        // A failure to delete the snapshot is swallowed so disposal never throws; the temporary
        // copy may then remain on disk.
        try
        {
            if (File.Exists(SnapshotPath))
                File.Delete(SnapshotPath);
        }
        catch
        {
        }
    }
}

public sealed record MeetingTranscriptRevision(
    string RevisionId,
    DateTimeOffset SavedUtc,
    string Language,
    string SpeakerReferenceMode,
    MeetingTranscript Transcript);

public sealed record MeetingDraftReceipt
{
    public string DraftPath { get; init; } = "";
    public string SuggestedFileName { get; init; } = "";
    public string? SourceMinutesPath { get; init; }
    public string InputSha256 { get; init; } = "";
    public long DraftFileLength { get; init; }
    public string DraftSha256 { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; }
}
