namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Per-slot summary that the split decision and labels are drawn from.
/// </summary>
public sealed class SlotInsight
{
    public SlotColourReason Reason { get; init; }
    public IReadOnlyDictionary<string, double> Totals { get; init; } = new Dictionary<string, double>();
    public IReadOnlyList<SplitCandidate> Candidates { get; init; } = Array.Empty<SplitCandidate>();
    public IReadOnlyDictionary<string, IReadOnlyList<SplitEvidence>> ItemsByProject { get; init; } =
        new Dictionary<string, IReadOnlyList<SplitEvidence>>(StringComparer.OrdinalIgnoreCase);
    public double SlotMinutes { get; init; }
    public double NotCountedMinutes { get; init; }
    public double CouldNotPlaceMinutes { get; init; }
    public double IdleMinutes { get; init; }

    /// <summary>
    /// True when the block is Amber because two projects contend for the same
    /// hour — always for an ambiguous slot, and for a trial grade when the
    /// runner-up holds at least a tenth of the slot. Otherwise a single plain block.
    /// </summary>
    public bool Split => SplitBlockPresentation.ShouldSplit(
        Reason, Candidates.Count > 1 ? Candidates[1].Minutes : 0, SlotMinutes, Candidates.Count);
}
