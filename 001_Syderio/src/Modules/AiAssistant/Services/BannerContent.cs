/*
 * Plain data holders: BannerContent carries a BannerMode, a headline, bullet lines and an optional
 * BumpedTo text, and WhatsNewEntry pairs a version string with a headline and bullets.
 */
using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services;

public sealed class BannerContent
{
    public BannerMode Mode { get; init; }
    public string Headline { get; init; } = "";
    public IReadOnlyList<string> Bullets { get; init; } = Array.Empty<string>();
    public string? BumpedTo { get; init; }
}

public sealed class WhatsNewEntry
{
    public string Version { get; init; } = "";
    public string Headline { get; init; } = "";
    public IReadOnlyList<string> Bullets { get; init; } = Array.Empty<string>();
}
