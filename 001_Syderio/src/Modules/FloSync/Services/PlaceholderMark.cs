/*
 * Records whether a path is a placeholder, its pin value, and whether it is in sync, with None as
 * the all-false, zero-pin value.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record PlaceholderMark(bool IsPlaceholder, int Pin, bool InSync)
{
    public static readonly PlaceholderMark None = new(false, 0, false);
}
