/*
 * Decides whether FloSync's state lives in one per-computer folder (machine mode) or in the
 * current Windows profile's folder (user mode), and keeps the marker and a readable reason for
 * that choice. Resolve checks the machine folder first, then falls back through this profile's own
 * engine home, SYSTEM processes and possible state in other profiles before making a new machine
 * folder. Any exception during resolution yields user mode with the error text in the reason. The
 * two fixed factories skip detection entirely. StateRoot and CardUser then answer from the chosen
 * mode.
 */
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Whether FloSync's state lives per computer (machine mode) or per Windows profile (user mode),
/// with the marker behind that and the reason it was chosen.
/// </summary>
public sealed class FloSyncMachineState
{
    public static string DefaultMachineRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syderio", "FloSync");

    public static string DefaultUserRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "FloSync");

    private FloSyncMachineState(string machineRoot, string userRoot, bool machineMode,
        FloSyncComputerMarker? marker, string reason)
    {
        // Trailing backslashes are trimmed here and again in Resolve, so "C:\Data\FloSync\" and
        // "C:\Data\FloSync" give the same root.
        MachineRoot = machineRoot.TrimEnd('\\');
        UserRoot = userRoot.TrimEnd('\\');
        MachineMode = machineMode;
        Marker = marker;
        Reason = reason;
    }

    public string MachineRoot { get; }
    public string UserRoot { get; }
    public bool MachineMode { get; }

    /// <summary>The root in use: the machine root in machine mode, else the user root.</summary>
    public string StateRoot => MachineMode ? MachineRoot : UserRoot;

    public FloSyncComputerMarker? Marker { get; }
    public string Reason { get; }

    /// <summary>The user shown for this computer: the marker's card user in machine mode, else the Windows user.</summary>
    public string CardUser(string windowsUser)
    {
        // Marker is non-null on the next line because a null CardUser counts as blank here.
        if (!MachineMode || string.IsNullOrWhiteSpace(Marker?.CardUser)) return windowsUser;
        return Marker.CardUser.Trim();
    }

    /// <summary>
    /// The parameter order is userRoot then machineRoot, the reverse of MachineModeFixed.
    /// </summary>
    public static FloSyncMachineState UserMode(string userRoot, string machineRoot, string reason = "user mode (fixed)")
        => new(machineRoot, userRoot, false, null, reason);

    public static FloSyncMachineState MachineModeFixed(string machineRoot, string userRoot,
        FloSyncComputerMarker? marker, string reason = "machine mode (fixed)")
        => new(machineRoot, userRoot, true, marker, reason);

    public static string HomeConfig(string root) => Path.Combine(root, "home", "config.xml");

    /// <summary>
    /// An engine home counts only when home\config.xml exists under the root; a failing check
    /// counts as no home.
    /// </summary>
    public static bool HasEngineHome(string root)
    {
        try { return File.Exists(HomeConfig(root)); }
        catch { return false; }
    }

    public static string MarkerFile(string machineRoot) => Path.Combine(machineRoot, FloSyncComputerMarker.FileName);

    public static string PendingFile(string machineRoot) => Path.Combine(machineRoot, FloSyncComputerMarker.PendingFileName);

    /// <summary>
    /// Decide the mode: machine mode when the machine folder has a marker or an engine home;
    /// user mode when this profile already has a home, for SYSTEM processes, or when another
    /// profile may have state; otherwise a new computer, whose machine folder is made here.
    /// </summary>
    public static FloSyncMachineState Resolve(FloSyncStateEnv env)
    {
        var machineRoot = env.MachineRoot.TrimEnd('\\');
        var userRoot = env.UserRoot.TrimEnd('\\');
        try
        {
            var marker = FloSyncComputerMarker.Read(MarkerFile(machineRoot));
            var machineHome = HasEngineHome(machineRoot);
            // Either a marker or an engine home is enough for machine mode; checks of this profile
            // and of other profiles are skipped then.
            if (marker is not null || machineHome)
            {
                var reason = marker is not null
                    ? "machine mode (marker " + marker.How + ")"
                    : "machine mode (the engine's home is in the machine folder)";
                if (marker is null)
                {
                    // The pending marker is only read when the main marker is missing; it is used
                    // in memory and never copied to the main file.
                    var pending = FloSyncComputerMarker.Read(PendingFile(machineRoot));
                    if (pending is not null)
                    {
                        marker = pending;
                        reason += ", move not finished, pending marker used";
                    }
                    else if (!env.IsSystem)
                    {
                        // The device id comes from the machine engine home, or is empty when none
                        // is found; the current user becomes both source and card user.
                        marker = new FloSyncComputerMarker(
                            SyncthingDeviceId.FromHome(Path.Combine(machineRoot, "home")) ?? "",
                            env.WindowsUser, env.WindowsUser, env.Now(), FloSyncComputerMarker.HowFresh);
                        // Best effort: if the write fails, the marker still applies for this
                        // process.
                        TryWrite(marker, MarkerFile(machineRoot));
                        reason += ", marker written for " + env.WindowsUser;
                    }
                }
                else if (string.IsNullOrWhiteSpace(marker.CardUser) && !env.IsSystem)
                {
                    // The first non-SYSTEM user to resolve claims a marker whose card user is
                    // blank.
                    marker = marker with { CardUser = env.WindowsUser };
                    TryWrite(marker, MarkerFile(machineRoot));
                    reason += ", card user set to " + env.WindowsUser;
                }
                return new FloSyncMachineState(machineRoot, userRoot, true, marker, reason);
            }
            if (HasEngineHome(userRoot))
                return new FloSyncMachineState(machineRoot, userRoot, false, null,
                    "user mode (this Windows profile's own FloSync, not moved to the computer yet)");
            if (env.IsSystem)
                return new FloSyncMachineState(machineRoot, userRoot, false, null,
                    "user mode (a SYSTEM process never makes FloSync's state)");
            bool others;
            // A failing probe counts as other profiles having state, so this path picks user mode
            // rather than making a machine folder.
            try { others = env.OtherProfilesMayHaveState(); }
            catch { others = true; }
            if (others)
                return new FloSyncMachineState(machineRoot, userRoot, false, null,
                    "user mode (another Windows profile on this computer has or may have FloSync; the next update moves the right one to the computer)");
            // Reached only by a non-SYSTEM user with no state found anywhere; unlike the
            // best-effort writes above, a failure here falls to the catch and yields user mode.
            env.CreateMachineRoot(machineRoot);
            // The device id is empty because no engine home exists here yet.
            var fresh = new FloSyncComputerMarker("", env.WindowsUser, env.WindowsUser, env.Now(), FloSyncComputerMarker.HowFresh);
            fresh.Write(MarkerFile(machineRoot));
            return new FloSyncMachineState(machineRoot, userRoot, true, fresh,
                "machine mode (a new computer, the machine folder was made)");
        }
        catch (Exception ex)
        {
            return new FloSyncMachineState(machineRoot, userRoot, false, null,
                "user mode (the machine folder could not be used: " + ex.Message + ")");
        }
    }

    private static void TryWrite(FloSyncComputerMarker m, string file)
    {
        try { m.Write(file); }
        catch { }
    }

    public static readonly string[] PerPersonItems = { "personal", "share-requests" };
}
