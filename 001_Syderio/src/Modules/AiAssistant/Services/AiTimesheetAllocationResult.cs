using System;
using System.Collections.Generic;
using Syderio.Modules.AiAssistant.Models;
namespace Syderio.Modules.AiAssistant.Services;
/// <summary>
/// Result of a whole-period AI weave — honest about what actually happened, so the caller can
/// show the right message: it must never claim "auto-filled" when the AI
/// service couldn't be reached or the weave errored.
/// </summary>
public sealed record AiTimesheetAllocationResult(
    AiTimesheetAllocationStatus Status,
    int Allocated,
    int SignalCount,
    string Message,
    IReadOnlyList<AiBlockOutcome>? BlockOutcomes = null)
{
    /// <summary>
    /// Init-only flag set separately from Status; ShouldMarkDailySweepDone ignores it and reads
    /// only Status.
    /// </summary>
    public bool AiUnavailable { get; init; }

    /// <summary>
    /// Also independent of Status, so a result can carry this flag while the sweep still marks the
    /// day done.
    /// </summary>
    public bool ServiceFailure { get; init; }

    /// <summary>
    /// Whether the daily delta sweep may treat this as "done" for the day.
    /// Only an AI <b>outage</b> (<see cref="AiTimesheetAllocationStatus.Failed"/>) leaves the day
    /// open, so the sweep retries once the service is back. Every other outcome is an
    /// <i>answered</i> weave, so the day is marked done.
    ///
    /// Keyed off the structured <see cref="Status"/> rather than Allocated.
    /// </summary>
    public bool ShouldMarkDailySweepDone => Status != AiTimesheetAllocationStatus.Failed;

    /// <summary>
    /// Callers can enumerate Blocks without a null check; when no per-block outcomes were supplied
    /// it yields an empty list.
    /// </summary>
    public IReadOnlyList<AiBlockOutcome> Blocks => BlockOutcomes ?? Array.Empty<AiBlockOutcome>();
}
