namespace Syderio.Services;

/// <summary>
/// Status of one shared data file (Projects, Employees, or Assignments), used by
/// <see cref="SharedDataStatus.StaleFileNames"/>.
/// </summary>
public sealed record SharedDataFileStatus(
    string FileName,
    bool Succeeded,
    string? Error,
    string Source,
    bool FileExists,
    bool PlaceholderExists,
    DateTime? FileMtimeUtc,
    long FileLength)
{
    /// <summary>
    /// True when this file's data came from the cache, or when loading failed while a
    /// placeholder for the file exists.
    /// </summary>
    public bool IsStale =>
        string.Equals(Source, "cache", StringComparison.Ordinal)
        || (!Succeeded && PlaceholderExists);
}
