// Syderio.Modules/Planner/Services/PlannerSourceHealth.cs
namespace Syderio.Modules.Planner.Services;

/// <summary>
/// Whole-replica completeness verdict. <see cref="IsComplete"/> is false when at
/// least one issue was recorded.
/// </summary>
public sealed record PlannerSourceHealth(IReadOnlyList<PlannerSourceIssue> Issues)
{
    /// <summary>
    /// Derived on every read from Issues, so an empty list always means complete and there is no
    /// separate flag to keep in step.
    /// </summary>
    public bool IsComplete => Issues.Count == 0;
}
