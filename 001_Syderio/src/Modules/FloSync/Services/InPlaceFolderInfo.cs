namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One folder's keep mode plus its daily counts for the detail page.
/// Problem is the reason the reconcile could not finish a run, e.g. the 50k
/// what's here listing cap: the mode still holds (the daily snapshot counted
/// what it got), the counts show as unknown.
/// </summary>
public sealed record InPlaceFolderInfo(InPlaceMode Mode, bool Running, bool FolderKeepAll, bool PcKeepAll,
    bool CloudKeepAll, int Placeholders, string Problem = null)
{
    /// <summary>
    /// The hard switch lock: PC or cloud keep-all holds the folder, so pausing can't
    /// just unmark anything. True once either of the two is set.
    /// </summary>
    public bool SwitchLocked => PcKeepAll || CloudKeepAll;
}
