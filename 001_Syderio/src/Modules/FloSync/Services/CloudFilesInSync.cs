using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Placeholder bookkeeping beyond <see cref="CloudFilesInPlace"/>: keeping
/// materialized contents while giving them back sync authority, and per-item
/// pin state.
/// </summary>
public static class CloudFilesInSync
{
    /// <summary>Result of a conversion attempted while holding the exclusive oplock.</summary>
    public enum Outcome
    {
        Done,
        /// <summary>The file no longer matches what was validated - modified,
        /// replaced, or a reparse point now.</summary>
        Changed,
        /// <summary>CfOpenFileWithOplock failed; retry shortly.</summary>
        Busy,
        /// <summary>The operation failed for another reason.</summary>
        Failed
    }

    /// <summary>
    /// Takes the exclusive oplock, calls <paramref name="call"/> with
    /// the locked handle, and closes it.
    /// </summary>
    private static Outcome WithExclusive(
        string absolutePath, bool liftReadOnly, out int hresult, Func<IntPtr, ByHandleFileInformation, int> call)
    {
        // The out value stays 0 for the early Changed returns, where no native call was made.
        hresult = 0;
        FileAttributes originalAttributes;
        try
        {
            originalAttributes = File.GetAttributes(absolutePath);
        }
        catch
        {
            return Outcome.Changed;
        }
        // This path only handles files; a directory in its place counts as a change, since the
        // caller validated a file.
        if ((originalAttributes & FileAttributes.Directory) != 0)
        {
            return Outcome.Changed;
        }

        // The read-only flag is lifted only when the caller asks for it, and is put back in the
        // outer finally even after a failure.
        var wasReadOnly = liftReadOnly && (originalAttributes & FileAttributes.ReadOnly) != 0;
        try
        {
            if (wasReadOnly)
            {
                // The oplock is opened with write access, which a read-only file refuses.
                File.SetAttributes(absolutePath, originalAttributes & ~FileAttributes.ReadOnly);
            }
            var status = CloudFilesNative.CfOpenFileWithOplock(
                CloudFilesNative.LongPath(absolutePath), OpenFlagExclusive | OpenFlagWriteAccess, out var oplock);
            if (status < 0)
            {
                hresult = status;
                return Outcome.Busy;
            }
            try
            {
                // GetFileInformationByHandle needs the plain Win32 handle behind the protected
                // oplock handle; that handle belongs to the oplock and is not closed here.
                var win32 = CloudFilesInSyncNative.CfGetWin32HandleFromProtectedHandle(oplock);
                if (win32 == IntPtr.Zero || win32 == Invalid ||
                    !CloudFilesInSyncNative.GetFileInformationByHandle(win32, out var info))
                {
                    hresult = Marshal.GetHRForLastWin32Error();
                    return Outcome.Failed;
                }
                // The callback returns 1 to mean Changed. Any other value is an HRESULT, with
                // negative values meaning failure.
                status = call(oplock, info);
                if (status == 1)
                {
                    return Outcome.Changed;
                }
                hresult = status;
                return status >= 0 ? Outcome.Done : Outcome.Failed;
            }
            finally
            {
                CloudFilesNative.CfCloseHandle(oplock);
            }
        }
        catch (Exception ex)
        {
            // SetAttributes/GetAttributes failures must still report Failed
            // instead of faulting the whole sync.
            hresult = ex.HResult;
            return Outcome.Failed;
        }
        finally
        {
            if (wasReadOnly)
            {
                try
                {
                    // The current attributes are read again so that only ReadOnly is added back,
                    // and nothing changed during the conversion is overwritten.
                    File.SetAttributes(absolutePath, File.GetAttributes(absolutePath) | FileAttributes.ReadOnly);
                }
                catch
                {
                    // The file may legitimately be gone by now.
                }
            }
        }
    }

    /// <summary>CF_OPEN_FILE_FLAG_EXCLUSIVE.</summary>
    private const uint OpenFlagExclusive = 0x1;

