namespace Syderio.Modules.TimeTracker.Services;

/// <summary>A meeting app's window title as observed at a moment.</summary>
public sealed record MeetingPresence(string App, string Title, DateTime ObservedAt);
