/*
 * Declares a private nested record that bundles five values into one immutable value.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed partial class TakeoverEngine
{
    /// <summary>
    /// Record equality compares the Failed list by reference, not by its items.
    /// </summary>
    private sealed record StaleSlice(
        int ToBin, int Held, List<StaleKeptItem> Failed, bool More, string? Problem);
}
