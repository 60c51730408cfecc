namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// One activity group of an AMBER slot: unplaced when Evidence is null,
    /// otherwise moved onto the Evidence project.
    /// </summary>
    public sealed record AmberGroup(string? Identity, double Minutes, string? Suggested = null, string? Evidence = null);
}
