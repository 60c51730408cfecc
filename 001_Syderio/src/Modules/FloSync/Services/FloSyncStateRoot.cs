using System.Security.Principal;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The process-wide state root: which folders hold THIS computer's FloSync state.
/// Resolved once and cached for the process, guarded by a lock; tests and a forced
/// machine level wire one before anything reads.
/// </summary>
public static class FloSyncStateRoot
{
    /// <summary>
    /// Gate makes the first resolution happen once even with concurrent readers, and orders it
    /// against Use.
    /// </summary>
    private static readonly object Gate = new();
    private static FloSyncMachineState? _current;

    /// <summary>The cached per-process resolution, resolved on first read.</summary>
    public static FloSyncMachineState Current
    {
        // Resolve can create the machine folder and write a marker, so it must run at most once
        // per process unless Use replaces the result.
        get { lock (Gate) return _current ??= FloSyncMachineState.Resolve(FloSyncStateEnv.ForThisComputer()); }
    }

    /// <summary>Wire the resolution for the whole process (tests, or a forced machine level).</summary>
    public static void Use(FloSyncMachineState state)
    {
        // Use after a first read replaces the cached state; Folder and UserFolder then report the
        // new roots.
        lock (Gate) _current = state;
    }

    /// <summary>The folder this process's engine uses: the per-computer root in machine mode,
    /// the Windows profile's own in user mode.</summary>
    public static string Folder => Current.StateRoot;

    /// <summary>This Windows profile's own FloSync folder, whatever the mode.</summary>
    public static string UserFolder => Current.UserRoot;
}
