namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Possible results of one engine step.
/// </summary>
public enum FloSyncEngineStep { Nothing, Set, End, CannotHold }
