using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Owns the crash-safe record of a desktop meeting before it enters Flo's queue.
/// </summary>
/// <remarks>
/// The folder is named after the recording's start in UTC. A missing metadata file
/// remains recoverable because the session scanner can infer the same timestamp.
/// </remarks>
public sealed partial class MeetingRecordingSessionStore
{
    public const string MetadataFileName = "meeting-session.json";
    public const string TranscriptFileName = "meeting-transcript.json";
    public const string TranscriptBackupFileName = "meeting-transcript.previous.json";
    public const string TranscriptPartsFileName = "meeting-transcript-parts.json";
    public const string MicrophoneFileName = "microphone.wav";
    public const string SystemAudioFileName = "system-audio.wav";
    public const string MixedAudioFileName = "transcription-16khz-mono.wav";
    public const string RecoveredMixedFilePrefix = "transcription-recovered-";
    // Deliberately outside the recovery root enumerated for resumable sessions.
    private const string CompletedMirrorFolderName = ".completed-mirror-sessions";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _rootDirectory;
    private readonly string? _recoveryMirrorRoot;
    private readonly bool _allowsExplicitCrossMachineMirror;
    private readonly object _writeGate = new();

    public MeetingRecordingSessionStore(
        string? rootDirectory = null,
        string? recoveryMirrorRoot = null)
    {
        bool usesDefaultRoot = string.IsNullOrWhiteSpace(rootDirectory);
        _rootDirectory = Path.GetFullPath(usesDefaultRoot
            ? DefaultRootDirectory
            : rootDirectory!);
        _recoveryMirrorRoot = !string.IsNullOrWhiteSpace(recoveryMirrorRoot)
            ? Path.GetFullPath(recoveryMirrorRoot)
            : usesDefaultRoot
                ? FindAvailableDefaultRecoveryMirrorRoot()
                : null;
        _allowsExplicitCrossMachineMirror = !string.IsNullOrWhiteSpace(recoveryMirrorRoot);
        MeetingRecordingPathSafety.EnsureExistingAncestorsRegular(_rootDirectory);
        if (!string.IsNullOrWhiteSpace(_recoveryMirrorRoot))
        {
            MeetingRecordingPathSafety.EnsureExistingAncestorsRegular(_recoveryMirrorRoot);
            if (Directory.Exists(_recoveryMirrorRoot))
            {
                MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                    _recoveryMirrorRoot, "meeting recovery mirror");
            }
        }
    }

    /// <summary>
    /// Lives under LocalAppData rather than the shared module setting so personal
    /// meeting captures are never accidentally synchronised through Flo settings.
    /// </summary>
    public static string DefaultRootDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio",
            "meeting-recordings",
            "pending");

    public string RootDirectory => _rootDirectory;

    public string? RecoveryMirrorRoot => _recoveryMirrorRoot;

    /// <summary>
    /// True only when the loaded segments are the trusted recovery mirror copy rather than the
    /// same local folder. This lets the UI require one explicit human acknowledgement before
    /// destructive cleanup can remove that copy.
    /// </summary>
    public bool IsMirrorBackedRecording(DesktopMeetingRecordingResult recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        try
        {
            string localRoot = ResolveSessionDirectory(recording.SessionDirectory);
            string sourceRoot = Path.GetFullPath(recording.AudioSourceDirectory);
            if (PathsEqual(sourceRoot, localRoot)) return false;
            string trustedRoot = ResolveMirrorSessionDirectory(sourceRoot);
            string localName = Path.GetFileName(localRoot);
            return string.Equals(
                Path.GetFileName(Path.TrimEndingDirectorySeparator(trustedRoot)),
                localName,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Persistently marks only a mirror-backed original as safe to prune after every exact WAV
    /// in that recovery folder has been verified against the filed project result. The receipt
    /// stays outside the rescanned recovery mirror, carries a schema and session identity, and
    /// is removed by comparing the same recording that loaded/retranscribed the meeting. Every
    /// exception remains isolated to the caller and leaves the recovery copy untouched.
    /// </summary>
    public bool TryMarkMirrorSessionCompleted(
        DesktopMeetingRecordingResult recording,
        MeetingFilingResult filingResult,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(filingResult);
        error = "";
        try
        {
            if (!filingResult.Success)
                throw new InvalidOperationException("The meeting filing did not complete.");
            string localRoot = ResolveSessionDirectory(recording.SessionDirectory);
            if (!IsMirrorBackedRecording(recording))
                throw new InvalidOperationException(
                    "This is a local pending recording, not a mirror-only recording.");
            string sessionId = Path.GetFileName(localRoot);
            string mirrorRoot = ResolveMirrorSessionDirectory(recording.AudioSourceDirectory);
            if (!string.Equals(
                Path.GetFileName(Path.TrimEndingDirectorySeparator(mirrorRoot)),
                sessionId,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Flo could not tie the filed audio to the approved recovery mirror.");
            IReadOnlyList<MirrorAudioFileIdentity> mirrorAudioFiles =
                BuildMirrorAudioSet(mirrorRoot);
            if (mirrorAudioFiles.Count == 0)
                throw new InvalidDataException("The approved recovery folder contains no WAV originals.");
            foreach (MirrorAudioFileIdentity original in mirrorAudioFiles)
                EnsureFiledAudioCopy(original, filingResult, "mirror original");

            HashSet<string> originals = mirrorAudioFiles.Select(file => file.FullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (ProtectedMeetingRecordingFile filed in filingResult.FinalAudioFiles)
            {
                string source = Path.GetFullPath(filed.SourcePath);
                if (MeetingRecordingPathSafety.IsLexicallyInside(source, mirrorRoot)
                    && !originals.Contains(source))
                    throw new InvalidDataException(
                        "The mirror audio set changed while the meeting was being filed.");
            }
            // A distinct pending copy is part of the same recording. It may be the only audible
            // original after a partial mirror copy, so require its bytes in the same project scan.
            if (Directory.Exists(localRoot))
            {
                foreach (MirrorAudioFileIdentity localAudio in BuildMirrorAudioSet(localRoot))
                    EnsureFiledAudioCopy(localAudio, filingResult, "local recovered audio");
            }

            string receiptDirectory = CreateCompletedMirrorRoot();
            string receiptPath = Path.Combine(receiptDirectory, sessionId + ".json");
            var receipt = new CompletedMirrorSessionReceipt
            {
                SessionId = sessionId,
                AudioFiles = mirrorAudioFiles.Select(file => new CompletedMirrorAudioReceipt
                {
                    RelativePath = file.RelativePath,
                    Length = file.Length,
                    Sha256 = file.Sha256
                }).ToList(),
                CompletedUtc = DateTimeOffset.UtcNow
            };
            WriteJsonAtomically(receiptPath, receipt);
            if (!IsCompletedMirrorSession(sessionId, mirrorRoot))
                throw new IOException("Flo could not verify the completed mirror recording receipt.");
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException
                or UnauthorizedAccessException or NotSupportedException
                or ArgumentException or InvalidOperationException)
        {
            error = "Flo kept the recovery recording because it could not save a safe completion "
                + "receipt: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Revokes a stale completion receipt before a new user action can read or prune the
    /// recovery copy under it. A missing receipt is not an error. Failure leaves both the
    /// receipt and the recovery copy in place and is isolated to the current UI action.
    /// </summary>
    public bool TryClearMirrorSessionCompletion(
        DesktopMeetingRecordingResult recording,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(recording);
        error = "";
        try
        {
            if (!IsMirrorBackedRecording(recording))
                throw new InvalidOperationException(
                    "This is not a mirror-only recovery recording.");
            string sessionId = Path.GetFileName(ResolveSessionDirectory(recording.SessionDirectory));
            string receiptRoot = Path.Combine(_rootDirectory, CompletedMirrorFolderName);
            if (!Directory.Exists(receiptRoot)) return true;
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                receiptRoot, "completed meeting recovery");
            string receiptPath = Path.Combine(receiptRoot, sessionId + ".json");
            if (!File.Exists(receiptPath)) return true;
            MeetingRecordingPathSafety.ResolveExistingFileUnderRoot(receiptRoot, receiptPath);
            File.Delete(receiptPath);
            if (File.Exists(receiptPath))
                throw new IOException("The mirror completion receipt is still present.");
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException
                or UnauthorizedAccessException or NotSupportedException
                or ArgumentException or InvalidOperationException)
        {
            error = "Flo could not revoke the mirror completion receipt: " + exception.Message;
            return false;
        }
    }

    private static void EnsureFiledAudioCopy(
        MirrorAudioFileIdentity original,
        MeetingFilingResult filingResult,
        string sourceDescription)
    {
        ProtectedMeetingRecordingFile filed = filingResult.FinalAudioFiles.FirstOrDefault(
            file => PathsEqual(file.SourcePath, original.FullPath))
            ?? throw new InvalidOperationException(
                $"The filed result does not contain {sourceDescription} '{original.RelativePath}'.");
        if (string.IsNullOrWhiteSpace(filed.Sha256) || filed.Length != original.Length
            || !string.Equals(filed.Sha256, original.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"The filed receipt no longer matches {sourceDescription} '{original.RelativePath}'.");

        // Cheap rejection plus a full byte-for-byte comparison. Version-history copies may
        // share an NTFS file on older Windows generations, so never trust that as data safety.
        MeetingAudioFileSafety.EnsureIndependentRegularFiles(
            original.FullPath, filed.FinalPath, "meeting WAV");
        MirrorAudioFileIdentity exactFiled = BuildRegularAudioFileIdentity(
            filed.FinalPath, Path.GetFileName(filed.FinalPath));
        if (exactFiled.Length != original.Length
            || !string.Equals(exactFiled.Sha256, original.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"The project audio copy no longer exactly matches {sourceDescription} '{original.RelativePath}'.");
    }

    /// <summary>
    /// Removes the local pending recording folder after every item in it has been
    /// verified as a regular file or directory.
    /// </summary>
    public bool TryDeleteLocalSessionDirectory(string sessionDirectory, out string error)
    {
        error = "";
        try
        {
            string fullFolder = ResolveSessionDirectory(sessionDirectory);
            if (!Directory.Exists(fullFolder)) return true;
            ValidateRegularDirectoryTree(fullFolder);
            DeleteRegularDirectoryTree(fullFolder);
            if (Directory.Exists(fullFolder))
                throw new IOException("Windows left the pending recording folder in place.");

            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            NotSupportedException or ArgumentException or
            InvalidOperationException)
        {
            error = "Windows could not safely remove the pending recording folder: "
                    + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Explicitly discards a verified recording everywhere Flo knows about it: the local pending
    /// folder and the connected console recovery copy. This is intentionally all-or-error so a
    /// partially removed copy is never reported as successfully discarded.
    /// </summary>
    public bool TryDiscardEntireSession(DesktopMeetingRecordingResult recording, out string error)
    {
        ArgumentNullException.ThrowIfNull(recording);
        error = "";
        try
        {
            string localRoot = ResolveSessionDirectory(recording.SessionDirectory);
            string sessionId = Path.GetFileName(Path.TrimEndingDirectorySeparator(localRoot));
            List<string> roots = [];
            if (!PathsEqual(recording.AudioSourceDirectory, localRoot))
                roots.Add(ResolveMirrorSessionDirectory(recording.AudioSourceDirectory));
            string? connectedMirror = FindMatchingMirrorSessionDirectory(sessionId);
            // If metadata is absent, still look for the expected name inside the approved mirror.
            connectedMirror ??= FindScopedMirrorSessionDirectoryByName(sessionId);
            if (!string.IsNullOrWhiteSpace(connectedMirror))
                roots.Add(ResolveMirrorSessionDirectory(connectedMirror));
            var distinctRoots = roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string root in distinctRoots)
                if (Directory.Exists(root)) ValidateRegularDirectoryTree(root);
            if (Directory.Exists(localRoot)) ValidateRegularDirectoryTree(localRoot);
            foreach (string root in distinctRoots)
            {
                if (!Directory.Exists(root)) continue;
                DeleteRegularDirectoryTree(root);
                if (Directory.Exists(root))
                    throw new IOException("Windows left the recovery copy in place.");
            }
            if (Directory.Exists(localRoot))
            {
                DeleteRegularDirectoryTree(localRoot);
                if (Directory.Exists(localRoot))
                    throw new IOException("Windows left the local pending recording in place.");
            }
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            NotSupportedException or ArgumentException or InvalidOperationException)
        {
            error = "Flo could not safely discard every copy of this meeting. Any copy that remains is still available under Unfinished recordings. "
                + exception.Message;
            return false;
        }
    }

    public MeetingRecordingSessionMetadata CreateMetadata(
        DesktopMeetingRecordingResult recording,
        string source)
    {
        ArgumentNullException.ThrowIfNull(recording);
        string sessionDirectory = ResolveSessionDirectory(recording.SessionDirectory);
        DateTimeOffset started = InferStartedUtc(sessionDirectory, recording.Duration);
        return new MeetingRecordingSessionMetadata
        {
            SessionId = Path.GetFileName(sessionDirectory),
            Source = source?.Trim() ?? "",
            StartedUtc = started,
            DurationSeconds = recording.Duration.TotalSeconds,
            MeetingDate = started.ToLocalTime().Date,
            Status = MeetingRecordingSessionStatus.ReadyToReview,
            UpdatedUtc = DateTimeOffset.UtcNow
        };
    }

    public void SaveMetadata(string sessionDirectory, MeetingRecordingSessionMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        string fullFolder = CreateSessionDirectory(sessionDirectory);
        var safeMetadata = metadata with
        {
            SessionId = Path.GetFileName(fullFolder),
            UpdatedUtc = DateTimeOffset.UtcNow
        };
        WriteJsonAtomically(Path.Combine(fullFolder, MetadataFileName), safeMetadata);
    }

    public void SaveMetadata(DesktopMeetingRecordingResult recording, MeetingRecordingSessionMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(recording);
        string localFolder = ResolveSessionDirectory(recording.SessionDirectory);
        // Same allow-list as loading an upload: once restored from the mirror, title and
        // expected-speaker edits must not later wander to an arbitrary sibling path.
        ResolveApprovedRecordingSource(localFolder, recording.TranscriptionWavPath);
        SaveMetadata(recording.SessionDirectory, metadata);
    }

    public MeetingRecordingSessionMetadata BindMetadataToSourceIdentity(
        MeetingRecordingSessionMetadata metadata,
        MeetingRecordingSourceIdentity sourceIdentity)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(sourceIdentity);
        return metadata with { AudioIdentity = BuildAudioIdentityToken(sourceIdentity) };
    }

    public MeetingRecordingSessionMetadata? LoadMetadata(string sessionDirectory)
    {
        string metadataPath = Path.Combine(ResolveSessionDirectory(sessionDirectory), MetadataFileName);
        if (!File.Exists(metadataPath)) return null;

        return ReadJson<MeetingRecordingSessionMetadata>(metadataPath)
               ?? throw new InvalidDataException("The saved meeting details are empty.");
    }

    public MeetingRecordingSourceIdentity CreateTranscriptSourceIdentity(
        DesktopMeetingRecordingResult recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        string sessionDirectory = ResolveSessionDirectory(recording.SessionDirectory);
        string sourcePath = ResolveApprovedRecordingSource(sessionDirectory, recording.TranscriptionWavPath);
        return BuildExactSourceIdentity(sourcePath);
    }

    /// <summary>
    /// Freezes the mixed meeting audio before transcription starts. The caller transcribes the
    /// returned exclusive stream, never the original path, so a live Flo re-mix cannot truncate
    /// or rewrite bytes under a full read; the identity matches the immutable copy exactly.
    /// </summary>
    public MeetingRecordingSourceSnapshot CaptureTranscriptSourceSnapshot(
        DesktopMeetingRecordingResult recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        string sessionDirectory = ResolveSessionDirectory(recording.SessionDirectory);
        string sourcePath = ResolveApprovedRecordingSource(sessionDirectory, recording.TranscriptionWavPath);
        string snapshotRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio",
            "meeting-transcription-snapshots");
        MeetingRecordingPathSafety.EnsureExistingAncestorsRegular(snapshotRoot);
        Directory.CreateDirectory(snapshotRoot);
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(snapshotRoot, "meeting transcription snapshot");
        string extension = Path.GetExtension(sourcePath);
        if (!string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The meeting transcription source is not a supported WAV or Ogg recording.");
        string snapshotPath = Path.Combine(
            snapshotRoot,
            Path.GetFileName(sessionDirectory) + "-" + Guid.NewGuid().ToString("N") + extension.ToLowerInvariant());

        FileStream? source = null;
        try
        {
            source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                131072,
                FileOptions.SequentialScan);
            if (source.Length <= 44L)
                throw new InvalidDataException("The transcript audio is missing or empty.");
            long length = source.Length;
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var destination = new FileStream(
                       snapshotPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       131072,
                       FileOptions.SequentialScan | FileOptions.WriteThrough))
            {
                byte[] buffer = new byte[131072];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    destination.Write(buffer, 0, read);
                    hash.AppendData(buffer, 0, read);
                }

                destination.Flush(flushToDisk: true);
                if (destination.Length != length)
                    throw new IOException("The immutable transcription copy is incomplete.");
            }

            var identity = new MeetingRecordingSourceIdentity(length, Convert.ToHexString(hash.GetHashAndReset()), sourcePath);
            MeetingRecordingSourceIdentity copyIdentity = BuildExactSourceIdentity(snapshotPath);
            if (copyIdentity.FileLength != identity.FileLength
                || !string.Equals(copyIdentity.Sha256, identity.Sha256, StringComparison.Ordinal))
                throw new IOException("The immutable transcription copy does not match its source.");
            return new MeetingRecordingSourceSnapshot(source, sourcePath, snapshotPath, identity);
        }
        catch
        {
            source?.Dispose();
            TryDeleteSnapshot(snapshotPath);
            throw;
        }
    }

    public void SaveTranscript(
        string sessionDirectory,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        ValidateSuccessfulTranscript(transcript);
        string fullFolder = ResolveSessionDirectory(sessionDirectory);
        Directory.CreateDirectory(fullFolder);
        string sourcePath = Path.Combine(fullFolder, MixedAudioFileName);
        MeetingRecordingSourceIdentity sourceIdentity = BuildExactSourceIdentity(sourcePath);
        SaveTranscriptRevision(fullFolder, sourcePath, sourceIdentity, ReadSessionLanguage(fullFolder), "none", transcript);
    }

    public void SaveTranscript(
        DesktopMeetingRecordingResult recording,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(transcript);
        string fullFolder = ResolveSessionDirectory(recording.SessionDirectory);
        string sourcePath = ResolveApprovedRecordingSource(fullFolder, recording.TranscriptionWavPath);
        MeetingRecordingSourceIdentity sourceIdentity = BuildExactSourceIdentity(sourcePath);
        SaveTranscriptRevision(fullFolder, sourcePath, sourceIdentity, ReadSessionLanguage(fullFolder), "none", transcript);
    }

    public void SaveTranscript(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        string speakerReferenceMode,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(sourceIdentity);
        ArgumentNullException.ThrowIfNull(transcript);
        string fullFolder = ResolveSessionDirectory(recording.SessionDirectory);
        string sourcePath = ResolveApprovedRecordingSource(fullFolder, recording.TranscriptionWavPath);
        ValidateSuppliedSourceIdentity(sourcePath, sourceIdentity);
        SaveTranscriptRevision(fullFolder, sourcePath, sourceIdentity, language, speakerReferenceMode, transcript);
    }

    public Syderio.Services.MeetingTranscriptionService.MeetingTranscript? LoadTranscript(string sessionDirectory)
    {
        string transcriptPath = Path.Combine(
            ResolveSessionDirectory(sessionDirectory),
            TranscriptFileName);
        if (!File.Exists(transcriptPath)) return null;

        if (TryReadTranscriptRevisionDocument(transcriptPath, out var document))
            return SelectNewestReadableTranscript(document, null, null);

        return FromStoredTranscript(
            ReadJson<StoredMeetingTranscript>(transcriptPath)
            ?? throw new InvalidDataException("The saved meeting transcript is empty."));
    }

    public Syderio.Services.MeetingTranscriptionService.MeetingTranscript? LoadTranscript(
        DesktopMeetingRecordingResult recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        MeetingRecordingSourceIdentity sourceIdentity = CreateTranscriptSourceIdentity(recording);
        return LoadTranscript(recording, sourceIdentity, ReadSessionLanguage(recording.SessionDirectory));
    }

    public Syderio.Services.MeetingTranscriptionService.MeetingTranscript? LoadTranscript(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string? language)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(sourceIdentity);
        string fullFolder = ResolveSessionDirectory(recording.SessionDirectory);
        string sourcePath = ResolveApprovedRecordingSource(fullFolder, recording.TranscriptionWavPath);
        ValidateSuppliedSourceIdentity(sourcePath, sourceIdentity);
        string transcriptPath = Path.Combine(fullFolder, TranscriptFileName);
        if (!File.Exists(transcriptPath)) return null;

        try
        {
            var document = ReadOrUpgradeTranscriptDocument(transcriptPath, sourcePath, sourceIdentity, language);
            return SelectNewestReadableTranscript(document, sourceIdentity, NormaliseCacheLanguage(language));
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or JsonException
                or UnauthorizedAccessException or NotSupportedException)
        {
            // A damaged primary file is never required while its immediate predecessor
            // is present.
            string backupPath = GetTranscriptBackupPath(transcriptPath);
            if (!File.Exists(backupPath)) throw;
            return SelectNewestReadableTranscript(
                ReadOrUpgradeTranscriptDocument(backupPath, sourcePath, sourceIdentity, language, persistUpgrade: false),
                sourceIdentity,
                NormaliseCacheLanguage(language));
        }
    }

    public IReadOnlyList<MeetingTranscriptRevision> LoadTranscriptRevisions(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(sourceIdentity);
        string fullFolder = ResolveSessionDirectory(recording.SessionDirectory);
        string sourcePath = ResolveApprovedRecordingSource(fullFolder, recording.TranscriptionWavPath);
        ValidateSuppliedSourceIdentity(sourcePath, sourceIdentity);
        string transcriptPath = Path.Combine(fullFolder, TranscriptFileName);
        if (!File.Exists(transcriptPath)) return [];

        var normalisedLanguage = NormaliseCacheLanguage(language);
        var document = ReadOrUpgradeTranscriptDocument(
            transcriptPath, sourcePath, sourceIdentity, language);
        var revisions = new List<MeetingTranscriptRevision>();
        foreach (var stored in (document.Revisions ?? [])
                     .Where(candidate => candidate is not null
                                         && candidate.Transcript is not null
                                         && RevisionIdentityMatches(
                                             candidate,
                                             sourceIdentity,
                                             normalisedLanguage))
                     .OrderByDescending(candidate => candidate.SavedUtc))
        {
            try
            {
                revisions.Add(new MeetingTranscriptRevision(
                    stored.RevisionId,
                    stored.SavedUtc,
                    stored.Language,
                    stored.SpeakerReferenceMode,
                    FromStoredTranscript(stored.Transcript!)));
            }
            catch (InvalidDataException)
            {
                // Keep older cached versions browseable even when one stored revision is damaged.
            }
        }
        return revisions;
    }

    /// <summary>
    /// Stable identity for the supplied known-speaker references. Their order does not matter,
    /// so reordering the same references does not invalidate cached transcript parts.
    /// </summary>
    public static string BuildSpeakerReferenceMode(
        IEnumerable<Syderio.Services.MeetingTranscriptionService.KnownSpeakerReference>? references)
    {
        var materialEntries = (references ?? [])
            .Where(reference => !string.IsNullOrWhiteSpace(reference.Name)
                                && !string.IsNullOrWhiteSpace(reference.DataUrl))
            .Select(reference =>
            {
                string normalisedName = reference.Name.Trim().ToUpperInvariant();
                byte[] imageDigest = SHA256.HashData(
                    Encoding.UTF8.GetBytes(reference.DataUrl.Trim()));
                return (Name: normalisedName, Image: Convert.ToHexString(imageDigest));
            })
            .OrderBy(reference => reference.Name, StringComparer.Ordinal)
            .ThenBy(reference => reference.Image, StringComparer.Ordinal)
            .ToList();
        if (materialEntries.Count == 0) return "none";
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (name, image) in materialEntries)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(name));
            hash.AppendData([0]);
            hash.AppendData(Encoding.ASCII.GetBytes(image));
            hash.AppendData([0]);
        }
        return "known-speakers-v1:" + materialEntries.Count + ":"
               + Convert.ToHexString(hash.GetHashAndReset());
    }

    public bool TryLoadTranscriptPart(
        DesktopMeetingRecordingResult recording,
        string language,
        int partNumber,
        AudioCompressor.MeetingUploadPart part,
        string speakerReferenceMode,
        out Syderio.Services.MeetingTranscriptionService.MeetingTranscript? transcript)
    {
        ArgumentNullException.ThrowIfNull(part);
        var sourceIdentity = CreateTranscriptSourceIdentity(recording);
        return TryLoadTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            part.StartOffset, part.Duration, speakerReferenceMode,
            part.PipelineIdentity, out transcript);
    }

    public bool TryLoadTranscriptPart(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        int partNumber,
        AudioCompressor.MeetingUploadPart part,
        string speakerReferenceMode,
        out Syderio.Services.MeetingTranscriptionService.MeetingTranscript? transcript)
    {
        ArgumentNullException.ThrowIfNull(part);
        return TryLoadTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            part.StartOffset, part.Duration, speakerReferenceMode,
            part.PipelineIdentity, out transcript);
    }

    public bool TryLoadTranscriptPart(
        DesktopMeetingRecordingResult recording,
        string language,
        int partNumber,
        TimeSpan startOffset,
        TimeSpan duration,
        string speakerReferenceMode,
        out Syderio.Services.MeetingTranscriptionService.MeetingTranscript? transcript)
    {
        var sourceIdentity = CreateTranscriptSourceIdentity(recording);
        return TryLoadTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            startOffset, duration, speakerReferenceMode, null, out transcript);
    }

    public bool TryLoadTranscriptPart(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        int partNumber,
        TimeSpan startOffset,
        TimeSpan duration,
        string speakerReferenceMode,
        out Syderio.Services.MeetingTranscriptionService.MeetingTranscript? transcript)
        => TryLoadTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            startOffset, duration, speakerReferenceMode, null, out transcript);

    private bool TryLoadTranscriptPart(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        int partNumber,
        TimeSpan startOffset,
        TimeSpan duration,
        string speakerReferenceMode,
        string? uploadPipelineIdentity,
        out Syderio.Services.MeetingTranscriptionService.MeetingTranscript? transcript)
    {
        transcript = null;
        TranscriptPartCacheIdentity identity = CreatePartCacheIdentity(
            recording, sourceIdentity, language, partNumber, startOffset, duration,
            speakerReferenceMode, uploadPipelineIdentity);
        string transcriptPath = Path.Combine(
            ResolveSessionDirectory(recording.SessionDirectory),
            TranscriptPartsFileName);
        if (!File.Exists(transcriptPath)) return false;

        StoredTranscriptPartsDocument? document;
        try
        {
            document = ReadJson<StoredTranscriptPartsDocument>(transcriptPath);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException
                or UnauthorizedAccessException or NotSupportedException)
        {
            // The partial cache is disposable; a damaged file falls back to live processing.
            return false;
        }
        if (document?.Parts is null) return false;

        StoredTranscriptPartCheckpoint? checkpoint = document.Parts
            .Where(part => PartIdentityMatches(part, identity))
            .OrderByDescending(part => part.SavedUtc)
            .FirstOrDefault();
        if (checkpoint?.Transcript is null) return false;

        try
        {
            transcript = FromStoredTranscript(checkpoint.Transcript);
            return true;
        }
        catch (InvalidDataException)
        {
            // Transcript caching is an optimisation; malformed checkpoint data falls back
            // to ordinary live processing instead of confusing callers.
            transcript = null;
            return false;
        }
    }

    public void SaveTranscriptPart(
        DesktopMeetingRecordingResult recording,
        string language,
        int partNumber,
        AudioCompressor.MeetingUploadPart part,
        string speakerReferenceMode,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(part);
        var sourceIdentity = CreateTranscriptSourceIdentity(recording);
        SaveTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            part.StartOffset, part.Duration, speakerReferenceMode,
            part.PipelineIdentity, transcript);
    }

    public void SaveTranscriptPart(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        int partNumber,
        AudioCompressor.MeetingUploadPart part,
        string speakerReferenceMode,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(part);
        SaveTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            part.StartOffset, part.Duration, speakerReferenceMode,
            part.PipelineIdentity, transcript);
    }

    public void SaveTranscriptPart(
        DesktopMeetingRecordingResult recording,
        string language,
        int partNumber,
        TimeSpan startOffset,
        TimeSpan duration,
        string speakerReferenceMode,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        var sourceIdentity = CreateTranscriptSourceIdentity(recording);
        SaveTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            startOffset, duration, speakerReferenceMode, null, transcript);
    }

    public void SaveTranscriptPart(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        int partNumber,
        TimeSpan startOffset,
        TimeSpan duration,
        string speakerReferenceMode,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
        => SaveTranscriptPart(
            recording, sourceIdentity, language, partNumber,
            startOffset, duration, speakerReferenceMode, null, transcript);

    private void SaveTranscriptPart(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        int partNumber,
        TimeSpan startOffset,
        TimeSpan duration,
        string speakerReferenceMode,
        string? uploadPipelineIdentity,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        ValidateSuccessfulTranscript(transcript);
        TranscriptPartCacheIdentity identity = CreatePartCacheIdentity(
            recording, sourceIdentity, language, partNumber, startOffset, duration,
            speakerReferenceMode, uploadPipelineIdentity);

        string transcriptPath = Path.Combine(
            ResolveSessionDirectory(recording.SessionDirectory),
            TranscriptPartsFileName);
        lock (_writeGate)
        {
            StoredTranscriptPartsDocument document;
            try
            {
                document = File.Exists(transcriptPath)
                    ? ReadJson<StoredTranscriptPartsDocument>(transcriptPath)
                      ?? new StoredTranscriptPartsDocument()
                    : new StoredTranscriptPartsDocument();
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or JsonException
                    or UnauthorizedAccessException or NotSupportedException)
            {
                // Never let a damaged cache block transcription. Replace it with
                // a small file containing only work that succeeded from now on.
                document = new StoredTranscriptPartsDocument();
            }

            var parts = (document.Parts ?? [])
                .Where(part => !PartIdentityMatches(part, identity))
                .OrderBy(part => part.SavedUtc)
                .TakeLast(199)
                .ToList();
            parts.Add(new StoredTranscriptPartCheckpoint
            {
                SourceFileLength = identity.SourceFileLength,
                SourceSha256 = identity.SourceSha256,
                Language = identity.Language,
                PartNumber = identity.PartNumber,
                StartOffsetTicks = identity.StartOffsetTicks,
                DurationTicks = identity.DurationTicks,
                SpeakerReferenceMode = identity.SpeakerReferenceMode,
                UploadPipelineIdentity = identity.UploadPipelineIdentity,
                SavedUtc = DateTimeOffset.UtcNow,
                Transcript = ToStoredTranscript(transcript)
            });

            WriteJsonAtomically(
                transcriptPath,
                document with { UpdatedUtc = DateTimeOffset.UtcNow, Parts = parts });
        }
    }

    /// <summary>
    /// Finds sessions the owner has decided to keep locally. Its user-facing name
    /// intentionally avoids implying that Flo must finish transcription.
    /// </summary>
    public IReadOnlyList<MeetingRecordingSession> EnumeratePendingSessions()
    {
        var sessions = new List<MeetingRecordingSession>();
        var loadedSessionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(_rootDirectory))
        {
            IEnumerable<string> directories;
            try
            {
                directories = Directory.EnumerateDirectories(
                    _rootDirectory,
                    "*",
                    SearchOption.TopDirectoryOnly).ToList();
            }
            catch
            {
                directories = [];
            }

            foreach (string directory in directories)
            {
                try
                {
                    string sessionId = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));
                    if (!IsSafeSessionId(sessionId)) continue;
                    if (!TryInspectPendingSession(
                            directory,
                            out MeetingRecordingSession session,
                            out _,
                            null))
                        continue;
                    sessions.Add(session);
                    loadedSessionIds.Add(sessionId);
                }
                catch
                {
                    // One malformed or damaged meeting recording must never prevent Flo
                    // from starting.
                }
            }
        }

        // Also scan the trusted recovery mirror so a meeting whose local folder is missing
        // is still listed, unless it was already filed from that mirror.
        foreach (string trustedMirrorSessionRoot in TrustedMirrorSessionRoots())
        {
            IEnumerable<string> mirroredDirectories;
            try
            {
                mirroredDirectories = Directory.EnumerateDirectories(
                    trustedMirrorSessionRoot,
                    "*",
                    SearchOption.TopDirectoryOnly).ToList();
            }
            catch { continue; }

            foreach (string mirroredDirectory in mirroredDirectories)
            {
                string sessionId = Path.GetFileName(Path.TrimEndingDirectorySeparator(mirroredDirectory));
                if (!IsSafeSessionId(sessionId) || loadedSessionIds.Contains(sessionId)) continue;
                string localDirectory = Path.Combine(_rootDirectory, sessionId);
                try
                {
                    string trustedMirrorSessionDirectory =
                        ResolveMirrorSessionDirectory(mirroredDirectory);
                    if (IsCompletedMirrorSession(sessionId, trustedMirrorSessionDirectory)) continue;
                    if (!TryInspectPendingSession(
                            localDirectory,
                            out MeetingRecordingSession session,
                            out _,
                            trustedMirrorSessionDirectory))
                        continue;
                    sessions.Add(session);
                    loadedSessionIds.Add(sessionId);
                }
                catch
                {
                    // Leave an unreadable mirrored meeting untouched and isolated.
                }
            }
        }
        return sessions.OrderByDescending(session => session.Metadata.StartedUtc).ToList();
    }

    public bool TryRecoverSession(
        string sessionDirectory,
        out MeetingRecordingSession? session,
        out string? issue)
    {
        if (!TryInspectPendingSession(sessionDirectory, out session, out issue, null))
            return false;

        if (session!.CanReview)
            return true;

        issue = session.RecoveryNote;
        session = null;
        return false;
    }

    /// <summary>
    /// Reads one pending session: its audio and its saved details. The audio is read from the
    /// trusted mirror folder when one is given, else from the session folder. A missing or short
    /// transcription copy is rebuilt from the original lanes (unfinished WAVs repaired into a
    /// separate copy) in the session's recovery folder. Details missing locally are imported from
    /// the mirror, else made from the audio for a folder that predates them. A session with
    /// details but no usable audio is still listed, marked as not reviewable. False when the
    /// folder holds neither.
    /// </summary>
    private bool TryInspectPendingSession(
        string sessionDirectory,
        out MeetingRecordingSession session,
        out string? issue,
        string? trustedMirrorSessionDirectory)
    {
        session = null!;
        issue = null;
        string fullFolder = ResolveSessionDirectory(sessionDirectory);
        string audioFolder = trustedMirrorSessionDirectory ?? fullFolder;
        if (!Directory.Exists(audioFolder))
        {
            issue = "The meeting recording folder no longer exists.";
            return false;
        }

        var problems = new List<string>();
        string note = "";
        string microphonePath = Path.Combine(audioFolder, MicrophoneFileName);
        string systemAudioPath = Path.Combine(audioFolder, SystemAudioFileName);
        DesktopMeetingRecordingResult? recording = null;
        if (DesktopMeetingRecorder.TryGetOrderedCaptureSegmentPaths(audioFolder, MicrophoneFileName, out var microphoneSegments, out var laneIssue)
            && DesktopMeetingRecorder.TryGetOrderedCaptureSegmentPaths(audioFolder, SystemAudioFileName, out var systemSegments, out laneIssue))
        {
            TimeSpan microphoneDuration = TimeSpan.Zero, systemDuration = TimeSpan.Zero;
            bool lanesReadable = microphoneSegments.Count > 0 && systemSegments.Count > 0
                && TryReadTotalWavDuration(microphoneSegments, out microphoneDuration, out laneIssue)
                && TryReadTotalWavDuration(systemSegments, out systemDuration, out laneIssue);
            TimeSpan expected = microphoneDuration > systemDuration ? microphoneDuration : systemDuration;
            string mixedPath = Path.Combine(audioFolder, MixedAudioFileName);
            if (lanesReadable && TryReadWavDuration(mixedPath, out TimeSpan mixedDuration, out var mixIssue)
                && DurationCovers(mixedDuration, expected))
            {
                recording = new DesktopMeetingRecordingResult(fullFolder, microphonePath, systemAudioPath, mixedPath,
                    new[] { microphoneDuration, systemDuration, mixedDuration }.Max(), trustedMirrorSessionDirectory);
            }
            else
            {
                if (laneIssue != null) problems.Add(laneIssue);
                // Every lane segment that is readable, or can be repaired, goes into the rebuilt copy.
                string recoveryDirectory = Path.Combine(fullFolder, "recovery");
                List<ReadablePendingAudio> Usable(IReadOnlyList<string> segments)
                {
                    var usable = new List<ReadablePendingAudio>();
                    foreach (string segment in segments)
                    {
                        if (TryReadWavDuration(segment, out TimeSpan duration, out var segmentIssue))
                            usable.Add(new ReadablePendingAudio(segment, duration, 0));
                        else if (TryRecoverUnfinalizedWav(segment, recoveryDirectory, 1, out var repaired, out _) && repaired != null)
                            usable.Add(repaired);
                        else if (segmentIssue != null)
                            problems.Add(segmentIssue);
                    }
                    return usable;
                }
                if (TryBuildRecoveredMixedWav(recoveryDirectory, Usable(microphoneSegments), Usable(systemSegments),
                        out var recovered, out var recoveryNote) && recovered != null)
                {
                    recording = new DesktopMeetingRecordingResult(fullFolder, microphonePath, systemAudioPath, recovered.Path,
                        recovered.Duration, trustedMirrorSessionDirectory);
                    note = recoveryNote ?? "";
                }
            }
        }
        else if (laneIssue != null)
        {
            problems.Add(laneIssue);
        }

        MeetingRecordingSessionMetadata? metadata = Directory.Exists(fullFolder) ? LoadMetadata(fullFolder) : null;
        if (metadata is null && recording is not null && trustedMirrorSessionDirectory is not null
            && !TryImportMirroredMetadata(fullFolder, trustedMirrorSessionDirectory,
                TryBuildRecordingAudioIdentity(recording), out metadata, out var importIssue)
            && importIssue != null)
        {
            problems.Add(importIssue);
        }
        bool isLegacy = metadata is null;
        if (recording is null)
        {
            // Details without audio still list the meeting so it is not silently lost.
            if (metadata is null)
            {
                issue = problems.FirstOrDefault() ?? "The folder holds no meeting recording.";
                return false;
            }
            issue = problems.FirstOrDefault() ?? "No usable recording audio was found.";
            session = new MeetingRecordingSession(fullFolder,
                new DesktopMeetingRecordingResult(fullFolder, microphonePath, systemAudioPath,
                    Path.Combine(audioFolder, MixedAudioFileName), TimeSpan.FromSeconds(metadata.DurationSeconds),
                    trustedMirrorSessionDirectory),
                metadata, false, issue)
            {
                IsComplete = false,
                CanReview = false,
                AudioDirectory = audioFolder,
                IsMirrorBacked = trustedMirrorSessionDirectory is not null,
                AudioProblems = problems,
            };
            return true;
        }

        metadata ??= CreateMetadata(recording, "Recovered recording");
        if (trustedMirrorSessionDirectory is not null
            && ImportMirroredTranscriptIfMissing(fullFolder, trustedMirrorSessionDirectory, recording, metadata.Language) is { } transcriptIssue)
        {
            problems.Add(transcriptIssue);
        }
        session = new MeetingRecordingSession(fullFolder, recording, metadata, isLegacy, note)
        {
            BestAvailableAudioPath = recording.TranscriptionWavPath,
            AudioDirectory = audioFolder,
            IsMirrorBacked = trustedMirrorSessionDirectory is not null,
            AudioProblems = problems,
        };
        return true;
    }

    private bool TryImportMirroredMetadata(
        string localSessionDirectory,
        string? mirrorSessionDirectory,
        string? expectedAudioIdentity,
        out MeetingRecordingSessionMetadata? metadata,
        out string? issue)
    {
        metadata = null;
        issue = null;
        string localFolderName = Path.GetFileName(
            Path.TrimEndingDirectorySeparator(localSessionDirectory));
        if (!IsSafeSessionId(localFolderName)) return false;
        // Validate the JSON's own stable session identity instead of trusting the folder
        // that supplied it.
        mirrorSessionDirectory ??= FindMatchingMirrorSessionDirectory(localFolderName);
        mirrorSessionDirectory ??= FindScopedMirrorSessionDirectoryByName(localFolderName);
        if (string.IsNullOrWhiteSpace(mirrorSessionDirectory)) return false;
        mirrorSessionDirectory = ResolveMirrorSessionDirectory(mirrorSessionDirectory);

        string mirroredMetadataPath = Path.Combine(mirrorSessionDirectory, MetadataFileName);
        if (!File.Exists(mirroredMetadataPath)) return false;

        MeetingRecordingSessionMetadata? mirrored;
        try
        {
            if (string.IsNullOrWhiteSpace(expectedAudioIdentity))
            {
                issue = "The recovery copy of the meeting details could not be tied to readable audio and was ignored.";
                return false;
            }
            MeetingRecordingSourceIdentity mirroredMixed = BuildExactSourceIdentity(
                MeetingRecordingPathSafety.ResolveExistingFileUnderRoot(
                    mirrorSessionDirectory,
                    Path.Combine(mirrorSessionDirectory, MixedAudioFileName)));
            if (!string.Equals(
                    BuildAudioIdentityToken(mirroredMixed),
                    expectedAudioIdentity,
                    StringComparison.OrdinalIgnoreCase))
            {
                issue = "The recovery copy of the meeting details belongs to different audio and was ignored.";
                return false;
            }
            MeetingRecordingPathSafety.ResolveExistingFileUnderRoot(
                mirrorSessionDirectory, mirroredMetadataPath);
            mirrored = ReadJson<MeetingRecordingSessionMetadata>(mirroredMetadataPath);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or JsonException
                or UnauthorizedAccessException or NotSupportedException)
        {
            issue = "The recovery copy of the meeting details could not be read.";
            return false;
        }
        if (mirrored is null
            || !string.Equals(mirrored.SessionId?.Trim(), localFolderName, StringComparison.OrdinalIgnoreCase))
        {
            issue = "The recovery copy of the meeting details did not match this recording and was ignored.";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(mirrored.AudioIdentity)
            && !string.Equals(
                mirrored.AudioIdentity,
                expectedAudioIdentity,
                StringComparison.OrdinalIgnoreCase))
        {
            issue = "The recovery copy of the meeting details belongs to different audio and was ignored.";
            return false;
        }

        metadata = mirrored with
        {
            AudioIdentity = expectedAudioIdentity
        };
        try
        {
            SaveMetadata(localSessionDirectory, metadata);
            metadata = LoadMetadata(localSessionDirectory) ?? metadata;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException
                or NotSupportedException)
        {
            issue = "The meeting details were recovered, but Flo could not yet save the local details copy.";
        }
        return true;
    }

    private string? ImportMirroredTranscriptIfMissing(
        string localSessionDirectory,
        string mirrorSessionDirectory,
        DesktopMeetingRecordingResult recording,
        string? language)
    {
        string localTranscriptPath = Path.Combine(localSessionDirectory, TranscriptFileName);
        MeetingRecordingSourceIdentity? localSourceIdentity = null;

        // A readable local transcript always wins over the shared copy.
        if (File.Exists(localTranscriptPath))
        {
            try
            {
                localSourceIdentity = CreateTranscriptSourceIdentity(recording);
                if (LoadTranscript(recording, localSourceIdentity, language) is not null) return null;
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or JsonException
                    or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                // A damaged local file is still preferable to trusting a differently-sized mirror.
            }
        }

        string sharedTranscriptPath = Path.Combine(mirrorSessionDirectory, TranscriptFileName);
        if (!File.Exists(sharedTranscriptPath)) return null;

        try
        {
            string mirroredAudioPath = Path.Combine(mirrorSessionDirectory, MixedAudioFileName);
            if (!File.Exists(mirroredAudioPath))
                mirroredAudioPath = recording.TranscriptionWavPath;
            MeetingRecordingSourceIdentity sharedIdentity = BuildExactSourceIdentity(mirroredAudioPath);
            localSourceIdentity ??= CreateTranscriptSourceIdentity(recording);
            if (sharedIdentity.FileLength != localSourceIdentity.FileLength
                || !string.Equals(
                    sharedIdentity.Sha256,
                    localSourceIdentity.Sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return "The recovery transcript belongs to different audio and was ignored.";
            }

            Syderio.Services.MeetingTranscriptionService.MeetingTranscript shared;
            if (TryReadTranscriptRevisionDocument(sharedTranscriptPath, out var sharedDocument))
            {
                shared = SelectNewestReadableTranscript(
                    sharedDocument,
                    sharedIdentity,
                    NormaliseCacheLanguage(language));
            }
            else
            {
                var stored = ReadJson<StoredMeetingTranscript>(sharedTranscriptPath)
                             ?? throw new InvalidDataException("The recovery transcript is empty.");
                if (stored.Identity is not null
                    && !LegacyTranscriptIdentityMatches(
                        stored.Identity,
                        mirroredAudioPath,
                        NormaliseCacheLanguage(language)))
                    return "The recovery transcript belongs to different audio or language and was ignored.";
                shared = FromStoredTranscript(stored);
            }
            SaveTranscriptRevision(
                localSessionDirectory,
                recording.TranscriptionWavPath,
                localSourceIdentity,
                language,
                "recovery-mirror",
                shared);
            return null;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or JsonException
                or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return "The recovery copy of the transcript could not be restored, so Flo will leave it untouched.";
        }
    }

    private static string? FindAvailableDefaultRecoveryMirrorRoot()
    {
        // Fixed recovery share; machines without it have no implicit mirror.
        const string preferredRoot = @"Q:\Admin\Meeting Recordings Recovery";
        try
        {
            return Directory.Exists(preferredRoot) ? preferredRoot : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Accept exactly one managed directory level below the pinned recovery root. Concrete direct
    /// session folders are treated as a legacy/test root; otherwise only machine-named folders
    /// beneath it may act as scan authorities. This blocks details/problem files from creating a
    /// grandchild-only trust path without requiring a spoofable machine-path registry.
    /// </summary>
    private IReadOnlyList<string> TrustedMirrorSessionRoots()
    {
        if (string.IsNullOrWhiteSpace(_recoveryMirrorRoot) || !Directory.Exists(_recoveryMirrorRoot))
            return [];
        string pinnedRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(_recoveryMirrorRoot));
        try
        {
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                pinnedRoot, "meeting recovery mirror");
        }
        catch { return []; }
        List<string> children;
        try
        {
            children = Directory.EnumerateDirectories(
                    pinnedRoot, "*", SearchOption.TopDirectoryOnly)
                .ToList();
        }
        catch { return []; }

        if (children.Any(path =>
                IsRegularDirectory(path)
                && IsSafeSessionId(Path.GetFileName(Path.TrimEndingDirectorySeparator(path)))))
            return [pinnedRoot];

        List<string> managedMachineRoots = children.Where(path =>
        {
            try
            {
                return IsRegularDirectory(path)
                       && Directory.EnumerateDirectories(
                           path, "*", SearchOption.TopDirectoryOnly)
                           .Any(session => IsRegularDirectory(session)
                                           && IsSafeSessionId(Path.GetFileName(
                                               Path.TrimEndingDirectorySeparator(session))));
            }
            catch { return false; }
        }).ToList();

        // This same machine's mirror remains the normal zero-configuration implicit path.
        // A different machine is accepted only when the owner deliberately chose this root;
        // otherwise it stays untouched, while that machine's own mirror still works.
        string? currentMachine = managedMachineRoots.FirstOrDefault(path =>
            Path.GetFileName(Path.TrimEndingDirectorySeparator(path))
                .Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
        if (currentMachine is not null) return [currentMachine];
        if (!_allowsExplicitCrossMachineMirror || managedMachineRoots.Count != 1)
            return [];
        return [managedMachineRoots[0]];
    }

    private string? FindMatchingMirrorSessionDirectory(string sessionId)
    {
        if (!IsSafeSessionId(sessionId) || string.IsNullOrWhiteSpace(_recoveryMirrorRoot)
                                       || !Directory.Exists(_recoveryMirrorRoot))
            return null;

        List<string> matches = [..FindScopedMirrorSessionCandidates(sessionId)
            .Where(candidate =>
            {
                string metadataPath = Path.Combine(candidate, MetadataFileName);
                if (!File.Exists(metadataPath)) return true;
                try
                {
                    var metadata = ReadJson<MeetingRecordingSessionMetadata>(metadataPath);
                    return metadata is not null
                           && metadata.SessionId.Equals(sessionId, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            })];

        if (matches.Count == 1) return matches[0];
        if (matches.Count == 0) return null;
        // Ambiguity may still be safely resolved when exactly one candidate lives at the one
        // already-approved depth rather than an unexpected nested companion folder.
        IReadOnlyList<string> trustedRoots = TrustedMirrorSessionRoots();
        List<string> trustedCandidates = matches.Where(candidate =>
            trustedRoots.Any(trusted => string.Equals(
                Path.GetDirectoryName(candidate),
                Path.TrimEndingDirectorySeparator(trusted),
                StringComparison.OrdinalIgnoreCase))).ToList();
        return trustedCandidates.Count == 1 ? trustedCandidates[0] : null;
    }

    private string? FindScopedMirrorSessionDirectoryByName(string sessionId)
    {
        List<string> candidates = FindScopedMirrorSessionCandidates(sessionId);
        return candidates.Count == 1 ? candidates[0] : null;
    }

    private List<string> FindScopedMirrorSessionCandidates(string sessionId)
    {
        var candidates = new List<string>();
        void AddIfPresent(string candidate)
        {
            try
            {
                if (Directory.Exists(candidate)) candidates.Add(ResolveMirrorSessionDirectory(candidate));
            }
            catch
            {
                // Ignore damaged legacy-looking entries while other discovery passes continue.
            }
        }

        if (!IsSafeSessionId(sessionId) || string.IsNullOrWhiteSpace(_recoveryMirrorRoot)
                                                      || !Directory.Exists(_recoveryMirrorRoot))
            return candidates;

        string pinnedRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(_recoveryMirrorRoot));
        AddIfPresent(Path.Combine(pinnedRoot, sessionId));

        // Default ownership is one accepted machine directory beneath the pinned root.
        // This deliberately never recursively trusts an entire shared studio namespace.
        foreach (string machineFolder in TrustedMirrorSessionRoots())
            AddIfPresent(Path.Combine(machineFolder, sessionId));

        // An explicitly chosen root also accepts any first-level machine folder.
        if (_allowsExplicitCrossMachineMirror)
        {
            try
            {
                foreach (string firstLevel in Directory.EnumerateDirectories(
                             pinnedRoot,
                             "*",
                             SearchOption.TopDirectoryOnly))
                    AddIfPresent(Path.Combine(firstLevel, sessionId));
            }
            catch { /* Keep trusted exact candidates even if the shared parent is temporarily unavailable. */ }
        }

        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private string ResolveMirrorSessionDirectory(string sessionDirectory)
    {
        if (string.IsNullOrWhiteSpace(_recoveryMirrorRoot))
            throw new InvalidOperationException("No meeting recovery mirror is available.");

        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_recoveryMirrorRoot));
        string candidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionDirectory));
        if (!MeetingRecordingPathSafety.IsLexicallyInside(candidate, root))
            throw new InvalidOperationException("The recovery folder is outside the approved meeting recovery mirror.");

        string relative = Path.GetRelativePath(root, candidate);
        string[] relativeParts = relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        // Exactly <root>\<session> is the strict compatibility layout. The managed default is
        // <root>\<one accepted machine>\<session>, i.e. two components exactly.
        bool strictDepth = relative.StartsWith("..", StringComparison.Ordinal)
                           || relativeParts.Length is < 1 or > 2;
        if (strictDepth || !IsSafeSessionId(relativeParts[^1]))
            throw new InvalidOperationException("The recovery folder is outside the approved meeting recovery mirror.");
        if (!Directory.Exists(candidate))
            throw new DirectoryNotFoundException("The meeting recovery folder no longer exists.");
        // An ancestor reparse point can make a syntactically obvious child actually live somewhere
        // unapproved. Resolve the real directory before trusting its metadata or WAV files.
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(root, "meeting recovery mirror");
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(candidate, "meeting recovery session");
        return candidate;
    }

    private static bool IsRegularDirectory(string path)
    {
        try
        {
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(path, "meeting recovery");
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSafeSessionId(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || sessionId.Length != 48
            || sessionId[8] != '_' || sessionId[15] != '_')
            return false;
        return DateTime.TryParseExact(
                   sessionId[..15],
                   "yyyyMMdd_HHmmss",
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal,
                   out _)
               && sessionId[16..].All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Converts a scanned folder back into the same recording shape produced by live recording.
    /// The dedicated 16 kHz mix is the canonical transcription source and must cover every
    /// ordered original microphone and computer segment.
    /// </summary>
    public bool TryBuildRecordingResult(
        string sessionDirectory,
        out DesktopMeetingRecordingResult? recording,
        out string? issue)
    {
        recording = null;
        issue = null;

        string fullFolder;
        try
        {
            fullFolder = ResolveSessionDirectory(sessionDirectory);
        }
        catch (Exception exception)
        {
            issue = exception.Message;
            return false;
        }
        string microphonePath = Path.Combine(fullFolder, MicrophoneFileName);
        string systemAudioPath = Path.Combine(fullFolder, SystemAudioFileName);
        string mixedPath = Path.Combine(fullFolder, MixedAudioFileName);

        if (!DesktopMeetingRecorder.TryGetOrderedCaptureSegmentPaths(
                fullFolder,
                MicrophoneFileName,
                out var orderedMicrophonePaths,
                out issue)
            || orderedMicrophonePaths.Count == 0)
        {
            issue ??= $"{MicrophoneFileName} is missing.";
            return false;
        }

        if (!DesktopMeetingRecorder.TryGetOrderedCaptureSegmentPaths(
                fullFolder,
                SystemAudioFileName,
                out var orderedSystemAudioPaths,
                out issue)
            || orderedSystemAudioPaths.Count == 0)
        {
            issue ??= $"{SystemAudioFileName} is missing.";
            return false;
        }

        if (!TryReadTotalWavDuration(orderedMicrophonePaths, out TimeSpan microphoneDuration, out issue)
            || !TryReadTotalWavDuration(orderedSystemAudioPaths, out TimeSpan systemDuration, out issue)
            || !TryReadWavDuration(mixedPath, out TimeSpan mixedDuration, out issue))
        {
            return false;
        }

        TimeSpan expectedDuration = microphoneDuration > systemDuration
            ? microphoneDuration
            : systemDuration;
        if (!DurationCovers(mixedDuration, expectedDuration))
        {
            issue = $"{MixedAudioFileName} is shorter than the ordered original recording segments and must be rebuilt.";
            return false;
        }

        recording = new DesktopMeetingRecordingResult(
            fullFolder,
            microphonePath,
            systemAudioPath,
            mixedPath,
            new[] { microphoneDuration, systemDuration, mixedDuration }.Max());
        return true;
    }

    private string ResolveSessionDirectory(string sessionDirectory)
    {
        if (string.IsNullOrWhiteSpace(sessionDirectory))
            throw new ArgumentException("A recording folder is required.", nameof(sessionDirectory));

        return MeetingRecordingPathSafety.ResolveDirectChildDirectory(
            _rootDirectory, sessionDirectory, IsSafeSessionId, requireExists: false);
    }

    private string CreateSessionDirectory(string sessionDirectory)
    {
        return MeetingRecordingPathSafety.CreateDirectChildDirectory(
            _rootDirectory, sessionDirectory, IsSafeSessionId);
    }

    // A crashed recorder can leave an otherwise valid PCM payload whose WAV header
    // still says zero data bytes. Preserve that original, but let Flo use a verified
    // header-repaired copy.
    private static bool TryRecoverUnfinalizedWav(
        string sourcePath,
        string recoveryDirectory,
        int preference,
        out ReadablePendingAudio? recovered,
        out string? note)
    {
        recovered = null;
        note = null;
        string? temporaryPath = null;
        try
        {
            MeetingAudioFileSafety.EnsureRegularFile(sourcePath, "meeting recovery audio");
            var sourceInfo = new FileInfo(sourcePath);
            sourceInfo.Refresh();
            if (!sourceInfo.Exists || sourceInfo.Length <= 44L) return false;

            using var source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (!TryFindRecoverableWavLayout(
                    source,
                    out long dataSizeFieldOffset,
                    out long recoveredLength,
                    out long recoveredDataLength))
            {
                return false;
            }

            Directory.CreateDirectory(recoveryDirectory);
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(recoveryDirectory, "pending meeting recovery");
            string safeBasis = new(Path.GetFileNameWithoutExtension(sourcePath)
                .Select(character => char.IsLetterOrDigit(character)
                                     || character is '-' or '_'
                    ? character
                    : '_')
                .ToArray());
            string recoveredPath = Path.Combine(
                recoveryDirectory,
                $"recovered-{safeBasis}-{sourceInfo.Length:x}-{sourceInfo.LastWriteTimeUtc.Ticks:x}.wav");
            // The deterministic name can be found again after an earlier attempt. Reuse a
            // valid repaired copy instead of retaining many duplicate multi-hour files.
            if (TryReadWavDuration(recoveredPath, out TimeSpan existingDuration, out _))
            {
                recovered = new ReadablePendingAudio(recoveredPath, existingDuration, preference);
                note = Path.GetFileName(sourcePath) + " had an unfinished WAV header; Flo is using its separate repaired copy.";
                return true;
            }
            temporaryPath = Path.Combine(
                recoveryDirectory,
                $".{Path.GetFileName(recoveredPath)}.{Guid.NewGuid():N}.tmp");

            using (var destination = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.ReadWrite,
                       FileShare.None,
                       81920,
                       FileOptions.WriteThrough))
            {
                source.Position = 0L;
                source.CopyTo(destination);
                destination.SetLength(recoveredLength);

                using var writer = new BinaryWriter(destination, Encoding.ASCII, leaveOpen: true);
                destination.Position = 4L;
                writer.Write(checked((uint)(recoveredLength - 8L)));
                destination.Position = dataSizeFieldOffset;
                writer.Write(checked((uint)recoveredDataLength));
                destination.Flush(flushToDisk: true);
            }

            if (!TryReadWavDuration(temporaryPath, out TimeSpan repairedDuration, out _))
                return false;

            File.Move(temporaryPath, recoveredPath, overwrite: true);
            temporaryPath = null;
            recovered = new ReadablePendingAudio(recoveredPath, repairedDuration, preference);
            note = Path.GetFileName(sourcePath) + " had an unfinished WAV header; Flo made a separate repaired copy and left the original untouched.";
            return true;
        }
        catch
        {
            // An unreadable audio capture must never prevent Flo from opening.
            return false;
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(temporaryPath))
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { /* The filename is randomized and will not conflict later. */ }
            }
        }
    }

    /// <summary>
    /// Finds the data chunk of a WAV whose header was never finalized.
    /// It never guesses a sample format or rewrites a damaged chunk in place.
    /// </summary>
    private static bool TryFindRecoverableWavLayout(
        Stream stream,
        out long dataSizeFieldOffset,
        out long recoveredLength,
        out long recoveredDataLength)
    {
        dataSizeFieldOffset = 0L;
        recoveredLength = 0L;
        recoveredDataLength = 0L;
        if (!stream.CanRead || !stream.CanSeek || stream.Length <= 44L
            || (stream.Length - 8L) > uint.MaxValue)
            return false;

        stream.Position = 0L;
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") return false;
        _ = reader.ReadUInt32();
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") return false;

        ushort blockAlign = 0;
        while (stream.Position + 8L <= stream.Length)
        {
            string chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
            uint chunkSize = reader.ReadUInt32();
            long payloadStart = stream.Position;
            if (chunkId == "fmt ")
            {
                if (chunkSize < 16u || payloadStart + 16L > stream.Length) return false;
                stream.Position = payloadStart + 12L;
                blockAlign = reader.ReadUInt16();
            }
            else if (chunkId == "data")
            {
                if (blockAlign == 0) return false;
                long availableDataBytes = stream.Length - payloadStart;
                long repairedDataBytes = availableDataBytes - (availableDataBytes % blockAlign);
                if (repairedDataBytes <= 0L || repairedDataBytes > uint.MaxValue) return false;

                // The data size field directly precedes the payload; every earlier byte
                // is copied unchanged.
                dataSizeFieldOffset = payloadStart - 4L;
                recoveredDataLength = repairedDataBytes;
                recoveredLength = payloadStart + repairedDataBytes;
                return recoveredLength - 8L <= uint.MaxValue;
            }

            long paddedNext = payloadStart + chunkSize + (chunkSize % 2u);
            if (paddedNext <= payloadStart || paddedNext > stream.Length) return false;
            stream.Position = paddedNext;
        }
        return false;
    }

    private static bool TryBuildRecoveredMixedWav(
        string recoveryDirectory,
        IReadOnlyList<ReadablePendingAudio> microphoneInputs,
        IReadOnlyList<ReadablePendingAudio> systemInputs,
        out ReadablePendingAudio? recovered,
        out string? note)
    {
        recovered = null;
        note = null;
        IReadOnlyList<ReadablePendingAudio> usable = [..microphoneInputs, ..systemInputs];
        if (usable.Count == 0) return false;

        var openedInputs = new List<FileStream>();
        try
        {
            // Preserve each lane independently; the full original order is fingerprinted so
            // a changed input set cannot accidentally reuse an old mixed copy.
            var mixFingerprint = new StringBuilder();
            foreach ((string label, IReadOnlyList<ReadablePendingAudio> inputs) in new[]
                     {
                         ("MICROPHONE", microphoneInputs),
                         ("SYSTEM", systemInputs)
                     })
            {
                mixFingerprint.Append(label).Append('{');
                for (int index = 0; index < inputs.Count; index++)
                {
                    ReadablePendingAudio input = inputs[index];
                    MeetingAudioFileSafety.EnsureRegularFile(input.Path, "recovery audio");
                    var stream = new FileStream(
                        input.Path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        131072,
                        FileOptions.SequentialScan);
                    openedInputs.Add(stream);
                    if (stream.Length <= 44L) return false;
                    string streamHash = Convert.ToHexString(SHA256.HashData(stream));
                    stream.Position = 0L;
                    mixFingerprint
                        .Append(index + 1)
                        .Append('|')
                        .Append(Path.GetFileName(input.Path).ToUpperInvariant())
                        .Append('|')
                        .Append(stream.Length)
                        .Append('|')
                        .Append(streamHash)
                        .Append(';');
                }
                mixFingerprint.Append('}');
            }
            string outputFingerprint = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(mixFingerprint.ToString()))).Substring(0, 16).ToLowerInvariant();
            Directory.CreateDirectory(recoveryDirectory);
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                recoveryDirectory, "pending meeting recovery");
            string outputPath = Path.Combine(
                recoveryDirectory,
                RecoveredMixedFilePrefix + outputFingerprint + ".wav");
            TimeSpan expectedDuration = new[]
            {
                SumDurations(microphoneInputs),
                SumDurations(systemInputs)
            }.Max();
            // A previous Flo session may already have rebuilt this exact input set.
            // Reuse it rather than repeating the mix.
            try
            {
                TimeSpan resumedDuration =
                    DesktopMeetingRecorder.ValidateCombinedMix(outputPath, expectedDuration);
                recovered = new ReadablePendingAudio(outputPath, resumedDuration, 0);
                note = "Flo is using a separate recovered transcription copy made from the available original audio.";
                return true;
            }
            catch
            {
                // No valid earlier copy exists; build a fresh one.
            }
            TimeSpan mixedDuration = DesktopMeetingRecorder.CreateAndCommitCombinedMix(
                microphoneInputs.Select(input => input.Path).ToList(),
                systemInputs.Select(input => input.Path).ToList(),
                outputPath);
            recovered = new ReadablePendingAudio(outputPath, mixedDuration, 0);
            note = usable.Count == 1
                ? "Flo made a separate transcription copy from the one usable original audio stream."
                : microphoneInputs.Count > 1 || systemInputs.Count > 1
                    ? "Flo rebuilt one transcription copy from all usable recording segments in their original order."
                    : "Flo rebuilt a separate transcription copy from the usable microphone and computer audio.";
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            foreach (FileStream input in openedInputs) input.Dispose();
        }
    }

    private static bool TryReadWavDuration(string path, out TimeSpan duration, out string? issue)
    {
        duration = TimeSpan.Zero;
        issue = null;
        if (!File.Exists(path))
        {
            issue = Path.GetFileName(path) + " is missing.";
            return false;
        }
        try
        {
            MeetingAudioFileSafety.EnsureRegularFile(path, "meeting recording");
            var info = new FileInfo(path);
            if (info.Length <= 44L)
                throw new InvalidDataException("The WAV file contains no audio data.");

            using var reader = new NAudio.Wave.WaveFileReader(path);
            duration = reader.TotalTime;
            if (reader.WaveFormat.SampleRate <= 0
                || reader.WaveFormat.Channels <= 0
                || duration <= TimeSpan.Zero)
            {
                throw new InvalidDataException("The WAV file contains no playable audio.");
            }
            return true;
        }
        catch (Exception exception)
        {
            issue = Path.GetFileName(path) + " is unreadable or empty: " + exception.Message;
            return false;
        }
    }

    internal static bool TryReadTotalWavDuration(
        IEnumerable<string> paths,
        out TimeSpan duration,
        out string? streamIssue)
    {
        duration = TimeSpan.Zero;
        streamIssue = null;
        foreach (string path in paths)
        {
            if (!TryReadWavDuration(path, out TimeSpan segmentDuration, out streamIssue))
                return false;
            duration += segmentDuration;
        }
        return true;
    }

    private static TimeSpan SumDurations(
        IEnumerable<ReadablePendingAudio> segments)
    {
        return TimeSpan.FromSeconds(segments.Sum(segment => segment.Duration.TotalSeconds));
    }

    /// <summary>
    /// RIFF padding can shave only the final few PCM blocks. Reject materially short audio
    /// while allowing a sub-second container/block tolerance for multi-hour recordings.
    /// </summary>
    private static bool DurationCovers(TimeSpan candidate, TimeSpan expected)
    {
        double tolerance = Math.Max(0.5, Math.Min(2d, expected.TotalSeconds * 0.01));
        return candidate.TotalSeconds + tolerance >= expected.TotalSeconds;
    }

    private static DateTimeOffset InferStartedUtc(string sessionDirectory, TimeSpan duration)
    {
        string folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(sessionDirectory));
        if (folderName.Length >= 15
            && DateTime.TryParseExact(
                folderName[..15],
                "yyyyMMdd_HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc));
        }

        try
        {
            string mixedPath = Path.Combine(sessionDirectory, MixedAudioFileName);
            DateTime finishedUtc = File.Exists(mixedPath)
                ? File.GetLastWriteTimeUtc(mixedPath)
                : Directory.GetLastWriteTimeUtc(sessionDirectory);
            if (finishedUtc != default)
                return new DateTimeOffset(DateTime.SpecifyKind(finishedUtc, DateTimeKind.Utc)) - duration;
        }
        catch { /* An unusual filesystem failure falls back to the recovery timestamp. */ }

        return DateTimeOffset.UtcNow - duration;
    }

    private TranscriptPartCacheIdentity CreatePartCacheIdentity(
        DesktopMeetingRecordingResult recording,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language,
        int partNumber,
        TimeSpan startOffset,
        TimeSpan duration,
        string speakerReferenceMode,
        string? uploadPipelineIdentity)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(sourceIdentity);
        if (partNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(partNumber), "The meeting section number must be at least 1.");
        if (startOffset < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(startOffset), "The meeting section cannot start before the recording.");
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration), "The meeting section must have a positive duration.");

        string sessionDirectory = ResolveSessionDirectory(recording.SessionDirectory);
        ValidateSuppliedSourceIdentity(
            ResolveApprovedRecordingSource(sessionDirectory, recording.TranscriptionWavPath),
            sourceIdentity);
        return new TranscriptPartCacheIdentity(
            sourceIdentity.FileLength,
            sourceIdentity.Sha256,
            NormaliseCacheLanguage(language),
            partNumber,
            startOffset.Ticks,
            duration.Ticks,
            NormaliseSpeakerReferenceMode(speakerReferenceMode),
            NormaliseUploadPipelineIdentity(uploadPipelineIdentity));
    }

    /// <summary>
    /// Resolves only files inside this session's local folder or one of its accepted
    /// recovery folders. No caller-controlled metadata can widen this to siblings.
    /// </summary>
    private string ResolveApprovedRecordingSource(string localSessionDirectory, string sourcePath)
    {
        string fullPath = Path.GetFullPath(sourcePath);
        if (IsPathInsideDirectory(fullPath, localSessionDirectory))
            return MeetingRecordingPathSafety.ResolveExistingFileUnderRoot(localSessionDirectory, fullPath);

        string sessionId = Path.GetFileName(
            Path.TrimEndingDirectorySeparator(localSessionDirectory));
        // Only recovery folders accepted for this same session id may supply the source.
        foreach (string mirrorSessionDirectory in FindScopedMirrorSessionCandidates(sessionId))
        {
            if (IsPathInsideDirectory(fullPath, mirrorSessionDirectory))
                return MeetingRecordingPathSafety.ResolveExistingFileUnderRoot(mirrorSessionDirectory, fullPath);
        }

        throw new InvalidOperationException("The transcript source is outside this meeting's local and recovery folders.");
    }

    private static bool IsPathInsideDirectory(string path, string directory) =>
        MeetingRecordingPathSafety.IsLexicallyInside(path, directory);

    private static string NormaliseCacheLanguage(string? language)
    {
        string normalised = (language ?? "").Trim().ToLowerInvariant();
        return normalised.Length == 0 ? "auto" : normalised;
    }

    private static string NormaliseSpeakerReferenceMode(string? mode)
    {
        string normalised = (mode ?? "").Trim();
        return normalised.Length == 0 ? "none" : normalised;
    }

    /// <summary>
    /// An absent marker identifies a checkpoint saved without an upload pipeline identity.
    /// </summary>
    private static string NormaliseUploadPipelineIdentity(string? identity)
    {
        string normalised = (identity ?? "").Trim();
        return normalised.Length == 0 ? "legacy" : normalised;
    }

    private static bool PartIdentityMatches(
        StoredTranscriptPartCheckpoint checkpoint,
        TranscriptPartCacheIdentity identity) =>
        checkpoint.SourceFileLength == identity.SourceFileLength
        && string.Equals(checkpoint.SourceSha256, identity.SourceSha256, StringComparison.Ordinal)
        && string.Equals(checkpoint.Language, identity.Language, StringComparison.Ordinal)
        && checkpoint.PartNumber == identity.PartNumber
        && checkpoint.StartOffsetTicks == identity.StartOffsetTicks
        && checkpoint.DurationTicks == identity.DurationTicks
        && string.Equals(checkpoint.SpeakerReferenceMode, identity.SpeakerReferenceMode, StringComparison.Ordinal)
        && string.Equals(checkpoint.UploadPipelineIdentity, identity.UploadPipelineIdentity, StringComparison.Ordinal);

    private static void ValidateSuccessfulTranscript(
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        // Only a transcript with at least one spoken segment is cached.
        if (transcript.Segments is not { Count: > 0 }
            || transcript.Segments.All(segment => string.IsNullOrWhiteSpace(segment.Text)))
        {
            throw new ArgumentException(
                "A successful transcript must contain at least one spoken segment.",
                nameof(transcript));
        }
    }

    private static StoredMeetingTranscript ToStoredTranscript(
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript,
        StoredTranscriptIdentity? legacyIdentity = null)
    {
        return new StoredMeetingTranscript
        {
            SavedUtc = DateTimeOffset.UtcNow,
            Identity = legacyIdentity,
            Segments = transcript.Segments.Select(segment => new StoredTranscriptSegment
            {
                StartSeconds = segment.StartSeconds,
                EndSeconds = segment.EndSeconds,
                Speaker = segment.Speaker ?? "",
                Text = segment.Text ?? ""
            }).ToList(),
            FormattedTranscript = transcript.FormattedTranscript ?? "",
            RawText = transcript.RawText ?? ""
        };
    }

    private void SaveTranscriptRevision(
        string directory,
        string sourcePath,
        MeetingRecordingSourceIdentity sourceIdentity,
        string? language,
        string speakerReferenceMode,
        Syderio.Services.MeetingTranscriptionService.MeetingTranscript transcript)
    {
        ValidateSuccessfulTranscript(transcript);
        ValidateSuppliedSourceIdentity(sourcePath, sourceIdentity);
        Directory.CreateDirectory(directory);
        string transcriptPath = Path.Combine(directory, TranscriptFileName);
        string normalisedLanguage = NormaliseCacheLanguage(language);
        lock (_writeGate)
        {
            StoredTranscriptRevisionDocument document;
            bool displacedBackupRequired = false;
            if (!File.Exists(transcriptPath))
            {
                document = new StoredTranscriptRevisionDocument();
            }
            else
            {
                try
                {
                    // Read the old JSON + referenced WAV fingerprint before replacing the
                    // backup. If the primary is currently damaged, the existing backup
                    // remains untouched rather than becoming the new unreadable primary.
                    document = ReadOrUpgradeTranscriptDocument(
                        transcriptPath,
                        sourcePath,
                        sourceIdentity,
                        normalisedLanguage,
                        persistUpgrade: false);
                }
                catch (Exception exception) when (
                    exception is IOException or InvalidDataException or JsonException
                        or UnauthorizedAccessException or NotSupportedException)
                {
                    PreserveDamagedTranscript(transcriptPath);
                    displacedBackupRequired = true;
                    string backupPath = GetTranscriptBackupPath(transcriptPath);
                    if (File.Exists(backupPath))
                    {
                        try
                        {
                            document = ReadOrUpgradeTranscriptDocument(
                                backupPath,
                                sourcePath,
                                sourceIdentity,
                                normalisedLanguage,
                                persistUpgrade: false);
                        }
                        catch (Exception backupException) when (
                            backupException is IOException or InvalidDataException or JsonException
                                or UnauthorizedAccessException or NotSupportedException)
                        {
                            document = new StoredTranscriptRevisionDocument();
                        }
                    }
                    else
                    {
                        document = new StoredTranscriptRevisionDocument();
                    }
                }
            }
            var revisions = (document.Revisions ?? []).ToList();

            revisions.Add(new StoredTranscriptRevision
            {
                RevisionId = Guid.NewGuid().ToString("N"),
                SavedUtc = DateTimeOffset.UtcNow,
                SourceFileLength = sourceIdentity.FileLength,
                SourceSha256 = sourceIdentity.Sha256,
                Language = normalisedLanguage,
                SpeakerReferenceMode = NormaliseSpeakerReferenceMode(speakerReferenceMode),
                Transcript = ToStoredTranscript(transcript)
            });
            WriteTranscriptDocumentAtomically(
                transcriptPath,
                document with { UpdatedUtc = DateTimeOffset.UtcNow, Revisions = revisions },
                preserveExistingAsBackup: !displacedBackupRequired);
        }
    }

    private string? ReadSessionLanguage(string sessionDirectory)
    {
        try { return LoadMetadata(sessionDirectory)?.Language; }
        catch { return null; }
    }

    private static MeetingRecordingSourceIdentity BuildExactSourceIdentity(string sourcePath)
    {
        string fullPath = Path.GetFullPath(sourcePath);
        var info = new FileInfo(fullPath);
        info.Refresh();
        if (!info.Exists || info.Length <= 44L)
            throw new FileNotFoundException("The transcript audio is missing or empty.", fullPath);

        long length = info.Length;
        string digest;
        using (var stream = new FileStream(
                   fullPath,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.Read))
        {
            digest = Convert.ToHexString(SHA256.HashData(stream));
        }
        info.Refresh();
        if (!info.Exists || info.Length != length)
            throw new IOException("The mixed meeting recording changed while Flo was checking it.");
        return new MeetingRecordingSourceIdentity(length, digest, fullPath);
    }

    private string? TryBuildRecordingAudioIdentity(DesktopMeetingRecordingResult recording)
    {
        try
        {
            string directory = ResolveSessionDirectory(recording.SessionDirectory);
            string sourcePath = ResolveApprovedRecordingSource(directory, recording.TranscriptionWavPath);
            return BuildAudioIdentityToken(BuildExactSourceIdentity(sourcePath));
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException
                or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    private static string BuildAudioIdentityToken(MeetingRecordingSourceIdentity identity)
        => $"{identity.FileLength}:{identity.Sha256}";

    /// <summary>
    /// Validates the exact file-relative WAV topology in a mirrored recording session. Every name
    /// collision that also differs by case is unsafe on case-preserving filesystems and is refused.
    /// Directory names are deliberately not fingerprinted: adding an unrelated companion folder
    /// must not invalidate one authentic original WAV.
    /// </summary>
    private static IReadOnlyList<MirrorAudioFileIdentity> BuildMirrorAudioSet(string mirrorSessionDirectory)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(mirrorSessionDirectory));
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(root, "meeting recovery session");
        var results = new List<MirrorAudioFileIdentity>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(directory, "meeting recovery session");
            foreach (string entry in Directory.EnumerateFileSystemEntries(
                         directory,
                         "*",
                         SearchOption.TopDirectoryOnly))
            {
                string fullEntry = Path.GetFullPath(entry);
                // Each direct child is checked before any directory is pushed for traversal.
                if (!MeetingRecordingPathSafety.IsLexicallyInside(fullEntry, root))
                    throw new IOException("A recovery recording item resolved outside its approved mirror folder.");
                FileAttributes attributes = File.GetAttributes(fullEntry);
                if (Syderio.Modules.FloSync.Services.ReparseLinks.IsRealLink(fullEntry))
                {
                    throw new IOException(
                        "The recovery recording contains the linked or reparse-point item '"
                        + fullEntry + "'.");
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(fullEntry);
                }
                else if (string.Equals(
                             Path.GetExtension(fullEntry),
                             ".wav",
                             StringComparison.OrdinalIgnoreCase))
                {
                    string relative = NormaliseMirrorRelativePath(
                        Path.GetRelativePath(root, fullEntry));
                    results.Add(BuildRegularAudioFileIdentity(fullEntry, relative));
                }
            }
        }

        bool hasCaseCollision = results
            .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1);
        if (hasCaseCollision)
            throw new InvalidDataException(
                "The recovery recording contains WAV files whose relative names differ only by letter case.");
        return results.OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(file => file.RelativePath, StringComparer.Ordinal)
            .ToList();
    }

    private static MirrorAudioFileIdentity BuildRegularAudioFileIdentity(
        string path,
        string relativePath)
    {
        string fullPath = Path.GetFullPath(path);
        MeetingAudioFileSafety.EnsureRegularFile(fullPath, "meeting recovery WAV");
        var info = new FileInfo(fullPath);
        info.Refresh();
        if (!info.Exists) throw new FileNotFoundException("The recovery recording WAV is missing.", fullPath);
        long length = info.Length;
        string digest;
        using (var stream = new FileStream(
                   fullPath,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.Read,
                   131072,
                   FileOptions.SequentialScan))
        {
            digest = Convert.ToHexString(SHA256.HashData(stream));
        }
        info.Refresh();
        if (!info.Exists || info.Length != length)
            throw new IOException(
                $"The recovery recording WAV '{relativePath}' changed while Flo was checking it.");
        return new MirrorAudioFileIdentity(
            NormaliseMirrorRelativePath(relativePath),
            fullPath,
            length,
            digest);
    }

    private static string NormaliseMirrorRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException("A recovery recording WAV has an invalid relative path.");
        string[] parts = relativePath.Replace(Path.AltDirectorySeparatorChar, '/')
            .Replace(Path.DirectorySeparatorChar, '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(part => part is "." or "..")
            || !string.Equals(Path.GetExtension(parts[^1]), ".wav", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A recovery recording WAV has an invalid relative path.");
        return string.Join('/', parts);
    }

    private string CreateCompletedMirrorRoot()
    {
        MeetingRecordingPathSafety.EnsureExistingAncestorsRegular(_rootDirectory);
        Directory.CreateDirectory(_rootDirectory);
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(_rootDirectory, "pending meeting root");
        string root = Path.Combine(_rootDirectory, CompletedMirrorFolderName);
        Directory.CreateDirectory(root);
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(root, "completed meeting recovery");
        return root;
    }

    private static void DeleteRegularDirectoryTree(string directory)
    {
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(directory, "pending meeting");
        foreach (string entry in Directory.EnumerateFileSystemEntries(
                     directory,
                     "*",
                     SearchOption.TopDirectoryOnly).ToList())
        {
            if (!MeetingRecordingPathSafety.IsLexicallyInside(entry, directory))
                throw new IOException("A pending recording item resolved outside its meeting folder.");
            FileAttributes attributes = File.GetAttributes(entry);
            if (Syderio.Modules.FloSync.Services.ReparseLinks.IsRealLink(entry))
                throw new IOException(
                    $"The pending recording contains the linked or reparse-point item '{entry}'.");
            if ((attributes & FileAttributes.Directory) != 0)
            {
                DeleteRegularDirectoryTree(entry);
                continue;
            }
            MeetingAudioFileSafety.EnsureRegularFile(entry, "pending meeting");
            File.Delete(entry);
        }
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(directory, "pending meeting");
        // Deliberately non-recursive: all children were verified above.
        Directory.Delete(directory, false);
    }

    private static void ValidateRegularDirectoryTree(string directory)
    {
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(directory, "pending meeting");
        foreach (string entry in Directory.EnumerateFileSystemEntries(
                     directory,
                     "*",
                     SearchOption.TopDirectoryOnly))
        {
            if (!MeetingRecordingPathSafety.IsLexicallyInside(entry, directory))
                throw new IOException("A pending recording item resolved outside its meeting folder.");
            FileAttributes attributes = File.GetAttributes(entry);
            if (Syderio.Modules.FloSync.Services.ReparseLinks.IsRealLink(entry))
                throw new IOException(
                    $"The pending recording contains the linked or reparse-point item '{entry}'.");
            if ((attributes & FileAttributes.Directory) != 0)
                ValidateRegularDirectoryTree(entry);
            else
                MeetingAudioFileSafety.EnsureRegularFile(entry, "pending meeting");
        }
    }

    private static bool PathsEqual(string first, string second)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(first),
                Path.GetFullPath(second),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private bool IsCompletedMirrorSession(string sessionId, string mirrorSessionDirectory)
    {
        if (!IsSafeSessionId(sessionId)) return false;
        string completedRoot = Path.Combine(_rootDirectory, CompletedMirrorFolderName);
        string receiptPath = Path.Combine(completedRoot, sessionId + ".json");
        try
        {
            if (!Directory.Exists(completedRoot) || !File.Exists(receiptPath)) return false;
            MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                completedRoot, "completed meeting recovery");
            MeetingRecordingPathSafety.ResolveExistingFileUnderRoot(completedRoot, receiptPath);
            var receipt = ReadJson<CompletedMirrorSessionReceipt>(receiptPath);
            if (receipt is null || receipt.SchemaVersion < 2
                || !string.Equals(receipt.SessionId, sessionId, StringComparison.OrdinalIgnoreCase)
                || receipt.AudioFiles is not { Count: > 0 })
                return false;
            var expected = new Dictionary<string, CompletedMirrorAudioReceipt>(StringComparer.OrdinalIgnoreCase);
            foreach (CompletedMirrorAudioReceipt expectedFile in receipt.AudioFiles)
            {
                string relative = NormaliseMirrorRelativePath(expectedFile.RelativePath);
                if (!string.Equals(relative, expectedFile.RelativePath, StringComparison.Ordinal)
                    || expectedFile.Length < 0 || !IsSha256Hex(expectedFile.Sha256)
                    || !expected.TryAdd(relative, expectedFile)) return false;
            }
            IReadOnlyList<MirrorAudioFileIdentity> actual =
                BuildMirrorAudioSet(mirrorSessionDirectory);
            if (actual.Count != expected.Count) return false;
            return actual.All(file => expected.TryGetValue(file.RelativePath, out var receiptFile)
                && receiptFile.Length == file.Length
                && string.Equals(receiptFile.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    private static bool IsSha256Hex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 64) return false;
        try { return Convert.FromHexString(value).Length == 32; }
        catch (FormatException) { return false; }
    }

    private static void TryDeleteSnapshot(string snapshotPath)
    {
        try
        {
            if (File.Exists(snapshotPath)) File.Delete(snapshotPath);
        }
        catch { }
    }

    private static void ValidateSuppliedSourceIdentity(
        string sourcePath,
        MeetingRecordingSourceIdentity sourceIdentity)
    {
        ArgumentNullException.ThrowIfNull(sourceIdentity);
        string fullPath = Path.GetFullPath(sourcePath);
        MeetingRecordingSourceIdentity current = BuildExactSourceIdentity(fullPath);
        if (!string.Equals(fullPath, sourceIdentity.SourcePath, StringComparison.OrdinalIgnoreCase)
            || current.FileLength != sourceIdentity.FileLength
            || sourceIdentity.Sha256.Length != 64
            || !sourceIdentity.Sha256.All(Uri.IsHexDigit)
            || !string.Equals(current.Sha256, sourceIdentity.Sha256, StringComparison.Ordinal))
            throw new InvalidDataException("The mixed meeting recording no longer matches the checked source.");
    }

    private StoredTranscriptRevisionDocument ReadOrUpgradeTranscriptDocument(
        string path,
        string sourcePath,
        MeetingRecordingSourceIdentity sourceIdentity,
        string? language,
        bool persistUpgrade = true)
    {
        if (TryReadTranscriptRevisionDocument(path, out var document))
            return document;

        var stored = ReadJson<StoredMeetingTranscript>(path)
                     ?? throw new InvalidDataException("The saved meeting transcript is empty.");
        FromStoredTranscript(stored);
        string normalisedLanguage = NormaliseCacheLanguage(language);
        if (stored.Identity is not null
            && !LegacyTranscriptIdentityMatches(
                stored.Identity, sourcePath, NormaliseCacheLanguage(stored.Identity.Language)))
            throw new InvalidDataException("The saved transcript belongs to different audio.");

        var upgraded = new StoredTranscriptRevisionDocument
        {
            UpdatedUtc = DateTimeOffset.UtcNow,
            Revisions =
            [
                new StoredTranscriptRevision
                {
                    RevisionId = Guid.NewGuid().ToString("N"),
                    SavedUtc = stored.SavedUtc == default ? DateTimeOffset.UtcNow : stored.SavedUtc,
                    SourceFileLength = sourceIdentity.FileLength,
                    SourceSha256 = sourceIdentity.Sha256,
                    Language = stored.Identity is null ? normalisedLanguage : NormaliseCacheLanguage(stored.Identity.Language),
                    SpeakerReferenceMode = "legacy-same-session",
                    Transcript = stored with { Identity = null }
                }
            ]
        };
        if (persistUpgrade)
            WriteTranscriptDocumentAtomically(path, upgraded);
        return upgraded;
    }

    private static bool TryReadTranscriptRevisionDocument(
        string path,
        out StoredTranscriptRevisionDocument document)
    {
        document = null!;
        MeetingAudioFileSafety.EnsureRegularFile(path, "meeting transcript");
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var probe = JsonDocument.Parse(stream))
        {
            if (!probe.RootElement.TryGetProperty("Revisions", out _))
                return false;
            stream.Position = 0;
            document = JsonSerializer.Deserialize<StoredTranscriptRevisionDocument>(stream, JsonOptions)
                ?? throw new InvalidDataException("The saved meeting transcript revisions are empty.");
            return true;
        }
    }

    private static Syderio.Services.MeetingTranscriptionService.MeetingTranscript SelectNewestReadableTranscript(
        StoredTranscriptRevisionDocument document,
        MeetingRecordingSourceIdentity? sourceIdentity,
        string? language)
    {
        bool foundCompatibleRevision = false;
        foreach (var stored in (document.Revisions ?? [])
                     .Where(candidate => candidate is not null)
                     .OrderByDescending(candidate => candidate.SavedUtc))
        {
            if (sourceIdentity is not null
                && !RevisionIdentityMatches(stored, sourceIdentity, NormaliseCacheLanguage(language)))
                continue;

            foundCompatibleRevision = true;
            if (stored.Transcript is null) continue;
            try
            {
                return FromStoredTranscript(stored.Transcript);
            }
            catch (InvalidDataException)
            {
                // Try an older revision instead of discarding the complete history.
            }
        }

        if (sourceIdentity is not null && !foundCompatibleRevision)
            throw new InvalidDataException(
                "The saved transcript belongs to different audio or a different spoken language.");
        throw new InvalidDataException("No readable saved transcript revision remains.");
    }

    private static bool RevisionIdentityMatches(
        StoredTranscriptRevision revision,
        MeetingRecordingSourceIdentity sourceIdentity,
        string language)
    {
        return revision.SourceFileLength == sourceIdentity.FileLength
               && string.Equals(
                   revision.SourceSha256,
                   sourceIdentity.Sha256,
                   StringComparison.OrdinalIgnoreCase)
               && string.Equals(NormaliseCacheLanguage(revision.Language), language, StringComparison.Ordinal);
    }

    private static bool LegacyTranscriptIdentityMatches(
        StoredTranscriptIdentity stored,
        string sourcePath,
        string language)
    {
        string fullSourcePath = Path.GetFullPath(sourcePath);
        var info = new FileInfo(fullSourcePath);
        info.Refresh();
        if (!info.Exists || stored.SourceFileLength != info.Length
            || !string.Equals(NormaliseCacheLanguage(stored.Language), language, StringComparison.Ordinal))
        {
            return false;
        }
        // Empty means the first pre-fingerprint format, which only recorded the size.
        if (!string.IsNullOrWhiteSpace(stored.SourceFingerprint)
            && !string.Equals(
                stored.SourceFingerprint,
                BuildLegacyFastFileFingerprint(fullSourcePath, info.Length),
                StringComparison.Ordinal))
        {
            return false;
        }
        return true;
    }

    private static string BuildLegacyFastFileFingerprint(string path, long length)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(length));
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        byte[] buffer = new byte[64 * 1024];
        int read = stream.Read(buffer, 0, buffer.Length);
        if (read > 0) hash.AppendData(buffer, 0, read);
        if (length > buffer.Length)
        {
            stream.Position = Math.Max(0, length - buffer.Length);
            read = stream.Read(buffer, 0, buffer.Length);
            if (read > 0) hash.AppendData(buffer, 0, read);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static Syderio.Services.MeetingTranscriptionService.MeetingTranscript FromStoredTranscript(
        StoredMeetingTranscript document)
    {
        var segments = (document.Segments ?? [])
            .Where(segment => !string.IsNullOrWhiteSpace(segment.Text))
            .Select(segment => new Syderio.Services.MeetingTranscriptionService.TranscriptSegment(
                segment.StartSeconds,
                segment.EndSeconds,
                segment.Speaker ?? "",
                segment.Text ?? ""))
            .ToList();
        if (segments.Count == 0)
            throw new InvalidDataException("The saved meeting transcript contains no spoken segments.");

        string formatted = string.IsNullOrWhiteSpace(document.FormattedTranscript)
            ? Syderio.Services.MeetingTranscriptionService.FormatTranscript(segments)
            : document.FormattedTranscript;
        return new Syderio.Services.MeetingTranscriptionService.MeetingTranscript(
            segments,
            formatted,
            document.RawText ?? "");
    }

    private void WriteTranscriptDocumentAtomically(
        string destinationPath,
        StoredTranscriptRevisionDocument document,
        bool preserveExistingAsBackup = true)
    {
        string backupPath = GetTranscriptBackupPath(destinationPath);
        if (preserveExistingAsBackup && File.Exists(destinationPath))
        {
            MeetingAudioFileSafety.EnsureRegularFile(
                destinationPath, "meeting transcript");
            if (File.Exists(backupPath))
                MeetingAudioFileSafety.EnsureRegularFile(
                    backupPath, "meeting transcript backup");
            string backupTempPath = backupPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Copy the valid predecessor before overwriting the primary. A single later
                // crash therefore still leaves the previous identity-checked revision.
                File.Copy(destinationPath, backupTempPath, overwrite: false);
                File.Move(backupTempPath, backupPath, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(backupTempPath)) File.Delete(backupTempPath); }
                catch { /* A later successful save replaces the predecessor. */ }
            }
        }
        WriteJsonAtomically(destinationPath, document);
    }

    private static string GetTranscriptBackupPath(string transcriptPath) =>
        Path.Combine(
            Path.GetDirectoryName(transcriptPath)
            ?? throw new InvalidOperationException("The meeting transcript folder is invalid."),
            TranscriptBackupFileName);

    private static void PreserveDamagedTranscript(string path)
    {
        if (!File.Exists(path)) return;
        MeetingAudioFileSafety.EnsureRegularFile(
            path, "damaged meeting transcript");
        string directory = Path.GetDirectoryName(path)
                           ?? throw new InvalidOperationException("The meeting transcript folder is invalid.");
        string safeCopy = Path.Combine(
            directory,
            "meeting-transcript.damaged-" + DateTimeOffset.UtcNow
                .ToString("yyyyMMddTHHmmssfffffffZ", System.Globalization.CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N") + ".json");
        File.Copy(path, safeCopy, overwrite: false);
    }

    private void WriteJsonAtomically<T>(string destinationPath, T value)
    {
        string directory = Path.GetDirectoryName(destinationPath)
                           ?? throw new InvalidOperationException("The meeting recording folder is invalid.");
        // Linked folders or files must not divert a state write into another object.
        MeetingAudioFileSafety.EnsureRegularDirectoryPath(
            directory, "meeting recovery state");
        if (File.Exists(destinationPath))
            MeetingAudioFileSafety.EnsureRegularFile(
                destinationPath, "meeting recovery state");
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);

        lock (_writeGate)
        {
            try
            {
                MeetingAudioFileSafety.EnsureRegularDirectoryPath(
                    directory, "meeting recovery state");
                if (File.Exists(destinationPath))
                    MeetingAudioFileSafety.EnsureRegularFile(
                        destinationPath, "meeting recovery state");
                using (var stream = new FileStream(
                           temporaryPath,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None,
                           4096,
                           FileOptions.WriteThrough))
                {
                    stream.Write(payload);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporaryPath, destinationPath, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { /* A stale temp file is harmless. */ }
            }
        }
    }

    private static T? ReadJson<T>(string path)
    {
        try
        {
            MeetingAudioFileSafety.EnsureRegularFile(path, "meeting recovery state");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return JsonSerializer.Deserialize<T>(stream, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"The saved file {Path.GetFileName(path)} is not valid JSON.", exception);
        }
    }

    private sealed record PendingAudioStream(
        string Path,
        string DisplayName,
        int Preference);

    private sealed record ReadablePendingAudio(
        string Path,
        TimeSpan Duration,
        int Preference);

    private sealed record StoredMeetingTranscript
    {
        public int SchemaVersion { get; init; } = 2;

        public DateTimeOffset SavedUtc { get; init; }

        // Retained only for deserializing transcripts saved before revisions existed.
        // New saves put identity on the owning revision, so a detached transcript object
        // is always written with this field cleared.
        public StoredTranscriptIdentity? Identity { get; init; }

        public List<StoredTranscriptSegment> Segments { get; init; } = [];

        public string FormattedTranscript { get; init; } = "";

        public string RawText { get; init; } = "";
    }

    /// <summary>
    /// Receipt proving that every WAV in a recovery mirror session was filed exactly.
    /// </summary>
    private sealed record CompletedMirrorSessionReceipt
    {
        public int SchemaVersion { get; init; } = 2;

        public string SessionId { get; init; } = "";

        public List<CompletedMirrorAudioReceipt> AudioFiles { get; init; } = [];

        public DateTimeOffset CompletedUtc { get; init; }
    }

    private sealed record CompletedMirrorAudioReceipt
    {
        public string RelativePath { get; init; } = "";

        public long Length { get; init; }

        public string Sha256 { get; init; } = "";
    }

    /// <summary>
    /// Length and SHA-256 of one WAV in a recovery mirror session, keyed by its relative path.
    /// </summary>
    private sealed record MirrorAudioFileIdentity(
        string RelativePath,
        string FullPath,
        long Length,
        string Sha256);

    /// <summary>
    /// Durable transcript history. Keeping the source fingerprint per revision makes old
    /// results safely reusable while newer saves can be selected.
    /// </summary>
    private sealed record StoredTranscriptRevisionDocument
    {
        public int SchemaVersion { get; init; } = 3;

        public DateTimeOffset UpdatedUtc { get; init; }

        public List<StoredTranscriptRevision> Revisions { get; init; } = [];
    }

    private sealed record StoredTranscriptRevision
    {
        public string RevisionId { get; init; } = "";

        public DateTimeOffset SavedUtc { get; init; }

        public long SourceFileLength { get; init; }

        public string SourceSha256 { get; init; } = "";

        public string Language { get; init; } = "auto";

        public string SpeakerReferenceMode { get; init; } = "none";

        public StoredMeetingTranscript? Transcript { get; init; } = new();
    }

    /// <summary>Legacy block detached from StoredMeetingTranscript; retained for upgrade reads.</summary>
    private sealed record StoredTranscriptIdentity
    {
        public long SourceFileLength { get; init; }

        public long SourceLastWriteUtcTicks { get; init; }

        /// <summary>
        /// Length plus the first/last byte ranges. This is deliberately fast for a multi-hour
        /// WAV while still catching the common truncated/rebuilt/replaced audio case.
        /// </summary>
        public string SourceFingerprint { get; init; } = "";

        /// <summary>"auto" or the explicit UI language passed to the transcriber.</summary>
        public string Language { get; init; } = "auto";
    }

    private sealed record StoredTranscriptSegment
    {
        public double StartSeconds { get; init; }

        public double EndSeconds { get; init; }

        public string Speaker { get; init; } = "";

        public string Text { get; init; } = "";
    }

    /// <summary>
    /// Caches successfully transcribed parts so an interrupted run does not repeat them.
    /// </summary>
    private sealed record StoredTranscriptPartsDocument
    {
        public int SchemaVersion { get; init; } = 2;

        public DateTimeOffset UpdatedUtc { get; init; }

        public List<StoredTranscriptPartCheckpoint> Parts { get; init; } = [];
    }

    private sealed record StoredTranscriptPartCheckpoint
    {
        public long SourceFileLength { get; init; }

        public string SourceSha256 { get; init; } = "";

        public long SourceLastWriteUtcTicks { get; init; }

        public string Language { get; init; } = "auto";

        public int PartNumber { get; init; }

        public long StartOffsetTicks { get; init; }

        public long DurationTicks { get; init; }

        public string SpeakerReferenceMode { get; init; } = "none";

        public string UploadPipelineIdentity { get; init; } = "";

        public DateTimeOffset SavedUtc { get; init; }

        public StoredMeetingTranscript? Transcript { get; init; } = new();
    }

    private readonly record struct TranscriptPartCacheIdentity(
        long SourceFileLength,
        string SourceSha256,
        string Language,
        int PartNumber,
        long StartOffsetTicks,
        long DurationTicks,
        string SpeakerReferenceMode,
        string UploadPipelineIdentity);
}
