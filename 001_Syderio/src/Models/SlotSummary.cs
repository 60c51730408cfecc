namespace Syderio.Models;

/// <summary>
/// One memory-aid slot on the left of the timeline: what was mostly on screen in it and the
/// breakdown behind that.
/// </summary>
public class SlotSummary
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string DominantApp { get; set; } = "";
    public string DominantDetail { get; set; } = "";
    public string? ProjectName { get; set; }
    public string? BlockDescription { get; set; }
    public List<SlotActivityBreakdown> Breakdown { get; set; } = new();

    public string TimeLabel => StartTime.ToString("HH:mm");
}
