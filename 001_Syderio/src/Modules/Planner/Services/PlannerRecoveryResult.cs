// Syderio.Modules/Planner/Services/PlannerRecoveryResult.cs
namespace Syderio.Modules.Planner.Services;

/// <summary>
/// Recovered and Skipped are counts; callers omitting the last two get Completed and zero.
/// </summary>
public sealed record PlannerRecoveryResult(
    int Recovered,
    int Skipped,
    PlannerRecoveryOutcome Outcome = PlannerRecoveryOutcome.Completed,
    int Candidates = 0);
