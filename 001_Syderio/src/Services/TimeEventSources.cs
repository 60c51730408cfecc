namespace Syderio.Services;

/// <summary>
/// The EventSource values a block change is recorded under when no more particular source is
/// given.
/// </summary>
public static class TimeEventSources
{
    /// <summary>A block dragged or resized on the timeline by the user.</summary>
    public const string ManualDrag = "manual_drag";
}
