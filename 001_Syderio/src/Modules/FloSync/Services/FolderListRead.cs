using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The result of one authoritative read of <c>folders.json</c> — the folder
/// list plus a <see cref="FolderListStatus"/> saying WHY it may be empty. Typed so callers
/// can tell "never configured" from "file corrupt" from "transiently locked" and back off
/// instead of destroying.
/// </summary>
public sealed record FolderListRead(
    IReadOnlyList<FloSyncFolder> Folders,
    FolderListStatus Status,
    IReadOnlyList<string> Dropped)
{
    /// <summary>Entries the reader removed as <b>unambiguous duplicates</b> of a
    /// kept folder — these can't be merged, just deduplicated.</summary>
    public IReadOnlyList<FloSyncFolder> Removed { get; init; } = System.Array.Empty<FloSyncFolder>();

    /// <summary>Additional JSON data carried along with the read.</summary>
    public JsonExtras Extra { get; init; }
}
