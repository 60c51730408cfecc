namespace Syderio.Models;

/// <summary>
/// One captured moment of activity (foreground process and window), a row of the Activities table.
/// </summary>
public class ActivityRecord
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }

    /// <summary>The day of the capture, as yyyy-MM-dd.</summary>
    public string Date { get; set; } = "";

    public string ProcessName { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? ProjectName { get; set; }
    public string Confidence { get; set; } = "Unknown";
    public bool IsIdle { get; set; }
    public string? Machine { get; set; }
    public string? DeepContext { get; set; }
    public string? CaptureReason { get; set; }
    public string? RemoteSource { get; set; }

    /// <summary>Text read from the open document, stored in DocumentEvidence rather than Activities.</summary>
    public string? DocumentText { get; set; }

    /// <summary>The rule that gave the activity its project, carried to the block built from it.</summary>
    public string? AllocationBasisType { get; set; }
    public string? AllocationBasisKey { get; set; }

    /// <summary>A capture taken on the remote computer inside a Remote Desktop session.</summary>
    public bool IsRemoteSessionEvidence => !string.IsNullOrWhiteSpace(RemoteSource);
}
