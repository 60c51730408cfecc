namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// A project's filing structure: its folders and which folder serves each purpose (emails,
/// meetings, drawings...). Stored as JSON with snake_case names.
/// </summary>
public class ProjectTemplate
{
    public int Version { get; set; }

    /// <summary>The starter it was made from, e.g. "generic" or "ai-custom".</summary>
    public string? Starter { get; set; }

    /// <summary>Folder paths relative to the project root, with forward slashes.</summary>
    public List<TemplateFolder> Folders { get; set; } = new();

    /// <summary>Purpose key to the folder bound to it.</summary>
    public Dictionary<string, PurposeBinding> Purposes { get; set; } = new();

    public Dictionary<string, object?>? Notes { get; set; }
}
