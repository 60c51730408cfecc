namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// State of an item in the deleted box.
/// </summary>
public enum DeletedBoxState { Moving, Boxed, Restoring, Purging }
