namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// One outstanding item of a project: a site instruction, NCR, approval or Planner task.
/// </summary>
public class FloOpenItem
{
    /// <summary>"instruction", "ncr", "approval" or "planner_task".</summary>
    public string Kind { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? Person { get; set; }
}
