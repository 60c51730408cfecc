namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What the bring-in checks read about the site and this PC. Each fact comes in as a value or a
/// delegate, so the checks themselves do not touch the disk.
/// </summary>
public sealed class BringInContext
{
    public required FloSyncSite Site { get; init; }
    public required string RootFolder { get; init; }
    public bool IsOwner { get; init; }
    public required Func<IReadOnlyList<FloSyncFolder>> Folders { get; init; }
    public Func<IReadOnlyList<BringInTarget>>? Targets { get; init; }
    public Func<IReadOnlyList<WhoSameAsOption>>? SameAs { get; init; }
    /// <summary>
    /// Returns the reason adding is closed, or null when open. The default never closes it.
    /// </summary>
    public Func<string?> NotAvailable { get; init; } = () => null;
    public Func<string?> DeviceId { get; init; } = () => null;
    /// <summary>
    /// Checks reach the disk only through Probe, so a test can swap in its own probe.
    /// </summary>
    public BringInProbe Probe { get; init; } = BringInProbe.Real;
}
