/*
 * Immutable records describing a folder's sync status, one snapshot that pairs that status with
 * source and let-go conditions, and the resulting step of state, action and text.
 */
using System;

namespace Syderio.Modules.FloSync.Services;

public sealed record JoinStatus(
    string State, string Error,
    long GlobalFiles, long LocalFiles,
    long NeedFiles, long NeedDeletes,
    long LocalOnlyFiles = 0,
    string RawState = null,
    DateTime? StateChangedUtc = null)
{
    public bool Idle => State == "idle";

    /// <summary>
    /// Both "scanning" and "scan-waiting" count as scanning.
    /// </summary>
    public bool Scanning => State is "scanning" or "scan-waiting";

    /// <summary>
    /// Scanning always wins; otherwise pending files or deletes, or any state starting with "sync",
    /// mean fetching, e.g. "syncing" with zero needs is true.
    /// </summary>
    public bool Fetching => !Scanning && (NeedFiles > 0 || NeedDeletes > 0
        || State.StartsWith("sync", StringComparison.Ordinal));
}

public sealed record JoinObservation(
    DateTime NowUtc,
    bool LetGoDone, TimeSpan LetGoWait,
    bool IsSource, bool FolderConfigured, bool SourceReady,
    bool SourceConnected, long SourceFiles,
    JoinStatus Status, int PendingClashCopies,
    // -1 when no scan progress is known.
    int ScanPercent = -1);

public sealed record JoinStep(
    TakeoverFolderState State, JoinAction Action, string Text,
    bool ShownAgain = false);
