namespace Syderio.Models;

/// <summary>
/// A folder marker that tells which project a file path belongs to, a row of the ProjectRoots
/// table. RootType "fixed" names the project itself; "extract" takes it from the next folder.
/// </summary>
public class ProjectRoot
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public string Marker { get; set; } = "";
    public string? ProjectName { get; set; }
    public string RootType { get; set; } = "extract";
}
