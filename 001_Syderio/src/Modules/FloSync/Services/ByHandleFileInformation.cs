/*
 * Managed mirror of the Win32 BY_HANDLE_FILE_INFORMATION layout that GetFileInformationByHandle
 * fills. The field order must stay as it is, and each time, the size and the index come split into
 * 32-bit halves.
 */
namespace Syderio.Modules.FloSync.Services;

internal struct ByHandleFileInformation
{
    public uint FileAttributes;
    public uint CreationTimeLow;
    public uint CreationTimeHigh;
    public uint LastAccessTimeLow;
    public uint LastAccessTimeHigh;
    public uint LastWriteTimeLow;
    public uint LastWriteTimeHigh;
    public uint VolumeSerialNumber;
    public uint FileSizeHigh;
    public uint FileSizeLow;
    public uint NumberOfLinks;
    public uint FileIndexHigh;
    public uint FileIndexLow;
}
