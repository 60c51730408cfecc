namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What FloSync may assume about the old replication tool: which kinds of it write in two steps.
/// Tests replace <see cref="Current"/> around their own scope.
/// </summary>
public sealed class MyCopyOldToolPolicy
{
    /// <summary>Whether the cloud-backed kinds of the old tool are treated as writing in two steps.</summary>
    public bool TwoStepForCloudTools { get; init; } = true;

    /// <summary>
    /// Every kind is treated as writing in one step while TwoStepForCloudTools is off.
    /// </summary>
    public bool IsTwoStep(OldToolKind kind)
        => TwoStepForCloudTools && kind is OldToolKind.OneDrive or OldToolKind.Dropbox or OldToolKind.GoogleDrive
                                       or OldToolKind.OtherCloudFiles;

    /// <summary>The live answer; tests set it around their own scope.</summary>
    public static MyCopyOldToolPolicy Current { get; set; } = new();
}
