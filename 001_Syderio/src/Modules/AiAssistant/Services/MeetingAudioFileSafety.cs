using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Checks that meeting audio is read from and written to plain folders and files: nothing on the
/// way is a link or junction that could redirect a copy or a delete elsewhere, and a source and
/// its copy are two separate files. Each check throws an <see cref="IOException"/> naming what
/// failed.
/// </summary>
internal static class MeetingAudioFileSafety
{
    /// <summary>The folder exists, and neither it nor any folder above it is a link or junction.</summary>
    internal static void EnsureRegularDirectoryPath(string path, string label)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var directory = new DirectoryInfo(full);
        if (!directory.Exists)
            throw new DirectoryNotFoundException($"The {label} folder was not found.");
        for (var current = directory; current != null; current = current.Parent)
        {
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint) || current.LinkTarget != null)
                throw new IOException($"The {label} folder path goes through a link or junction.");
        }
    }

    /// <summary>The file exists, is a file, is not a link, and its folder path is regular.</summary>
    internal static void EnsureRegularFile(string path, string label)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        if (!file.Exists)
            throw new FileNotFoundException($"The {label} file was not found.", file.FullName);
        if (file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.LinkTarget != null)
            throw new IOException($"The {label} file is a link, not a regular file.");
        EnsureRegularDirectoryPath(file.DirectoryName!, label);
    }

    /// <summary>
    /// Both files are regular and are two separate files: not one path twice, and not two names
    /// of one file on disk (a hard link).
    /// </summary>
    internal static void EnsureIndependentRegularFiles(string firstPath, string secondPath, string label)
    {
        EnsureRegularFile(firstPath, label);
        EnsureRegularFile(secondPath, label);
        var first = Path.GetFullPath(firstPath);
        var second = Path.GetFullPath(secondPath);
        if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"The {label} copy is the same file as its source.");
        if (OperatingSystem.IsWindows() && SameFileOnDisk(first, second))
            throw new IOException($"The {label} copy is a second name of its source file.");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    // The volume serial and file index name one file on disk, whatever path reached it.
    private static bool SameFileOnDisk(string first, string second)
    {
        using var a = File.OpenHandle(first, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var b = File.OpenHandle(second, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!GetFileInformationByHandle(a, out var infoA) || !GetFileInformationByHandle(b, out var infoB))
            throw new IOException("The meeting audio files could not be identified on disk.");
        return infoA.VolumeSerialNumber == infoB.VolumeSerialNumber
               && infoA.FileIndexHigh == infoB.FileIndexHigh
               && infoA.FileIndexLow == infoB.FileIndexLow;
    }
}
