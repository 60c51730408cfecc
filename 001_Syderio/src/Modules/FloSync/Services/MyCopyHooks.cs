namespace Syderio.Modules.FloSync.Services;

/// <summary>Hooks into the actual work, each step reporting where it is, without a module dependency.</summary>
public sealed class MyCopyHooks
{
    /// <summary>Called with the name of each step as it is reached.</summary>
    public Action<string>? Step { get; init; }
}
