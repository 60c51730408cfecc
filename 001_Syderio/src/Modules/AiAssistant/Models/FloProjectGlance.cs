using System.Globalization;

namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// A narrow snapshot of one project: its stage, last diary entry, last indexed file change and
/// counts of open site records and Planner tasks. A value left null could not be checked; the
/// reason is in SourceWarnings.
/// </summary>
public class FloProjectGlance
{
    public string ProjectName { get; set; } = "";
    public int? CurrentStage { get; set; }
    public string? CurrentStageName { get; set; }
    public DateTime? LastDiaryEntry { get; set; }

    /// <summary>In UTC, from the file index.</summary>
    public DateTime? LastFileActivity { get; set; }

    public int? OpenInstructions { get; set; }
    public int? OpenNcrs { get; set; }
    public int? OpenApprovals { get; set; }
    public int? OpenPlannerTasks { get; set; }
    public List<string> SourceWarnings { get; } = new();

    /// <summary>
    /// The snapshot as one line, e.g. "Stage 2 (Concept) · last diary 2026-05-04 · last file change
    /// 2026-05-06 · open: 1 instruction, 0 NCRs, unknown approvals, 3 Planner tasks", followed by
    /// the sources that could not be checked.
    /// </summary>
    public string ToOneLiner()
    {
        var parts = new List<string>
        {
            CurrentStage is { } stage
                ? "Stage " + stage + (string.IsNullOrWhiteSpace(CurrentStageName) ? "" : " (" + CurrentStageName + ")")
                : "stage not set",
            LastDiaryEntry is { } diary ? "last diary " + diary.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "no diary entry found",
            LastFileActivity is { } file
                ? "last file change " + file.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "no indexed file change",
            "open: " + string.Join(", ",
                Count(OpenInstructions, "instruction", "instructions"),
                Count(OpenNcrs, "NCR", "NCRs"),
                Count(OpenApprovals, "approval", "approvals"),
                Count(OpenPlannerTasks, "Planner task", "Planner tasks")),
        };
        var line = string.Join(" · ", parts);
        return SourceWarnings.Count == 0 ? line : line + ". Not checked: " + string.Join("; ", SourceWarnings) + ".";
    }

    private static string Count(int? value, string one, string many)
        => value is { } n ? n + " " + (n == 1 ? one : many) : "unknown " + many;
}
