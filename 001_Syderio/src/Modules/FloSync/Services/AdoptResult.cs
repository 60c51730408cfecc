/*
 * Carries an adopt attempt's outcome: success with a version-match flag, failure with a reason, or
 * the already-held case.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record AdoptResult(bool Ok, string Reason, bool AlreadyHeld = false, bool VersionMatches = false)
{
    public static AdoptResult Done(bool versionMatches) => new(true, "", VersionMatches: versionMatches);
    public static AdoptResult No(string reason) => new(false, reason);
    /// <summary>
    /// Held counts as a failure, with AlreadyHeld set to distinguish it from refusals made through
    /// No.
    /// </summary>
    public static AdoptResult Held() => new(false, "this computer already holds the file", AlreadyHeld: true);
}
