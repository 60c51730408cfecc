/*
 * Reads and drives Windows services through the service control manager by calling advapi32
 * directly. ServicesByProcess probes once for the buffer size, then lists the active Win32
 * services in batches into a map from process id to service name. Stop and Start share Control,
 * which opens the manager and the named service with only the access that action needs, runs the
 * action and closes both handles. Each path catches failures and reports them as an empty map or
 * false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloDrive.Services
{
    /// <summary>
    /// Thin wrapper over the Windows service control manager: which running
    /// service lives in which process, and stopping or starting a service by name.
    /// </summary>
    internal static class ResilioServiceControl
    {
        private const uint SC_MANAGER_CONNECT = 1u;
        private const uint SC_MANAGER_ENUMERATE_SERVICE = 4u;
        private const uint SERVICE_WIN32 = 48u;
        private const uint SERVICE_ACTIVE = 1u;
        private const uint SERVICE_STOP = 32u;
        private const uint SERVICE_START = 16u;
        private const uint SERVICE_CONTROL_STOP = 1u;
        private const int SC_ENUM_PROCESS_INFO = 0;
        private const int ERROR_MORE_DATA = 234;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint OpenSCManager(string? machine, string? database, uint access);

        [DllImport("advapi32.dll", EntryPoint = "EnumServicesStatusEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumServicesStatusEx(nint scm, int infoLevel, uint serviceType, uint serviceState,
            nint services, uint bufSize, out uint bytesNeeded, out uint servicesReturned, ref uint resumeHandle, string? groupName);

        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint OpenService(nint scm, string name, uint access);

        [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)]
        private static extern bool ControlService(nint service, uint control, ref SERVICE_STATUS status);

        [DllImport("advapi32.dll", EntryPoint = "StartService", SetLastError = true)]
        private static extern bool StartService(nint service, uint argCount, nint args);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(nint handle);

        /// <summary>
        /// Process id to service name for every running Win32 service. Empty when
        /// the service manager cannot be read.
        /// </summary>
        public static Dictionary<int, string> ServicesByProcess()
        {
            var result = new Dictionary<int, string>();
            nint scm = IntPtr.Zero;
            nint buffer = IntPtr.Zero;
            try
            {
                scm = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_ENUMERATE_SERVICE);
                if (scm == IntPtr.Zero) return result;

                uint resume = 0u;
                // A probe with no buffer: it fails with ERROR_MORE_DATA and sets needed to the
                // byte count. Any other outcome, including zero bytes, returns the empty map.
                EnumServicesStatusEx(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE, IntPtr.Zero, 0u,
                    out uint needed, out _, ref resume, null);
                if (Marshal.GetLastWin32Error() != ERROR_MORE_DATA || needed == 0u) return result;

                // Extra room, because the service list can grow between the probe and the real
                // call.
                uint size = needed + 4096u;
                buffer = Marshal.AllocHGlobal((int)size);
                resume = 0u;
                int entrySize = Marshal.SizeOf<ENUM_SERVICE_STATUS_PROCESS>();
                // When the buffer is still too small, the resume handle continues where the last
                // batch stopped. The loop is capped at eight rounds, so a list that keeps growing
                // cannot loop forever.
                for (int round = 0; round < 8; round++)
                {
                    bool ok = EnumServicesStatusEx(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE, buffer, size,
                        out needed, out uint returned, ref resume, null);
                    int error = ok ? 0 : Marshal.GetLastWin32Error();
                    if (!ok && error != ERROR_MORE_DATA) break;

                    // Entries are packed at Marshal.SizeOf stride. Their name pointers point into
                    // this buffer, so they must be read before it is freed.
                    for (int i = 0; i < returned; i++)
                    {
                        var entry = Marshal.PtrToStructure<ENUM_SERVICE_STATUS_PROCESS>(IntPtr.Add(buffer, i * entrySize));
                        string? name = Marshal.PtrToStringUni(entry.ServiceName);
                        // Stopped services report process id 0 and are skipped. When several
                        // services share one process, the last one listed wins that key.
                        if (entry.Status.ProcessId != 0u && !string.IsNullOrEmpty(name))
                            result[(int)entry.Status.ProcessId] = name;
                    }
                    // Success means this batch was the last. ERROR_MORE_DATA means the entries
                    // just read are kept and another round follows.
                    if (ok) break;
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even after an exception, which the empty catch swallows. The map is then
                // returned with whatever entries were read.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (scm != IntPtr.Zero) CloseServiceHandle(scm);
            }
            return result;
        }

        /// <summary>
        /// The status that ControlService fills in is ignored. True only means the stop request was
        /// accepted, not that the service has already stopped.
        /// </summary>
        public static bool Stop(string serviceName) =>
            Control(serviceName, SERVICE_STOP, svc =>
            {
                var status = default(SERVICE_STATUS);
                return ControlService(svc, SERVICE_CONTROL_STOP, ref status);
            });

        public static bool Start(string serviceName) =>
            Control(serviceName, SERVICE_START, svc => StartService(svc, 0u, IntPtr.Zero));

        /// <summary>
        /// The manager is opened only to connect, and the service is opened with just the right
        /// that act needs. A missing service or denied access gives false.
        /// </summary>
        private static bool Control(string serviceName, uint access, Func<nint, bool> act)
        {
            nint scm = IntPtr.Zero;
            nint service = IntPtr.Zero;
            try
            {
                scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (scm == IntPtr.Zero) return false;
                service = OpenService(scm, serviceName, access);
                if (service == IntPtr.Zero) return false;
                return act(service);
            }
            catch
            {
                return false;
            }
            finally
            {
                // The service handle is closed before the manager handle it was opened from.
                if (service != IntPtr.Zero) CloseServiceHandle(service);
                if (scm != IntPtr.Zero) CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Field order must match the native layout, because PtrToStructure copies the bytes in
        /// sequence.
        /// </summary>
        private struct ENUM_SERVICE_STATUS_PROCESS
        {
            public nint ServiceName;
            public nint DisplayName;
            public SERVICE_STATUS_PROCESS Status;
        }

        private struct SERVICE_STATUS
        {
            public uint ServiceType;
            public uint CurrentState;
            public uint ControlsAccepted;
            public uint Win32ExitCode;
            public uint ServiceSpecificExitCode;
            public uint CheckPoint;
            public uint WaitHint;
        }

        private struct SERVICE_STATUS_PROCESS
        {
            public uint ServiceType;
            public uint CurrentState;
            public uint ControlsAccepted;
            public uint Win32ExitCode;
            public uint ServiceSpecificExitCode;
            public uint CheckPoint;
            public uint WaitHint;
            public uint ProcessId;
            public uint ServiceFlags;
        }
    }
}
