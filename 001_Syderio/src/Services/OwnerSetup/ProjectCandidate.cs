namespace Syderio.Services.OwnerSetup;

/// <summary>One folder in the scan, in plain words, before anything is saved.</summary>
/// <param name="Issue">Why it cannot be added, or None.</param>
public sealed record ProjectCandidate(
    string Name,
    string FullPath,
    string RelativePath,
    bool Ticked,
    bool CanTick,
    CandidateIssue Issue,
    string? Note = null);
