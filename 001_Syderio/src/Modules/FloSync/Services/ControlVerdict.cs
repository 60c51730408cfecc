namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Result of checking a control file.
/// </summary>
public enum ControlVerdict { Valid, Missing, BadSignature, WrongKey, WrongPurpose, HashMismatch, OlderSequence, Unreadable }
