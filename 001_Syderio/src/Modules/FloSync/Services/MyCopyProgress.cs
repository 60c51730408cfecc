namespace Syderio.Modules.FloSync.Services;

/// <summary>One progress reading, for whoever is watching.</summary>
/// <param name="Phase">Scanning, Checking the location, Copying, Finishing, Done, or Stopped.</param>
/// <param name="Done">Done.</param>
/// <param name="Total">Total.</param>
/// <param name="Current">Current.</param>
public sealed record MyCopyProgress(string Phase, int Done, int Total, string? Current = null);
