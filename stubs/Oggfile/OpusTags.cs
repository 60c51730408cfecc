// Stands in for Concentus.Oggfile's OpusTags (package "Concentus.Oggfile", not served by any
// registry): the comments written into an Ogg Opus file's OpusTags header.
namespace Concentus.Oggfile;

public class OpusTags
{
    /// <summary>Each entry is written as one "KEY=value" comment, e.g. TITLE=Site meeting.</summary>
    public Dictionary<string, string> Fields { get; } = new();
}
