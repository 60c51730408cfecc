namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// CurrentTarget holds the letter's current target, which may differ from BackingPath.
/// </summary>
public sealed record FloDriveMappingStatus(
    char Letter,
    string BackingPath,
    bool IsMapped,
    bool IsMappedToExpectedPath,
    bool BackingPathExists,
    string CurrentTarget,
    string Status,
    string Message);
