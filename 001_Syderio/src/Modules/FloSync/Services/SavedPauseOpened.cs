/*
 * Settable holder of a path with its size, modification time, a global flag and a time.
 */
using System;
namespace Syderio.Modules.FloSync.Services;
public sealed class SavedPauseOpened
{
    public long Size { get; set; }
    public DateTime ModUtc { get; set; }
    public bool FromGlobal { get; set; }
    public DateTime Utc { get; set; }
    public string Path { get; set; } = "";
}
