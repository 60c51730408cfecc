/*
 * Models the data gathered when a new project is set up, plus the records for a pending setup
 * request and for a user's reply to it. NewProjectInfo derives a full name and two mail-folder
 * names from the typed fields. One special-cased ProjectType value gets a contract-number prefix
 * and a fixed parent folder. Every other type is built around the municipality. PendingProject and
 * ProjectResponse are plain property bags that keep their dates as strings.
 */
namespace Syderio.Modules.TimeTracker.ProjectSetup.Models;

public class NewProjectInfo
{
    public string ProjectName { get; set; } = "";
    public string ProjectType { get; set; } = "Municipal";
    public string Municipality { get; set; } = "";
    public string ContractNumber { get; set; } = "";
    public string ProjectManager { get; set; } = "";
    public string Company { get; set; } = "Prilebex";
    public string Department { get; set; } = "Engineering";
    public bool IsNewMunicipality { get; set; }

    /// <summary>
    /// For the special type, a blank contract number leaves just the name, because Trim removes the
    /// leading space. Every other type goes through Combine.
    /// </summary>
    public string FullProjectName => ProjectType == "SANRAL"
        ? $"{ContractNumber} {ProjectName}".Trim()
        : Combine(Municipality, ProjectName);

    /// <summary>
    /// Other types use the municipality in invariant upper case as the parent folder.
    /// </summary>
    public string OutlookParentFolder => ProjectType == "SANRAL"
        ? "N.ATIONAL SANRAL"
        : Municipality.ToUpperInvariant();
    /// <summary>
    /// This is the raw project name, not FullProjectName, so the municipality is not repeated
    /// inside its own parent folder.
    /// </summary>
    public string OutlookChildFolder => ProjectName;

    public string? OneDriveFolderPath { get; set; }
    public string? OutlookFolderPath { get; set; }
    public string? EmailCorrespondencePath { get; set; }
    public int AssignedProjectId { get; set; }
    public IReadOnlyList<string> TemplateFilesNotCopied { get; set; } = Array.Empty<string>();
    public Syderio.Modules.AiAssistant.Models.ProjectTemplate? FilingSnapshot { get; set; }

    /// <summary>Avoid a duplicated municipality when an operator retypes it in the project name.</summary>
    private static string Combine(string? municipality, string name)
    {
        string clean = (name ?? "").Trim();
        string municipal = (municipality ?? "").Trim();
        // A blank municipality returns the trimmed name alone.
        if (municipal.Length == 0) return clean;
        // Example: municipality 'Town' with name 'Road upgrade' gives 'Town - Road upgrade'. The
        // names 'town', 'Town - Road' and 'Town Road' come back unchanged. 'Townsend Road' is
        // still prefixed, because the match needs a space after the municipality.
        if (clean.Equals(municipal, StringComparison.OrdinalIgnoreCase)
            || clean.StartsWith(municipal + " - ", StringComparison.OrdinalIgnoreCase)
            || clean.StartsWith(municipal + " ", StringComparison.OrdinalIgnoreCase))
            return clean;
        return municipal + " - " + clean;
    }
}

public class PendingProject
{
    public Guid RequestId { get; set; }
    public Guid ProjectId { get; set; }
    public string FullProjectName { get; set; } = "";
    public string ProjectType { get; set; } = "";
    public string OutlookParentFolder { get; set; } = "";
    public string OutlookChildFolder { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string CreatedDate { get; set; } = "";
    public string ProjectManager { get; set; } = "";
    public string Recipient { get; set; } = "";
    public string EmailRelativePath { get; set; } = "";
    public string ProjectRelativePath { get; set; } = "";
    public string TemplateIdentity { get; set; } = "";
    public string FilingSnapshotJson { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a request needs a local project root unless this is cleared.
    /// </summary>
    public bool RequiresLocalRoot { get; set; } = true;
    public string? OutlookFolderPathOverride { get; set; }
}

public class ProjectResponse
{
    public Guid ProjectId { get; set; }
    public string FullProjectName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Response { get; set; } = "";
    public string ResponseDate { get; set; } = "";
}
