namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which copy of a code-folder file wins when a file of mine arrives and the server already holds
/// one of the same name.
///
/// Kept as a live setting of its own, apart from the per-run options.
/// </summary>
public sealed class MyCopyCodeFolderPolicy
{
    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public CodeFolderRule Rule { get; init; }

    /// <summary>
    /// How much later the drive's copy has to be before it wins. Two seconds.
    /// </summary>
    public TimeSpan NewerBy { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The live answer; tests set it around their own scope.
    /// </summary>
    public static MyCopyCodeFolderPolicy Current { get; set; } = new();
}
