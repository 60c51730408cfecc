/*
 * Sets up a local workspace for processing a shared recording. It either adopts a matching
 * unfinished local session or derives a new folder under the store root from the start time and
 * the shared id. CreateOrRestore validates the shared identity and metadata, confines the
 * workspace to a direct child of the store root, and places a hash-verified copy of the downloaded
 * audio there through EnsureExactLocalAudio. It then loads or creates session metadata, refreshes
 * its share-derived fields, saves it and returns the session. EnsureExactLocalAudio relies on
 * Matches, where a file counts only when its length and SHA-256 equal the shared values.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Prepares and restores the meeting workspace used to process a shared
/// recording. A workspace containing the same recording identity is resumed
/// after a restart; any different recording identity fails closed instead of
/// clobbering the only authoritative copy.
/// </summary>
public static class MeetingSharedProcessingSessionFactory
{
    public static MeetingRecordingSession CreateOrRestore(
        MeetingRecordingSessionStore store,
        SharedMeetingRecording shared,
        string verifiedDownloadedAudioPath,
        MeetingRecordingSession? matchingLocalSession = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(shared);
        // A valid identity needs non-empty ids, a positive byte count and a 64-character hex
        // SHA-256; these same values drive the audio copy check below.
        if (shared.Id == Guid.Empty || shared.ProjectId == Guid.Empty || shared.AudioBytes <= 0 ||
            shared.AudioSha256?.Length != 64 || !shared.AudioSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The shared recording identity is incomplete.");
        }

        var shareMetadata = MeetingSharedWorkflowMetadata.FromJsonElement(shared.Metadata);
        var shareSelection = new MeetingOutputSelection(
            shared.KeepRecording,
            shared.KeepTranscript,
            shared.KeepMinutes,
            shared.KeepSummary);
        // The ids in the metadata must match the share, and the share's four Keep flags must equal
        // the metadata's selection, with at least one flag set.
        if (shareMetadata.SharedSessionId != shared.Id ||
            shareMetadata.ProjectId != shared.ProjectId ||
            !shareSelection.HasAnySelection ||
            shareMetadata.OutputSelection != shareSelection)
        {
            throw new InvalidDataException("The shared meeting details do not match the protected recording.");
        }

        bool adoptingLocal = matchingLocalSession is not null;
        string workspace;
        string sessionId;
        if (adoptingLocal)
        {
            // An adopted session must carry the same shared id and project, so unfinished files
            // from a different meeting are refused.
            if (matchingLocalSession!.Metadata.SharedRecordingId != shared.Id ||
                matchingLocalSession.Metadata.ProjectId != shared.ProjectId)
            {
                throw new InvalidDataException("The local unfinished recording belongs to a different shared meeting.");
            }

            workspace = Path.GetFullPath(matchingLocalSession.SessionDirectory);
            // The session id is the workspace folder's own name, so an adopted folder keeps its
            // existing identity.
            sessionId = Path.GetFileName(Path.TrimEndingDirectorySeparator(workspace));
        }
        else
        {
            // New ids take the form yyyyMMdd_HHmmss, an underscore, then the 32 hex digits of the
            // shared Guid, so a restart rebuilds the same folder name and resumes in it.
            sessionId = shareMetadata.StartedUtc.UtcDateTime.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) +
                        "_" + shared.Id.ToString("N");
            workspace = Path.GetFullPath(Path.Combine(store.RootDirectory, sessionId));
        }
        // Both branches must end in a direct child of the store root; an adopted session stored
        // elsewhere is refused before any folder is created.
        if (!string.Equals(Path.GetDirectoryName(workspace), Path.GetFullPath(store.RootDirectory),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The shared processing workspace is outside Flo's pending-recording folder.");
        }

        // Each folder is created and then passed to EnsureRegularDirectoryPath before any audio is
        // written inside it.
        Directory.CreateDirectory(store.RootDirectory);
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(store.RootDirectory, "pending meeting root");
        Directory.CreateDirectory(workspace);
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(workspace, "shared meeting workspace");

        var localAudio = Path.Combine(workspace, "combined-recording.ogg");
        EnsureExactLocalAudio(
            verifiedDownloadedAudioPath,
            localAudio,
            shared.AudioBytes,
            shared.AudioSha256);

        // Negative durations are clamped to zero; for example, -3 seconds becomes zero.
        var duration = TimeSpan.FromSeconds(Math.Max(0d, shareMetadata.DurationSeconds));
        // A shared recording is one combined audio file, so it has no separate microphone or
        // computer-audio lane.
        var result = new DesktopMeetingRecordingResult(
            SessionDirectory: workspace,
            MicrophoneWavPath: "",
            SystemAudioWavPath: "",
            TranscriptionWavPath: localAudio,
            Duration: duration);

        // Metadata comes first from the adopted session, then from whatever is already saved in
        // the workspace, and only then from a fresh record built from the share.
        var metadata = matchingLocalSession?.Metadata ?? store.LoadMetadata(workspace)
            ?? new MeetingRecordingSessionMetadata
            {
                SessionId = sessionId,
                Source = shareMetadata.Source,
                StartedUtc = shareMetadata.StartedUtc,
                DurationSeconds = shareMetadata.DurationSeconds,
                SharedRecordingId = shared.Id,
                ProjectId = shared.ProjectId,
                Project = shared.ProjectName,
                OutputSelection = shareSelection,
                SharedAudioObjectPath = shared.StoragePath,
                SharedAudioFileLength = shared.AudioBytes,
                SharedAudioSha256 = shared.AudioSha256,
                MeetingDate = shareMetadata.MeetingDate,
                MeetingType = shareMetadata.MeetingType,
                MeetingNumber = shareMetadata.MeetingNumber,
                ResponsiblePerson = shareMetadata.ResponsiblePerson,
                Description = shareMetadata.Description,
                Venue = shareMetadata.Venue,
                Language = shareMetadata.Language,
                UseHighestAssuranceModel = shareMetadata.UseHighestAssuranceModel,
                SpeakerNames = shareMetadata.SpeakerNames,
                Status = MeetingRecordingSessionStatus.Processing,
                Error = "",
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        // Reused metadata is checked again, since a previously saved file may name another share,
        // project or selection.
        if (metadata.SharedRecordingId != shared.Id || metadata.ProjectId != shared.ProjectId ||
            metadata.OutputSelection != shareSelection)
        {
            throw new InvalidDataException("An existing local meeting workspace belongs to different shared details.");
        }

        // Only share-owned fields, the status and the error are refreshed; meeting details already
        // held in reused metadata are kept.
        metadata = metadata with
        {
            Project = shared.ProjectName,
            SharedAudioObjectPath = shared.StoragePath,
            SharedAudioFileLength = shared.AudioBytes,
            SharedAudioSha256 = shared.AudioSha256,
            UseHighestAssuranceModel = shareMetadata.UseHighestAssuranceModel,
            Status = MeetingRecordingSessionStatus.Processing,
            Error = "",
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        // Saved before returning, so the Processing status and the refreshed share fields are on
        // disk when a later restore loads this workspace.
        store.SaveMetadata(result, metadata);
        return new MeetingRecordingSession(workspace, result, metadata, false, "")
        {
            BestAvailableAudioPath = localAudio,
            AudioDirectory = workspace
        };
    }

    /// <summary>
    /// A local copy that already matches is left untouched. Otherwise the download is copied into a
    /// uniquely named staging file, flushed to disk, verified, moved over the local path and
    /// verified again. The staging file is removed whatever the outcome.
    /// </summary>
    private static void EnsureExactLocalAudio(
        string verifiedDownloadedAudioPath,
        string localAudioPath,
        long expectedBytes,
        string expectedSha256)
    {
        var downloaded = Path.GetFullPath(verifiedDownloadedAudioPath);
        var local = Path.GetFullPath(localAudioPath);
        MeetingAudioFileSafety.EnsureRegularFile(downloaded, "downloaded combined meeting recording");
        if (File.Exists(local) && Matches(local, expectedBytes, expectedSha256))
            return;
        if (File.Exists(local))
            MeetingAudioFileSafety.EnsureRegularFile(local, "local combined meeting recording");

        // The staging file sits beside the target, so the move stays within one folder. CreateNew
        // with a fresh Guid refuses to write into a file that already exists.
        var staging = Path.Combine(Path.GetDirectoryName(local)!, $".combined-recording-{Guid.NewGuid():N}.partial");
        try
        {
            using (var source = new FileStream(
                       downloaded,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.Read,
                       128 * 1024,
                       FileOptions.SequentialScan))
            using (var destination = new FileStream(
                       staging,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       128 * 1024,
                       FileOptions.WriteThrough | FileOptions.SequentialScan))
            {
                source.CopyTo(destination);
                destination.Flush(flushToDisk: true);
            }

            if (!Matches(staging, expectedBytes, expectedSha256))
                throw new InvalidDataException("The local processing copy does not match the protected shared recording.");
            // Overwrite replaces an existing local copy that failed the match check above.
            File.Move(staging, local, overwrite: true);
            if (!Matches(local, expectedBytes, expectedSha256))
                throw new InvalidDataException("The committed local processing copy failed its final identity check.");
        }
        finally
        {
            // Runs after a successful move too, when the staging file no longer exists; cleanup
            // errors are swallowed so they cannot replace an exception already thrown by the copy.
            try
            {
                if (File.Exists(staging)) File.Delete(staging);
            }
            catch
            {
                // Best-effort cleanup of a staging file whose committed state is verified above.
            }
        }
    }

    private static bool Matches(string path, long expectedBytes, string expectedSha256)
    {
        // Any exception, including one from EnsureRegularFile or from a missing or unreadable
        // file, yields false, which the caller treats as a copy that must be rebuilt.
        try
        {
            MeetingAudioFileSafety.EnsureRegularFile(path, "combined meeting recording");
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan);
            var observedLength = stream.Length;
            var observedSha256 = Convert.ToHexString(SHA256.HashData(stream));
            // The length is taken before hashing and compared afterwards, so a file that changes
            // size while being read does not match.
            return stream.Length == observedLength && observedLength == expectedBytes &&
                   string.Equals(observedSha256, expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
