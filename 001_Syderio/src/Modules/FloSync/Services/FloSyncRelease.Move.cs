namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The outcome of a move: its text, what blocks it, the area being worked and the file counts.
/// </summary>
public sealed record SyderioMoveReport(
    string Text,
    IReadOnlyList<string> Blocking,
    SyderioArea? Working = null,
    int FilesCopied = 0,
    int FilesCaughtUp = 0,
    int Conflicts = 0);
