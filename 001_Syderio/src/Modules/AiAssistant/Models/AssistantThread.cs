namespace Syderio.Modules.AiAssistant.Models;

/// <summary>One Assistant conversation, a row of the assistant_threads table.</summary>
public class AssistantThread
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "New conversation";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>The start of the latest message, shown in the thread list.</summary>
    public string Preview { get; set; } = "";

    /// <summary>The project the thread is tagged with; null when untagged.</summary>
    public string? ProjectName { get; set; }

    /// <summary>A project thread, tagged with a project.</summary>
    public bool IsProject => !string.IsNullOrWhiteSpace(ProjectName);
}
