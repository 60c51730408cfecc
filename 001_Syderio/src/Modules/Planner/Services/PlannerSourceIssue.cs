// Syderio.Modules/Planner/Services/PlannerSourceIssue.cs
namespace Syderio.Modules.Planner.Services;

/// <summary>
/// A fact that the planner's event source, or the replica derived from it, is
/// incomplete at a given file and byte offset.
/// </summary>
public sealed record PlannerSourceIssue(
    string FileKey,
    long ByteOffset,
    string Reason,
    DateTimeOffset ObservedUtc);
