namespace Syderio.Modules.FarmGent.Views;

/// <summary>
/// One picture the viewer can show: a file on the Q folder (Path), or a picture from the farm
/// archive whose bytes arrive later (LoadBytes), with the line to show while they are on their way.
/// </summary>
public sealed class FarmPictureItem
{
    public string Name { get; init; } = "";
    public string? Path { get; init; }
    /// <summary>Null bytes mean the picture could not be had.</summary>
    public Func<CancellationToken, Task<byte[]?>>? LoadBytes { get; init; }
    public Func<string>? Status { get; init; }
}
