namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// What is known about the VHD behind a drive letter: the file, whether it is mounted,
    /// and how its identity was checked.
    /// </summary>
    public sealed record FloVhdStatus(
        char Letter,
        string VhdPath,
        bool VhdFileExists,
        bool Mounted,
        string Label,
        bool IsFloDrive,
        string Status,
        string Detail,
        FloVhdIdentityProbe IdentityProbe = FloVhdIdentityProbe.NotChecked,
        bool HasExpectedVolumeShape = false,
        bool VolumeInfoAvailable = false);
}
