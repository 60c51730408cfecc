using System.Security.Principal;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What the state-root resolution needs from the computer: the two roots, whether this
/// process runs as SYSTEM, the Windows user, and the actions it may take.
/// </summary>
public sealed class FloSyncStateEnv
{
    public required string MachineRoot { get; init; }
    public required string UserRoot { get; init; }
    public bool IsSystem { get; init; }

    /// <summary>The environment of this process on this computer.</summary>
    public static FloSyncStateEnv ForThisComputer()
    {
        var isSystem = false;
        string? mySid = null;
        try
        {
            // If the identity cannot be read, the process is treated as not SYSTEM and with no
            // SID.
            using var me = WindowsIdentity.GetCurrent();
            isSystem = me.IsSystem;
            mySid = me.User?.Value;
        }
        catch { }
        return new FloSyncStateEnv
        {
            MachineRoot = FloSyncMachineState.DefaultMachineRoot,
            UserRoot = FloSyncMachineState.DefaultUserRoot,
            IsSystem = isSystem,
            OtherProfilesMayHaveState = () => FloSyncProfiles.OthersMayHaveState(mySid),
        };
    }

    /// <summary>
    /// These defaults make the env usable in tests with only the two roots set; ForThisComputer
    /// overrides only OtherProfilesMayHaveState.
    /// </summary>
    public string WindowsUser { get; init; } = Environment.UserName;
    public Func<bool> OtherProfilesMayHaveState { get; init; } = () => false;
    public Action<string> CreateMachineRoot { get; init; } = FloSyncMachineAcl.CreateRoot;
    public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;
}
