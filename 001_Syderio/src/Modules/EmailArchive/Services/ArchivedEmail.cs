namespace Syderio.Modules.EmailArchive.Services;

/// <summary>One email read out of Outlook for saving into a project folder.</summary>
public sealed class ArchivedEmail
{
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    /// <summary>Null when the CC line could not be read.</summary>
    public string? Cc { get; init; }
    public DateTime ReceivedDate { get; init; }
    public string Body { get; init; } = "";
    /// <summary>The internet Message-ID, or the Outlook EntryID when there is none.</summary>
    public string MessageId { get; init; } = "";
    public string OutlookFolderPath { get; init; } = "";
}
