using System;

namespace Syderio.Services;

/// <summary>A stretch the user was away from the PC, reported when they come back.</summary>
public sealed class IdleEvent
{
    public DateTime IdleStart { get; set; }
    public DateTime IdleEnd { get; set; }
    public TimeSpan Duration { get; set; }
}
