namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// Data model for a breakdown row.
/// </summary>
public class BreakdownItem
{
    public string Label { get; set; } = "";
    public string TimeText { get; set; } = "";
    /// <summary>
    /// Label and TimeText start empty rather than null.
    /// </summary>
    public int Count { get; set; }
}
