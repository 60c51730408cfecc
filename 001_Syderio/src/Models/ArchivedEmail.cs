namespace Syderio.Models;

/// <summary>One Outlook item as read for saving to a project's email folder.</summary>
public class ArchivedEmail
{
    public string Subject { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string? Cc { get; set; }
    public DateTime ReceivedDate { get; set; }
    public string Body { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string OutlookFolderPath { get; set; } = "";
}
