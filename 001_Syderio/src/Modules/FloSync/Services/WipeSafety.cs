namespace Syderio.Modules.FloSync.Services;

/// <summary>What a wipe may lean on to keep the user's files rather than delete them.</summary>
public sealed class WipeSafety
{
    /// <summary>
    /// All init-only: set once when built, and each may stay null.
    /// </summary>
    public HeldManifest? Held { get; init; }

    public IRecycler? Recycler { get; init; }

    public string? KeptRoot { get; init; }

    public DateTime? Now { get; init; }
}
