namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A phone inside the satellite ring around the server.
/// </summary>
public sealed record RingPhone(string TargetId, string Label, string SubLabel, bool Online,
    bool Transferring, string AnchorId, string Tooltip, string PersonName);
