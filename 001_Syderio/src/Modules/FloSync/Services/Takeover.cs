/*
 * Declares the bin that takes stale copies, the kinds of older sync tools, and the Resilio share
 * removal requests, states and verdicts. It also declares the keep reasons, clash swaps, phases
 * and set-aside kinds of a takeover.
 */
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    public interface IStaleCopyBin
    {
        /// <summary>
        /// PutMany takes a batch of full paths and returns a list of BinPut results, not a single
        /// value.
        /// </summary>
        IReadOnlyList<BinPut> PutMany(IReadOnlyList<string> fullPaths);
    }

    /// <summary>
    /// None is 0, so an unset OldToolKind reads as None.
    /// </summary>
    public enum OldToolKind
    {
        None = 0,
        Resilio = 1,
        OneDrive = 2,
        Dropbox = 3,
        GoogleDrive = 4,
        OtherCloudFiles = 5,
        OtherSyncTool = 6
    }

    public enum ResilioRemoveKind
    {
        Look = 0,
        Remove = 1
    }

    public enum ResilioRemoveState
    {
        Looked = 0,
        Removed = 1,
        Kept = 2,
        Refused = 3,
        Problem = 4
    }

    public enum ResilioShareVerdict
    {
        Empty = 0,
        ResilioOnly = 1,
        HasFiles = 2
    }

    public enum StaleKeepReason
    {
        OnlyHere = 0,
        Differs = 1,
        Placeholder = 2,
        Link = 3,
        InUse = 4,
        Unreadable = 5,
        Changed = 6
    }

    public enum TakeoverClashSwap
    {
        Before = 0,
        Due = 1,
        SourceStays = 2,
        NewerKept = 3
    }

    public enum TakeoverPhase
    {
        LettingGo = 0,
        WaitingForSource = 1,
        Starting = 2,
        Joining = 3,
        Settling = 4,
        Source = 5,
        Done = 6,
        NotHere = 7
    }

    public enum TakeoverSetAsideKind
    {
        Differed = 0,
        OnlyHere = 1,
        SameContent = 2,
        WaitsToReturn = 3,
        Returned = 4,
        SourceDisplaced = 5,
        DeletedHere = 6
    }
}
