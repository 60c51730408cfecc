/*
 * Declares the drive calls for the MyCopy work, plus the kinds, modes, states and steps it
 * reports. The calls list server entries, read a server file, adopt a verified local file by
 * relative path, make a path held and test for placeholders.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    public interface IMyCopyDrive
    {
        Task<IReadOnlyList<MyCopyServerEntry>> ListAsync(CancellationToken ct);
        Task<MyCopyServerFile> ServerFileAsync(string rel, CancellationToken ct);
        Task<AdoptResult> AdoptAsync(string rel, VerifiedLocalFile verified, CancellationToken ct);
        /// <summary>
        /// Failure comes back through a named tuple, so callers read its Ok and Reason members.
        /// </summary>
        Task<(bool Ok, string Reason)> MakeHeldAsync(string rel, CancellationToken ct);
        bool IsPlaceholder(string rel);
    }

    public delegate MyCopyContent MyCopyCompare(string oldRel, string serverRel);

    public enum MyCopyContent
    {
        Same = 0,
        Different = 1,
        Unknown = 2
    }

    public enum MyCopyKind
    {
        Same = 0,
        AlreadyBroughtIn = 1,
        Named = 2,
        OnlyMineNamed = 3,
        WholeFolderNamed = 4,
        CopyUp = 5,
        UserReplaces = 6,
        UserToHolding = 7,
        NotShared = 8,
        AlreadyOnServer = 9,
        OnlineOnlyBlocked = 10,
        EmptyFolder = 11
    }

    public enum MyCopyMode
    {
        OneGo = 0,
        CopyAndLeave = 1
    }

    public enum MyCopyState
    {
        Done = 0,
        Partial = 1,
        Blocked = 2,
        Waiting = 3,
        Stopped = 4,
        Failed = 5
    }

    /// <summary>
    /// MyCopyStep starts at 1, so default(MyCopyStep) is 0 and matches no named step.
    /// </summary>
    public enum MyCopyStep
    {
        Folder = 1,
        Copy = 2,
        Tool = 3,
        Check = 4,
        Working = 5,
        Done = 6
    }
}
