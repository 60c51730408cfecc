/*
 * Puts a medium integrity label on a named mutex handle while leaving its owner, group and DACL as
 * they are. The SDDL constant is converted into a self-relative security descriptor, and the SACL
 * is taken out of it. That SACL is then written onto the handle with SetSecurityInfo, which is
 * asked to change only the label part of the object's security. The descriptor and a reference on
 * the handle are held until the native call returns, and both are released in the finally block.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Syderio.Shared
{
    /// <summary>Attaches an explicit medium mandatory label to named mutexes at user/admin trust boundaries.</summary>
    public static class FloDriveMutexInterop
    {
        private const uint SddlRevision1 = 1;
        private const int SeKernelObject = 6;
        private const uint LabelSecurityInformation = 0x10;
        /// <summary>
        /// SACL-only SDDL text holding a single mandatory-label ACE; it has no owner, group or DACL
        /// part, so only a SACL can be read back from the converted descriptor.
        /// </summary>
        private const string MediumIntegritySddl = "S:(ML;;NW;;;ME)";

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            string stringSecurityDescriptor,
            uint stringSDRevision,
            out IntPtr securityDescriptor,
            IntPtr securityDescriptorSize);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetSecurityDescriptorSacl(
            IntPtr securityDescriptor,
            out bool saclPresent,
            out IntPtr sacl,
            out bool saclDefaulted);

        /// <summary>
        /// Unlike the other imports, this function returns its Win32 error code directly, so the
        /// return value (not GetLastWin32Error) is what gets wrapped in the exception.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint SetSecurityInfo(
            IntPtr handle,
            int objectType,
            uint securityInformation,
            IntPtr owner,
            IntPtr group,
            IntPtr dacl,
            IntPtr sacl);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>Labels a live mutex handle without replacing its DACL.</summary>
        public static void SetSharedIntegrity(SafeWaitHandle handle)
        {
            // A null, invalid or already closed handle is rejected before any native memory is
            // allocated, so the finally block has nothing to undo.
            if (handle == null || handle.IsInvalid || handle.IsClosed)
                throw new ArgumentException("A live mutex handle is required.", "handle");

            var descriptor = IntPtr.Zero;
            // Tracks whether DangerousAddRef took a reference, so DangerousRelease runs only when
            // one was actually added, even if AddRef itself throws.
            var referenced = false;
            try
            {
                // On success Windows allocates the descriptor and hands ownership to this method;
                // it must be freed with LocalFree, which happens in finally whether or not later
                // steps fail.
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(MediumIntegritySddl, SddlRevision1, out descriptor, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows could not create the mutex integrity label.");

                bool present, defaulted;
                IntPtr sacl;
                // The returned SACL pointer points inside the descriptor, so the descriptor cannot
                // be freed until SetSecurityInfo has returned; a missing or null SACL is treated
                // as a failure too.
                if (!GetSecurityDescriptorSacl(descriptor, out present, out sacl, out defaulted) || !present || sacl == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows could not read the mutex integrity label.");

                // Holding a reference stops another thread from closing the handle, and Windows
                // from reusing its value, while the raw handle is passed to native code.
                handle.DangerousAddRef(ref referenced);
                // Passing null owner, group and DACL pointers while requesting only label
                // information means those parts of the mutex's security stay unchanged.
                var error = SetSecurityInfo(
                    handle.DangerousGetHandle(),
                    SeKernelObject,
                    LabelSecurityInformation,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    sacl);
                if (error != 0)
                    throw new Win32Exception(unchecked((int)error), "Windows could not apply the shared mutex integrity label.");
            }
            finally
            {
                if (referenced)
                    handle.DangerousRelease();
                if (descriptor != IntPtr.Zero)
                    LocalFree(descriptor);
            }
        }
    }
}
