namespace Syderio.Modules.TimeTracker.Views;

/// <summary>One project's row in the day's summary beside the timeline.</summary>
public sealed class ProjectSummaryItem
{
    public string Name { get; set; } = "";
    public double TotalHours { get; set; }
    public string Color { get; set; } = "#CCCCCC";
    public bool HasAdditionalTime { get; set; }
    public double AdditionalTimePercent { get; set; }
    public double AdditionalTimeMinutes { get; set; }

    /// <summary>One of the three most used projects, listed first.</summary>
    public bool IsTopProject { get; set; }
}
