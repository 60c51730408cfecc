namespace Syderio.Modules.FloSync.Services;

public sealed partial class TakeoverEngine
{
    /// <summary>
    /// Outcome of a stale-archive swap: resulting folder state, swapped count, log lines and
    /// problems.
    /// </summary>
    public sealed record SwapResult(
        TakeoverFolderState State, int Swapped, List<string> Log, List<string> Problems);

    public sealed record ClashRenameResult(List<TakeoverClash> Renamed, int Pending);

    /// <summary>
    /// Progress for one slice of stale items; More signals further slices remain.
    /// </summary>
    private sealed record StaleSlice(
        int ToBin, int Held, List<StaleKeptItem> Failed, bool More, string? Problem);
}
