/*
 * Declares the constants, struct layouts and P/Invoke signatures that managed code uses to call
 * the Windows Cloud Files API in cldapi.dll and a few kernel32 file functions, plus LongPath,
 * which prefixes paths before they reach those calls. A provider registers a sync root with
 * SyncRegistration and SyncPolicies, then connects with a CallbackRegistration table to get a
 * connection key. It answers callbacks by passing an OperationInfo and TransferDataParams to
 * CfExecute, and later disconnects with that key. Each struct's field order and sizes must match
 * the native 64-bit layout, because the structs are marshaled by reference or read through raw
 * pointers. The cldapi exports return HRESULTs, and a negative value means failure.
 */
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// P/Invoke and structure declarations for the Windows Cloud Files API
/// (<c>cldapi.dll</c>), kept in one place.
/// </summary>
internal static class CloudFilesNative
{
    // ------------------------------------------------------------------
    // Policies (CF_HYDRATION_POLICY_PRIMARY / CF_POPULATION_POLICY_PRIMARY)
    // ------------------------------------------------------------------

    /// <summary>CF_HYDRATION_POLICY_FULL: files are rehydrated as whole.</summary>
    internal const ushort HydrationFull = 2;

    /// <summary>CF_POPULATION_POLICY_ALWAYS_FULL: directory contents are
    /// always fully present.</summary>
    internal const ushort PopulationAlwaysFull = 3;

    /// <summary>No hydration or population policy modifier.</summary>
    internal const ushort HydrationModifierNone = 0;
    internal const ushort PopulationModifierNone = 0;

    // ------------------------------------------------------------------
    // Registration / connection flags
    // ------------------------------------------------------------------

    internal const uint RegisterFlagNone = 0x0;
    /// <summary>
    /// Lets CfRegisterSyncRoot update an existing registration for the same root instead of failing
    /// because one already exists.
    /// </summary>
    internal const uint RegisterFlagUpdate = 0x1;

    internal const uint ConnectFlagNone = 0x0;
    /// <summary>
    /// Asks the platform to fill CallbackInfo.NormalizedPath with the full path of the file each
    /// callback concerns.
    /// </summary>
    internal const uint ConnectFlagRequireFullFilePath = 0x4;

    // ------------------------------------------------------------------
    // Callback types
    // ------------------------------------------------------------------

    internal const uint CallbackTypeFetchData = 0;
    internal const uint CallbackTypeCancelFetchData = 2;
    /// <summary>
    /// Type of the entry that terminates a CallbackRegistration table; without it the native side
    /// would read past the end of the array.
    /// </summary>
    internal const uint CallbackTypeNone = 0xFFFFFFFF;
    internal const uint CallbackTypeNotifyDelete = 9;
    internal const uint CallbackTypeNotifyRename = 11;

    // ------------------------------------------------------------------
    // Transfer operation (CF_OPERATION_TYPE)
    // ------------------------------------------------------------------

    internal const uint OperationTransferData = 0;
    /// <summary>
    /// Operation types for CfExecute that acknowledge a delete or rename callback.
    /// </summary>
    internal const uint OperationAckDelete = 6;
    internal const uint OperationAckRename = 7;

    // ------------------------------------------------------------------
    // Callback parameter flags. The rename/delete callbacks are answered
    // with CF_OPERATION_TYPE_ACK_RENAME/ACK_DELETE.
    // ------------------------------------------------------------------

    internal const uint RenameFlagIsDirectory = 0x1;
    /// <summary>
    /// Bit masks for the Flags word of the rename and delete callback parameters. A rename can be
    /// in scope on only one side, so the source and target bits are tested separately.
    /// </summary>
    internal const uint RenameFlagSourceInScope = 0x2;
    internal const uint RenameFlagTargetInScope = 0x4;
    internal const uint DeleteFlagIsDirectory = 0x1;
    /// <summary>Size of CF_ACK_RENAME_PARAMS / CF_ACK_DELETE_PARAMS.</summary>
    internal const int AckParamsSize = 16;
    /// <summary>CF_OPERATION_TRANSFER_DATA_FLAG_NONE.</summary>
    internal const uint TransferDataFlagNone = 0x0;

    // ------------------------------------------------------------------
    // CfCreatePlaceholders flags (CF_CREATE_FLAGS)
    // ------------------------------------------------------------------

