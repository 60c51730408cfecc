namespace Syderio.Models;

/// <summary>
/// One stretch of time on the timeline, stored as a row of the TimeBlocks table.
/// </summary>
public class TimeBlock
{
    public long Id { get; set; }

    /// <summary>The day the block belongs to, as yyyy-MM-dd.</summary>
    public string Date { get; set; } = "";

    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string? ProjectName { get; set; }
    public string Confidence { get; set; } = "Unknown";
    public bool IsConfirmed { get; set; }
    public bool IsAdditionalTime { get; set; }
    public double AdditionalTimePercent { get; set; }
    public string? AdditionalTimeReason { get; set; }
    public string? AdditionalTimeInstructor { get; set; }
    public string? AdditionalTimeDescription { get; set; }
    public bool IsIdle { get; set; }
    public string Description { get; set; } = "";
    public int? Stage { get; set; }
    public string? Machine { get; set; }
    public string LogicalBlockId { get; set; } = "";
    public string? DecisionChainId { get; set; }

    /// <summary>"main" or "meeting"; a null lane counts as main.</summary>
    public string? Lane { get; set; } = TimeBlockLane.Main;

    /// <summary>The basis a rebuild gave the block its project on; not stored in TimeBlocks.</summary>
    public string? RebuildBasisType { get; set; }
    public string? RebuildBasisKey { get; set; }

    /// <summary>The project's colour as a hex string, for drawing the block.</summary>
    public string Color { get; set; } = "#4A90D9";

    public TimeSpan Duration => EndTime - StartTime;

    /// <summary>The length for the block's chip, e.g. "45m" or "1h 05m".</summary>
    public string DurationText => Duration.TotalHours >= 1
        ? $"{(int)Duration.TotalHours}h {Duration.Minutes:00}m"
        : $"{(int)Duration.TotalMinutes}m";

    /// <summary>The title drawn on the block: Idle, the project, or Unallocated.</summary>
    public string DisplayName => IsIdle ? "Idle" : (ProjectName ?? "Unallocated");

    public bool IsMeetingLane => TimeBlockLane.IsMeeting(Lane);
}
