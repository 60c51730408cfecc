namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How one cloud sync of a folder went. Refused means a guard stopped it before anything was
/// changed; Files and Bytes are what the cloud folder holds afterwards.
/// </summary>
public sealed record CloudSyncResult(bool Ok, bool Refused, string Message, long Files, long Bytes)
{
    /// <summary>Conflicted files renamed aside by this run, as (old, new) paths relative to the folder.</summary>
    public IReadOnlyList<(string Old, string New)> RenamedConflicts { get; init; } = Array.Empty<(string, string)>();

    /// <summary>Conflicted files that could not be renamed yet; the next run tries them again.</summary>
    public IReadOnlyList<string> PendingConflicts { get; init; } = Array.Empty<string>();

    public bool DidResync { get; init; }
    public bool DidForce { get; init; }
    public bool DidDownload { get; init; }
    public bool DidUpload { get; init; }

    /// <summary>True when the message already names the folder.</summary>
    public bool NamesFolder { get; init; }

    /// <summary>Set where several results were combined; otherwise the message decides.</summary>
    public bool? TemporaryOverride { get; init; }

    /// <summary>A refusal that clears by itself, so it is shown as waiting for a while before it is an error.</summary>
    public bool Temporary => TemporaryOverride ?? (Refused && CloudRefusals.IsTemporary(Message));
}
