namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The rule that decides whether copying the other person's files back in may start at
/// all, by what it says about each company's own cloud.
/// </summary>
public sealed class MyCopyAvailabilityPolicy
{
    /// <summary>
    /// On (the default) = a run starts only when at least one company shares a cloud folder
    /// AND every company that does is running its cloud app or its sync program.
    /// Off = nothing gated — the run starts whenever there is work.
    /// </summary>
    public bool OnlyCloudCompanies { get; init; } = true;

    /// <summary>
    /// The live answer; tests set it around their own scope.
    /// </summary>
    public static MyCopyAvailabilityPolicy Current { get; set; } = new();
}
