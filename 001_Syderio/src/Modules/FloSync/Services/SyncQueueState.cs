/*
 * Three mutable classes describe path-based records with timestamps and flags, using settable
 * properties and parameterless construction.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

public sealed class SavedFollow
{
    /// <summary>
    /// String properties default to empty, so an instance built without setting them never exposes
    /// null paths.
    /// </summary>
    public string NewPath { get; set; } = "";
    public string FromFolder { get; set; } = "";
    public string OldPath { get; set; } = "";
    public bool WasOnlineOnly { get; set; }
    public DateTime SinceUtc { get; set; }
    public bool Released { get; set; }
}

public sealed class SavedMove
{
    public string Path { get; set; } = "";
    public string Target { get; set; } = "";
    public bool IsDir { get; set; }
    public DateTime Utc { get; set; }
    public bool WasOnlineOnly { get; set; }
}

public sealed class SavedDeleteHere
{
    public string Path { get; set; } = "";
    public bool IsDir { get; set; }
    public DateTime Utc { get; set; }
}
