namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How a folder links to the cloud.
/// </summary>
public enum CloudLinkKind { None, ViaServer, ToPc }
