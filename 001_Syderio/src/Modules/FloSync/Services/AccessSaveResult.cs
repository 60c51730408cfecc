namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The outcome of changing the access list, the list that was actually
/// saved, and what each changed computer stands to gain or lose.
/// </summary>
public sealed record AccessSaveResult(
    bool Ok,
    string Message,
    AccessRead? Saved,
    IReadOnlyDictionary<string, AccessDiff> Diff);
