/*
 * Builds a security descriptor from a fixed SDDL string, takes its SACL, and writes only that
 * label onto a mutex handle the caller supplies. Windows allocates the descriptor, so the finally
 * block frees it with LocalFree, and the handle's reference count is held around the native call.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Syderio.Shared
{
    /// <summary>
    /// Applies Windows' explicit integrity label to the share's shared gate.
    /// A missing label is implicit Medium; this makes Medium explicit.
    /// </summary>
    public static class FloDriveMutexInterop
    {
        /// <summary>
        /// The SDDL revision the string conversion expects.
        /// </summary>
        private const uint SddlRevision1 = 1;
        /// <summary>
        /// SE_KERNEL_OBJECT, the object type a mutex falls under.
        /// </summary>
        private const int SeKernelObject = 6;
        /// <summary>
        /// Tells SetSecurityInfo to write only the mandatory label entry of the SACL.
        /// </summary>
        private const uint LabelSecurityInformation = 0x00000010;

        /// <summary>Medium integrity, no write up. Only the SACL is set; the DACL is untouched.</summary>
        private const string MediumIntegritySddl = "S:(ML;;NW;;;ME)";

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            string stringSecurityDescriptor, uint stringSDRevision,
            out IntPtr securityDescriptor, IntPtr securityDescriptorSize);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetSecurityDescriptorSacl(
            IntPtr securityDescriptor, out bool saclPresent,
            out IntPtr sacl, out bool saclDefaulted);

        /// <summary>
        /// Returns the Win32 error code itself instead of setting the last error.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint SetSecurityInfo(
            IntPtr handle, int objectType, uint securityInformation,
            IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Applies Medium explicitly to the caller's mutex object.
        /// </summary>
        public static void SetSharedIntegrity(SafeWaitHandle handle)
        {
            // Rejected before any native memory is taken, so nothing needs freeing.
            if (handle is null || handle.IsInvalid || handle.IsClosed)
                throw new ArgumentException("A live mutex handle is required.", nameof(handle));

            IntPtr descriptor = IntPtr.Zero;
            // Set by DangerousAddRef only when it succeeds, so the finally block releases just
            // what was taken.
            bool referenced = false;
            try
            {
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                        MediumIntegritySddl, SddlRevision1, out descriptor, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "Windows could not create the mutex integrity label.");

                // A descriptor with no SACL, or a null one, leaves no label to apply and is
                // treated as failure.
                if (!GetSecurityDescriptorSacl(descriptor, out bool present,
                        out IntPtr sacl, out _) || !present || sacl == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "Windows could not read the mutex integrity label.");

                // Holds the handle open so its raw value cannot be closed and reused while
                // SetSecurityInfo runs.
                handle.DangerousAddRef(ref referenced);
                uint error = SetSecurityInfo(
                    handle.DangerousGetHandle(), SeKernelObject,
                    LabelSecurityInformation, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, sacl);
                if (error != 0)
                    throw new Win32Exception((int)error,
                        "Windows could not apply the shared mutex integrity label.");
            }
            finally
            {
                if (referenced) handle.DangerousRelease();
                if (descriptor != IntPtr.Zero) LocalFree(descriptor);
            }
        }
    }
}
