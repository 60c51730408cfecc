using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Who to ask, what happened and where to look, for one reason the move stopped.</summary>
public sealed record MoveProblem(string Path, MoveProblemKind Kind, string Text);

/// <summary>How a move went, in words, not exception types and codes.</summary>
/// <param name="JournalId">The folder's move journal, or null when there is none to settle.</param>
public sealed record MoveResult(MoveOutcome Outcome, string Message, IReadOnlyList<MoveProblem> Problems,
    string? JournalId = null, IReadOnlyList<string>? Notes = null)
{
    /// <summary>
    /// Only Done counts as success. Refused, Stopped, Cancelled and Failed all mean the move did
    /// not finish.
    /// </summary>
    public bool Ok => Outcome == MoveOutcome.Done;

    /// <summary>
    /// The notes a move collected, or empty when there are none, so every caller may read the
    /// property without a null check.
    /// </summary>
    public IReadOnlyList<string> NotesOrEmpty => Notes ?? Array.Empty<string>();
}

/// <summary>One folder move: where it comes from, where it goes, and what it is called on the server.</summary>
/// <param name="Source">The folder this move removes.</param>
/// <param name="ServerCopy">
/// What the copy's folder is called on the server: left empty, the folder's own name.
/// </param>
/// <param name="EntryId">The folder's entry, carried along with the move.</param>
public sealed record MoveSpec(string Source, string Destination, string Name = "", string? ServerCopy = null, string? EntryId = null);
