
namespace Syderio.Modules.FloSync.Services;

/// <summary>How the My Copy run should behave — engine-known values plus the
/// reconciler's policy choices.</summary>
public sealed class MyCopyServiceOptions
{
    /// <summary>
    /// The My Copy paths below are null unless the wiring sets them; this class supplies none.
    /// </summary>
    public string? JournalFolder { get; init; }
    public string? ListFolder { get; init; }
    public string? RemovedRoot { get; init; }
    public string? HoldingBase { get; init; }
    public OldToolSources? Tools { get; init; }
    public Func<IReadOnlyList<RunningProcess>>? Processes { get; init; }

    /// <summary>Sizes used against a folder's removed-copy retention — which
    /// drive an assigned folder needs free and the on-demand drive's free
    /// space. Breach either and retention is switched off before the pass.
    /// No default: set only when the real source wires.</summary>
    public Func<string, DriveFree>? ReadDrive { get; init; }
    /// <summary>
    /// Null unless wired, like the other members without a summary.
    /// </summary>
    public MyCopyHooks? Hooks { get; init; }
    public Func<DateTime>? Now { get; init; }
    public string? UserName { get; init; }

    // ---- The reconciler's own values (FloSync/Domain/FloSyncReconciliationPolicy.cs)

    /// <summary>Skip the wait for Syncthing's own idle gap. TRUE only for the
    /// first pass of a process: a machine that starts off has been idle since
    /// restarted, but FloSync's service cannot know that, so the gap would
    /// always cost the first bring-in.</summary>
    public bool SkipSettledCheck { get; init; }
}
