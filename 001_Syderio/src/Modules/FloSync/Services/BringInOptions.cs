/*
 * Holds init-only settings for a bring-in step: a required root folder plus optional mover, probe,
 * device id and link callbacks.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed class BringInOptions
{
    public MoveOptions? Mover { get; init; }
    public string RootFolder { get; init; }
    public BringInProbe? Probe { get; init; }
    public string? DeviceId { get; init; }
    public System.Func<FloSyncFolder, string>? LinkPathOf { get; init; }
    public System.Func<string, string, string>? CreateLink { get; init; }
}
