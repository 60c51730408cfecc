namespace Syderio.Modules.AiAssistant.Models;

/// <summary>One folder of a <see cref="ProjectTemplate"/> shown as a tree.</summary>
public class TemplateTreeNode
{
    public string Name { get; set; } = "";

    /// <summary>The folder's path relative to the project root, with forward slashes.</summary>
    public string FullPath { get; set; } = "";

    public string? Purpose { get; set; }
    public bool IsRoot { get; set; }
    public List<TemplateTreeNode> Children { get; } = new();
}
