using System.Collections.Generic;
using System.Text.Json;
using Syderio.Data;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>A day the owner must re-check by hand, and why.</summary>
    internal sealed record VisitorReviewDay(string Date, string Reason);

    /// <summary>
    /// What one pass moved, for the sync log and the UI.
    /// </summary>
    internal sealed record VisitorMoveResult(
        int ActivitiesMoved,
        int BlocksMoved,
        IReadOnlyList<string> OwnerDaysChanged,
        // Person id --> days changed in that person's store.
        IReadOnlyDictionary<string, List<string>> PersonDaysChanged,
        IReadOnlyList<VisitorReviewDay> Flagged);
}
