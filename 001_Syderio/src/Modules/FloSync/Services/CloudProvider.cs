namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Cloud services a folder can use.
/// </summary>
public enum CloudProvider { GoogleDrive, OneDrive, Nas }
