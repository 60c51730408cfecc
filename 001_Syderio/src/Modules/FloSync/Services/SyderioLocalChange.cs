namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A change in the shared folder on disk.
/// <para>
/// <paramref name="RelativePath"/> is relative to the root of the folder it was read from.
/// <paramref name="Deleted"/> is true when the path is gone. <paramref name="IsDirectory"/> is whether
/// the path was a directory.
/// </para>
/// </summary>
public sealed record SyderioLocalChange(string RelativePath, bool Deleted, bool IsDirectory);
