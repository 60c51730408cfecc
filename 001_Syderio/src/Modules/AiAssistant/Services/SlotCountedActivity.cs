using System;
using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// One counted row for UI/query consumption. <c>Hard</c> is true for hard evidence; false for
/// soft evidence. Project preserves the client/workload row already counted.
/// </summary>
public sealed record SlotCountedActivity(
    string Key,
    string? Project,
    bool Hard,
    double Minutes);

/// <summary>
/// The minute buckets of one slot that feed the slot decision.
/// </summary>
public sealed class SlotBuckets
{
    /// <summary>
    /// Defaults to true, so a slot counts as closed unless a caller sets otherwise.
    /// </summary>
    public bool Closed { get; init; } = true;

    /// <summary>
    /// Takes the policy-wide trial flag by default; each slot may override it.
    /// </summary>
    public bool AiGreenTrial { get; init; } = SlotColourPolicy.AiGreenTrial;

    /// <summary>
    /// Empty by default, so consumers never see null.
    /// </summary>
    public IReadOnlyList<SlotCountedActivity> Counted { get; init; } = Array.Empty<SlotCountedActivity>();
    public double SlotMinutes { get; init; }
    public double IdleMinutes { get; init; }
    public double NotCountedMinutes { get; init; }
    public IReadOnlyList<string> AmbiguousCandidates { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Kept apart from idle and not-counted minutes so each bucket can be reported on its own.
    /// </summary>
    public double CouldNotPlaceMinutes { get; init; }
}
