namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How bringing in one's own copy of a folder went: the state and its words, the run's journal,
/// the plan it followed, what each kind of file came to, and what was left behind and why.
/// </summary>
public sealed record MyCopyResult(
    MyCopyState State,
    string Message,
    string JournalId,
    MyCopyPlan? Plan,
    int Same,
    int GotYourName,
    int CopiedUp,
    int Replaced,
    int SetAside,
    int OldFilesMoved,
    IReadOnlyList<string> Pending,
    IReadOnlyList<string> Left,
    IReadOnlyList<string> Problems,
    string? ListFile)
{
    public bool Ok => State == MyCopyState.Done;

    /// <summary>A result with words only, for a run that did not get as far as a plan.</summary>
    public static MyCopyResult Of(MyCopyState state, string message, string journalId = "") =>
        new(state, message, journalId, null, 0, 0, 0, 0, 0, 0,
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), null);
}
