using System;

namespace Syderio.Services.OwnerSetup;

/// What the device has: the drive letter of the data folder, whether that
/// folder exists, and whether it sits on the company drive.
public sealed record DriveState(char? Letter, bool Exists, bool IsFloDrive,
    bool SystemFolderReady);

/// <summary>
/// Picks the drive step for owner setup; Factory, when set, replaces the default step built from
/// the data folder.
/// </summary>
public static class OwnerSetupDrive
{
    /// Production leaves it null and every path that needs a step gets the
    /// real one.
    public static Func<IDriveSetupStep> Factory { get; set; }

    /// <summary>
    /// A Factory that returns null also falls back to ExistingDriveStep.
    /// </summary>
    public static IDriveSetupStep Resolve(Func<string> dataFolder)
        =>  Factory?.Invoke() ?? new ExistingDriveStep(dataFolder);
}
