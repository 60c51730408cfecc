namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Result of adding a folder. <paramref name="Message"/> is a clear
/// user-facing reason when <paramref name="Ok"/> is false; the caller shows it verbatim.
/// </summary>
public sealed record FolderAddResult(bool Ok, string Message, FloSyncFolder? Folder = null);
