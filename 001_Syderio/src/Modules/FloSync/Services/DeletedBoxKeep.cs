namespace Syderio.Modules.FloSync.Services;

/// <summary>How many days the Deleted Items are kept, and who set that and when.</summary>
public sealed record DeletedBoxKeep(int Days, string ChangedBy, DateTime ChangedUtc);