    /// <summary>CF_OPEN_FILE_FLAG_WRITE_ACCESS.</summary>
    private const uint OpenFlagWriteAccess = 0x2;

    /// <summary>CF_CONVERT_FLAGS for CfConvertToPlaceholder.</summary>
    private const uint ConvertFlagMarkInSync = 0x0000_0001;

    /// <summary>CF_IN_SYNC_STATE_NOT_IN_SYNC.</summary>
    private const int InSyncStateNotInSync = 0;

    /// <summary>CF_IN_SYNC_STATE_IN_SYNC.</summary>
    private const int InSyncStateInSync = 1;

    private const uint SetInSyncFlagNone = 0x0;
    private const uint SetPinFlagNone = 0x0;
    private const uint SetPinFlagRecurse = 0x1;

    /// <summary>CF_UPDATE_FLAG_MARK_IN_SYNC and CF_UPDATE_FLAG_DEHYDRATE.</summary>
    private const uint UpdateFlagMarkInSync = 0x2;
    private const uint UpdateFlagDehydrate = 0x4;

    /// <summary>CF_PIN_STATE_UNSPECIFIED.</summary>
    public const int PinUnspecified = 0;

    /// <summary>CF_PIN_STATE_PINNED.</summary>
    public const int PinPinned = 1;

    /// <summary>CF_PIN_STATE_UNPINNED.</summary>
    public const int PinUnpinned = 2;

    /// <summary>CF_PIN_STATE_EXCLUDED.</summary>
    public const int PinExcluded = 3;

    /// <summary>CF_PIN_STATE_INHERIT.</summary>
    public const int PinInherit = 4;

    /// <summary>CF_PLACEHOLDER_STATE_PLACEHOLDER.</summary>
    public const uint StatePlaceholder = 0x1;

    /// <summary>CF_PLACEHOLDER_STATE_IN_SYNC.</summary>
    public const uint StateInSync = 0x8;

    /// <summary>CF_PLACEHOLDER_STATE_PARTIAL.</summary>
    public const uint StatePartial = 0x10;

    /// <summary>CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK.</summary>
    public const uint StatePartiallyOnDisk = 0x20;

    private const uint FileReadAttributes = 0x80;
    private const uint FileWriteAttributes = 0x100;

    private static readonly IntPtr Invalid = new(-1);
    private const uint FileWriteData = 0x2;
    private const uint FileReadData = 0x1;
    private const uint ShareAll = 0x7;
    private const uint OpenExisting = 3;
    private const uint FlagBackupSemantics = 0x0200_0000;
    private const uint AttributeReparsePoint = 0x0400;
    private const int Changed = 1;

