namespace Syderio.Models;

/// <summary>One row of a slot's activity breakdown: a program and context, and the time it took.</summary>
public class SlotActivityBreakdown
{
    public string Label { get; set; } = "";

    /// <summary>The process name, which picks the row's app badge.</summary>
    public string Detail { get; set; } = "";

    public string SecondaryDetail { get; set; } = "";
    public int Seconds { get; set; }

    /// <summary>For example, 125 seconds gives "2m 5s" and 45 gives "45s".</summary>
    public string TimeText => Seconds >= 60 ? $"{Seconds / 60}m {Seconds % 60}s" : $"{Seconds}s";
}
