namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Result of listing the deleted box.
/// </summary>
public enum DeletedBoxListingStatus { Missing, Ok, Unreadable }
