namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One shipped build. <paramref name="ReleasedUtc"/> is the last write time of the installer
/// inside the build folder.
/// </summary>
public sealed record FloSyncRelease(string Version, DateTime ReleasedUtc);

/// <summary>
/// What is shipped next to the box, per kind. Either may be missing: a site whose build folder
/// carries no Server installer yet has NO Server version, and that must read as "unknown",
/// never as a Desktop version wearing a Server label.
/// </summary>
public sealed record FloSyncLatestVersions(FloSyncRelease? Desktop, FloSyncRelease? Server)
{
    /// <summary>
    /// Both kinds are unknown, which is used when there is no build folder at all.
    /// </summary>
    public static FloSyncLatestVersions Unknown { get; } = new(null, null);

    /// <summary>Null for any kind this build does not ship an installer for.</summary>
    public FloSyncRelease? For(string? kind) => FloSyncAppKinds.Normalize(kind) switch
    {
        FloSyncAppKinds.Server => Server,
        FloSyncAppKinds.Desktop => Desktop,
        _ => null,
    };
}
