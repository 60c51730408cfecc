using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Modules.Planner.Services;

namespace Syderio.Services;

/// <summary>
/// Project names that were reviewed and renamed: an old name found in a title or a path stands
/// for the project row it became. The list is the reviewed rename list the planner import uses.
/// </summary>
public static class ReviewedProjectNames
{
    /// <summary>Each old name with the name it became.</summary>
    public static IEnumerable<(string From, string To)> Entries => PlannerProjectMap.Renames();

    /// <summary>The current row an old name stands for, as spelled in <paramref name="projects"/>;
    /// null when the name is not a reviewed old name or its row is not in the list.</summary>
    public static string? Resolve(string? name, IEnumerable<string> projects)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return null;
        foreach (var (from, to) in Entries)
        {
            if (!from.Equals(n, StringComparison.OrdinalIgnoreCase)) continue;
            var row = projects.FirstOrDefault(p => string.Equals((p ?? "").Trim(), to, StringComparison.OrdinalIgnoreCase));
            if (row != null) return row.Trim();
        }
        return null;
    }
}