    internal const uint PlaceholderFlagDisableOnDemandPopulation = 0x1;
    /// <summary>
    /// Per-entry flags for PlaceholderCreateInfo.Flags, while CreateFlagNone is meant for the flags
    /// argument of the CfCreatePlaceholders call itself.
    /// </summary>
    internal const uint PlaceholderFlagMarkInSync = 0x2;
    internal const uint CreateFlagNone = 0x0;

    // ------------------------------------------------------------------
    // Open / dehydrate flags
    // ------------------------------------------------------------------

    internal const uint OpenFlagWriteAccess = 0x2;
    internal const uint DehydrateFlagNone = 0x0;

    // ------------------------------------------------------------------
    // File attributes
    // ------------------------------------------------------------------

    internal const uint FileAttributeDirectory = 0x10;
    /// <summary>FILE_ATTRIBUTE_OFFLINE.</summary>
    internal const uint FileAttributeOffline = 0x1000;
    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS.</summary>
    internal const uint FileAttributeRecallOnDataAccess = 0x00400000;
    /// <summary>FILE_ATTRIBUTE_REPARSE_POINT.</summary>
    internal const uint FileAttributeReparsePoint = 0x400;

    // ------------------------------------------------------------------
    // CreateFileW sharing, disposition and flags
    // ------------------------------------------------------------------

    internal const uint FileShareRead = 0x1;
    internal const uint FileShareWrite = 0x2;
    internal const uint FileShareDelete = 0x4;
    /// <summary>
    /// Open disposition that makes CreateFileW fail instead of creating the file when the path does
    /// not exist.
    /// </summary>
    internal const uint OpenExisting = 3;
    /// <summary>FILE_FLAG_BACKUP_SEMANTICS: needed to open a directory handle.</summary>
    internal const uint FileFlagBackupSemantics = 0x02000000;
    /// <summary>
    /// CreateFileW and FindFirstFileW return -1 on failure, not zero, so handles are compared
    /// against this value.
    /// </summary>
    internal static readonly IntPtr InvalidHandleValue = new(-1);

    /// <summary>NTSTATUS success, reported through the CompletionStatus of a transfer.</summary>
    internal const int StatusSuccess = 0;

    /// <summary>
    /// NTSTATUS failure code for a CompletionStatus. It needs unchecked because 0xC0000001 exceeds
    /// int.MaxValue.
    /// </summary>
    internal const int StatusUnsuccessful = unchecked((int)0xC0000001);
    /// <summary>
    /// Failure HRESULTs are negative, so this specific code must be matched by equality to tell it
    /// apart from other failures.
    /// </summary>
    internal const int HrAlreadyExists = unchecked((int)0x800700B7);

    // ------------------------------------------------------------------
    // Structures
    // ------------------------------------------------------------------

    /// <summary>CF_CALLBACK_INFO (64-bit).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CallbackInfo
    {
        /// <summary>
        /// CF_CALLBACK_INFO relies on natural 8-byte alignment, so ConnectionKey starts at offset 8
        /// after 4 bytes of padding. Reordering or resizing any field would shift everything after
        /// it.
        /// </summary>
        public uint StructSize;
        public long ConnectionKey;
        public IntPtr CallbackContext;
        public IntPtr VolumeGuidName;
        public IntPtr VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public IntPtr NormalizedPath;
        public long TransferKey;
        /// <summary>
        /// A single byte followed by a pointer, so 7 bytes of padding follow it before
        /// CorrelationVector.
        /// </summary>
        public byte PriorityHint;
        public IntPtr CorrelationVector;
        public IntPtr ProcessInfo;
        public long RequestKey;
    }

    /// <summary>CF_OPERATION_INFO (64-bit).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OperationInfo
    {
        /// <summary>
        /// The layout is StructSize 0, Type 4, ConnectionKey 8, TransferKey 16, CorrelationVector
        /// 24, SyncStatus 32 and RequestKey 40, which gives 48 bytes. The keys identify the request
        /// being answered.
        /// </summary>
        public uint StructSize;
        public uint Type;
        public long ConnectionKey;
        public long TransferKey;
        public IntPtr CorrelationVector;
        public IntPtr SyncStatus;
        public long RequestKey;
    }

    /// <summary>CF_CALLBACK_REGISTRATION, terminated by Type=CallbackTypeNone.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CallbackRegistration
    {
        public uint Type;
        /// <summary>
        /// Native function pointer for a CfCallback delegate. The delegate must stay referenced for
        /// as long as the connection lives, or the garbage collector can free it while the platform
        /// still calls it.
        /// </summary>
        public IntPtr Callback;
    }

