namespace Syderio.Modules.FloSync.Services;

/// <summary>The outcome of letting go of a share: whether it worked, and what was reported.</summary>
/// <param name="Ok">Whether the share was let go.</param>
/// <param name="Message">What was reported.</param>
public sealed record MyCopyStopResult(bool Ok, string Message);
