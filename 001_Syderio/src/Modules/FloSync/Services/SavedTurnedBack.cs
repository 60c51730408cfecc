/*
 * Settable pairing of a path with a time; Path starts empty, not null.
 */
using System;
namespace Syderio.Modules.FloSync.Services;
public sealed class SavedTurnedBack
{
    public DateTime Utc { get; set; }
    public string Path { get; set; } = "";
}