    /// <summary>CF_CALLBACK.</summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void CfCallback(IntPtr callbackInfo, IntPtr callbackParameters);

    /// <summary>CF_SYNC_POLICIES.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SyncPolicies
    {
        public uint StructSize;
        /// <summary>
        /// Each policy is a pair of 16-bit values, primary then modifier, so four ushorts sit
        /// between StructSize and InSync, and InSync lands at offset 12.
        /// </summary>
        public ushort HydrationPrimary;
        public ushort HydrationModifier;
        public ushort PopulationPrimary;
        public ushort PopulationModifier;
        public uint InSync;
        public uint HardLink;
        public uint PlaceholderManagement;
    }

    /// <summary>CF_SYNC_REGISTRATION.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SyncRegistration
    {
        public uint StructSize;
        public IntPtr ProviderName;
        public IntPtr ProviderVersion;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public Guid ProviderId;
    }

    /// <summary>CF_FILE_BASIC_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileBasicInfo
    {
        /// <summary>
        /// The times are 64-bit FILETIME values counted in 100-ns ticks since 1601 UTC.
        /// </summary>
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    /// <summary>CF_PLACEHOLDER_CREATE_INFO (64-bit).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PlaceholderCreateInfo
    {
        /// <summary>
        /// The layout is RelativeFileName 0, BasicInfo 8 (40 bytes including its trailing padding),
        /// FileSize 48, FileIdentity 56, FileIdentityLength 64, Flags 68, Result 72 and CreateUsn
        /// 80, which gives 88 bytes per entry when CfCreatePlaceholders receives an array.
        /// </summary>
        public IntPtr RelativeFileName;
        public FileBasicInfo BasicInfo;
        public long FileSize;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public uint Flags;
        /// <summary>
        /// An HRESULT written back for this entry, so each entry's success is checked on its own.
        /// </summary>
        public int Result;
        public long CreateUsn;
    }

    /// <summary>CF_OPERATION_PARAMETERS for TRANSFER_DATA (64-bit, size 40).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    internal struct TransferDataParams
    {
        /// <summary>
        /// Offset 4 is padding, because the native parameter union is 8-byte aligned after
        /// ParamSize.
        /// </summary>
        [FieldOffset(0)] public uint ParamSize;
        [FieldOffset(8)] public uint Flags;
        [FieldOffset(12)] public int CompletionStatus;
        [FieldOffset(16)] public IntPtr Buffer;
        [FieldOffset(24)] public long Offset;
        [FieldOffset(32)] public long Length;
    }

    /// <summary>
    /// Byte offsets into the raw callback parameters block. In the fetch-data layout the required
    /// offset and length sit at 16 and 24. Flags sit at 8 and the rename target path pointer at 16.
    /// </summary>
    internal const int ParamRequiredOffset = 16;
    internal const int ParamRequiredLength = 24;
    internal const int ParamFlags = 8;
    internal const int ParamRenameTarget = 16;

    /// <summary>
    /// Must equal the Size of TransferDataParams, which is 40.
    /// </summary>
    internal const int TransferDataParamsSize = 40;

    // ------------------------------------------------------------------
    // cldapi.dll exports
    // ------------------------------------------------------------------

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int CfRegisterSyncRoot(
        string syncRootPath,
        ref SyncRegistration registration,
        ref SyncPolicies policies,
        uint flags);

    [DllImport("cldapi.dll", EntryPoint = "CfUnregisterSyncRoot", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int CfUnregisterSyncRoot(string syncRootPath);

    [DllImport("cldapi.dll", EntryPoint = "CfConnectSyncRoot", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int CfConnectSyncRoot(
        string syncRootPath,
        IntPtr callbackTable,
        IntPtr callbackContext,
        uint flags,
        out long connectionKey);

    [DllImport("cldapi.dll", EntryPoint = "CfDisconnectSyncRoot", ExactSpelling = true)]
    internal static extern int CfDisconnectSyncRoot(long connectionKey);

    /// <summary>
    /// Both structures are passed by reference, so their fields must be fully set (sizes, keys and
    /// Type) before the call.
    /// </summary>
    [DllImport("cldapi.dll", EntryPoint = "CfExecute", ExactSpelling = true)]
    internal static extern int CfExecute(ref OperationInfo info, ref TransferDataParams parameters);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int CfCreatePlaceholders(
        string baseDirectoryPath,
        IntPtr entries,
        uint count,
        uint flags,
        out uint entriesProcessed);

    /// <summary>
    /// The handle this returns is a protected handle. It is released with CfCloseHandle, not
    /// CloseHandle, as WithExclusive does.
    /// </summary>
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int CfOpenFileWithOplock(string path, uint flags, out IntPtr handle);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern void CfCloseHandle(IntPtr handle);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfDehydratePlaceholder(
        IntPtr handle,
        long startingOffset,
        long length,
        uint flags,
        IntPtr overlapped);

    // ------------------------------------------------------------------
    // Placeholder states, used when the client inspects existing entries.
    // ------------------------------------------------------------------

    internal const uint PlaceholderStatePlaceholder = 0x1;
    internal const uint PlaceholderStatePartiallyOnDisk = 0x20;
    /// <summary>
    /// Sentinel that CfGetPlaceholderStateFromFindData returns when it cannot classify the entry.
    /// StateFlagsAt maps it to 0.
    /// </summary>
    internal const uint PlaceholderStateInvalid = 0xFFFFFFFF;

    /// <summary>CF_PLACEHOLDER_INFO_BASIC, the info class for CfGetPlaceholderInfo.</summary>
    internal const uint PlaceholderInfoBasic = 0;

    /// <summary>CF_SYNC_ROOT_INFO_CLASS, for CfGetSyncRootInfoByPath.</summary>
    internal enum CfSyncRootInfoClass
    {
        BasicInformation = 0,
        StandardInformation = 1,
        ProviderInformation = 2,
    }

    /// <summary>
    /// Pack = 4 matches the native FILETIME, which is two 32-bit halves aligned on 4 bytes, so
    /// ftCreationTime stays at offset 4 instead of being pushed to 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    internal struct Win32FindData
    {
        public uint dwFileAttributes;
        public long ftCreationTime;
        public long ftLastAccessTime;
        public long ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        /// <summary>
        /// With the Unicode charset, this inlines 260 UTF-16 characters (520 bytes), and
        /// cAlternateFileName inlines 14 more.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>
    /// The buffer is caller-allocated, and returned reports how many bytes were written. A negative
    /// result means the call failed or the handle is not a placeholder.
    /// </summary>
    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfGetPlaceholderInfo(
        IntPtr handle, uint infoClass, IntPtr buffer, uint length, out uint returned);

    /// <summary>
    /// SetLastError lets callers read the failure cause through Marshal after an invalid handle
    /// comes back.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateFileW(
        string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern uint CfGetPlaceholderStateFromFindData(ref Win32FindData findData);

    /// <summary>
    /// The handle this returns is a search handle. It must be closed with FindClose, as
    /// StateFlagsAt does.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr FindFirstFileW(string fileName, out Win32FindData findData);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool FindClose(IntPtr handle);

    /// <summary>
    /// Windows path with the <c>\\?\</c> long-path prefix where one is
    /// applicable.
    /// </summary>
    internal static string LongPath(string path)
    {
        // Paths that already carry a device or long-path prefix are returned untouched, including
        // any forward slashes in them.
        if (string.IsNullOrEmpty(path) ||
            path.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return path;
        }

        // Normalize forward slashes only when there is something to normalize.
        if (path.IndexOf('/') >= 0)
        {
            path = path.Replace('/', '\\');
        }

        // A \\?\ prefix turns off Windows path normalization, so dot segments must be resolved
        // first. For example, C:/a/../b becomes C:\a\..\b, then C:\b, then \\?\C:\b.
        if (path.Split('\\').Any(s => s == "." || s == ".."))
        {
            // If the path cannot be resolved, the slash-normalized path is returned without a
            // prefix.
            try { path = Path.GetFullPath(path); }
            catch { return path; }
        }

        // A UNC path such as \\server\share\x becomes \\?\UNC\server\share\x, with both leading
        // backslashes dropped.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return @"\\?\UNC\" + path[2..];
        }

        // Only drive-rooted paths like C:\dir get the prefix.
        if (path.Length >= 3 && path[1] == ':' && path[2] == '\\')
        {
            return @"\\?\" + path;
        }

        // Relative or drive-relative paths such as a\b or C:a stay unprefixed, because \\?\ needs
        // an absolute path.
        return path;
    }
}
