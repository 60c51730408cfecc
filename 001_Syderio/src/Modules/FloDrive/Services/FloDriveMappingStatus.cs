namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// ActualTarget holds the letter's current target, which may differ from BackingPath.
/// </summary>
public sealed record FloDriveMappingStatus(
    char Letter,
    string BackingPath,
    bool IsMapped,
    bool IsMappedToExpectedPath,
    bool CanCreate,
    string ActualTarget,
    string Status,
    string Detail);
