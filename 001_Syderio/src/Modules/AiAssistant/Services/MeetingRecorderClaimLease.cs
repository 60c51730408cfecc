/*
 * Holds at most one recorder claim: a family string plus a generation counter that rises on every
 * Start, Invalidate and successful TakeForRelease. Callers keep the generation that Start returns
 * and pass it back. A caller whose claim was since replaced or released fails IsCurrent, and its
 * Invalidate is ignored. IsReleaseCurrent confirms that no newer Start happened after a release.
 */
namespace Syderio.Modules.AiAssistant.Services;

internal sealed class MeetingRecorderClaimLease
{
    private string? _family;
    private long _generation;

    /// <summary>
    /// A null, empty or whitespace family counts as no lease.
    /// </summary>
    public bool HasActiveLease => !string.IsNullOrWhiteSpace(_family);

    public long Start(string family)
    {
        _family = family;
        return ++_generation;
    }

    public bool IsCurrent(string? family, long generation)
        => string.Equals(_family, family, StringComparison.Ordinal)
           && _generation == generation;

    public void Invalidate(string family, long generation)
    {
        if (!IsCurrent(family, generation))
            return;

        _family = null;
        _generation++;
    }

    public MeetingRecorderClaimRelease? TakeForRelease(
        string? expectedFamily = null,
        long? expectedGeneration = null)
    {
        if (string.IsNullOrWhiteSpace(_family)
            || (expectedFamily is not null && !string.Equals(_family, expectedFamily, StringComparison.Ordinal))
            || (expectedGeneration.HasValue && _generation != expectedGeneration.Value))
        {
            return null;
        }

        var family = _family!;
        var leaseGeneration = _generation;
        _family = null;
        // Example: taking a lease held at generation 3 yields LeaseGeneration 3 and
        // ReleaseGeneration 4. A later Start would return 5.
        return new MeetingRecorderClaimRelease(family, leaseGeneration, ++_generation);
    }

    public bool IsReleaseCurrent(MeetingRecorderClaimRelease release)
        => _family is null && _generation == release.ReleaseGeneration;
}

/// <summary>
/// Identifies one released lease: its family, the generation it held, and the generation
/// reached by releasing it.
/// </summary>
internal readonly record struct MeetingRecorderClaimRelease(
    string Family,
    long LeaseGeneration,
    long ReleaseGeneration);
