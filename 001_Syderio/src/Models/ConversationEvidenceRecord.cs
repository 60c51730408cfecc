namespace Syderio.Models;

/// <summary>
/// What an AI chat window showed at one capture (its project chip, title and the user's own
/// messages), a row of the ConversationEvidence table.
/// </summary>
public class ConversationEvidenceRecord
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Date { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string? AppTag { get; set; }
    public string? ProjectChip { get; set; }
    public string? ChatTitle { get; set; }
    public IReadOnlyList<string> UserMessages { get; set; } = Array.Empty<string>();
    public DateTime CapturedUtc { get; set; }
    public string? Machine { get; set; }
}
