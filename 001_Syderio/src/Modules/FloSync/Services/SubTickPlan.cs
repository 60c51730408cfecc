using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>Whether one tick can be made, and what it would change: the
    /// folders it subscribes this PC to, the access difference, and the folders
    /// it removes.</summary>
    public sealed record SubTickPlan(
        bool Ok,
        string Error,
        string DeviceId,
        IReadOnlyList<string> NewRoots,
        AccessDiff Diff,
        IReadOnlyList<string> Removals);
}
