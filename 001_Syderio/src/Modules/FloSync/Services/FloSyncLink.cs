using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// One device's flolink file as decoded (FLO.SYNC_Link.ps1 does the
    /// same decode in-engine). The envelope - device id, machine, account,
    /// updated - is what trust and the owner badge use; Peers is the number
    /// the UI renders as quads. Counts are the discovered device's own
    /// chunk-store inventory (CountsUtc null = the v1 writer wrote none:
    /// "no inventory", never zero residency).
    /// </summary>
    public sealed record FloSyncLinkFile(
        [property: JsonPropertyName("device")] string DeviceId,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("user")] string UserName,
        [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc,
        [property: JsonPropertyName("peers")] IReadOnlyList<FloSyncLinkPeer> Peers,
        [property: JsonPropertyName("countsUtc")] DateTime? CountsUtc = null,
        [property: JsonPropertyName("hold")] FloSyncHoldMark? Hold = null,
        [property: JsonPropertyName("getting")] IReadOnlyList<FloSyncBusyFile>? Getting = null,
        [property: JsonPropertyName("gettingTotal")] int GettingTotal = 0)
    {
        /// <summary>True when the device shows files it is pulling RIGHT
        /// NOW (file-level pull announce; v2 only - v1 (null) rows read
        /// false). The UI paints the hauler-shaped file badge on pairs
        /// FROM that device.</summary>
        public bool HasGetting => Getting is { Count: > 0 };
    }

    /// <summary>
    /// The PC-tier backbone join: for two PCs, is there a daemon-to-daemon
    /// link, and how healthy in each direction - A->B being A's OWN
    /// inbound-evidence score of B. Undirected identity (A &lt; B ordinal),
    /// directional signal. What the status bar's PC rows and the PC quads
    /// render; never a survey result. Ranking/skip are the per-device
    /// owner's truth; the AUTHORITATIVE direction read is AtoB (A asking
    /// after B), not peer-file presence - which is usually a stale
    /// discovery trace after failback. AtoB / BtoA are quad HEALTH
    /// shades per direction: health(A,B) IS A's inbound evidence of B
    /// (exactly what the .peers.health file-tier writer stores), so no
    /// amount blend hides a dead running link behind old throughput, and
    /// soft stays failback-only by construction.
    /// The per-block KIND count a PC row renders ("3/3/…"): scope =
    /// "block" -> A's blocked-ancestry link facts about B (the
    /// qualifier hover renders reason/when/who), "pc" -> the cross-PC
    /// .block-down.*.json markers. Pure data carried to the pane footer
    /// row.</summary>
    public sealed record PcLink(string A, string B, bool Connected,
        double AtoB, double BtoA, LinkCount CountAtoB = default, LinkCount CountBtoA = default)
    {
        /// <summary>Genuinely flowing now: meaningful evidence in either
        /// direction (soft requires a fresh marker, hard always counts).</summary>
        public bool Active => FloSyncLinks.IsActive(AtoB) || FloSyncLinks.IsActive(BtoA);

        /// <summary>Undirected key - same shape as the history joins and
        /// pair evidence keys (caller passes the two PCs; ordinal-safe
        /// because named PCs are ASCII).</summary>
        public string Key => A + "|" + B;
    }
}
