/*
 * Reads GPT partition tables, maps volumes to the physical disks under them, and reads or changes
 * a volume's details, mount points and label, all through kernel32 calls. Disk and volume queries
 * go through Query, which opens the device and grows its output buffer until the ioctl stops
 * asking for more room. Every Windows failure becomes an exception through
 * FloDriveVirtDisk.Failure, so error 5 surfaces as UnauthorizedAccessException and other errors as
 * Win32Exception. Results come back in the small data classes declared first, and no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Syderio.Shared
{
    /// <summary>
    /// One GPT partition entry as GetDiskLayout reads it: Offset and Length are the entry's
    /// StartingOffset and PartitionLength in bytes, and Attributes holds its raw GPT attribute
    /// bits.
    /// </summary>
    public sealed class FloDirectPartition
    {
        public int Number { get; set; }
        public Guid Type { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
        public ulong Attributes { get; set; }
    }

    /// <summary>
    /// Style is "GPT", "MBR" or "RAW". DiskId and Partitions are only filled for GPT, so MBR and
    /// RAW disks carry Guid.Empty and an empty array.
    /// </summary>
    public sealed class FloDirectLayout
    {
        public string Style { get; set; }
        public Guid DiskId { get; set; }
        public FloDirectPartition[] Partitions { get; set; }
    }

    /// <summary>
    /// VolumeName keeps the trailing backslash from the volume enumeration. Offset is where the
    /// volume's first extent starts on the disk, and ExtentCount counts all its extents, including
    /// any on other disks.
    /// </summary>
    public sealed class FloDirectVolume
    {
        public string VolumeName { get; set; }
        public long Offset { get; set; }
        public int ExtentCount { get; set; }
    }

    /// <summary>
    /// Filled by GetVolumeInfo. Serial is the volume serial number that Windows reports.
    /// </summary>
    public sealed class FloDirectVolumeInfo
    {
        public string FileSystem { get; set; }
        public string Label { get; set; }
        public uint Serial { get; set; }
    }

    // Reads a disk's layout and the volumes on it, their details, labels and mount points,
    // straight through the Windows volume calls and device ioctls.
    public static class FloDriveDirectVolume
    {
        /// <summary>
        /// Win32 error codes that tell a buffer that was too small, or an enumeration that has
        /// finished, apart from a real failure.
        /// </summary>
        const int ErrorInsufficientBuffer = 0x7A;
        const int ErrorMoreData = 0xEA;
        const int ErrorNoMoreFiles = 0x12;

        /// <summary>
        /// Control codes that Query passes to DeviceIoControl. None of them takes an input buffer.
        /// </summary>
        const uint IoctlDiskGetDriveLayoutEx = 0x70050;
        const uint IoctlVolumeGetVolumeDiskExtents = 0x560000;
        const uint FsctlIsVolumeDirty = 0x90078;

        /// <summary>
        /// CreateFileW sharing and disposition values: other openers may keep reading and writing,
        /// and the device must already exist.
        /// </summary>
        const uint FileShareReadWrite = 0x3;
        const uint OpenExisting = 3;

        /// <summary>
        /// Every import here sets SetLastError, so Marshal.GetLastWin32Error called right after a
        /// failed call reports that call's error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint code, IntPtr input, int inputSize, [Out] byte[] output, int outputSize, out int returned, IntPtr overlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr FindFirstVolumeW(StringBuilder name, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool FindNextVolumeW(IntPtr find, StringBuilder name, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FindVolumeClose(IntPtr find);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformationW(string root, StringBuilder label, int labelSize, out uint serial, out uint maxComponent, out uint flags, StringBuilder fileSystem, int fileSystemSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder volume, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int QueryDosDeviceW(string device, StringBuilder target, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumePathNamesForVolumeNameW(string volume, [Out] char[] names, int size, out int needed);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetVolumeMountPointW(string mountPoint, string volume);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeleteVolumeMountPointW(string mountPoint);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetVolumeLabelW(string root, string label);

        // The disk's own layout. PARTITION_INFORMATION_EX is 144 bytes with the GPT union at 32:
        // PartitionStyle, StartingOffset, PartitionLength, PartitionNumber, RewritePartition, then
        // the type GUID. An MBR or RAW disk reads as a style and no partitions.
        public static FloDirectLayout GetDiskLayout(int diskNumber)
        {
            // The first buffer leaves 48 bytes for the DRIVE_LAYOUT_INFORMATION_EX header plus
            // room for 256 entries of 144 bytes, 36912 bytes in all. Query makes it four times
            // larger if Windows still wants more.
            byte[] data = Query(@"\\.\PhysicalDrive" + diskNumber, IoctlDiskGetDriveLayoutEx, 48 + 144 * 256, "Windows could not read the disk layout of PhysicalDrive" + diskNumber);
            int style = BitConverter.ToInt32(data, 0);
            int count = BitConverter.ToInt32(data, 4);
            // Style 1 maps to GPT and 0 to MBR, and any other value reads as RAW.
            FloDirectLayout layout = new FloDirectLayout { Style = style == 1 ? "GPT" : (style == 0 ? "MBR" : "RAW"), DiskId = Guid.Empty };
            List<FloDirectPartition> partitions = new List<FloDirectPartition>();
            if (style == 1)
            {
                // For GPT, the header's union holds the disk GUID at byte 8, and count is the
                // number of entries Windows filled.
                layout.DiskId = ReadGuid(data, 8);
                for (int index = 0; index < count; index++)
                {
                    // Entries follow the 48-byte header. Entry 2, for example, starts at 48 + 2 *
                    // 144 = 336, with its type GUID at 368 and its attributes at 400.
                    int at = 48 + index * 144;
                    // Stops rather than read past the buffer if count claims more entries than the
                    // buffer holds.
                    if (at + 144 > data.Length) break;
                    Guid type = ReadGuid(data, at + 32);
                    // Entries whose type GUID is Guid.Empty are skipped, so Partitions can hold
                    // fewer items than count.
                    if (type == Guid.Empty) continue;
                    partitions.Add(new FloDirectPartition
                    {
                        Offset = BitConverter.ToInt64(data, at + 8),
                        Length = BitConverter.ToInt64(data, at + 16),
                        Number = BitConverter.ToInt32(data, at + 24),
                        Type = type,
                        Attributes = BitConverter.ToUInt64(data, at + 64)
                    });
                }
            }
            layout.Partitions = partitions.ToArray();
            return layout;
        }

        // Every volume whose first extent lands on the disk, with the offset it starts at.
        public static FloDirectVolume[] GetVolumesOnDisk(int diskNumber)
        {
            List<FloDirectVolume> found = new List<FloDirectVolume>();
            StringBuilder buffer = new StringBuilder(1024);
            IntPtr find = FindFirstVolumeW(buffer, buffer.Capacity);
            // FindFirstVolumeW signals failure with INVALID_HANDLE_VALUE, which is -1 here. On
            // success, the first volume name is already in buffer.
            if (find == new IntPtr(-1)) throw FloDriveVirtDisk.Failure(Marshal.GetLastWin32Error(), "Windows could not list its volumes");
            try
            {
                do
                {
                    string name = buffer.ToString();
                    // A volume that can't be opened or queried is skipped, whether it fails with
                    // Win32Exception or UnauthorizedAccessException, so one unreadable volume
                    // doesn't end the listing.
                    try
                    {
                        // The trailing backslash is trimmed so that CreateFileW opens the volume
                        // device itself. The buffer starts with room for 32 extents of 24 bytes
                        // after the 8-byte count, 776 bytes in all.
                        byte[] extents = Query(name.TrimEnd('\\'), IoctlVolumeGetVolumeDiskExtents, 8 + 24 * 32, "extents");
                        int count = BitConverter.ToInt32(extents, 0);
                        // The count sits at byte 0, the first extent's disk number at 8 and its
                        // starting offset at 16. A volume with no extents is never added.
                        if (count > 0 && BitConverter.ToInt32(extents, 8) == diskNumber) found.Add(new FloDirectVolume { VolumeName = name, Offset = BitConverter.ToInt64(extents, 16), ExtentCount = count });
                    }
                    catch (Win32Exception) { }
                    catch (UnauthorizedAccessException) { }
                    // Emptied before FindNextVolumeW writes the next name into it.
                    buffer.Length = 0;
                }
                while (FindNextVolumeW(find, buffer, buffer.Capacity));
                // FindNextVolumeW returns false both at the end of the list and on failure. Only
                // ERROR_NO_MORE_FILES counts as the normal end; any other error throws once the
                // finally has closed the find handle.
                int last = Marshal.GetLastWin32Error();
                if (last != ErrorNoMoreFiles) throw FloDriveVirtDisk.Failure(last, "Windows stopped listing its volumes");
            }
            finally { FindVolumeClose(find); }
            return found.ToArray();
        }

        // The physical disks a volume's extents land on, one entry per extent.
        public static int[] GetDiskNumbersOfVolume(string devicePath)
        {
            // Unlike GetVolumesOnDisk, this passes the path to CreateFileW unchanged, with no
            // backslash trimmed.
            byte[] extents = Query(devicePath, IoctlVolumeGetVolumeDiskExtents, 8 + 24 * 32, "Windows could not read the disks under " + devicePath);
            int count = BitConverter.ToInt32(extents, 0);
            // The length is clamped both to the reported count and to the entries the buffer
            // holds. With the first 776-byte buffer, (776 - 8) / 24 = 32 entries fit, so a count
            // of 2 gives 2 and a negative count gives 0.
            int[] disks = new int[Math.Max(0, Math.Min(count, (extents.Length - 8) / 24))];
            for (int index = 0; index < disks.Length; index++)
            {
                // VOLUME_DISK_EXTENTS entries are 24 bytes on 64-bit: disk, pad, start, length.
                disks[index] = BitConverter.ToInt32(extents, 8 + index * 24);
            }
            return disks;
        }

        public static FloDirectVolumeInfo GetVolumeInfo(string volumeName)
        {
            StringBuilder label = new StringBuilder(261);
            StringBuilder fileSystem = new StringBuilder(261);
            uint serial, maxComponent, flags;
            // WithSlash supplies the trailing backslash that the root path takes. The label and
            // the file system name each get 261 characters.
            if (!GetVolumeInformationW(WithSlash(volumeName), label, label.Capacity, out serial, out maxComponent, out flags, fileSystem, fileSystem.Capacity)) throw FloDriveVirtDisk.Failure(Marshal.GetLastWin32Error(), "Windows could not read the volume details of " + volumeName);
            return new FloDirectVolumeInfo { FileSystem = fileSystem.ToString(), Label = label.ToString(), Serial = serial };
        }

        // Whether Windows treats the volume as needing a check.
        public static bool IsVolumeDirty(string volumeName)
        {
            // The backslash is trimmed so the volume device is opened. Bit 0 of the 4-byte result
            // is the dirty flag.
            byte[] flags = Query(volumeName.TrimEnd('\\'), FsctlIsVolumeDirty, 4, "Windows could not read the dirty state of " + volumeName);
            return (BitConverter.ToInt32(flags, 0) & 0x1) != 0;
        }

        // Which volume a drive letter points at: a volume GUID path when Windows mounted the
        // letter itself, or "other:" plus the device path when something else holds it. "" when
        // the letter is free.
        public static string GetLetterOwner(string letter)
        {
            // "e" becomes "e:", and "E:\" becomes "E:", so any of these forms is accepted.
            string root = letter.TrimEnd(':', '\\') + ":";
            StringBuilder volume = new StringBuilder(64);
            // The letter's root, with a backslash added, is first asked for the volume mounted
            // there.
            if (GetVolumeNameForVolumeMountPointW(root + "\\", volume, volume.Capacity)) return volume.ToString();
            StringBuilder target = new StringBuilder(1024);
            // A nonzero character count from QueryDosDeviceW means the name resolves to some
            // device even though it is not a volume mount point. A zero result falls through to
            // "".
            if (QueryDosDeviceW(root, target, target.Capacity) != 0) return "other:" + target;
            return "";
        }

        // Every mount point a volume is visible through, NUL separated in the returned buffer and
        // ended by an empty entry. A volume with no letter or directory mount has none at all.
        public static string[] GetMountPoints(string volumeName)
        {
            int needed;
            char[] names = new char[1024];
            // The first call offers 1024 characters. On ERROR_MORE_DATA the code retries with
            // needed, the size the call reported, and a second failure throws.
            if (!GetVolumePathNamesForVolumeNameW(WithSlash(volumeName), names, names.Length, out needed))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorMoreData) throw FloDriveVirtDisk.Failure(error, "Windows could not list the mount points of " + volumeName);
                names = new char[needed];
                if (!GetVolumePathNamesForVolumeNameW(WithSlash(volumeName), names, names.Length, out needed)) throw FloDriveVirtDisk.Failure(Marshal.GetLastWin32Error(), "Windows could not list the mount points of " + volumeName);
            }
            List<string> points = new List<string>();
            int start = 0;
            // Splits at each NUL and stops at the first empty entry. "C:\", NUL, "D:\mnt\", NUL,
            // NUL yields two points, and a buffer that starts with NUL yields none.
            for (int index = 0; index < names.Length; index++)
            {
                if (names[index] != '\0') continue;
                if (index == start) break;
                points.Add(new string(names, start, index - start));
                start = index + 1;
            }
            return points.ToArray();
        }

        // Mount a volume at a directory, which must already exist.
        public static void SetMountPoint(string mountPoint, string volumeName)
        {
            // Both the mount point and the volume name get a trailing backslash before the call,
            // and a false return throws with the Windows error.
            if (!SetVolumeMountPointW(WithSlash(mountPoint), WithSlash(volumeName))) throw FloDriveVirtDisk.Failure(Marshal.GetLastWin32Error(), "Windows could not mount " + volumeName + " at " + mountPoint);
        }

        public static void RemoveMountPoint(string mountPoint)
        {
            if (!DeleteVolumeMountPointW(WithSlash(mountPoint))) throw FloDriveVirtDisk.Failure(Marshal.GetLastWin32Error(), "Windows could not remove the mount point " + mountPoint);
        }

        /// <summary>
        /// The root gets a trailing backslash, while the label is passed unchanged.
        /// </summary>
        public static void SetLabel(string root, string label)
        {
            if (!SetVolumeLabelW(WithSlash(root), label)) throw FloDriveVirtDisk.Failure(Marshal.GetLastWin32Error(), "Windows could not rename the volume at " + root);
        }

        /// <summary>
        /// An ordinal check: "C:" becomes "C:\", and "C:\" is left as it is.
        /// </summary>
        static string WithSlash(string path) { return path.EndsWith(@"\", StringComparison.Ordinal) ? path : path + @"\"; }

        static Guid ReadGuid(byte[] data, int at)
        {
            // The 16 bytes are copied out for new Guid(byte[]), which reads the first three fields
            // little-endian, the order in which Windows stores a GUID in memory.
            byte[] raw = new byte[16];
            Buffer.BlockCopy(data, at, raw, 0, 16);
            return new Guid(raw);
        }

        // An ioctl with no input, growing the buffer until everything returned fits.
        static byte[] Query(string devicePath, uint code, int size, string what)
        {
            // Access 0 asks for no read or write rights, so the handle serves only these queries.
            using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFileW(devicePath, 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw FloDriveVirtDisk.Failure(Marshal.GetLastWin32Error(), what);
                // Up to four tries, each four times larger than the last: a 4-byte start becomes
                // 16, then 64, then 256 bytes.
                for (int attempt = 0; attempt < 4; attempt++, size *= 4)
                {
                    byte[] buffer = new byte[size];
                    int returned;
                    // On success the whole buffer is returned, not just the bytes Windows
                    // reported, and callers read the counts from the data itself.
                    if (DeviceIoControl(handle, code, IntPtr.Zero, 0, buffer, buffer.Length, out returned, IntPtr.Zero)) return buffer;
                    int error = Marshal.GetLastWin32Error();
                    // Only a too-small-buffer or more-data error leads to a retry. Any other error
                    // throws at once.
                    if (error != ErrorInsufficientBuffer && error != ErrorMoreData) throw FloDriveVirtDisk.Failure(error, what);
                }
                // Reached when the fourth buffer was still too small. It is reported as
                // ERROR_INSUFFICIENT_BUFFER.
                throw FloDriveVirtDisk.Failure(ErrorInsufficientBuffer, what);
            }
        }
    }
}
