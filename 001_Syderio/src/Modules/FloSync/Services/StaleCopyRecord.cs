/*
 * Holds one folder's clean-up progress as a record updated through init-only properties. A copy
 * made with "with" shares the same mutable KeptNames list.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The progress of a stale-copy clean-up for one folder.</summary>
public sealed record StaleCopyRecord
{
    public string FinishedKey { get; init; } = "";
    public DateTime StartedUtc { get; init; }
    public DateTime? DoneUtc { get; init; }
    public int ToBin { get; init; }
    public int Held { get; init; }
    public int Kept { get; init; }
    public List<string> KeptNames { get; init; } = new List<string>();
    public int Passes { get; init; }
    public string Problem { get; init; } = "";
    public bool CardWritten { get; init; }
}
