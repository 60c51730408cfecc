namespace Syderio.Modules.AiAssistant.Models;

/// <summary>The folder a purpose of a <see cref="ProjectTemplate"/> files into.</summary>
public class PurposeBinding
{
    /// <summary>Relative to the project root; null while the purpose is not bound.</summary>
    public string? Path { get; set; }

    /// <summary>The purpose is deliberately left without a folder.</summary>
    public bool Omitted { get; set; }

    /// <summary>Who bound it, e.g. "wizard", "manual" or "auto-link".</summary>
    public string? SetBy { get; set; }
    public DateTime SetAt { get; set; }

    /// <summary>The Outlook folder whose mail files into this purpose.</summary>
    public string? OutlookSource { get; set; }
}
