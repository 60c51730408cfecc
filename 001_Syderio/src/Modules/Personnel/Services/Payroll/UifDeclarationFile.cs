using System.Collections.Generic;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// The employer who creates a UIF declaration: the Department of Labour UIF reference, the
/// PAYE reference and the contact the UIF replies to.
/// </summary>
public sealed class UifCreator
{
    public string? UifReference { get; set; }
    public string? PayeReference { get; set; }
    public string? ContactPerson { get; set; }
    public string? ContactTelephone { get; set; }
    public string? ContactEmail { get; set; }
    public string? EmployerEmail { get; set; }
    /// <summary>True for a LIVE file the UIF stores, false for a TEST file.</summary>
    public bool Live { get; set; }
}

/// <summary>
/// A UIF declaration file ready to save: its required name, its text, how many employees it
/// declares, the problems the UIF would reject it for and the notes that do not stop it.
/// </summary>
public sealed record UifDeclarationFile(string FileName, string Content, int Employees,
    IReadOnlyList<string> Problems, IReadOnlyList<string> Notes)
{
    public bool Ready => Problems.Count == 0;
}
