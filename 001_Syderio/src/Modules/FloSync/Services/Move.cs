/*
 * Declares the steps a folder move and its reversal call on, plus the outcome, phase and problem
 * enumerations they report. IReversalSteps extends IMigrationSteps, so any reversal implementation
 * must also pause, repoint, and register or unregister views.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    public interface IMigrationSteps
    {
        Task PauseFolderAsync(CancellationToken ct);
        Task PointFolderAtAsync(string path, CancellationToken ct);
        void RegisterView(string viewPath);
        void UnregisterView(string viewPath);
    }

    public interface IReversalSteps : IMigrationSteps
    {
        Task<StoreStatus> GetStoreStatusAsync(CancellationToken ct);
        Task StopViewAsync(CancellationToken ct);
        /// <summary>
        /// requestedUtc is nullable, so a check may be made without a request time. The expected
        /// file and directory counts are 64-bit longs.
        /// </summary>
        Task<RescanStatus> CheckRescanAsync(DateTime? requestedUtc, long expectedFiles, long expectedDirectories, CancellationToken ct);
    }

    public enum MigrationOutcome
    {
        Ready = 0,
        NotStarted = 1,
        RolledBack = 2,
        Blocked = 3
    }

    public enum MoveOutcome
    {
        Done = 0,
        Refused = 1,
        Stopped = 2,
        Cancelled = 3,
        Failed = 4
    }

    /// <summary>
    /// MovePhase numbers run from Planned at 0 to Done at 5, with RolledBack placed after them at
    /// 6.
    /// </summary>
    public enum MovePhase
    {
        Planned = 0,
        Copying = 1,
        Verified = 2,
        Switched = 3,
        DeletingOriginal = 4,
        Done = 5,
        RolledBack = 6
    }

    public enum MoveProblemKind
    {
        Link = 0,
        Locked = 1,
        Unreadable = 2,
        DiskImage = 3,
        Changed = 4,
        Mismatch = 5,
        Other = 6
    }

    public enum ReversalOutcome
    {
        NotNeeded = 0,
        Waiting = 1,
        Working = 2,
        Staged = 3,
        Switched = 4,
        Done = 5,
        Failed = 6,
        Blocked = 7,
        /// <summary>The plain folder, or the old one, was held open by another program.</summary>
        ViewInUse = 8,
        OldInUse = 9
    }
}
