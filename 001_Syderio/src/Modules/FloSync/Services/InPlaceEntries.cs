namespace Syderio.Modules.FloSync.Services;

using System;

// Plain records: the diff core only sees record values.
public sealed record DiskEntry(string Rel, bool IsDirectory, long Length, DateTime ModifiedUtc,
    DiskKind Kind, bool ReadOnly, PinState Pin = PinState.None, bool InSync = false);

/// <summary>
/// Size and time as recorded at the last sync; used to spot local edits and stale placeholders.
/// </summary>
public sealed record KnownPlaceholder(long Size, DateTime ModifiedUtc);
