namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How a set of files dropped plainly into my folder is handled while copying runs.
/// </summary>
public sealed class MyCopyPlainDragPolicy
{
    /// <summary>
    /// How long copying whole folders is held back while plainly dropped files are still going across.
    /// </summary>
    public TimeSpan Window { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Below this many files, the files are started at once.</summary>
    public int BulkFiles { get; init; } = 20;

    /// <summary>How long the progress indicator keeps showing. Thirty minutes.</summary>
    public TimeSpan ShowFor { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Off unless set, since a bool starts false.
    /// </summary>
    public bool HoldBack { get; init; }

    /// <summary>The live answer; tests set it around their own scope.</summary>
    public static MyCopyPlainDragPolicy Current { get; set; } = new();
}
