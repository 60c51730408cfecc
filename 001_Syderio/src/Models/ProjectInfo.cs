namespace Syderio.Models;

/// <summary>
/// A project as the timesheet offers it: a row of the Projects table, or one built from the shared
/// project list with its company and department.
/// </summary>
public class ProjectInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? FolderRoot { get; set; }
    public string Color { get; set; } = "#4A90D9";

    /// <summary>Added by hand rather than found by automatic detection.</summary>
    public bool IsManual { get; set; }

    /// <summary>How often the project was picked; the lists put the most used first.</summary>
    public int UsageCount { get; set; }

    public string Company { get; set; } = "";
    public string Department { get; set; } = "";

    public override string ToString() => Name;
}
