/*
 * Builds a Planner-task draft from the email open in Outlook and returns it as text that tells the
 * model to confirm it with the user before calling create_planner_task. The records here carry
 * results of applying Planner changes, resolving project names and creating tasks for several
 * assignees.
 */
using System.Text;
using System.Text.Json;
using Syderio.Data;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.Planner.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Pairs the messages to report once Apply has run with the action that makes the change.
    /// </summary>
    internal sealed record PlannerChangeStep(IReadOnlyList<string> SuccessDescriptions, Action Apply);
    /// <summary>
    /// Successful changes can be listed alongside a failure, so a partial run still reports what
    /// went through.
    /// </summary>
    internal sealed record PlannerChangeExecutionResult(IReadOnlyList<string> SuccessfulChanges, string? Failure)
    {
        public bool Succeeded => Failure is null;
    }

    internal sealed record PlannerProjectResolution(
        PlannerProjectResolutionKind Kind,
        string? Name,
        IReadOnlyList<string> Suggestions,
        IReadOnlyList<string> SourceWarnings);

    /// <summary>
    /// Assignees are split into confirmed ones, the single one that failed and those never tried.
    /// </summary>
    internal sealed record PlannerCreationBatchResult(
        IReadOnlyList<string> ConfirmedAssignees,
        string? FailedAssignee,
        IReadOnlyList<string> NotAttemptedAssignees,
        string? Failure)
    {
        public bool Succeeded => Failure is null;
    }


    /// <summary>
    /// "draft a task from this email" — read the email Outlook has open and turn it into a
    /// Planner-task draft (title / project / due date / note), which the model then shows and
    /// confirms before creating it with <c>create_planner_task</c>.
    /// </summary>
    private async Task<string> ExecuteDraftTaskFromEmailToolAsync()
    {
        App? app = System.Windows.Application.Current as App;
        SyderioDatabase? db = app?.Database;
        if (db is null) return "I can't read Outlook right now — the app isn't fully started in this session.";
        // Blank names are dropped and duplicates removed without regard to case, so "Alpha" and
        // "alpha" leave only the first; any null in the chain gives an empty list.
        List<string> projects = app?.TimesheetSync?.SharedProjectNames()?
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
        EmailTaskService svc = new(db, new ClaudeService());
        (EmailTaskDraft? d, string? failure) = await svc.DraftFromActiveEmailAsync(
            projects, string.IsNullOrWhiteSpace(_userName) ? null : _userName);
        if (d is null) return failure ?? "Couldn't read the email.";
        StringBuilder sb = new();
        sb.AppendLine($"Drafted a task from the open Outlook email (from {d.SenderName} — \"{d.EmailSubject}\"):");
        sb.AppendLine();
        sb.AppendLine($"- Title: {d.Title}");
        // An empty project is flagged so the model asks the user instead of guessing.
        sb.AppendLine($"- Project: {(string.IsNullOrWhiteSpace(d.ProjectName) ? "(none matched — ask the user which project)" : d.ProjectName)}");
        sb.AppendLine($"- Due: {(d.DueDate.HasValue ? d.DueDate.Value.ToString("yyyy-MM-dd") : "(none)")}");
        sb.AppendLine($"- Note: {d.Note}");
        sb.AppendLine();
        sb.AppendLine("Show this to the user and ask them to confirm or change anything. Once they're happy, call `create_planner_task` with these values (title, project_name, start_by, note) to create it.");
        return sb.ToString();
    }
}
