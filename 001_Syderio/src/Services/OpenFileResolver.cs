using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services
{
    /// <summary>
    /// Resolves the actual filesystem path of a file handle held by another process
    /// (used to find which PDF Outlook has open for inline preview).
    /// Uses a single NtQuerySystemInformation(ExtendedHandleInformation) snapshot,
    /// DuplicateHandle into our process, and NtQueryObject for the NT path.
    /// A ~700 ms time budget guarantees the click path never hangs.
    /// </summary>
    internal static class OpenFileResolver
    {
        private const int SystemExtendedHandleInformation = 64;
        private const int ObjectNameInformation = 1;
        /// <summary>
        /// NTSTATUS for a buffer that is too small; it needs an unchecked cast because 0xC0000004
        /// exceeds int.MaxValue.
        /// </summary>
        private const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
        /// <summary>
        /// The process access right OpenProcess must request so that DuplicateHandle can copy
        /// handles out of that process.
        /// </summary>
        private const int ProcessDupHandle = 0x40;
        private const uint DuplicateSameAccess = 0x2;

        // Hot cache: we key on (pid, file) — last result wins (one PDF is read at a time).
        private static readonly object _gate = new();
        /// <summary>
        /// Single slot: a null path here is a remembered miss, and the slot is still returned as a
        /// hit.
        /// </summary>
        private static (int pid, string file, string? path) _cache;

        /// <summary>
        /// Returns the DOS path of the handle in <paramref name="pid"/> that points at
        /// <paramref name="fileNameHint"/> (file name only, e.g. "REPORT17.PDF"), or null.
        /// </summary>
        public static string? TryGetOpenFilePath(int pid, string fileNameHint)
        {
            // Invalid input returns at once and is never written to the cache.
            if (pid <= 0 || string.IsNullOrWhiteSpace(fileNameHint)) return null;
            fileNameHint = fileNameHint.Trim();

            lock (_gate)
            {
                // The cache matches the file name case-insensitively, so "report.pdf" and
                // "REPORT.PDF" share one slot.
                if (_cache.pid == pid && string.Equals(_cache.file, fileNameHint, StringComparison.OrdinalIgnoreCase))
                    return _cache.path;
            }

            string? result = null;
            try
            {
                // If Wait times out, the task keeps running in the background, its eventual result
                // is discarded, and null is cached. If Resolve throws, Wait throws
                // AggregateException, which is logged below.
                var task = Task.Run(() => Resolve(pid, fileNameHint));
                // Soft 700 ms wall-clock cap. Even if a hostile handle (a named pipe)
                // wedges DuplicateHandle, the click thread never blocks beyond this.
                result = task.Wait(TimeSpan.FromMilliseconds(700)) ? task.Result : null;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[OpenFile] resolve failed: {ex.Message}");
            }

            // Negative results are cached too — otherwise every poll re-scans the whole handle table.
            lock (_gate) { _cache = (pid, fileNameHint, result); }
            return result;
        }

        private static string? Resolve(int pid, string fileNameHint)
        {
            IntPtr info = IntPtr.Zero;
            IntPtr proc = IntPtr.Zero;
            try
            {
                // Starts at 1 MiB (1,048,576 bytes) and retries until the call stops reporting a
                // length mismatch.
                int len = 1 << 20;
                int status;
                while (true)
                {
                    // On the first pass info is IntPtr.Zero, and freeing it does nothing.
                    Marshal.FreeHGlobal(info);
                    info = Marshal.AllocHGlobal(len);
                    status = NtQuerySystemInformation(SystemExtendedHandleInformation, info, len, out int needed);
                    if (status != STATUS_INFO_LENGTH_MISMATCH) break;
                    // Example: with len at 1 MiB and needed at 1.5 MiB, the next try uses max(1.5
                    // MiB, 2 MiB), which is 2 MiB.
                    len = Math.Max(needed, len * 2); // grow
                }
                if (status != 0) return null;

                // The buffer starts with a pointer-sized count, then a pointer-sized reserved
                // field. Entries therefore begin at offset 16 on 64-bit and 8 on 32-bit.
                long count = Marshal.ReadIntPtr(info).ToInt64();
                IntPtr entry = info + IntPtr.Size * 2;
                // 40 bytes on 64-bit (three 8-byte pointers plus 16 bytes of smaller fields) and
                // 28 on 32-bit.
                int entrySize = Marshal.SizeOf<SystemHandleEntry>();

                proc = OpenProcess(ProcessDupHandle, false, pid);
                if (proc == IntPtr.Zero) return null;
                // Built once per scan, not once per handle.
                var deviceMap = BuildDeviceMap();
                IntPtr us = GetCurrentProcess();

                for (long i = 0; i < count; i++)
                {
                    var e = Marshal.PtrToStructure<SystemHandleEntry>(entry + (int)(i * entrySize));
                    if ((int)e.UniqueProcessId != pid) continue;
                    // Skip handles with access mask 0x0012019F.
                    if (e.GrantedAccess == 0x0012019F) continue;

                    // Handles that cannot be duplicated are skipped silently.
                    if (!DuplicateHandle(proc, e.HandleValue, us, out IntPtr dup, 0, false, DuplicateSameAccess))
                        continue;
                    try
                    {
                        string? nt = QueryHandleName(dup);
                        if (nt is null) continue;
                        string? dos = ToDosPath(nt, deviceMap);
                        // The leading backslash forces a whole-name match, so the hint "A.PDF"
                        // does not match "...\DATA.PDF". The first matching handle wins.
                        if (dos != null &&
                            dos.EndsWith("\\" + fileNameHint, StringComparison.OrdinalIgnoreCase) &&
                            dos.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            return dos;
                        }
                    }
                    finally { CloseHandle(dup); }
                }
                return null;
            }
            finally
            {
                // The process handle and the snapshot buffer are released on every exit, including
                // an early return null.
                if (proc != IntPtr.Zero) CloseHandle(proc);
                if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
            }
        }

        /// <summary>NT object name query with one growth-retry on length mismatch.</summary>
        private static string? QueryHandleName(IntPtr handle)
        {
            // Starts at 2048 bytes and regrows once, to the exact size reported.
            int bufLen = 2048;
            IntPtr buf = Marshal.AllocHGlobal(bufLen);
            try
            {
                int ntStatus = NtQueryObject(handle, ObjectNameInformation, buf, bufLen, out int retLen);
                if (ntStatus == STATUS_INFO_LENGTH_MISMATCH && retLen > bufLen)
                {
                    Marshal.FreeHGlobal(buf);
                    bufLen = retLen;
                    buf = Marshal.AllocHGlobal(bufLen);
                    ntStatus = NtQueryObject(handle, ObjectNameInformation, buf, bufLen, out _);
                }
                if (ntStatus != 0) return null;

                var ustr = Marshal.PtrToStructure<UnicodeString>(buf);
                // Length counts bytes, so dividing by two gives UTF-16 characters; an empty name
                // counts as no name.
                if (ustr.Length == 0 || ustr.Buffer == IntPtr.Zero) return null;
                return Marshal.PtrToStringUni(ustr.Buffer, ustr.Length / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Pairs each drive letter from A to Z with its device target; letters that QueryDosDevice
        /// cannot resolve are left out.
        /// </summary>
        private static List<(string device, string drive)> BuildDeviceMap()
        {
            var map = new List<(string, string)>();
            var sb = new StringBuilder(512);
            for (char c = 'A'; c <= 'Z'; c++)
            {
                string drive = $"{c}:";
                if (QueryDosDevice(drive, sb, sb.Capacity) != 0 && sb.Length > 0)
                    map.Add((sb.ToString(), drive));
            }
            return map;
        }

        /// <summary>Converts "\Device\HarddiskVolume3\Users\..." to "C:\Users\...".</summary>
        private static string? ToDosPath(string devicePath, List<(string device, string drive)> map)
        {
            // The trailing backslash stops "\Device\HarddiskVolume1" from matching
            // "\Device\HarddiskVolume10\x". Example: "\Device\HarddiskVolume3\a.pdf" with
            // ("\Device\HarddiskVolume3", "C:") gives "C:\a.pdf". Paths on no mapped device return
            // null.
            foreach (var (device, drive) in map)
            {
                if (devicePath.StartsWith(device + "\\", StringComparison.OrdinalIgnoreCase))
                    return drive + devicePath.Substring(device.Length);
            }
            return null;
        }

        /// <summary>
        /// Field order and sizes must match the native entry layout, because Resolve steps through
        /// the buffer by Marshal.SizeOf of this struct.
        /// </summary>
        private struct SystemHandleEntry
        {
            public IntPtr Object;
            public IntPtr UniqueProcessId;
            public IntPtr HandleValue;
            public uint GrantedAccess;
            public ushort CreatorBackTraceIndex;
            public ushort ObjectTypeIndex;
            public uint HandleAttributes;
            public uint Reserved;
        }

        /// <summary>
        /// Layout of a native counted UTF-16 string: Length is in bytes, and Buffer points at
        /// characters that need not be null-terminated.
        /// </summary>
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// The ntdll imports return NTSTATUS, where 0 means success; the kernel32 imports report
        /// failure through a false or zero return.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(int cls, IntPtr info, int len, out int retLen);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryObject(IntPtr handle, int cls, IntPtr info, int len, out int retLen);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr src, IntPtr srcHandle, IntPtr tgt, out IntPtr tgtHandle, uint access, bool inherit, uint options);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns a pseudo-handle for this process, which is why Resolve never closes it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint QueryDosDevice(string deviceName, StringBuilder target, int max);
    }
}
