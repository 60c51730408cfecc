/*
 * Fixed switches: the fleet feature is off by constant, and a server is detected by the marker
 * folder's existence (check replaceable, defaulting to Directory.Exists).
 */
using System;
using System.IO;

namespace Syderio.Modules.FloDrive.Services.QDriveLock;

public static class QDriveLockSwitch
{
    public const bool FleetEnabled = false;
    public const string ServerInstallMarker = @"C:\ProgramData\Syderio\FloDriveServer";

    public static bool IsServerMachine(Func<string, bool> directoryExists = null) =>
        (directoryExists ?? Directory.Exists)(ServerInstallMarker);

    public static readonly string[] PinnedServerKeyFingerprints = Array.Empty<string>();
}