    /// <summary>
    /// Pin state and in-sync state of a placeholder, or
    /// <see cref="PlaceholderMark.None"/> when the path cannot be opened or is
    /// not a placeholder.
    /// </summary>
    public static PlaceholderMark Read(string absolutePath)
    {
        // Read-attributes access is enough for CfGetPlaceholderInfo, and with full sharing the
        // open does not conflict with other users of the file.
        var handle = Open(absolutePath, FileReadAttributes);
        if (handle == Invalid)
        {
            return PlaceholderMark.None;
        }

        // 4096 bytes is more than the basic info with a normal-sized identity needs; a larger
        // identity makes the call fail, and the result is None.
        var buffer = Marshal.AllocHGlobal(4096);
        try
        {
            // Info class 0 is CF_PLACEHOLDER_INFO_BASIC: PinState, then InSyncState.
            if (CloudFilesInSyncNative.CfGetPlaceholderInfo(handle, 0, buffer, 4096, out _) < 0)
            {
                return PlaceholderMark.None;
            }

            var pinState = Marshal.ReadInt32(buffer, 0);
            var inSyncState = Marshal.ReadInt32(buffer, 4);
            return new PlaceholderMark(true, pinState, inSyncState == InSyncStateInSync);
        }
        catch
        {
            return PlaceholderMark.None;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            CloudFilesInSyncNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Current sync state of a path (<see cref="StatePlaceholder"/>,
    /// <see cref="StateInSync"/>, <see cref="StatePartial"/>, ...), or 0 if the
    /// path is not a placeholder.
    /// <para>Reads the state from a directory listing (FindFirstFile) instead of
    /// opening the file.</para>
    /// </summary>
    public static uint StateFlagsAt(string absolutePath)
    {
        // A trailing backslash is trimmed because FindFirstFileW on "dir\" lists nothing instead
        // of returning the directory itself.
        var find = CloudFilesNative.FindFirstFileW(
            CloudFilesNative.LongPath(absolutePath.TrimEnd('\\')), out var data);
        if (find == Invalid)
        {
            return 0;
        }

        CloudFilesNative.FindClose(find);
        var state = CloudFilesNative.CfGetPlaceholderStateFromFindData(ref data);
        // uint.MaxValue is the invalid state, and it is reported as 0 so that callers can treat it
        // like "not a placeholder".
        return state == uint.MaxValue ? 0u : state;
    }

    /// <summary>
    /// Converts a regular file into a placeholder marked in sync, keeping the
    /// bytes on disk and attaching <paramref name="identityRelativePath"/> as
    /// its file identity.
    /// </summary>
    /// <param name="attempts">Number of tries while the oplock cannot be taken; if it still cannot, a <see cref="CloudFilesException"/> is thrown.</param>
    public static void ConvertFileKeepData(
        string absolutePath, string identityRelativePath, int attempts = 4)
    {
        var status = 0;
        // At least one try is always made, even when attempts is zero or negative.
        for (var attempt = 0; attempt < Math.Max(1, attempts); attempt++)
        {
            var outcome = WithExclusive(absolutePath, liftReadOnly: true, out status, (handle, _) =>
                CallWithIdentity(identityRelativePath, (identity, length) =>
                    CloudFilesInSyncNative.CfConvertToPlaceholder(handle, identity, length, ConvertFlagMarkInSync, IntPtr.Zero, IntPtr.Zero)));
            if (outcome == Outcome.Done)
            {
                return;
            }

            // Only Busy is retried. Changed and Failed end the loop at once and throw with the
            // last status.
            if (outcome != Outcome.Busy)
            {
                break;
            }

            // Linear backoff: 150, 300, 450 ms, and so on between tries.
            Thread.Sleep(150 * (attempt + 1));
        }

        throw new CloudFilesException("CfConvertToPlaceholder", status);
    }

    /// <summary>
    /// Converts a file in place only if it still matches what the caller
    /// validated, checked while the oplock is held so nothing can change in the
    /// probe-to-convert gap.
    /// </summary>
    public static Outcome ConvertFileIfUnchanged(
        string absolutePath, string identityRelativePath, long expectedSize, DateTime expectedModifiedUtc, out int hresult) =>
        WithExclusive(absolutePath, liftReadOnly: true, out hresult, (handle, info) =>
        {
            // A reparse point here means the file is already a placeholder or has been replaced by
            // a link, so it is no longer the plain file that was validated.
            if ((info.FileAttributes & AttributeReparsePoint) != 0)
            {
                return Changed;
            }

            if (!Same(info, expectedSize, expectedModifiedUtc))
            {
                return Changed;
            }

            return CallWithIdentity(identityRelativePath, (identity, length) =>
                CloudFilesInSyncNative.CfConvertToPlaceholder(handle, identity, length, ConvertFlagMarkInSync, IntPtr.Zero, IntPtr.Zero));
        });

    /// <summary>
    /// Updates an existing placeholder's identity and marks it in sync, if it
    /// still matches what the caller validated; with <paramref name="dehydrate"/>
    /// it is then dehydrated in the same exclusive hold.
    /// </summary>
    public static Outcome UpdateHeldIfUnchanged(
        string absolutePath, string identityRelativePath,
        long expectedSize, DateTime expectedModifiedUtc, bool dehydrate, out int hresult) =>
        WithExclusive(absolutePath, liftReadOnly: false, out hresult, (handle, info) =>
        {
            // The opposite of the convert case: here the file must already be a placeholder, and a
            // plain file counts as changed.
            if ((info.FileAttributes & AttributeReparsePoint) == 0)
            {
                return Changed;
            }
            if (!Same(info, expectedSize, expectedModifiedUtc))
            {
                return Changed;
            }

            var updated = CallWithIdentity(identityRelativePath, (identity, length) =>
                CloudFilesInSyncNative.CfUpdatePlaceholder(handle, IntPtr.Zero, identity, length, IntPtr.Zero, 0, UpdateFlagMarkInSync, IntPtr.Zero, IntPtr.Zero));
            // A failed update is returned as is, so no dehydration is tried on a placeholder whose
            // identity may not have been written.
            if (updated < 0 || !dehydrate)
            {
                return updated;
            }

            // Same identity, and no size/time update: just free the data blocks.
            return CallWithIdentity(identityRelativePath, (identity, length) =>
                CloudFilesInSyncNative.CfUpdatePlaceholder(handle, IntPtr.Zero, identity, length, IntPtr.Zero, 0, UpdateFlagMarkInSync | UpdateFlagDehydrate, IntPtr.Zero, IntPtr.Zero));
        });

    /// <summary>
    /// Whether a handle's file still has the size and last-write time recorded
    /// when the caller validated it, allowing 10 ms of last-write slack.
    /// </summary>
    private static bool Same(ByHandleFileInformation info, long size, DateTime modUtc)
    {
        // Worked example: high 1 and low 0 give 4294967296 bytes.
        var currentSize = ((ulong)info.FileSizeHigh << 32) | info.FileSizeLow;
        var currentModified = DateTime.FromFileTimeUtc(((long)info.LastWriteTimeHigh << 32) | info.LastWriteTimeLow);
        // Duration is the absolute value, so a time 10 ms earlier or later still matches; the size
        // must match exactly.
        return currentSize == (ulong)size && (currentModified - modUtc).Duration() <= TimeSpan.FromMilliseconds(10);
    }

    /// <summary>
    /// Runs <paramref name="call"/> with <paramref name="identity"/> as an
    /// unmanaged UTF-16 string and its length in bytes (without the NUL).
    /// </summary>
    private static int CallWithIdentity(string identity, Func<IntPtr, uint, int> call)
    {
        var identityPtr = Marshal.StringToHGlobalUni(identity);
        try
        {
            // The length is the UTF-16 byte count without the NUL; for example, "a/b" gives 6.
            return call(identityPtr, (uint)(identity.Length * 2));
        }
        finally
        {
            Marshal.FreeHGlobal(identityPtr);
        }
    }

    /// <summary>
    /// Converts an existing directory into a cloud-files placeholder,
    /// recording <paramref name="identityRelativePath"/> as its file identity.
    /// </summary>
    public static void ConvertFolder(string absolutePath, string identityRelativePath, bool markInSync = true)
    {
        // Data access together with backup semantics is needed to open a directory handle that
        // CfConvertToPlaceholder accepts.
        var handle = Open(absolutePath, FileReadAttributes | FileWriteAttributes | FileReadData | FileWriteData);
        if (handle == Invalid)
        {
            throw new CloudFilesException("CreateFileW (folder)", Marshal.GetHRForLastWin32Error());
        }

        try
        {
            // With markInSync false the folder becomes a placeholder but stays not in sync.
            var flags = markInSync ? ConvertFlagMarkInSync : 0;
            var status = CallWithIdentity(identityRelativePath, (identity, length) =>
                CloudFilesInSyncNative.CfConvertToPlaceholder(handle, identity, length, flags, IntPtr.Zero, IntPtr.Zero));
            if (status < 0)
            {
                throw new CloudFilesException("CfConvertToPlaceholder (folder)", status);
            }
        }
        finally
        {
            CloudFilesInSyncNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Marks a placeholder as in sync with the cloud.
    /// </summary>
    public static bool MarkInSync(string absolutePath, out int hresult)
    {
        var handle = Open(absolutePath, FileReadAttributes | FileWriteAttributes);
        if (handle == Invalid)
        {
            hresult = Marshal.GetHRForLastWin32Error();
            return false;
        }

        try
        {
            hresult = CloudFilesInSyncNative.CfSetInSyncState(handle, InSyncStateInSync, SetInSyncFlagNone, IntPtr.Zero);
            return hresult >= 0;
        }
        finally
        {
            CloudFilesInSyncNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Marks a placeholder as not in sync.
    /// </summary>
    public static bool MarkNotInSync(string absolutePath)
    {
        var handle = Open(absolutePath, FileReadAttributes | FileWriteAttributes);
        if (handle == Invalid)
        {
            return false;
        }

        try
        {
            return CloudFilesInSyncNative.CfSetInSyncState(handle, InSyncStateNotInSync, SetInSyncFlagNone, IntPtr.Zero) >= 0;
        }
        finally
        {
            CloudFilesInSyncNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Applies a pin state (<see cref="PinPinned"/>, <see cref="PinUnpinned"/>,
    /// <see cref="PinInherit"/>, <see cref="PinExcluded"/>) to one item, or to the
    /// whole subtree below a directory when <paramref name="recurse"/> is set.
    /// </summary>
    public static bool SetPin(string absolutePath, int pin, bool recurse, out int hresult)
    {
        var handle = Open(absolutePath, FileReadAttributes | FileWriteAttributes);
        if (handle == Invalid)
        {
            hresult = Marshal.GetHRForLastWin32Error();
            return false;
        }

        try
        {
            hresult = CloudFilesInSyncNative.CfSetPinState(handle, pin, recurse ? SetPinFlagRecurse : SetPinFlagNone, IntPtr.Zero);
            return hresult >= 0;
        }
        finally
        {
            CloudFilesInSyncNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Turns a placeholder file back into a normal file; a path that is not a
    /// placeholder counts as success.
    /// </summary>
    public static bool RevertFile(string absolutePath, out int hresult)
    {
        hresult = 0;
        // The state comes from the directory listing, so a missing path also counts as "not a
        // placeholder" and reports success.
        if ((StateFlagsAt(absolutePath) & StatePlaceholder) == 0)
        {
            return true;
        }

        try
        {
            // Any exception from the revert is turned into a false result with its HResult.
            CloudFilesInPlace.RevertToNormalFile(absolutePath, 2);
            return true;
        }
        catch (Exception ex)
        {
            hresult = ex.HResult;
            return false;
        }
    }

    /// <summary>Folder counterpart of <see cref="RevertFile"/>.</summary>
    public static bool RevertFolder(string absolutePath, out int hresult)
    {
        hresult = 0;
        if ((StateFlagsAt(absolutePath) & StatePlaceholder) == 0)
        {
            return true;
        }

        var handle = Open(absolutePath, FileReadAttributes | FileWriteAttributes | FileReadData | FileWriteData);
        if (handle == Invalid)
        {
            hresult = Marshal.GetHRForLastWin32Error();
            return false;
        }

        try
        {
            // 0 is CF_REVERT_FLAG_NONE.
            hresult = CloudFilesInPlaceNative.CfRevertPlaceholder(handle, 0, IntPtr.Zero);
            return hresult >= 0;
        }
        finally
        {
            CloudFilesInSyncNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// FlagBackupSemantics lets the same helper open directories as well as files. A failed open
    /// returns Invalid (-1), not zero.
    /// </summary>
    private static IntPtr Open(string absolutePath, uint access) =>
        CloudFilesInSyncNative.CreateFileW(
            CloudFilesNative.LongPath(absolutePath), access, ShareAll, IntPtr.Zero, OpenExisting, FlagBackupSemantics, IntPtr.Zero);
}
