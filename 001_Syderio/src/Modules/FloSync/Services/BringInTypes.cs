namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The operator's answer to "move this folder, or leave it where it is". AlreadyOnQ is decided
/// from the path, never asked: a folder already inside the Q: root cannot be moved or linked.
/// </summary>
public enum BringInMode
{
    MoveIntoQ,
    LinkInPlace,
    AlreadyOnQ
}

/// <summary>
/// The folder picked on the PC, already checked. RelativeOnQ is its place under Q:, set only when
/// the folder is already on Q:.
/// </summary>
public sealed record BringInSource(string Path, BringInMode Mode, string SuggestedName, string? RelativeOnQ);

public sealed record BringInRequest(
    string SourcePath,
    string Name,
    BringInMode Mode,
    string ServerCopy = "full",
    IReadOnlyList<string>? Targets = null);

public sealed record BringInResult(
    bool Ok,
    string Message,
    FloSyncFolder? Folder = null,
    MoveResult? Move = null,
    string? JournalId = null)
{
    /// <summary>
    /// Empty when nothing was moved or when the move gave no notes.
    /// </summary>
    public IReadOnlyList<string> Notes => Move?.NotesOrEmpty ?? Array.Empty<string>();
}

/// <summary>
/// MovedButNotAdded marks a bring-in whose files were moved into place but whose folder entry was
/// not added.
/// </summary>
public sealed record PendingBringIn(string Id, string Name, string Source, string Destination,
    string Text, bool MovedButNotAdded);
