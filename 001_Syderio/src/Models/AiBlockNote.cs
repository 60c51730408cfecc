namespace Syderio.Models;

/// <summary>
/// The AI's verdict on one slot (description, project and outcome), a row of the AiBlockNotes table.
/// </summary>
public class AiBlockNote
{
    public string Date { get; set; } = "";
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string? Description { get; set; }
    public string? ProjectName { get; set; }
    public string? Outcome { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
