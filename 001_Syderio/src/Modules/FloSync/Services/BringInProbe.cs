using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Disk questions the assessment asks.</summary>
public sealed class BringInProbe
{
    /// <summary>
    /// The shared instance that asks the real disk; a test can build its own probe and replace
    /// single questions through init.
    /// </summary>
    public static BringInProbe Real { get; } = new();

    public Func<string, bool> DirectoryExists { get; init; } = Directory.Exists;

    /// <summary>
    /// True for a file as well as a directory, so a name taken by a plain file also counts as
    /// existing.
    /// </summary>
    public Func<string, bool> PathExists { get; init; } = p => Directory.Exists(p) || File.Exists(p);
    public Func<string, bool> IsLink { get; init; } = FloSyncJunction.IsLink;

    /// <summary>The space problem for <paramref name="path"/>, or null when copying fits on the drive.</summary>
    public Func<string, long, string?> SpaceProblem { get; init; }
        = (path, bytes) => new FolderMover().SpaceProblem(path, bytes, 0L);
}
