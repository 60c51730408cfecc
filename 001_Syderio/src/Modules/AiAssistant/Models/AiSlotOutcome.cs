namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// How one slot was resolved (outcome, the AI's answer, colour reason and every group verdict),
/// a row of the AiSlotOutcomes table.
/// </summary>
public class AiSlotOutcome
{
    public string Date { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string? Outcome { get; set; }
    public string? AiAnswer { get; set; }
    public string? ColourReason { get; set; }
    public string? ProjectName { get; set; }
    public string? Why { get; set; }
    public string? GroupsJson { get; set; }
    public int AiCalls { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
