namespace Syderio.Modules.FloSync.Services;

// Records kept in the flag files: an area's status with its manifest, an area's move switch,
// and each device's seen report.


// ---- Manifest ----

public sealed record SyderioManifestFile(string Path, long Size, string Sha256);

/// <summary>
/// An area's recorded status. By, SettledUtc and ArchivedUtc default to null, so a status built
/// from the first four values alone carries no actor and no settle or archive time.
/// </summary>
public sealed record SyderioAreaStatus(
    SyderioArea Area,
    SyderioAreaStage Stage,
    DateTime? MovedUtc,
    IReadOnlyList<SyderioManifestFile> Manifest,
    string? By = null,
    DateTime? SettledUtc = null,
    DateTime? ArchivedUtc = null)
{
    // Nothing moved yet: general stage, no timestamps, empty manifest.
    public static SyderioAreaStatus NotMoved(SyderioArea a) => new(a, SyderioAreaStage.General, null, []);
}

// ---- The ask switch ----

public sealed record SyderioMoveSwitch(bool Enabled, bool MoveAnyway, bool Archive, string? By, DateTime? ChangedUtc)
{
    /// <summary>
    /// One shared instance with every flag false and no actor or change time; records compare by
    /// value, so any equal switch matches it.
    /// </summary>
    public static SyderioMoveSwitch Off { get; } = new(false, false, false, null, null);
}

// ---- The cross-device seen report ----

// One device's account of where each area sits as far as that device knows.
public sealed record SyderioSeen(
    string DeviceId,
    string? Version,
    IReadOnlyDictionary<SyderioArea, SyderioAreaPlace> Areas,   // where this device saw each area
    DateTime UpdatedUtc);
