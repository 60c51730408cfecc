/*
 * Attaches, detaches and locates a virtual disk image, and keeps attaching repeatable.
 * AttachWithoutLetter first asks, through an info-only open and GetVirtualDiskPhysicalPath,
 * whether the image is already attached. It checks again whenever Windows answers with a sharing
 * violation, so a disk that is already up is reported rather than failed. Each public method opens
 * its own handle through Open and closes it in a finally block. Failure turns Windows error codes
 * into exceptions that carry the HRESULT in the message, and FloDriveDirectVolume uses it as well.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Syderio.Shared
{
    // Attaches and detaches a Virtual Hard Disk image through the virtdisk.dll API, with no drive
    // letter assigned. The attach has a permanent lifetime, so it outlives the handle used to make
    // it; detaching is an explicit DetachVirtualDisk call.
    public static class FloDriveVirtDisk
    {
        /// <summary>
        /// Win32 codes that the virtdisk calls return as their result, with no last-error value
        /// involved.
        /// </summary>
        const int ErrorSuccess = 0;
        const int ErrorAccessDenied = 5;
        const int ErrorSharingViolation = 32;
        const int ErrorInsufficientBuffer = 122;

        /// <summary>
        /// Structure versions written into each parameter block's Version field.
        /// </summary>
        const int OpenVersion2 = 2;
        const int AttachVersion1 = 1;

        /// <summary>
        /// The attach combines two flags: no drive letter and permanent lifetime, 0x6 together.
        /// </summary>
        const int AccessNone = 0;
        const int OpenFlagNone = 0;
        const int AttachFlagNoDriveLetter = 0x00000002;
        const int AttachFlagPermanentLifetime = 0x00000004;
        const int DetachFlagNone = 0;

        /// <summary>
        /// Open picks the VHD device type only for a .vhd extension. Any other extension is opened
        /// as VHDX, always with this vendor ID.
        /// </summary>
        const int DeviceVhd = 2;
        const int DeviceVhdx = 3;
        static readonly Guid VendorMicrosoft = new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B");

        // OPEN_VIRTUAL_DISK_PARAMETERS_V2
        struct OpenParameters
        {
            /// <summary>
            /// Open sets Version to 2 and GetInfoOnly to 1 or 0, keeps ReadOnly at 0 and leaves
            /// both GUIDs empty.
            /// </summary>
            public int Version;
            public int GetInfoOnly;
            public int ReadOnly;
            public Guid ResiliencyGuid;
            public Guid SnapshotId;
        }

        // ATTACH_VIRTUAL_DISK_PARAMETERS_V1
        struct AttachParameters
        {
            /// <summary>
            /// Only Version is set, and the reserved fields stay zero.
            /// </summary>
            public int Version;
            public ulong Reserved1;
            public ulong Reserved2;
        }

        /// <summary>
        /// Tells OpenVirtualDisk which image format and vendor the path is opened as.
        /// </summary>
        struct StorageType
        {
            public int DeviceId;
            public Guid VendorId;
        }

        /// <summary>
        /// These imports return the Windows error code as their result, so none of them sets
        /// SetLastError.
        /// </summary>
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        static extern int OpenVirtualDisk(ref StorageType storageType, string path, int access, int flags, ref OpenParameters parameters, out IntPtr handle);

        [DllImport("virtdisk.dll")]
        static extern int AttachVirtualDisk(IntPtr handle, IntPtr securityDescriptor, int flags, int providerFlags, ref AttachParameters parameters, IntPtr overlapped);

        [DllImport("virtdisk.dll")]
        static extern int DetachVirtualDisk(IntPtr handle, int flags, int providerFlags);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        static extern int GetVirtualDiskPhysicalPath(IntPtr handle, ref int sizeInBytes, IntPtr path);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        // The physical disk the image is attached as, or "" when it isn't attached. GET_INFO_ONLY
        // opens the disk without taking it over, so asking whether a disk is up never changes
        // whether it is up.
        public static string FindAttachedPhysicalPath(string imagePath)
        {
            IntPtr handle;
            int error = Open(imagePath, true, out handle);
            if (error != ErrorSuccess) throw Failure(error, "Windows could not open the FloDrive image to read its attach state");
            try
            {
                string path;
                // Any failure to read the physical path, not just an unattached disk, is answered
                // with "".
                return TryGetPhysicalPath(handle, out path) == ErrorSuccess ? path : "";
            }
            finally { CloseHandle(handle); }
        }

        // Attach the image with no drive letter. If it is already attached, that attach is reused.
        public static FloVirtDiskAttachResult AttachWithoutLetter(string imagePath)
        {
            // Checked before the full open, so an image that is already attached is reported with
            // AttachedNow false.
            string existing = TryFindAttached(imagePath);
            if (existing.Length > 0) return new FloVirtDiskAttachResult { DevicePath = existing, AttachedNow = false };

            IntPtr handle;
            int error = Open(imagePath, false, out handle);
            // ERROR_SHARING_VIOLATION here means another handle already holds the image open; if
            // the disk is attached, its device is the answer rather than a failure.
            if (error == ErrorSharingViolation)
            {
                existing = TryFindAttached(imagePath);
                if (existing.Length > 0) return new FloVirtDiskAttachResult { DevicePath = existing, AttachedNow = false };
            }
            // Throws on any other open failure, or on a sharing violation when no attached disk
            // can be found.
            if (error != ErrorSuccess) throw Failure(error, "Windows could not open the FloDrive image for a direct attach");

            try
            {
                AttachParameters parameters = new AttachParameters { Version = AttachVersion1 };
                error = AttachVirtualDisk(
                    handle,
                    IntPtr.Zero,
                    AttachFlagNoDriveLetter | AttachFlagPermanentLifetime,
                    0,
                    ref parameters,
                    IntPtr.Zero);
                // A sharing violation from the attach itself gets the same check as the one after
                // the open.
                if (error == ErrorSharingViolation)
                {
                    existing = TryFindAttached(imagePath);
                    if (existing.Length > 0) return new FloVirtDiskAttachResult { DevicePath = existing, AttachedNow = false };
                }
                if (error != ErrorSuccess) throw Failure(error, "Windows refused the direct attach of the FloDrive image");

                string path;
                error = TryGetPhysicalPath(handle, out path);
                if (error != ErrorSuccess)
                {
                    // The disk is up but the layer can't name it, and a disk the caller can't find
                    // is one that gets left behind; take it back down instead.
                    DetachVirtualDisk(handle, DetachFlagNone, 0);
                    throw Failure(error, "Windows attached the FloDrive image but did not report its physical disk; it was detached again");
                }
                // AttachedNow true tells the caller that this call brought the disk up, unlike the
                // reused attaches above.
                return new FloVirtDiskAttachResult { DevicePath = path, AttachedNow = true };
            }
            finally { CloseHandle(handle); }
        }

        /// <summary>
        /// Uses a full open, not an info-only one. Open and detach failures both throw, and once
        /// the handle is open the finally closes it.
        /// </summary>
        public static void Detach(string imagePath)
        {
            IntPtr handle;
            int error = Open(imagePath, false, out handle);
            if (error != ErrorSuccess) throw Failure(error, "Windows could not open the FloDrive image to detach it");
            try
            {
                error = DetachVirtualDisk(handle, DetachFlagNone, 0);
                if (error != ErrorSuccess) throw Failure(error, "Windows could not detach the FloDrive image");
            }
            finally { CloseHandle(handle); }
        }

        /// <summary>
        /// Access denied still propagates, because Failure maps error 5 to
        /// UnauthorizedAccessException. Any other Windows failure counts as not attached and
        /// returns "".
        /// </summary>
        static string TryFindAttached(string imagePath)
        {
            try { return FindAttachedPhysicalPath(imagePath); }
            catch (UnauthorizedAccessException) { throw; }
            catch (Win32Exception) { return ""; }
        }

        static int Open(string imagePath, bool infoOnly, out IntPtr handle)
        {
            // A null, empty or whitespace path fails here, before any Windows call.
            if (string.IsNullOrWhiteSpace(imagePath)) throw new ArgumentException("An image path is required.", "imagePath");
            string ext = System.IO.Path.GetExtension(imagePath);
            StorageType storage = new StorageType
            {
                DeviceId = string.Equals(ext, ".vhd", StringComparison.OrdinalIgnoreCase) ? DeviceVhd : DeviceVhdx,
                VendorId = VendorMicrosoft
            };
            OpenParameters parameters = new OpenParameters
            {
                Version = OpenVersion2,
                GetInfoOnly = infoOnly ? 1 : 0,
                ReadOnly = 0
            };
            // Returns the raw error code instead of throwing, so callers can treat a sharing
            // violation differently from other failures.
            return OpenVirtualDisk(ref storage, imagePath, AccessNone, OpenFlagNone, ref parameters, out handle);
        }

        static int TryGetPhysicalPath(IntPtr handle, out string path)
        {
            path = "";
            // 520 bytes hold 260 UTF-16 characters.
            int size = 520;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    int error = GetVirtualDiskPhysicalPath(handle, ref size, buffer);
                    // continue still runs the finally, which frees this buffer. The second pass
                    // then allocates whatever size the call left in size.
                    if (error == ErrorInsufficientBuffer) continue;
                    if (error != ErrorSuccess) return error;
                    path = Marshal.PtrToStringUni(buffer) ?? "";
                    // An empty string counts as a failed read, so success never comes with an
                    // empty path.
                    return path.Length > 0 ? ErrorSuccess : ErrorInsufficientBuffer;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            // Reached when neither pass got a path back.
            return ErrorInsufficientBuffer;
        }

        internal static Exception Failure(int error, string message)
        {
            // ORs 0x80070000 with the low 16 bits of the code. Error 32, for example, ends the
            // message with "(Windows error 32, HRESULT 0x80070020).".
            string detailed = message + " (Windows error " + error + ", HRESULT 0x" + (0x80070000 | (error & 0xFFFF)).ToString("X8") + ").";
            // Access denied becomes UnauthorizedAccessException, which TryFindAttached lets
            // through while it swallows Win32Exception.
            if (error == ErrorAccessDenied) return new UnauthorizedAccessException(detailed);
            return new Win32Exception(error, detailed);
        }
    }
}
