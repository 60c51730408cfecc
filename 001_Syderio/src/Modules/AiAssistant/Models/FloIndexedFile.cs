namespace Syderio.Modules.AiAssistant.Models;

/// <summary>One file of a project as stored in Flo's local file index.</summary>
public class FloIndexedFile
{
    public string ProjectName { get; set; } = "";
    public string FullPath { get; set; } = "";

    /// <summary>Relative to the project root, with forward slashes.</summary>
    public string RelativePath { get; set; } = "";

    public long SizeBytes { get; set; }

    /// <summary>Last write time, in UTC.</summary>
    public DateTime ModifiedAt { get; set; }

    /// <summary>Lower case, without the dot.</summary>
    public string Extension { get; set; } = "";

    public string? OneLineNote { get; set; }
}
