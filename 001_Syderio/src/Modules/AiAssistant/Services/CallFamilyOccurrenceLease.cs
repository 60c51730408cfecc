namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Tracks the generation of the currently active meeting occurrence.
/// </summary>
internal sealed class CallFamilyOccurrenceLease
{
    private long _generation;
    private bool _active;

    public long Begin()
    {
        _active = true;
        return ++_generation;
    }

    public long EndCurrent()
    {
        // Returns 0 when nothing is active; Begin starts at generation 1, so 0 never names a real
        // occurrence.
        if (!_active)
            return 0;

        _active = false;
        return _generation;
    }

    /// <summary>
    /// An ended occurrence is no longer current even if its generation is still the latest.
    /// </summary>
    public bool IsCurrent(long generation) => _active && _generation == generation;
}
