namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Phase of a cloud run.
/// </summary>
public enum CloudRunPhase { Idle, Checking, Transferring }
