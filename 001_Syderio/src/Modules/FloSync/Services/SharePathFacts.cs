namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What is known about the thing being shared. <see cref="NotThere"/> is what
/// it looks like when the path does not exist.
/// </summary>
public sealed record SharePathFacts(bool Exists, bool IsFolder, bool HiddenOrSystem, bool LinkOnTheWay)
{
    /// <summary>
    /// All flags are false, so a missing path is never treated as a folder, hidden or a link.
    /// </summary>
    public static SharePathFacts NotThere { get; } = new(false, false, false, false);
}
