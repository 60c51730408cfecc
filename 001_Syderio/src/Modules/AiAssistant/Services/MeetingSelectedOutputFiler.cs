namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// A recorded-work asset the organizer explicitly selected for external use.
/// </summary>
public sealed record MeetingSelectedOutputSource(
    MeetingOutputArtifact Artifact,
    string SourcePath,
    string SuggestedFileName);

/// <summary>
/// One receipt per filed asset, holding the final path, length in bytes and SHA-256 hash of the
/// written file.
/// </summary>
public sealed record MeetingSelectedOutputReceipt(
    MeetingOutputArtifact Artifact,
    string FinalPath,
    long FileLength,
    string Sha256);

/// <summary>
/// Overall outcome of a filing run; Error is nullable, and Receipts may still list assets filed
/// before a failure.
/// </summary>
public sealed record MeetingSelectedOutputFilingResult(
    bool Success,
    IReadOnlyList<MeetingSelectedOutputReceipt> Receipts,
    string? Error);
