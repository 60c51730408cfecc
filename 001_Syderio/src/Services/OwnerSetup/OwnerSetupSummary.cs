namespace Syderio.Services.OwnerSetup;

/// <summary>
/// What this run of the owner setup did, gathered by the steps for the closing screen: the
/// projects and bookings added, and the folder the projects were read from.
/// </summary>
public sealed class OwnerSetupSummary
{
    public int ProjectsAdded { get; set; }
    public int BookingsAdded { get; set; }
    public string? ScannedFolder { get; set; }
}
