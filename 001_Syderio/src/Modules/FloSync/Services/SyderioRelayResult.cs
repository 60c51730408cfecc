namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a relay did with the changes it turned in.
/// <para>
/// <paramref name="Applied"/> and <paramref name="Deleted"/> are the control changes that were carried
/// out. <paramref name="Refused"/> is the count of those it turned away.
/// </para>
/// </summary>
public sealed record SyderioRelayResult(int Applied, int Deleted, int Refused);
