namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The metadata that describes a placeholder, without the data it stands in for.
/// </summary>
public sealed record PlaceholderInfo(
    string RelativePath,
    long Size,
    DateTime ModifiedUtc,
    bool IsDirectory);
