using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Eintrag im Gerätekatalog eines Standorts: welches Gerät, auf welchem
/// Rechner, von welchem Benutzer, mit welchem Stand.
/// </summary>
public sealed record FloSyncDeviceEntry(
    string DeviceId, string Machine, string UserName, DateTime UpdatedUtc,
    // Öffentlicher Schlüssel des Geräts + sein Fingerabdruck.
    string? PublicKey = null, string? KeyFingerprint = null,
    // Cloud-Bereitschaft des Geräts.
    bool CloudReady = false,
    // Das Gerät behandelt den gesamten Ordner als Sicherung.
    bool KeepAll = false,
    // Ordner-IDs, die dieses Gerät vollständig als Sicherung hält.
    IReadOnlyList<string>? KeepAllFolders = null,
    // Installierte Version und Art der App.
    string? AppVersion = null,
    string? AppKind = null,
    DateTime? AppVersionSinceUtc = null,
    FloSyncLockState? Locks = null,
    IReadOnlyList<DriveEncryptionEntry>? DriveEncryption = null,
    MachineLoad? Load = null,
    IReadOnlyList<ReportedProblem>? Problems = null,
    // Zahl der im Gerät wirksamen Ordnerregeln.
    int FolderRules = 0,
    // Gerät des Standortinhabers.
    bool IsOwnerDevice = false,
    // Schutzmarkierung eines Geräts.
    FloSyncHoldMark? Hold = null)
{
    /// <summary>Rebuilt from the computer's link file because its card could not be read.</summary>
    public bool FromLinksFallback { get; init; }

    /// <summary>Hält dieses Gerät den vollständigen Ordner bewusst als Sicherung?</summary>
    public bool KeepsAllOf(string folderId)
        => KeepAll || KeepAllFolders is not null
                   && KeepAllFolders.Contains(folderId, StringComparer.Ordinal);

    /// <summary>Benutzer (Rechner); ohne Benutzer nur der Rechnername.</summary>
    public string DisplayName
        => string.IsNullOrWhiteSpace(UserName)
            ? Machine
            : UserName + " (" + Machine + ")";
}
