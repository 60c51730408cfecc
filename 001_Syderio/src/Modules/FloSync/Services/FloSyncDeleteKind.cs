namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a delete request touches, or why it may not go ahead.
/// </summary>
public enum FloSyncDeleteKind { RegisteredFolder, SeparateShare, InsideFolder, Resilio, Forbidden, NotShared, Invalid }
