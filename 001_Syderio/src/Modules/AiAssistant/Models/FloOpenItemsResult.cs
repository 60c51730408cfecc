namespace Syderio.Modules.AiAssistant.Models;

/// <summary>A project's outstanding items, newest first, and the sources that could not be checked.</summary>
public class FloOpenItemsResult
{
    public List<FloOpenItem> Items { get; } = new();
    public List<string> SourceWarnings { get; } = new();
}
