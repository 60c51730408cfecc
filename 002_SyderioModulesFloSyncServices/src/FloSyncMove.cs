using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Why a move stopped where it did.</summary>
public enum MoveOutcome
{
    /// <summary>Finished.</summary>
    Done,
    /// <summary>Could not start or finish, nothing is wrong with the folder itself. Retry.</summary>
    Stopped,
    /// <summary>Could not finish because the folder (or something in it) is in use. Retry when the other program lets go.</summary>
    InUse,
    /// <summary>Stopped because something looks wrong where that would take an answer from you.</summary>
    Blocked
}

/// <summary>What blocked the move.</summary>
public enum MoveProblemKind
{
    /// <summary>Its timestamp went down between two changes: either of them could have come last.</summary>
    TimestampWentBackwards,
    /// <summary>It changed and then changed back inside a few seconds.</summary>
    ChangedTwice,
    /// <summary>The same name exists twice on the server with different copies.</summary>
    DuplicateOnServer
}

/// <summary>Who to ask, what happened and where to look, for one reason the move stopped.</summary>
public sealed record MoveProblem(string Path, MoveProblemKind Kind, string Text);

/// <summary>How a move went, in words, not exception types and codes.</summary>
/// <param name="JournalId">The folder's move journal, or null when there is none to settle.</param>
public sealed record MoveResult(MoveOutcome Outcome, string Message, IReadOnlyList<MoveProblem> Problems,
    string? JournalId = null, IReadOnlyList<string>? Notes = null)
{
    /// <summary>
    /// Only Done counts as success. Stopped, InUse and Blocked all mean the move did not finish,
    /// even though the first two are retryable.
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
