using System.IO;

namespace Syderio.Modules.FloDrive.Services.QDriveLock;

/// <summary>
/// Every file the QDriveLock agent and the applications exchange, named once.
/// <para>
/// What lives on disk is the agent's state, the allowance, the status and the enrolment,
/// plus the unlock and lock request files the applications leave for the agent to take.
/// </para>
/// </summary>
public sealed record QDriveLockLocations(
    string StateFile,
    string AllowanceFile,
    string StatusFile,
    string EnrolmentFile,
    string UnlockRequest,
    string LockRequest
) {
    /// <summary>The one installation for this computer.</summary>
    public static QDriveLockLocations Machine { get; } =
        new(
            @"C:\ProgramData\Syderio\QDriveLock\state.json",
            @"C:\ProgramData\Syderio\QDriveLock\allowance.json",
            @"C:\ProgramData\Syderio\QDriveLock\status.json",
            @"C:\ProgramData\Syderio\QDriveLock\enrolment.json",
            @"C:\ProgramData\Syderio\FloDriveRequests\qdrive-unlock.request",
            @"C:\ProgramData\Syderio\FloDriveRequests\qdrive-lock.request"
        );

    /// <summary>A fresh, writable installation all of its own, under one folder.</summary>
    public static QDriveLockLocations Under(string folder) => new(
        Path.Combine(folder, "state.json"),
        Path.Combine(folder, "allowance.json"),
        Path.Combine(folder, "status.json"),
        Path.Combine(folder, "enrolment.json"),
        Path.Combine(folder, "requests", "qdrive-unlock.request"),
        Path.Combine(folder, "requests", "qdrive-lock.request"));
}
