
namespace Syderio.Modules.FloSync.Services;

/// <summary>The files-on-demand state at one moment: the mode, its text, how
/// many files are on this PC out of the total, and the keep-all setting.</summary>
public sealed record OnDemandSnapshot(OnDemandMode Mode, string Text, long FilesOnPc,
    long FilesTotal, bool KeepAll, bool KeepAllLocked)
{
    /// <summary>True when files-on-demand is switched on.</summary>
    public bool Active => Mode == OnDemandMode.On;
}
