using System.IO;
using static Syderio.Services.MeetingTranscriptionService;

namespace Syderio.Modules.AiAssistant.Services;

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
