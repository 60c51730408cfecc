/*
 * Declares immutable data records for result lines, folder problems and listed entries of a
 * deleted box; being records, instances compare by value across all their properties, flags
 * included.
 */
using System;

namespace Syderio.Modules.FloSync.Services;

public sealed record DeletedBoxResultLine(
    string RequestId,
    string EntryId,
    string Name,
    bool Ok,
    string Message,
    DateTime WhenUtc);

public sealed record DeletedBoxProblem(
    string FolderId,
    string Name,
    string RelativePath,
    string Message,
    DateTime SinceUtc);

public sealed record DeletedBoxListedEntry(
    string Id,
    string FolderId,
    string Name,
    string RelativePath,
    DateTime DeletedUtc,
    string DeletedBy,
    long Bytes,
    long Files,
    DateTime PurgeAfterUtc)
{
    /// <summary>
    /// These three flags sit outside the positional parameters, so they are set only through an
    /// object initializer or a with-expression and otherwise stay false.
    /// </summary>
    public bool PlaceholdersOnly { get; init; }
    public bool Takeover { get; init; }
    public bool Restoring { get; init; }
}
