namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Kinds of folder found on a drive.
/// </summary>
public enum DriveFolderKind { FloSync, Resilio, Plain }
