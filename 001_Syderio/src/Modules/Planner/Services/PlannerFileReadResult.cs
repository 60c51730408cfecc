// Syderio.Modules/Planner/Services/PlannerFileReadResult.cs
using Syderio.Modules.Planner.Models;

namespace Syderio.Modules.Planner.Services;

/// <summary>
/// Result of reading a shuttle file from its cursor byte offset: the events read,
/// the cursor to continue from, and any issue found.
/// </summary>
internal sealed record PlannerFileReadResult(
    string FileKey,
    long SafeCursor,
    IReadOnlyList<PlannerEvent> Events,
    PlannerSourceIssue? Issue);
