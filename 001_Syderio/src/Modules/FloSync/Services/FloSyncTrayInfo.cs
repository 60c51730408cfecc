namespace Syderio.Modules.FloSync.Services
{
    /// <summary>The tray icon's state and the tooltip that goes with it.</summary>
    public sealed record FloSyncTrayInfo(FloSyncTrayState State, string Tooltip);
}
