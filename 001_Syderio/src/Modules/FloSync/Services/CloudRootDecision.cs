namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Choice made when checking the cloud root folder.
/// </summary>
public enum CloudRootDecision { Nothing, MoveLegacy, BothExist }
