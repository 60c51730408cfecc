/*
 * Holds a folder wipe's outcome in positional fields plus init-only extras; Refuse gives a
 * not-done, refused result with no deletions.
 */
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Outcome of wiping a folder.</summary>
public sealed record WipeResult(bool Done, bool Refused, string Message, int FilesDeleted, IReadOnlyList<string> Failures)
{
    /// <summary>A refused wipe that touched nothing.</summary>
    public static WipeResult Refuse(string why) => new(false, true, why, 0, System.Array.Empty<string>());

    /// <summary>
    /// Refuse leaves this and the other init counts at zero.
    /// </summary>
    public int FilesRecycled { get; init; }

    public int FilesKept { get; init; }

    public int PlaceholdersDropped { get; init; }

    public string? KeptFolder { get; init; }

    /// <summary>
    /// Empty array by default, not null.
    /// </summary>
    public IReadOnlyList<string> RecycleRefusals { get; init; } = System.Array.Empty<string>();
}
