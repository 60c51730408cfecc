namespace Syderio.Modules.AiAssistant.Models;

/// <summary>One folder of a <see cref="ProjectTemplate"/>, with an optional purpose.</summary>
public class TemplateFolder
{
    public string Path { get; set; } = "";
    public string? Purpose { get; set; }
}
