namespace Syderio.Modules.FloSync.Services;

/// <summary>The data the FloSync Ring renders, as one immutable snapshot.</summary>
public sealed class RingModel
{
    /// <summary>The Server hub. Null when there is none.</summary>
    public RingPc? Server { get; init; }

    /// <summary>Online PC seats.</summary>
    public IReadOnlyList<RingPc> Online { get; init; } = Array.Empty<RingPc>();

    /// <summary>Offline PC seats.</summary>
    public IReadOnlyList<RingPc> Offline { get; init; } = Array.Empty<RingPc>();

    /// <summary>The clouds on the ring.</summary>
    public IReadOnlyList<RingCloud> Clouds { get; init; } = Array.Empty<RingCloud>();

    /// <summary>Phone clouds.</summary>
    public IReadOnlyList<RingPhone> Phones { get; init; } = Array.Empty<RingPhone>();

    /// <summary>Casts currently lit.</summary>
    public IReadOnlyList<RingLit> Lit { get; init; } = Array.Empty<RingLit>();

    /// <summary>No Server, no PC seats and no clouds.</summary>
    public bool IsEmpty
        => Server is null && Online.Count == 0 && Offline.Count == 0 && Clouds.Count == 0;

    /// <summary>Every cloud with a linked PC as a line, keyed by provider and PC id. A thin view over Clouds
    /// so no caller has to keep two collections in sync.</summary>
    public IEnumerable<RingCloudLine> CloudLines
        => Clouds.Where(c => c.Plan.Kind != CloudLinkKind.None && c.Plan.PcId is not null)
                 .Select(c => new RingCloudLine(CloudProviderInfo.Key(c.Provider) + "|" + c.Plan.PcId, c.Provider, c.Plan.PcId!, c.Lit, c.Lit ? c.Rate : 0));

    /// <summary>Every seat: the Server first, then the online and the offline PCs.</summary>
    public IEnumerable<RingPc> AllPcs
    {
        // Lazy iterator: each enumeration reads Server, Online and Offline afresh, so it reflects
        // the lists as they are at that time.
        get
        {
            // Server comes first so callers meet the hub before any PC. A null Server is skipped,
            // so an empty model yields nothing.
            if (Server is not null) yield return Server;
            foreach (var pc in Online) yield return pc;
            // Nothing is removed as a duplicate, so a PC that sits in both Online and Offline is
            // yielded twice.
            foreach (var pc in Offline) yield return pc;
        }
    }
}

/// <summary>One cloud on the Ring, with its link plan, lit state and rate.</summary>
public sealed record RingCloud(CloudProvider Provider, string Name, string Sub, bool Faint, bool Syncing, bool Problem,
    bool CanConnect, string? RunnerId, string? Tooltip, CloudLinkPlan Plan, bool Lit, double Rate);
/// <summary>One cloud-to-PC line, keyed by provider and PC id.</summary>
public sealed record RingCloudLine(string Key, CloudProvider Provider, string PcId, bool Active, double Rate = 0);
/// <summary>
/// One lit cast. Key names the cast across frames, and RingChordHold matches casts by this key with
/// ordinal, case-sensitive comparison.
/// </summary>
public sealed record RingLit(string Key, RingLitKind Kind, string FromId, string ToId, double Rate,
    CloudProvider? Provider = null, string? Label = null, bool Paused = false, string? Tooltip = null);
