/*
 * Builds free-up results: Done succeeds with empty reason, No fails outright, Later fails but
 * requests retry.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record InPlaceFreeUpResult(bool Ok, string Reason, bool Retry = false)
{
    public static InPlaceFreeUpResult Done => new(true, "");
    public static InPlaceFreeUpResult No(string reason) => new(false, reason);
    public static InPlaceFreeUpResult Later(string reason) => new(false, reason, true);
}
