using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The mapping decision for a slot: the colour reason, the winner and runner-up with their
/// minutes, the remaining minute buckets and the per-project totals.
/// </summary>
public sealed record SlotPolicyResult(
    SlotColourReason Reason,
    string? Winner,
    double WinnerMinutes,
    double WinnerHardMinutes,
    double WinnerSoftMinutes,
    string? RunnerUp,
    double RunnerUpMinutes,
    double CouldNotPlaceMinutes,
    double NotCountedMinutes,
    double IdleMinutes,
    IReadOnlyDictionary<string, double> Totals)
{
    /// <summary>Persisted / displayed green flag.</summary>
    public bool IsGreen => SlotColourReasonNames.IsGreen(Reason);

    /// <summary>A second reason for display; starts out equal to <see cref="Reason"/>.</summary>
    public SlotColourReason WouldBeReason { get; init; } = Reason;
    /// <summary>
    /// Recomputed from WouldBeReason, so overriding that reason through init also changes this
    /// flag.
    /// </summary>
    public bool WouldBeGreen => SlotColourReasonNames.IsGreen(WouldBeReason);
}
