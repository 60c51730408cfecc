namespace Syderio.Services;

/// <summary>
/// The decided plan and product face for this device, whether a switch
/// notice is owed, and whether the switch waits for a full install.
/// </summary>
public sealed record ProductDecision(
    PlanProduct Plan,
    ProductFace Face,
    bool SwitchNoticeOwed,
    bool WaitsForFullInstall = false);
