/*
 * Compacts a virtual disk image in place through virtdisk.dll. Compact first confirms the image is
 * not attached anywhere, then opens it, attaches it read-only with no drive letter and resolves
 * the attach to a \\.\PhysicalDriveN path. CheckVolumes vets the volumes on that disk, and
 * RunCompaction then runs the compaction on the same handle. The handle, the attached flag and the
 * stuck flag are shared with Compact's finally block, which passes them to ReleaseImage to detach,
 * close and poll until the image no longer shows as attached. Every outcome passes through Finish,
 * which writes the exit code, outcome word, message and current file size onto one
 * FloVhdCompactResult and logs it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Syderio.Shared
{
    /// <summary>
    /// Compacts a FloDrive VHDX or VHD container by releasing the blocks the guest file system has
    /// freed (Win32 CompactVirtualDisk).
    ///
    ///   * The image is opened and attached read-only without a drive letter, and CompactVirtualDisk
    ///     runs on the same handle.
    ///   * An image that is already attached, or held open by another program, is not touched.
    ///   * Before the compaction every volume on the attached image must be NTFS and not marked dirty,
    ///     and the attached disk must not be the Windows system disk.
    ///   * The compaction runs asynchronously and is cancelled when it passes the time limit.
    ///   * Afterwards the image is detached and the tool waits until Windows no longer reports it attached.
    /// </summary>
    public static class FloDriveVhdCompactor
    {
        // ---- Exit codes of the compaction slave process ----
        public const int ExitCompacted = 0;
        /// <summary>
        /// Codes 21 to 25 tell the failure outcomes apart. ExitLeftAttached is set only by
        /// ReleaseImage, and it overrides whatever code the compaction produced, ExitCompacted
        /// included.
        /// </summary>
        public const int ExitAttachedElsewhere = 21;
        public const int ExitNotSafe = 22;
        public const int ExitTimedOut = 23;
        public const int ExitError = 24;
        public const int ExitLeftAttached = 25;

        // ---- Native codes ----
        private const int ErrorSuccess = 0;
        /// <summary>
        /// The virtdisk functions return their Win32 status directly, so these values are compared
        /// against return values as well as against GetLastWin32Error for the kernel32 calls.
        /// </summary>
        private const int ErrorSharingViolation = 32;
        private const int ErrorInsufficientBuffer = 122;
        private const int ErrorOperationAborted = 995;
        /// <summary>
        /// ERROR_IO_PENDING from CompactVirtualDisk means the request was queued, and completion
        /// will be signalled through the event in the OVERLAPPED block.
        /// </summary>
        private const int ErrorIoPending = 997;
        /// <summary>
        /// RunCompaction treats both 995 and 1223 from GetOverlappedResult as the result of its own
        /// cancel, but only after it has issued one.
        /// </summary>
        private const int ErrorCancelled = 1223;

        /// <summary>
        /// Each parameter struct declares its layout version, and all three use version 1.
        /// </summary>
        private const int OpenVersion1 = 1;
        private const int AttachVersion1 = 1;
        private const int CompactVersion1 = 1;

        /// <summary>
        /// Compact ORs all four rights into one open so a single handle can attach read-only, query
        /// the physical path, run the compaction as a metadata operation, and detach.
        /// </summary>
        private const int AccessAttachRo = 0x00010000;   // ATTACH_VIRTUAL_DISK_ACCESS_ATTACH_RO
        private const int AccessDetach = 0x00040000;     // DETACH_VIRTUAL_DISK_ACCESS_DETACH
        private const int AccessGetInfo = 0x00080000;    // GET_INFO_VIRTUAL_DISK_ACCESS_GET_INFO
        private const int AccessMetaOps = 0x00200000;    // VIRTUAL_DISK_ACCESS_METAOPS

        /// <summary>
        /// Read-only plus no drive letter keeps the attach from being written to and from showing
        /// up as a lettered drive.
        /// </summary>
        private const int AttachFlagReadOnly = 0x00000001;      // ATTACH_VIRTUAL_DISK_FLAG_READ_ONLY
        private const int AttachFlagNoDriveLetter = 0x00000002; // ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER

        /// <summary>
        /// The device id is chosen from the file extension alone. Only ".vhd" (any case) maps to
        /// VHD, and every other extension, or none, maps to VHDX.
        /// </summary>
        private const int DeviceVhd = 2;
        private const int DeviceVhdx = 3;
        private static readonly Guid VendorMicrosoft = new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B");

        /// <summary>
        /// Return values of WaitForSingleObject: the event was signalled, or the wait slice ran
        /// out.
        /// </summary>
        private const uint WaitObject0 = 0;
        private const uint WaitTimeout = 258;

        /// <summary>
        /// CheckVolumes polls once a second for up to 30 seconds. ReleaseImage polls every 500 ms
        /// for up to 20 seconds, which is about 40 checks.
        /// </summary>
        private const int VolumeWaitSeconds = 30;
        private const int DetachWaitSeconds = 20;

        // ---- virtdisk.dll ----
        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref StorageType storageType, string path, int access,
            int flags, ref OpenParametersV1 parameters, out IntPtr handle);

        /// <summary>
        /// Compact passes IntPtr.Zero as the overlapped argument, so the attach completes before
        /// the call returns.
        /// </summary>
        [DllImport("virtdisk.dll")]
        private static extern int AttachVirtualDisk(IntPtr handle, IntPtr securityDescriptor, int flags,
            int providerFlags, ref AttachParameters parameters, IntPtr overlapped);

        [DllImport("virtdisk.dll")]
        private static extern int DetachVirtualDisk(IntPtr handle, int flags, int providerFlags);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int GetVirtualDiskPhysicalPath(IntPtr handle, ref int sizeInBytes, IntPtr path);

        /// <summary>
        /// The overlapped argument is a pointer to unmanaged memory rather than a managed struct,
        /// so the block keeps a fixed address while the operation is pending.
        /// </summary>
        [DllImport("virtdisk.dll")]
        private static extern int CompactVirtualDisk(IntPtr handle, int flags, ref CompactParameters parameters,
            IntPtr overlapped);

        /// <summary>
        /// Progress is read against the same handle and OVERLAPPED pointer that started the
        /// compaction.
        /// </summary>
        [DllImport("virtdisk.dll")]
        private static extern int GetVirtualDiskOperationProgress(IntPtr handle, IntPtr overlapped, out VirtualDiskProgress progress);

        // ---- kernel32.dll (wait and cancel the asynchronous compaction) ----
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateEventW(IntPtr attributes, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// RunCompaction calls this with wait set to false, because it only calls it after the
        /// event is already signalled.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(IntPtr handle, IntPtr overlapped, out uint bytes, bool wait);

        /// <summary>
        /// CancelIoEx targets only the operation identified by this handle and OVERLAPPED pointer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Compacts the image and returns how it went; every step is written to the log file.
        /// </summary>
        public static FloVhdCompactResult Compact(string imagePath, int timeLimitSeconds, int cancelGraceSeconds, string logPath)
        {
            // The result starts as a generic error so that any early return reports failure.
            // BytesBefore is read before anything touches the image, and FileLength yields 0 when
            // the size cannot be read.
            FloVhdCompactResult result = new FloVhdCompactResult
            {
                ExitCode = ExitError,
                Outcome = "error",
                Message = "",
                BytesBefore = FileLength(imagePath),
                BytesAfter = 0
            };

            // These three locals are read by the finally block. handle stays zero until a
            // successful open, attached becomes true only after a successful attach, and stuck
            // comes from RunCompaction.
            IntPtr handle = IntPtr.Zero;
            bool attached = false;
            bool stuck = false;
            try
            {
                Log(logPath, "shrink: starting; the file is " + result.BytesBefore + " bytes");

                string alreadyAttached;
                // A non-empty return is treated as the device path of an existing attach. On an
                // exception the finally block still runs, but handle is still zero, so
                // ReleaseImage returns at once.
                try { alreadyAttached = FloDriveVirtDisk.FindAttachedPhysicalPath(imagePath); }
                catch (Exception e) { return Finish(result, ExitError, "error", "Windows could not read the attach state of the image: " + e.Message, imagePath, logPath); }
                if (alreadyAttached.Length > 0)
                {
                    return Finish(result, ExitAttachedElsewhere, "attached",
                        "the image is already attached as " + alreadyAttached + ", so it was not touched", imagePath, logPath);
                }

                // For example, "disk.VHD" opens as VHD, while "disk.vhdx" or "disk.img" opens as
                // VHDX.
                StorageType storageType = new StorageType
                {
                    DeviceId = string.Equals(Path.GetExtension(imagePath), ".vhd", StringComparison.OrdinalIgnoreCase) ? DeviceVhd : DeviceVhdx,
                    VendorId = VendorMicrosoft
                };
                // Only the version and RwDepth are set; every other field of the parameter block
                // stays zero.
                OpenParametersV1 openParameters = new OpenParametersV1 { Version = OpenVersion1, RwDepth = 1 };
                int status = OpenVirtualDisk(ref storageType, imagePath,
                    AccessAttachRo | AccessDetach | AccessGetInfo | AccessMetaOps, 0, ref openParameters, out handle);
                // After a failed open the out value is not a usable handle. Zeroing it makes
                // ReleaseImage skip the detach and CloseHandle.
                if (status != 0)
                {
                    handle = IntPtr.Zero;
                }
                // A sharing violation means another process holds the file, so it is reported as
                // attached elsewhere rather than as a plain error.
                if (status == ErrorSharingViolation)
                {
                    return Finish(result, ExitAttachedElsewhere, "attached", "another program has the image open (Windows error 32)", imagePath, logPath);
                }
                if (status != 0)
                {
                    return Finish(result, ExitError, "error", "Windows could not open the image for compaction: " + Describe(status), imagePath, logPath);
                }

                // This attach is separate from the check at the top, so a sharing violation here
                // still means another program attached the image in between.
                AttachParameters attachParameters = new AttachParameters { Version = AttachVersion1 };
                status = AttachVirtualDisk(handle, IntPtr.Zero, AttachFlagReadOnly | AttachFlagNoDriveLetter, 0,
                    ref attachParameters, IntPtr.Zero);
                if (status == ErrorSharingViolation)
                {
                    return Finish(result, ExitAttachedElsewhere, "attached", "another program attached the image first (Windows error 32)", imagePath, logPath);
                }
                if (status != 0)
                {
                    return Finish(result, ExitError, "error", "Windows refused the read-only attach for compaction: " + Describe(status), imagePath, logPath);
                }
                // Setting attached only after success means the finally block detaches only an
                // attach this call made. A failed attach still has its handle closed.
                attached = true;

                string devicePath;
                // The resulting \\.\PhysicalDriveN path is what CheckVolumes parses to find the
                // disk number.
                status = GetPhysicalPath(handle, out devicePath);
                if (status != 0)
                {
                    return Finish(result, ExitError, "error", "Windows did not report the physical disk of the read-only attach: " + Describe(status), imagePath, logPath);
                }
                Log(logPath, "shrink: attached read-only as " + devicePath);

                // An empty string from CheckVolumes means every check passed; anything else is the
                // reason and is passed through unchanged.
                string notSafe = CheckVolumes(devicePath, logPath);
                if (notSafe.Length > 0)
                {
                    return Finish(result, ExitNotSafe, "not-safe", notSafe, imagePath, logPath);
                }

                string failure;
                // RunCompaction returns one of ExitCompacted, ExitTimedOut or ExitError. It sets
                // stuck when the native operation may still hold the handle and the OVERLAPPED
                // memory.
                int compaction = RunCompaction(handle, timeLimitSeconds, cancelGraceSeconds, logPath, out failure, out stuck);
                if (stuck)
                {
                    // The compaction may still be using the handle, so the image is not released.
                    return Finish(result, ExitTimedOut, "timeout", failure, imagePath, logPath);
                }
                if (compaction == ExitCompacted)
                {
                    return Finish(result, ExitCompacted, "compacted", "", imagePath, logPath);
                }
                // Only ExitTimedOut maps to the "timeout" outcome; every other non-success code
                // maps to "error".
                return Finish(result, compaction, compaction == ExitTimedOut ? "timeout" : "error", failure, imagePath, logPath);
            }
            catch (Exception e)
            {
                // This catch covers throws from the native calls and helpers. The finally block
                // still runs ReleaseImage afterwards.
                return Finish(result, ExitError, "error", "unexpected failure: " + e.Message, imagePath, logPath);
            }
            finally
            {
                // result is a reference type, so changes ReleaseImage makes after the return
                // statement still reach the caller. These are a fresh BytesAfter and possibly
                // ExitLeftAttached.
                if (!stuck)
                {
                    ReleaseImage(ref handle, attached, imagePath, logPath, result);
                }
            }
        }

        /// <summary>
        /// Detaches and closes the image handle, then waits until Windows no longer reports the image
        /// attached. If it is still attached after the wait, the result is marked left-attached.
        /// </summary>
        private static void ReleaseImage(ref IntPtr handle, bool attached, string imagePath, string logPath, FloVhdCompactResult result)
        {
            // A zero handle means nothing was opened, so there is nothing to detach, close or wait
            // for, and BytesAfter keeps the value Finish set.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                if (attached)
                {
                    // A failed explicit detach is only logged. Closing the handle below is relied
                    // on to end the attach.
                    int detach = DetachVirtualDisk(handle, 0, 0);
                    if (detach != ErrorSuccess)
                    {
                        Log(logPath, "shrink: the explicit detach returned " + Describe(detach) + "; closing the handle detaches it");
                    }
                }
            }
            catch (Exception e)
            {
                Log(logPath, "shrink: detach failed: " + e.Message);
            }

            // The handle is zeroed even if CloseHandle throws, so the caller's copy, passed by
            // ref, never refers to a closed handle.
            try { CloseHandle(handle); } catch { }
            handle = IntPtr.Zero;

            bool detached = false;
            // Any exception from the attach lookup counts as still attached for that round. If no
            // check in the 20 seconds returns empty, detached stays false.
            DateTime deadline = DateTime.UtcNow.AddSeconds(DetachWaitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try { detached = FloDriveVirtDisk.FindAttachedPhysicalPath(imagePath).Length == 0; }
                catch (Exception) { detached = false; }
                if (detached)
                {
                    break;
                }
                Thread.Sleep(500);
            }

            // The size is re-read after the detach, replacing the value Finish recorded while the
            // image was still attached.
            result.BytesAfter = FileLength(imagePath);
            if (!detached)
            {
                // This overrides any earlier outcome, including a successful compaction.
                result.ExitCode = ExitLeftAttached;
                result.Outcome = "left-attached";
                result.Message = "the image could not be confirmed detached after the compaction";
                Log(logPath, "shrink: " + result.Message);
            }
            else
            {
                Log(logPath, "shrink: the image is detached; the file is now " + result.BytesAfter + " bytes");
            }
        }

        /// <summary>
        /// Runs CompactVirtualDisk on the attached handle and waits for it, reporting progress and
        /// cancelling the compaction when it passes the time limit. Returns ExitCompacted when the
        /// compaction finished, ExitTimedOut when it was stopped at the time limit or did not stop in
        /// time, and otherwise ExitError; in every failure case the reason is in failure.
        /// </summary>
        private static int RunCompaction(IntPtr handle, int timeLimitSeconds, int cancelGraceSeconds, string logPath,
            out string failure, out bool stuck)
        {
            failure = "";
            stuck = false;

            // The manual-reset event is created non-signalled, and the OVERLAPPED block carries it
            // so completion of the compaction signals it.
            IntPtr eventHandle = CreateEventW(IntPtr.Zero, true, false, null);
            if (eventHandle == IntPtr.Zero)
            {
                failure = "Windows could not create the wait event: " + Describe(Marshal.GetLastWin32Error());
                return ExitError;
            }

            // The OVERLAPPED block lives in unmanaged memory because the pending operation keeps
            // writing to it after CompactVirtualDisk returns. It is freed only in the finally
            // block, and only when stuck is false.
            IntPtr overlappedPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OverlappedNative)));
            try
            {
                // All fields other than Event are zero. The fDeleteOld argument is false because
                // the freshly allocated memory holds no previous structure.
                Marshal.StructureToPtr(new OverlappedNative { Event = eventHandle }, overlappedPtr, false);

                CompactParameters parameters = new CompactParameters { Version = CompactVersion1, Reserved = 0 };
                int status = CompactVirtualDisk(handle, 0, ref parameters, overlappedPtr);
                // Any other status means no operation is pending, so returning here frees the
                // OVERLAPPED memory and the event in the finally block without risk.
                if (status != ErrorSuccess && status != ErrorIoPending)
                {
                    failure = "Windows refused to start the compaction: " + Describe(status);
                    return ExitError;
                }

                Log(logPath, "shrink: compaction request accepted (" + (status == ErrorIoPending ? "running in the background" : "finished at once") + ")");

                bool cancelled = false;
                DateTime started = DateTime.UtcNow;
                DateTime nextProgressLog = started.AddSeconds(30);
                DateTime cancelDeadline = DateTime.MaxValue;
                // When the call returned ErrorSuccess the work is already done, so the wait loop
                // and GetOverlappedResult are skipped and the result is ExitCompacted.
                if (status == ErrorIoPending)
                {
                    while (true)
                    {
                        // The wait runs in 2-second slices. After each slice the loop checks the
                        // time limit, the cancel grace deadline and the progress log, so both
                        // deadlines are honoured to within about 2 seconds.
                        uint wait = WaitForSingleObject(eventHandle, 2000);
                        if (wait == WaitObject0)
                        {
                            break;
                        }
                        // A failed wait leaves the operation's state unknown, so stuck is set and
                        // the finally block keeps the OVERLAPPED memory and the event.
                        if (wait != WaitTimeout)
                        {
                            failure = "waiting for the compaction failed: " + Describe(Marshal.GetLastWin32Error());
                            stuck = true;
                            return ExitError;
                        }

                        DateTime now = DateTime.UtcNow;
                        // The cancel is issued once. For example, with timeLimitSeconds 600 and
                        // cancelGraceSeconds 60, the first slice ending at or after 600 seconds
                        // calls CancelIoEx and sets the deadline 60 seconds later. If the event is
                        // still unsignalled at that deadline, the method returns ExitTimedOut with
                        // stuck set. A limit of 0 or less cancels after the first 2-second slice.
                        if (!cancelled && (now - started).TotalSeconds >= timeLimitSeconds)
                        {
                            cancelled = true;
                            cancelDeadline = now.AddSeconds(cancelGraceSeconds);
                            Log(logPath, "shrink: the time limit of " + timeLimitSeconds + " seconds was reached; asking Windows to stop the compaction");
                            CancelIoEx(handle, overlappedPtr);
                        }
                        else if (cancelled && now >= cancelDeadline)
                        {
                            failure = "Windows did not stop the compaction within " + cancelGraceSeconds + " seconds of the cancel request";
                            stuck = true;
                            return ExitTimedOut;
                        }

                        // Progress is logged at most every 30 seconds. A failed progress query is
                        // skipped silently and does not affect the outcome.
                        if (now >= nextProgressLog)
                        {
                            nextProgressLog = now.AddSeconds(30);
                            VirtualDiskProgress progress;
                            if (GetVirtualDiskOperationProgress(handle, overlappedPtr, out progress) == ErrorSuccess)
                            {
                                Log(logPath, "shrink: compaction progress " + progress.CurrentValue + " of " + progress.CompletionValue);
                            }
                        }
                    }

                    uint transferred;
                    // The event is already signalled here, so this only collects the final status
                    // without waiting.
                    if (!GetOverlappedResult(handle, overlappedPtr, out transferred, false))
                    {
                        int result = Marshal.GetLastWin32Error();
                        // An abort status is reported as a timeout only when this loop issued the
                        // cancel; otherwise it counts as a plain failure. A compaction that
                        // finishes successfully after a cancel request still returns
                        // ExitCompacted.
                        if (cancelled && (result == ErrorOperationAborted || result == ErrorCancelled))
                        {
                            failure = "the compaction reached the time limit of " + timeLimitSeconds + " seconds and was stopped; the work done so far is kept";
                            return ExitTimedOut;
                        }
                        failure = "the compaction failed: " + Describe(result);
                        return ExitError;
                    }
                }

                Log(logPath, "shrink: the compaction finished after " + (int)(DateTime.UtcNow - started).TotalSeconds + " seconds");
                return ExitCompacted;
            }
            finally
            {
                // When stuck is set, the memory and event are left allocated because the native
                // operation may still write to them.
                if (!stuck)
                {
                    Marshal.FreeHGlobal(overlappedPtr);
                    CloseHandle(eventHandle);
                }
            }
        }

        /// <summary>
        /// Finds the physical drive number of the attach and checks that its volumes are NTFS, closed
        /// cleanly and on a disk that is not the Windows system disk. Returns the reason when something
        /// is not as it must be.
        /// </summary>
        private static string CheckVolumes(string devicePath, string logPath)
        {
            int diskNumber;
            // For example, "\\.\PhysicalDrive3" yields disk number 3. A null path, a different
            // prefix, or a non-numeric suffix all return the same reason string.
            if (devicePath == null || !devicePath.StartsWith(@"\\.\PhysicalDrive", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(devicePath.Substring(@"\\.\PhysicalDrive".Length), out diskNumber))
            {
                return "the physical disk path could not be read: " + devicePath;
            }

            try
            {
                // SystemDrive falls back to "C:" when unset, and a trailing backslash is trimmed,
                // so "C:\" becomes the volume path \\.\C:.
                string systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
                // A volume can span several disks, so the attached disk number is compared against
                // every disk that backs the system drive. This check runs before any volume on the
                // image is read.
                int[] systemDisks = FloDriveDirectVolume.GetDiskNumbersOfVolume(@"\\.\" + systemDrive);
                foreach (int disk in systemDisks)
                {
                    if (disk == diskNumber)
                    {
                        return "the attached image resolved to the Windows system disk";
                    }
                }
            }
            catch (Exception e)
            {
                return "Windows could not confirm which disk holds the system drive: " + e.Message;
            }

            // Volumes on a fresh attach can take time to appear, so the lookup is retried once a
            // second for up to 30 seconds. Exceptions count as no volumes yet.
            FloDirectVolume[] volumes = new FloDirectVolume[0];
            DateTime deadline = DateTime.UtcNow.AddSeconds(VolumeWaitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try { volumes = FloDriveDirectVolume.GetVolumesOnDisk(diskNumber); }
                catch (Exception) { volumes = new FloDirectVolume[0]; }
                if (volumes.Length > 0)
                {
                    break;
                }
                Thread.Sleep(1000);
            }
            if (volumes.Length == 0)
            {
                return "no volume appeared on the read-only attached image within " + VolumeWaitSeconds + " seconds";
            }

            // Each volume must pass both the file-system check and the dirty check in turn. The
            // first one that fails ends the method with its reason.
            foreach (FloDirectVolume volume in volumes)
            {
                FloDirectVolumeInfo info;
                try { info = FloDriveDirectVolume.GetVolumeInfo(volume.VolumeName); }
                catch (Exception e) { return "a volume on the image could not be read (it may be locked): " + e.Message; }
                if (!string.Equals(info.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    return "a volume on the image is " + info.FileSystem + ", not NTFS";
                }

                bool dirty;
                try { dirty = FloDriveDirectVolume.IsVolumeDirty(volume.VolumeName); }
                catch (Exception e) { return "the clean state of a volume on the image could not be read: " + e.Message; }
                if (dirty)
                {
                    return "the volume on the image was not closed cleanly (it is marked dirty), so its free-space map cannot be trusted";
                }
            }

            Log(logPath, "shrink: " + volumes.Length + " NTFS volume(s) on the image are clean");
            return "";
        }

        /// <summary>
        /// Reads the physical device path of the attach (\\.\PhysicalDriveN), retrying once when the
        /// reported size is too small as the native call asks for.
        /// </summary>
        private static int GetPhysicalPath(IntPtr handle, out string path)
        {
            path = "";
            // The buffer starts at 520 bytes, room for 260 UTF-16 characters. On
            // ERROR_INSUFFICIENT_BUFFER the call updates size, so the second attempt allocates
            // what it asked for. The continue still runs the finally block, so the first buffer is
            // freed.
            int size = 260 * 2;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    int status = GetVirtualDiskPhysicalPath(handle, ref size, buffer);
                    if (status == ErrorInsufficientBuffer)
                    {
                        continue;
                    }
                    if (status != ErrorSuccess)
                    {
                        return status;
                    }
                    path = Marshal.PtrToStringUni(buffer) ?? "";
                    // An empty string is reported as ERROR_INSUFFICIENT_BUFFER, so the caller
                    // treats it as a failed lookup.
                    return path.Length > 0 ? ErrorSuccess : ErrorInsufficientBuffer;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            // This is reached only when both attempts reported an insufficient buffer.
            return ErrorInsufficientBuffer;
        }

        /// <summary>
        /// Every exit of Compact goes through here. BytesAfter is read while the image may still be
        /// attached, and ReleaseImage replaces it after the detach when a handle was opened.
        /// </summary>
        private static FloVhdCompactResult Finish(FloVhdCompactResult result, int exitCode, string outcome,
            string message, string imagePath, string logPath)
        {
            result.ExitCode = exitCode;
            result.Outcome = outcome;
            result.Message = message;
            result.BytesAfter = FileLength(imagePath);
            Log(logPath, "shrink: " + outcome + (message.Length > 0 ? " (" + message + ")" : ""));
            return result;
        }

        /// <summary>
        /// Any failure yields 0, so a 0 can mean either an empty file or an unreadable one.
        /// </summary>
        private static long FileLength(string path)
        {
            try { return new FileInfo(path).Length; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// The message text comes from Win32Exception for the same code, for example "Windows error
        /// 32 (...)" with the system's wording.
        /// </summary>
        private static string Describe(int error)
        {
            return "Windows error " + error + " (" + new System.ComponentModel.Win32Exception(error).Message + ")";
        }

        /// <summary>
        /// Appends a timestamped line to the given log file; failures to write are ignored.
        /// </summary>
        private static void Log(string logPath, string text)
        {
            // A null or empty path turns logging off entirely.
            if (string.IsNullOrEmpty(logPath))
            {
                return;
            }
            try
            {
                // The file is opened and closed for each line. The sharing flags let other
                // processes read, write or delete the log while a line is being appended.
                using (FileStream stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    // The round-trip "o" format includes the local UTC offset in each timestamp.
                    writer.WriteLine(DateTimeOffset.Now.ToString("o") + "  " + text);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only Version is set; both reserved fields stay zero. Sequential layout aligns the ulong
        /// fields after the int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AttachParameters
        {
            public int Version;
            public ulong Reserved1;
            public ulong Reserved2;
        }

        /// <summary>
        /// Only Version and RwDepth are filled in by Compact; the remaining fields stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OpenParametersV1
        {
            public int Version;
            public int RwDepth;
            public int Pad1;
            public Guid Pad2;
            public Guid Pad3;
        }

        /// <summary>
        /// Mirrors the OVERLAPPED layout: two pointer-sized status fields, the offset pair, and the
        /// event handle. Only Event is set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OverlappedNative
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public IntPtr Event;
        }

        /// <summary>
        /// The device id selects VHD or VHDX, and the vendor GUID is the fixed VendorMicrosoft
        /// value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StorageType
        {
            public int DeviceId;
            public Guid VendorId;
        }

        /// <summary>
        /// The single reserved field is explicitly zeroed in RunCompaction.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CompactParameters
        {
            public int Version;
            public int Reserved;
        }

        /// <summary>
        /// Only CurrentValue and CompletionValue are read, for the progress log line;
        /// OperationStatus is not used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VirtualDiskProgress
        {
            public int OperationStatus;
            public ulong CurrentValue;
            public ulong CompletionValue;
        }
    }
}
