namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where one folder's move from Resilio stands on this computer: its phase and the join's
/// progress, what the join renamed or set aside, and the ignore lines it imported or released.
/// Kept in the take-over state file between runs.
/// </summary>
public sealed record TakeoverFolderState
{
    public TakeoverPhase Phase { get; init; } = TakeoverPhase.LettingGo;

    /// <summary>When Resilio was first seen to have let go.</summary>
    public DateTime? LetGoUtc { get; init; }

    /// <summary>Calm checks in a row.</summary>
    public int StableChecks { get; init; }

    /// <summary>When the join began, in UTC and as this computer's local time (conflict copies carry local times).</summary>
    public DateTime? JoinStartedUtc { get; init; }
    public DateTime? JoinStartedLocal { get; init; }

    /// <summary>When the folder was switched to sending and receiving.</summary>
    public DateTime? DoneUtc { get; init; }

    /// <summary>The first scan after the switch has settled.</summary>
    public bool ScanSettled { get; init; }

    public long Checked { get; init; }
    public long Total { get; init; }
    public long LocalOnlyFiles { get; init; }
    public JoinActivity Activity { get; init; } = JoinActivity.None;
    public int ScanPercent { get; init; } = -1;
    public string Reason { get; init; } = "";
    public string Problem { get; init; } = "";
    public DateTime? NothingNeededSinceUtc { get; init; }
    public long DeletesWaiting { get; init; }
    public DateTime? DeletesWaitingSinceUtc { get; init; }

    /// <summary>Clashes the join renamed away.</summary>
    public IReadOnlyList<TakeoverClash> Clashes { get; init; } = Array.Empty<TakeoverClash>();

    /// <summary>Copies set aside into the holding place.</summary>
    public IReadOnlyList<TakeoverSetAside> SetAside { get; init; } = Array.Empty<TakeoverSetAside>();

    /// <summary>Conflict copies that were in the folder before the join; never set aside.</summary>
    public IReadOnlyList<string> PreExistingConflicts { get; init; } = Array.Empty<string>();

    /// <summary>The ignore lines imported from Resilio's IgnoreList.</summary>
    public IReadOnlyList<string> ResilioIgnore { get; init; } = Array.Empty<string>();

    /// <summary>Ignore lines released, waiting to be confirmed removed from the folder's ignore file.</summary>
    public IReadOnlyList<string> ReleasedIgnore { get; init; } = Array.Empty<string>();

    /// <summary>Once the folder has been set up in the sync engine it stays set up.</summary>
    public bool MayConfigure => Phase is TakeoverPhase.Starting or TakeoverPhase.Joining or TakeoverPhase.Settling
        or TakeoverPhase.Source or TakeoverPhase.Done;

    /// <summary>A joining folder only receives until it is switched.</summary>
    public bool IsReceiveOnly => Phase is TakeoverPhase.Joining or TakeoverPhase.Settling;

    /// <summary>Nothing is left to do for this folder on this computer.</summary>
    public bool IsFinished => (Phase == TakeoverPhase.Done && ScanSettled) || Phase is TakeoverPhase.Source or TakeoverPhase.NotHere;

    /// <summary>The phase others are shown: a switched folder whose first scan has not settled is still settling.</summary>
    public TakeoverPhase ReportedPhase => Phase == TakeoverPhase.Done && !ScanSettled ? TakeoverPhase.Settling : Phase;
}
