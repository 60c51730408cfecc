/*
 * Describes one built-in synced folder; if no Ignore list is given, IgnoreLines falls back to the
 * shared system-folder ignore lines.
 */
using System.IO;

namespace Syderio.Modules.FloSync.Services;

public sealed record SyderioBuiltInFolder(string Id, string Label, string Path, string Type, IReadOnlyList<string> Devices, bool IgnoreDelete, bool KeepVersions, IReadOnlyList<string>? Ignore = null, int? MaxConflicts = null)
{
    public IReadOnlyList<string> IgnoreLines => Ignore ?? SyderioSystemFolder.IgnoreLines;
}
