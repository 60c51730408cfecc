using System;
using System.Collections.Generic;
using System.Threading;
using Syderio.Modules.Bootstrap.Services;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Services.DesktopUpdate;

/// <summary>
///     Everything <see cref="DesktopUpdateService" /> needs from the outside world. Each piece
///     can be swapped, so an update can be rehearsed without a button press.
/// </summary>
public sealed class DesktopUpdateOptions
{
    /// <summary>
    ///     Runs the trust check against an executable path and returns its exit code.
    /// </summary>
    public Func<string, int> TrustProbe { get; init; }

    /// <summary>
    ///     Where this build downloads from and which URLs it signs.
    /// </summary>
    public ReleaseSource Website { get; init; }

    /// <summary>
    ///     Every path this updater reads or writes. <see cref="DesktopUpdatePaths.Production" /> is
    ///     the shipped program.
    /// </summary>
    public DesktopUpdatePaths Paths { get; init; } = DesktopUpdatePaths.Production;

    /// <summary>
    ///     The folders the manual-update flow is allowed to look in.
    /// </summary>
    public IReadOnlyList<string> InstallerFolders { get; init; } = AppConstants.InstallerSearchFolders();

    /// <summary>
    ///     The installed program, the exe excluded from per-user discovery.
    /// </summary>
    public string InstalledExePath { get; init; } = Environment.ProcessPath ?? "";

    /// <summary>
    ///     Reads the installed version of <see cref="InstalledExePath" />.
    /// </summary>
    public Func<string, string> ReadInstalledVersion { get; init; } = FloDriveEdition.ReadEffectiveInstalledVersion;

    /// <summary>
    ///     The signer pins.
    /// </summary>
    public IReadOnlyList<PinnedSigner> Signers { get; init; } = AppConstants.UpdatePinnedSigners;

    /// <summary>
    ///     Folder plans for the root and staged folders (see <see cref="DesktopUpdateFolderSecurity" />).
    /// </summary>
    public FolderPlan RootPlan { get; init; } = DesktopUpdateFolderSecurity.RootPlan;

    /// <summary>
    /// Plan for the staged installers folder, kept separate from RootPlan so the two folders can be
    /// protected differently. Both default to the production plans.
    /// </summary>
    public FolderPlan StagedPlan { get; init; } = DesktopUpdateFolderSecurity.StagedPlan;

    /// <summary>
    ///     The machine's own trusted principals, as SIDs (see <see cref="DesktopUpdateFolderSecurity" />).
    /// </summary>
    public IReadOnlyCollection<string> MachineTrustedSids { get; init; } = DesktopUpdateFolderSecurity.ProductionTrustedSids;

    /// <summary>
    /// UTC clock read by the updater. Tests can pin it so time-based checks, such as comparing
    /// against PausedUntil, give repeatable results.
    /// </summary>
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;

    /// <summary>
    ///     Every running process of the given exe other than this one (SyderioProcessScanner).
    /// </summary>
    public Func<string, IReadOnlyList<RunningSyderio>> FindRunning { get; init; } =
        exe => SyderioProcessScanner.Find(exe, Environment.ProcessId);

    /// <summary>
    /// Arguments are an int and two strings, returning a LaunchResult. The int's meaning is fixed
    /// by SessionLauncher.Launch, which any replacement must match.
    /// </summary>
    public Func<int, string, string, LaunchResult> Launch { get; init; } = SessionLauncher.Launch;

    /// <summary>
    /// Upper bound on waiting for running copies to close. With the defaults, CloseWait /
    /// CloseCheckEvery gives 3 min / 1 s = 180 checks at most.
    /// </summary>
    public TimeSpan CloseWait { get; init; } = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Interval between checks for running copies. Each wait goes through Sleep, so a no-op Sleep
    /// in tests makes the polling loop run without real delay.
    /// </summary>
    public TimeSpan CloseCheckEvery { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    ///     <c>Thread.Sleep</c> in production; a no-op / stepping fake in tests
    ///     (<see cref="CloseCheckEvery" />).
    /// </summary>
    public Action<TimeSpan> Sleep { get; init; } = Thread.Sleep;

    /// <summary>
    ///     How many verified installers to keep in the staged folder.
    /// </summary>
    public int KeepStagedInstallers { get; init; } = 5;

    /// <summary>
    ///     The active FloSync update pause's resume point, else null.
    /// </summary>
    public Func<DateTime?> PausedUntil { get; init; } = () => Syderio.Modules.FloSync.Services.FloSyncPauseUpdateGate.PausedUntil(null, default(DateTime?));
}
