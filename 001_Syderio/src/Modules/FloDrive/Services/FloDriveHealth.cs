/*
 * Declares the choices, check results and decisions used around drive health, along with the
 * runtime interfaces that keep side effects out of the health logic. IFloDriveHealthRuntime
 * gathers clock reads, status inspection, pause-intent storage, starting and stopping Resilio,
 * mount requests, waits and warnings. IResilioKeeperRuntime and IResilioStopRuntime cover keeping
 * and stopping Resilio, and each running process is represented by an IResilioProcessHandle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// Four answers when a file is in use: read-only, notify, cancel, or check again.
    /// </summary>
    internal enum FileInUseChoice { ReadOnly, Notify, Cancel, Recheck }

    internal enum FloDriveAliasCheck { Ok, Missing, Mismatch, Unknown }

    /// <summary>
    /// The members are declared None, Low, Critical, so the underlying integer rises with severity.
    /// </summary>
    public enum FloDriveDiskSpaceSeverity
    {
        None,
        Low,
        Critical
    }

    /// <summary>
    /// Ten decisions about where to repair from. The members starting with Use each name a path
    /// source; the others name a state that prevents that plain choice.
    /// </summary>
    public enum FloDriveRepairLocationDecision
    {
        UseRememberedPath,
        RememberedPathUnavailable,
        ConflictingRememberedPaths,
        UseUniqueDiscoveredPath,
        MultipleDiscoveredPaths,
        ChooseFirstInstallLocation,
        ProtectedStateUnavailable,
        SubstModeActive,
        InvalidRememberedPath,
        UseVerifiedOriginalPath
    }

    /// <summary>
    /// NotChecked is zero, so an unset probe reads as not checked rather than as a match.
    /// </summary>
    public enum FloVhdIdentityProbe
    {
        NotChecked,
        Match,
        Mismatch,
        Unavailable
    }

    /// <summary>
    /// None is zero, the value before any keep-or-free choice is made.
    /// </summary>
    public enum FolderKeepChoice { None, Keep, Free }

    /// <summary>Side-effect boundary: system actions, protected reads, clock reads and waits go through here.</summary>
    internal interface IFloDriveHealthRuntime
    {
        /// <summary>
        /// Reading the time through this property lets an implementation supply a fixed clock.
        /// </summary>
        DateTimeOffset UtcNow { get; }
        FloVhdStatus Inspect(FloDriveMachineState state);
        FloDriveResilioStatus InspectResilio();
        FloDriveResilioPauseIntent LoadPauseIntent();
        void SavePauseIntent(FloDriveResilioPauseIntent intent);
        bool ClearPauseIntent();
        bool IsInitialRecoveryComplete();
        void MarkInitialRecoveryComplete();
        bool HasLegacyPauseEvidence();
        bool StopResilio();
        bool StartResilio(string installPath);
        bool RequestMountTask();
        bool TryClearStaleAlias(char letter);
        /// <summary>
        /// Waits take a cancellation token, so an implementation can end them early or return at
        /// once.
        /// </summary>
        System.Threading.Tasks.Task Delay(TimeSpan duration, System.Threading.CancellationToken cancellationToken);
        void SaveHealthSnapshot(FloDriveHealthSnapshot snapshot);
        void ShowCriticalWarning(string message);
    }

    internal interface IResilioKeeperRuntime
    {
        DateTimeOffset UtcNow { get; }
        string InstallPath();
        bool RunningInMySession();
        IReadOnlyList<string> Shares();
        bool TakenOverOrGone(string shareFolder);
        bool Start(string installPath);
        bool IsSystem { get; }
    }

    /// <summary>
    /// Each handle is IDisposable, so the receiver of the list that FindResilio returns has to
    /// dispose every handle in it.
    /// </summary>
    internal interface IResilioProcessHandle : IDisposable
    {
        int Id { get; }
        string ServiceName { get; }
        bool HasExited { get; }
        /// <summary>
        /// AskToClose returns a bool, while Kill returns nothing.
        /// </summary>
        bool AskToClose();
        void Kill();
    }

    /// <summary>Tests replace this boundary; production finds processes, sleeps, and reaps real Windows handles.</summary>
    internal interface IResilioStopRuntime
    {
        /// <summary>
        /// Sleep is synchronous and takes no token, unlike IFloDriveHealthRuntime.Delay, so a stop
        /// loop that uses it blocks its thread for every pause.
        /// </summary>
        IReadOnlyList<IResilioProcessHandle> FindResilio();
        DateTimeOffset UtcNow { get; }
        void Sleep(TimeSpan duration);
    }
}
