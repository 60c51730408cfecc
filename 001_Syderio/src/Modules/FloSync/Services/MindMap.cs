#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One device node in the mind map.
/// SubLabel carries the status line under the name.
/// IssueCount is 0 when this device has nothing currently wrong with its sync; otherwise it's the number of
/// problems found for it. IssueTip is the hover text for those issues.
/// PausedUntilUtc is non-null while a timed pause of this device is active.
/// </summary>
public sealed record RingPc(string Id, string Label, string SubLabel,
                            bool IsThis, bool IsServer, bool Online, string Tooltip,
                            int IssueCount = 0, string? IssueTip = null, bool Removed = false,
                            DateTime? PausedUntilUtc = null)
{
    /// <summary>
    /// Paused is derived from the timestamp alone; no separate flag can disagree with it.
    /// </summary>
    public bool Paused => PausedUntilUtc is not null;
}

/// <summary>Plan for how one cloud's anchor should connect to the mind map.</summary>
public enum CloudLinkKind
{
    /// <summary>No wire to draw (e.g. blank id, or no matching device).</summary>
    None,
    /// <summary>Host is an online device in the ring: draw the direct line to that PC slot.</summary>
    ToPc,
    /// <summary>Host is the server: link to the server.</summary>
    ViaServer
}

/// <summary>
/// Which device a cloud provider's hub should attach to for line drawing.
/// </summary>
public sealed record CloudLinkPlan(CloudLinkKind Kind, string? PcId)
{
    /// <summary>
    /// A shared instance; records compare by value, so it equals any new plan with kind None and a
    /// null id.
    /// </summary>
    public static readonly CloudLinkPlan None = new(CloudLinkKind.None, null);

    /// <summary>
    /// Decides where a cloud's line anchor goes: the server when the runner is the server, otherwise a
    /// matching online ring device, otherwise <see cref="None"/>.
    /// </summary>
    public static CloudLinkPlan Decide(string? runnerId, string? serverId, IEnumerable<string> onlineRingIds)
    {
        // Blank or whitespace runner ids never link, even when a device id happens to be blank.
        if (string.IsNullOrWhiteSpace(runnerId)) return None;
        // The server is checked first, so a runner that matches both the server and a ring id
        // links via the server.
        if (serverId is not null && string.Equals(runnerId, serverId, StringComparison.OrdinalIgnoreCase))
            return new CloudLinkPlan(CloudLinkKind.ViaServer, serverId);
        // Ids are matched case-insensitively, but the plan carries the ring's spelling of the id,
        // not the runner's.
        var pc = onlineRingIds.FirstOrDefault(i => string.Equals(i, runnerId, StringComparison.OrdinalIgnoreCase));
        return pc is not null ? new CloudLinkPlan(CloudLinkKind.ToPc, pc) : None;
    }
}
