namespace Syderio.Models;

/// <summary>
/// A project the timesheet can book to, a row of the local Projects table; Company and Department
/// come from the shared project list.
/// </summary>
public class ProjectInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? FolderRoot { get; set; }
    public string Color { get; set; } = "#4A90D9";
    public bool IsManual { get; set; }
    public int UsageCount { get; set; }
    public string Company { get; set; } = "";
    public string Department { get; set; } = "";
}
