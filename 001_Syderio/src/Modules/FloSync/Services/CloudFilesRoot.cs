using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Registers a folder as a Cloud Files sync root, creates placeholders in it and serves their
/// content on demand from an <see cref="IPlaceholderSource"/>.
/// </summary>
public sealed class CloudFilesRoot : IDisposable
{
    private const int Align = 4096;
    private const int ChunkSize = 256 * 1024;
    // E_PENDING: the API has not processed this entry.
    private const int ResultNotProcessed = unchecked((int)0x8000000A);
    // ERROR_ALREADY_EXISTS as an HRESULT
    private const int CollisionName = unchecked((int)0x800700B7);

    private readonly string _root;
    private readonly IPlaceholderSource _source;
    private readonly TimeSpan _timeout;
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _inFlight = new();
    private long _connectionKey;
    private bool _connected;
    private bool _disposed;

    private nint _callbackTable;
    // kept alive for as long as they are registered with native code
    private readonly CloudFilesNative.CfCallback _fetchDelegate;
    private readonly CloudFilesNative.CfCallback _cancelDelegate;
    private readonly CloudFilesNative.CfCallback _deleteDelegate;
    private readonly CloudFilesNative.CfCallback _renameDelegate;
    // ERROR_NOT_A_CLOUD_SYNC_ROOT as an HRESULT
    public const int NotUnderSyncRoot = unchecked((int)0x80070186);

    [DllImport("cldapi.dll", EntryPoint = "CfGetSyncRootInfoByPath", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int CfGetSyncRootInfoByPath(string filePath, int infoClass, byte[] infoBuffer, uint infoBufferLength, out uint returnedLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(nint handle, out ByHandleFileInformation info);

    /// <summary>
    /// A placeholder under the root is being moved: its file identity, the target path, whether it
    /// is a directory and whether the target is inside the root. Only raised when the connection
    /// was made with notices; set it before connecting.
    /// </summary>
    public Action<string, string, bool, bool>? Renaming { get; set; }

    /// <summary>
    /// A placeholder under the root is being deleted: its file identity and whether it is a
    /// directory. Wired exactly as Renaming is.
    /// </summary>
    public Action<string, bool>? Deleting { get; set; }

    /// <summary>
    /// Content is about to be downloaded into a placeholder: its file identity and the path it was opened by.
    /// </summary>
    public Action<string, string>? Fetching { get; set; }

    /// <param name="timeout">
    /// How long the provider waits for a source before failing the operation. Must stay well under
    /// the Explorer timeout or the first open after login fails.
    /// </param>
    private CloudFilesRoot(string root, IPlaceholderSource source, TimeSpan timeout)
    {
        _root = root;
        _source = source;
        _timeout = timeout;
        _fetchDelegate = OnFetchData;
        _cancelDelegate = OnCancelFetchData;
        _deleteDelegate = OnNotifyDelete;
        _renameDelegate = OnNotifyRename;
    }

    /// <summary>
    /// Registers <paramref name="rootPath"/> as a sync root. No placeholders are created here.
    /// </summary>
    /// <exception cref="CloudFilesException">Registration was refused.</exception>
    public static void Register(string rootPath, string providerName, Guid providerId, string version, string? shellKey = null)
    {
        string root = NormalizeRoot(rootPath);
        Directory.CreateDirectory(root);

        // The shell's registration is preferred; CfRegisterSyncRoot below is the fallback.
        if (SyncRootShell.TryRegister(root, providerName, providerId, version, shellKey))
        {
            return;
        }

        nint name = Marshal.StringToHGlobalUni(providerName);
        nint ver = Marshal.StringToHGlobalUni(version);
        try
        {
            var reg = new CloudFilesNative.SyncRegistration
            {
                StructSize = (uint)Marshal.SizeOf<CloudFilesNative.SyncRegistration>(),
                ProviderName = name,
                ProviderVersion = ver,
                ProviderId = providerId
            };

            var policies = new CloudFilesNative.SyncPolicies
            {
                StructSize = (uint)Marshal.SizeOf<CloudFilesNative.SyncPolicies>(),

                // CF_HYDRATION_POLICY_FULL
                HydrationPrimary = 2,
                HydrationModifier = CloudFilesNative.HydrationModifierNone,
                // CF_POPULATION_POLICY_ALWAYS_FULL
                PopulationPrimary = 3,
                PopulationModifier = CloudFilesNative.PopulationModifierNone,

                InSync = 0,
                HardLink = 0,
                PlaceholderManagement = 0
            };

            int hr = CloudFilesNative.CfRegisterSyncRoot(root, ref reg, ref policies, 0);

            if (hr < 0)
            {
                // A previous version may have left a registration with different policy bits behind.
                // Re-registering with UPDATE succeeds and rewrites it; on-disk state is preserved.
                if (CloudFilesNative.CfRegisterSyncRoot(root, ref reg, ref policies, CloudFilesNative.RegisterFlagUpdate) >= 0)
                {
                    return;
                }

                throw new CloudFilesException(nameof(CloudFilesNative.CfRegisterSyncRoot), hr);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(ver);
        }
    }

    /// <summary>
    /// Removes the sync root registration. Placeholders and their contents are left on disk.
    /// </summary>
    public static void Unregister(string rootPath)
    {
        string root = NormalizeRoot(rootPath);

        // The shell path is tried first; the native call below is reached only when the shell
        // reports that it did not unregister.
        if (SyncRootShell.TryUnregister(root, "FloSync"))
        {
            return;
        }

        int hr = CloudFilesNative.CfUnregisterSyncRoot(root);

        if (hr < 0)
        {
            throw new CloudFilesException(nameof(CloudFilesNative.CfUnregisterSyncRoot), hr);
        }
    }

    /// <summary>
    /// Whether <paramref name="folderPath"/> is a sync root. Null when the answer could not be obtained.
    /// </summary>
    public static bool? IsSyncRoot(string folderPath)
    {
        string path;
        try
        {
            path = NormalizeRoot(folderPath);
        }
        catch
        {
            return null;
        }

        if (!Directory.Exists(path))
        {
            return false;
        }

        // Eight bytes is enough for the file id at the start of the basic info; only that field is
        // read.
        var buffer = new byte[8];
        int hr = CfGetSyncRootInfoByPath(path, (int)CloudFilesNative.CfSyncRootInfoClass.BasicInformation,
            buffer, (uint)buffer.Length, out _);

        // 0x80070186 is ERROR_NOT_A_CLOUD_SYNC_ROOT: it means the folder is not registered, which
        // is a definite answer and not a failure to ask.
        if (hr == NotUnderSyncRoot)
        {
            return false;
        }

        if (hr < 0)
        {
            return null;
        }

        // CF_SYNC_ROOT_BASIC_INFO starts with the registered root's file id, which must be the
        // folder's own.
        long registeredId = BitConverter.ToInt64(buffer, 0);
        long? onDisk = FileIdOf(path);
        if (!onDisk.HasValue)
        {
            return null;
        }
        return onDisk.Value == registeredId;
    }

    /// <summary>
    /// The file id of a path, as CF_SYNC_ROOT_BASIC_INFO reports it for a sync root.
    /// </summary>
    private static long? FileIdOf(string path)
    {
        // 35651584 = FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT
        nint handle = CloudFilesNative.CreateFileW(
            CloudFilesNative.LongPath(path), 0x80u,
            CloudFilesNative.FileShareRead | CloudFilesNative.FileShareWrite | CloudFilesNative.FileShareDelete,
            IntPtr.Zero, CloudFilesNative.OpenExisting, 35651584u, IntPtr.Zero);
        if (handle == CloudFilesNative.InvalidHandleValue)
        {
            return null;
        }

        try
        {
            if (!GetFileInformationByHandle(handle, out ByHandleFileInformation info))
            {
                return null;
            }

            // The 64-bit id is built from two 32-bit halves: high 0x1 and low 0x2 give
            // 0x100000002.
            return ((long)info.FileIndexHigh << 32) | info.FileIndexLow;
        }
        finally
        {
            CloudFilesNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Removes the registration, retrying once after letting the notification shell release the
    /// root. A failure comes back as a reason to show the user rather than as an exception, because
    /// the one caller of this cannot do anything about it and must not stop the removal that
    /// triggered it.
    /// </summary>
    public static string? TryUnregister(string rootPath)
    {
        string root;
        try
        {
            root = NormalizeRoot(rootPath);
        }
        catch (Exception ex)
        {
            return $"the path is not valid: {ex.Message}";
        }

        string? lastReason = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0)
            {
                // Give the notification shell time to release the root before trying again.
                Thread.Sleep(2000);
            }

            try
            {
                SyncRootShell.TryUnregister(root, "FloSync");
            }
            catch (Exception ex)
            {
                lastReason = $"Explorer: {ex.Message}";
            }

            int hr;
            try
            {
                hr = CloudFilesNative.CfUnregisterSyncRoot(root);
            }
            catch (Exception ex)
            {
                lastReason = $"CfUnregisterSyncRoot: {ex.Message}";
                continue;
            }

            // A root that is already not registered counts as unregistered and is not recorded as
            // a failure.
            if (hr < 0 && hr != NotUnderSyncRoot)
            {
                // The low 16 bits of an HRESULT built from a Win32 error are that error code,
                // which gives Win32Exception its message.
                lastReason = $"Windows refused to unregister it (CfUnregisterSyncRoot 0x{hr:X8}: {new System.ComponentModel.Win32Exception(hr & 0xFFFF).Message})";
            }

            // The query is the check: a root that is still registered is one the query knows.
            bool? stillRegistered = IsSyncRoot(root);
            if (stillRegistered == false)
            {
                return null;
            }
            // When the query cannot answer, the unregister call's own result decides.
            if (stillRegistered == null && hr is >= 0 or NotUnderSyncRoot)
            {
                return null;
            }

            // A reason recorded earlier in this attempt is kept; the generic text is used only
            // when no call reported anything more specific.
            lastReason ??= "Windows still has it registered as a sync root";
        }

        return lastReason;
    }

    /// <summary>
    /// Registers a callback-based connection. <paramref name="fetchTimeout"/> bounds how long one fetch
    /// may block the Explorer thread; it must stay well under the Explorer timeout or the first request
    /// after login fails.
    /// </summary>
    public static CloudFilesRoot Connect(string rootPath, IPlaceholderSource source, TimeSpan fetchTimeout, bool notices = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (fetchTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(fetchTimeout));
        }

        string root = NormalizeRoot(rootPath);

        // The instance owns the delegates for its whole lifetime, which keeps the function
        // pointers handed to native code valid until Dispose disconnects.
        var instance = new CloudFilesRoot(root, source, fetchTimeout);

        int entrySize = Marshal.SizeOf<CloudFilesNative.CallbackRegistration>();
        // room for up to four callbacks and the terminator
        instance._callbackTable = Marshal.AllocHGlobal(entrySize * 5);
        try
        {
            int i = 0;
            var fetch = new CloudFilesNative.CallbackRegistration
            {
                Type = CloudFilesNative.CallbackTypeFetchData,
                Callback = Marshal.GetFunctionPointerForDelegate(instance._fetchDelegate)
            };
            // Entries are written one after another at i * entrySize; i ends as 2 or 4, and the
            // terminator goes into the next slot, so five slots always suffice.
            Marshal.StructureToPtr(fetch, instance._callbackTable + (i++ * entrySize), false);

            var cancel = new CloudFilesNative.CallbackRegistration
            {
                Type = CloudFilesNative.CallbackTypeCancelFetchData,
                Callback = Marshal.GetFunctionPointerForDelegate(instance._cancelDelegate)
            };
            Marshal.StructureToPtr(cancel, instance._callbackTable + (i++ * entrySize), false);

            if (notices)
            {
                // Delete and rename notices only when the caller consumes them.
                var delete = new CloudFilesNative.CallbackRegistration
                {
                    Type = CloudFilesNative.CallbackTypeNotifyDelete,
                    Callback = Marshal.GetFunctionPointerForDelegate(instance._deleteDelegate)
                };
                Marshal.StructureToPtr(delete, instance._callbackTable + (i++ * entrySize), false);

                var rename = new CloudFilesNative.CallbackRegistration
                {
                    Type = CloudFilesNative.CallbackTypeNotifyRename,
                    Callback = Marshal.GetFunctionPointerForDelegate(instance._renameDelegate)
                };
                Marshal.StructureToPtr(rename, instance._callbackTable + (i++ * entrySize), false);
            }

            // CF_CALLBACK_TYPE_NONE terminator
            var end = new CloudFilesNative.CallbackRegistration
            {
                Type = uint.MaxValue,
                Callback = IntPtr.Zero
            };
            Marshal.StructureToPtr(end, instance._callbackTable + (i * entrySize), false);

            int hr = CloudFilesNative.CfConnectSyncRoot(
                root,
                instance._callbackTable,
                IntPtr.Zero,
                // CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH, so that rename notices carry full paths
                notices ? 4u : 0u,
                out instance._connectionKey);

            if (hr < 0)
            {
                throw new CloudFilesException(nameof(CloudFilesNative.CfConnectSyncRoot), hr);
            }

            instance._connected = true;
            return instance;
        }
        catch
        {
            // Dispose frees the callback table and, only when the connection succeeded,
            // disconnects, so a failed connect leaves nothing allocated.
            instance.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // In-flight fetches are cancelled before disconnecting so that callbacks blocked in
        // WaitFor return promptly.
        foreach (var cts in _inFlight.Values)
        {
            try { cts.Cancel(); } catch { }
        }

        // Once disconnected, no further callbacks are delivered and the delegates are safe to collect.
        if (_connected)
        {
            _connected = false;
            int hr = CloudFilesNative.CfDisconnectSyncRoot(_connectionKey);
            if (hr < 0)
            {
                FloSyncLog.WriteWarn($"[FloSync] CfDisconnectSyncRoot failed 0x{hr:X8}");
            }
        }

        if (_callbackTable != IntPtr.Zero)
        {
            // The callback table is freed only after CfDisconnectSyncRoot, so native code no
            // longer reads it.
            Marshal.FreeHGlobal(_callbackTable);
            _callbackTable = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Creates placeholders directly inside <paramref name="relativeParentDir"/>. Empty means the
    /// sync root itself.
    /// </summary>
    /// <returns>Relative paths of the placeholders that were created; names that already existed are skipped.</returns>
    public IReadOnlyList<string> CreatePlaceholders(string relativeParentDir, IEnumerable<PlaceholderInfo> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // An empty or "." parent normalizes to "", which places the placeholders directly in the
        // sync root.
        string parent = NormalizeRelative(relativeParentDir, allowEmpty: true);
        string parentAbs = parent.Length == 0 ? _root : Path.Combine(_root, parent);

        // Child relative paths are interpreted relative to the parent directory, so only the
        // name is passed; the full sync-root-relative path is kept as the file identity.
        var list = new List<(string name, string rel, PlaceholderInfo info)>();
        foreach (var item in items)
        {
            string rel = NormalizeRelative(item.RelativePath, allowEmpty: false);
            int slash = rel.LastIndexOf('\\');
            string itemParent = slash < 0 ? "" : rel[..slash];
            string name = slash < 0 ? rel : rel[(slash + 1)..];

            // Parent and item are compared case-insensitively to match how Windows resolves names;
            // an item in any other folder rejects the whole batch before anything is created.
            if (!string.Equals(itemParent, parent, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"'{item.RelativePath}' is not directly inside '{relativeParentDir}'.", nameof(items));
            }

            list.Add((name, rel, item));
        }

        var created = new List<string>();
        // An empty batch returns an empty list without calling the API.
        if (list.Count == 0)
        {
            return created;
        }

        int entrySize = Marshal.SizeOf<CloudFilesNative.PlaceholderCreateInfo>();
        // Every pointer allocated for a name or identity is recorded before the entry is written,
        // so the finally frees them even if a later entry throws.
        nint entries = Marshal.AllocHGlobal(entrySize * list.Count);
        var allocations = new List<nint>();
        try
        {
            for (int k = 0; k < list.Count; k++)
            {
                var (name, rel, info) = list[k];
                nint pName = Marshal.StringToHGlobalUni(name);
                nint pIdent = Marshal.StringToHGlobalUni(rel);
                allocations.Add(pName);
                allocations.Add(pIdent);

                long ft = ToFileTime(info.ModifiedUtc);

                var entry = new CloudFilesNative.PlaceholderCreateInfo
                {
                    RelativeFileName = pName,
                    BasicInfo = new CloudFilesNative.FileBasicInfo
                    {
                        CreationTime = ft,
                        LastAccessTime = ft,
                        LastWriteTime = ft,
                        ChangeTime = ft,
                        FileAttributes = info.IsDirectory ? CloudFilesNative.FileAttributeDirectory : 0
                    },
                    FileSize = info.IsDirectory ? 0 : Math.Max(0, info.Size),
                    FileIdentity = pIdent,
                    FileIdentityLength = (uint)(rel.Length * 2),
                    Flags = CloudFilesNative.PlaceholderFlagMarkInSync
                            | (info.IsDirectory ? CloudFilesNative.PlaceholderFlagDisableOnDemandPopulation : 0),
                    Result = ResultNotProcessed
                };

                Marshal.StructureToPtr(entry, entries + (k * entrySize), false);
            }

            int hr = CloudFilesNative.CfCreatePlaceholders(parentAbs, entries, (uint)list.Count, 0, out _);

            for (int j = 0; j < list.Count; j++)
            {
                var back = Marshal.PtrToStructure<CloudFilesNative.PlaceholderCreateInfo>(entries + j * entrySize);
                if (back.Result == ResultNotProcessed)
                {
                    // Entries the API did not process are neither reported as created nor treated
                    // as errors.
                    continue;
                }
                // A name that already exists is skipped silently; any other per-entry failure
                // throws with that item's path.
                if (back.Result < 0 && back.Result != CollisionName)
                {
                    throw new CloudFilesException(
                        nameof(CloudFilesNative.CfCreatePlaceholders) + "(" + list[j].rel + ")",
                        back.Result);
                }
                if (back.Result >= 0)
                {
                    created.Add(list[j].rel);
                }
            }

            // The item that collided was skipped; the rest of the batch was still processed,
            // and this must not hide what they report.
            if (hr < 0 && hr != CollisionName)
            {
                throw new CloudFilesException(nameof(CloudFilesNative.CfCreatePlaceholders), hr);
            }
            return created;
        }
        finally
        {
            foreach (nint allocation in allocations)
            {
                Marshal.FreeHGlobal(allocation);
            }
            Marshal.FreeHGlobal(entries);
        }
    }

    /// <summary>Frees the local bytes of a placeholder without deleting the file.</summary>
    public void Dehydrate(string relativePath)
    {
        string abs = Resolve(relativePath);

        int hr = CloudFilesNative.CfOpenFileWithOplock(abs, CloudFilesNative.OpenFlagWriteAccess, out nint handle);
        if (hr < 0)
        {
            throw new CloudFilesException(nameof(CloudFilesNative.CfOpenFileWithOplock), hr);
        }

        try
        {
            // Offset 0 with length -1 dehydrates the whole file.
            hr = CloudFilesNative.CfDehydratePlaceholder(handle, 0, -1, CloudFilesNative.DehydrateFlagNone, IntPtr.Zero);
            if (hr < 0)
            {
                throw new CloudFilesException(nameof(CloudFilesNative.CfDehydratePlaceholder), hr);
            }
        }
        finally
        {
            // The handle from CfOpenFileWithOplock is closed with CfCloseHandle, not CloseHandle.
            CloudFilesNative.CfCloseHandle(handle);
        }
    }

    public PlaceholderState GetState(string relativePath)
    {
        return StateAt(Resolve(relativePath));
    }

    /// <summary>
    /// The file identity recorded on the placeholder, or null when it cannot be read.
    /// </summary>
    public string? GetIdentity(string relativePath)
    {
        nint h = CloudFilesNative.CreateFileW(Resolve(relativePath), 0x80u,
            CloudFilesNative.FileShareRead | CloudFilesNative.FileShareWrite | CloudFilesNative.FileShareDelete,
            IntPtr.Zero, CloudFilesNative.OpenExisting, CloudFilesNative.FileFlagBackupSemantics, IntPtr.Zero);
        if (h == CloudFilesNative.InvalidHandleValue)
        {
            return null;
        }

        nint buf = Marshal.AllocHGlobal(Align);
        try
        {
            if (CloudFilesNative.CfGetPlaceholderInfo(h, CloudFilesNative.PlaceholderInfoBasic, buf, Align, out _) < 0)
            {
                return null;
            }
            // CF_PLACEHOLDER_BASIC_INFO: the identity length is at offset 24, the identity follows at 28
            uint length = (uint)Marshal.ReadInt32(buf, 24);
            // Fewer than 2 bytes is not one character, and more than 4096 - 28 bytes would read
            // past the buffer; both return null.
            if (length < 2 || length > Align - 28)
            {
                return null;
            }
            // The byte length is halved into characters: 14 bytes yields a 7-character identity.
            return Marshal.PtrToStringUni(buf + 28, (int)(length / 2));
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
            CloudFilesNative.CloseHandle(h);
        }
    }

    /// <summary>
    /// Reads the file identity recorded on the placeholder and reports how the read went.
    /// </summary>
    public PlaceholderIdentityRead TryGetIdentity(string relativePath, out string? identity)
    {
        identity = null;
        nint h = CloudFilesNative.CreateFileW(Resolve(relativePath), 0x80u,
            CloudFilesNative.FileShareRead | CloudFilesNative.FileShareWrite | CloudFilesNative.FileShareDelete,
            IntPtr.Zero, CloudFilesNative.OpenExisting, CloudFilesNative.FileFlagBackupSemantics, IntPtr.Zero);
        if (h == CloudFilesNative.InvalidHandleValue)
        {
            int err = Marshal.GetLastWin32Error();
            // ERROR_CLOUD_FILE_METADATA_CORRUPT, ERROR_CLOUD_FILE_METADATA_TOO_LARGE
            return err is 363 or 364 ? PlaceholderIdentityRead.MetadataUnreadable : PlaceholderIdentityRead.NotRead;
        }
        nint buf = Marshal.AllocHGlobal(Align);
        try
        {
            int hrInfo = CloudFilesNative.CfGetPlaceholderInfo(h, CloudFilesNative.PlaceholderInfoBasic, buf, Align, out _);
            if (hrInfo < 0)
            {
                return PlaceholderRepair.ReadOf(hrInfo);
            }
            uint length = (uint)Marshal.ReadInt32(buf, 24);
            // the identity follows the 28-byte header, bounded by the buffer actually read
            if (length < 2 || length > Align - 28)
            {
                return PlaceholderIdentityRead.NotRead;
            }
            identity = Marshal.PtrToStringUni(buf + 28, (int)(length / 2));
            return PlaceholderIdentityRead.Ok;
        }
        catch
        {
            return PlaceholderIdentityRead.NotRead;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
            CloudFilesNative.CloseHandle(h);
        }
    }

    /// <summary>
    /// True if the folder still contains anything that is not yet local. Bounded, since the check
    /// runs while the user is waiting; past the bound the answer is false.
    /// </summary>
    public static bool ContainsPlaceholders(string folder, int maxEntries = 2000)
    {
        int seen = 0;
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            List<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(current).EnumerateFileSystemInfos().ToList();
            }
            catch
            {
                // folders that cannot be listed are skipped
                continue;
            }

            foreach (var e in entries)
            {
                // Counts entries across all folders visited, so at most maxEntries entries are
                // checked per call.
                if (++seen > maxEntries)
                {
                    return false;
                }
                // Any placeholder state, including hydrated or partial, counts as found.
                if (StateAt(e.FullName) != PlaceholderState.NotPlaceholder)
                {
                    return true;
                }
                // Only plain directories are descended into; reparse points are not followed.
                if ((e.Attributes & FileAttributes.Directory) != 0 && (e.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    pending.Push(e.FullName);
                }
            }
        }
        return false;
    }

    // FindFirstFile resolves a single name in the parent directory and needs no rights on the
    // file itself, so it works for directories as well as files.
    private static PlaceholderState StateAt(string abs)
    {
        // A trailing backslash is removed because FindFirstFileW would otherwise search inside the
        // directory instead of returning the directory's own entry.
        string toFind = abs.TrimEnd('\\');
        nint find = CloudFilesNative.FindFirstFileW(CloudFilesNative.LongPath(toFind), out var data);
        // A path that cannot be found is reported as not a placeholder rather than as an error.
        if (find == CloudFilesNative.InvalidHandleValue)
        {
            return PlaceholderState.NotPlaceholder;
        }
        CloudFilesNative.FindClose(find);

        uint state = CloudFilesNative.CfGetPlaceholderStateFromFindData(ref data);
        // uint.MaxValue is the invalid state the API returns when it cannot read the find data.
        if (state == uint.MaxValue || (state & CloudFilesNative.PlaceholderStatePlaceholder) == 0)
        {
            return PlaceholderState.NotPlaceholder;
        }

        // FILE_ATTRIBUTE_OFFLINE | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: the content is not local.
        if ((data.dwFileAttributes & 0x00401000u) != 0)
        {
            return PlaceholderState.Placeholder;
        }
        if ((state & CloudFilesNative.PlaceholderStatePartiallyOnDisk) != 0)
        {
            return PlaceholderState.Partial;
        }
        return PlaceholderState.Hydrated;
    }

    // -----------------------------------------------------------------
    // Callbacks. Everything here runs on an Explorer thread and MUST return:
    // a callback that hangs wedges the whole provider process, not just the operation.
    // -----------------------------------------------------------------

    private void OnCancelFetchData(nint infoPtr, nint paramsPtr)
    {
        try
        {
            var info = Marshal.PtrToStructure<CloudFilesNative.CallbackInfo>(infoPtr);
            if (_inFlight.TryGetValue(info.TransferKey, out var cts))
            {
                cts.Cancel();
            }
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] cancel fetch callback failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The file identity the provider recorded on the placeholder, as the string it handed to
    /// CfCreatePlaceholders.
    /// </summary>
    private static string IdentityOf(in CloudFilesNative.CallbackInfo info)
    {
        // A missing identity, or one shorter than one UTF-16 character, yields an empty string
        // rather than throwing, so the notice is still acknowledged.
        if (info.FileIdentityLength < 2 || info.FileIdentity == IntPtr.Zero)
        {
            return "";
        }
        return Marshal.PtrToStringUni(info.FileIdentity, (int)(info.FileIdentityLength / 2)) ?? "";
    }

    private void OnNotifyDelete(nint infoPtr, nint paramsPtr)
    {
        var info = default(CloudFilesNative.CallbackInfo);
        try
        {
            info = Marshal.PtrToStructure<CloudFilesNative.CallbackInfo>(infoPtr);
            // the delete flags follow the parameter size at offset 8
            uint flags = (uint)Marshal.ReadInt32(paramsPtr, 8);
            // CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY = 1
            try { Deleting?.Invoke(IdentityOf(info), (flags & 1u) != 0); }
            catch (Exception wex) { FloSyncLog.WriteWarn("[FloSync] delete notice: " + wex.Message); }
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] delete notice could not be read: " + ex.Message);
        }
        finally
        {
            // The acknowledgement is sent from finally so the delete goes ahead even when the
            // handler throws or the parameters cannot be read.
            Ack(info, CloudFilesNative.OperationAckDelete);
        }
    }

    private void OnNotifyRename(nint infoPtr, nint paramsPtr)
    {
        var info = default(CloudFilesNative.CallbackInfo);
        try
        {
            info = Marshal.PtrToStructure<CloudFilesNative.CallbackInfo>(infoPtr);
            uint flags = (uint)Marshal.ReadInt32(paramsPtr, 8);
            // TargetPath is a pointer member at offset 16
            nint target = Marshal.ReadIntPtr(paramsPtr, 16);
            string to = target == IntPtr.Zero ? "" : (Marshal.PtrToStringUni(target) ?? "");
            // CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY = 1, CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE = 4
            try { Renaming?.Invoke(IdentityOf(info), to, (flags & 1u) != 0, (flags & 4u) != 0); }
            catch (Exception wex) { FloSyncLog.WriteWarn("[FloSync] move notice: " + wex.Message); }
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] move notice could not be read: " + ex.Message);
        }
        finally
        {
            // As with deletes, the rename is always acknowledged so Windows is not left waiting on
            // this callback.
            Ack(info, CloudFilesNative.OperationAckRename);
        }
    }

    private void Ack(in CloudFilesNative.CallbackInfo info, uint type)
    {
        // The callback info could not be read, so there is nothing to acknowledge.
        if (info.StructSize == 0)
        {
            return;
        }
        var op = new CloudFilesNative.OperationInfo
        {
            StructSize = (uint)Marshal.SizeOf<CloudFilesNative.OperationInfo>(),
            Type = type,
            ConnectionKey = info.ConnectionKey,
            TransferKey = info.TransferKey,
            CorrelationVector = info.CorrelationVector,
            RequestKey = info.RequestKey
        };
        var ops = new CloudFilesNative.TransferDataParams
        {
            // size of the acknowledgement parameters: size, flags and completion status
            ParamSize = 16,
            Flags = CloudFilesNative.TransferDataFlagNone,
            CompletionStatus = CloudFilesNative.StatusSuccess
        };

        int hr = CloudFilesNative.CfExecute(ref op, ref ops);
        if (hr < 0)
        {
            FloSyncLog.WriteWarn($"[FloSync] CfExecute ack {type} failed 0x{hr:X8}");
        }
    }

    private void OnFetchData(nint infoPtr, nint paramsPtr)
    {
        var info = default(CloudFilesNative.CallbackInfo);
        long start = 0, end = 0;
        bool infoRead = false;
        try
        {
            info = Marshal.PtrToStructure<CloudFilesNative.CallbackInfo>(infoPtr);
            infoRead = true;

            // FETCH_DATA_PARAMS layout: { size, flags, required-file-offset, required-length, optional-* }
            long requiredOffset = Marshal.ReadInt64(paramsPtr, 16);
            long requiredLength = Marshal.ReadInt64(paramsPtr, 24);

            // The start is aligned down to 4 KiB; the end is clamped to the file size.
            long fileSize = info.FileSize;
            // Masking with ~(Align - 1) rounds down to a multiple of 4096: a required offset of
            // 5000 starts the transfer at 4096, so up to 4095 extra bytes before the request are
            // sent as well.
            start = requiredOffset & ~(long)(Align - 1);
            // Rounds the end up to the next 4 KiB boundary but never past the file size: offset
            // 5000, length 100 in a 20000-byte file gives end 8192; in a 6000-byte file the end
            // stays 5100 and the first min already made it 5100.
            end = Math.Min(fileSize, requiredOffset + requiredLength);

            // Aligned outward so the transfer always ends at the file's true size.
            if (end < fileSize)
            {
                end = Math.Min(fileSize, (end + Align - 1) & ~(long)(Align - 1));
            }

            // A zero-length request, or an offset at or past the file size, leaves nothing to
            // send; the callback returns without transferring or failing.
            if (end <= start)
            {
                return;
            }

            string rel = info.FileIdentityLength >= 2 && info.FileIdentity != IntPtr.Zero
                ? Marshal.PtrToStringUni(info.FileIdentity, (int)(info.FileIdentityLength / 2)) ?? ""
                : "";

            // Without an identity the source cannot be asked for content; the throw is turned into
            // a failed transfer by the catch below.
            if (rel.Length == 0)
            {
                throw new InvalidOperationException("placeholder has no file identity");
            }

            // Only a fetch from the start of the file is reported, so that a ranged read further
            // in does not count as a new download. NormalizedPath may be null and is checked first.
            var fetching = Fetching;
            // The delegate is copied once so a change to Fetching between the null check and the
            // call cannot leave it null.
            if (fetching != null && start == 0 && info.NormalizedPath != IntPtr.Zero)
            {
                try { fetching(rel, Marshal.PtrToStringUni(info.NormalizedPath) ?? ""); }
                catch { }
            }

            Fetch(info, rel, start, end);
        }
        catch (Exception ex)
        {
            // Never throw into the API; the failure is reported to Windows instead.
            var baseex = ex; if (baseex is AggregateException aex) baseex = aex.GetBaseException();

            FloSyncLog.WriteWarn("[FloSync] on-demand fetch failed: " + baseex.GetType().Name + ": " + baseex.Message);

            // Fail is only sent when the callback info was read and a non-empty range was
            // computed, because the operation needs the connection, transfer and request keys from
            // the info.
            if (infoRead && end > start)
            {
                Fail(info, start, end - start);
            }
        }
    }

    /// <summary>
    /// Streams one byte range from the source to Windows in chunks and nothing more.
    /// </summary>
    private void Fetch(CloudFilesNative.CallbackInfo info, string rel, long start, long end)
    {
        using var cts = new CancellationTokenSource();
        // Registered under the transfer key so that OnCancelFetchData and Dispose can cancel this
        // fetch; the finally removes it again so a later transfer with the same key does not find
        // a disposed source.
        _inFlight[info.TransferKey] = cts;

        Stream? stream = null;
        var buf = new byte[ChunkSize];
        // The buffer is pinned for the whole fetch because its address is handed to CfExecute for
        // every chunk; the finally frees the pin only after the last transfer.
        var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            bool ranged = _source is IRangedPlaceholderSource;

            // Either the source can serve the range (so the stream starts at it) or it cannot (so
            // the stream starts at the beginning and the bytes up to the range are skipped).
            stream = ranged
                ? WaitFor(((IRangedPlaceholderSource)_source).OpenReadAsync(rel, start, end - start, cts.Token), cts)
                : WaitFor(_source.OpenReadAsync(rel, cts.Token), cts);
            if (stream is null)
            {
                FloSyncLog.WriteWarn("[FloSync] on-demand source has no data for '" + rel + "'");
                Fail(info, start, end - start);
                return;
            }

            // A stream that cannot seek is read through up to the start of the range.
            if (start > 0 && !ranged)
            {
                if (stream.CanSeek)
                {
                    stream.Seek(start, SeekOrigin.Begin);
                }
                else
                {
                    long skipped = 0;
                    while (skipped < start)
                    {
                        // Reads at most the bytes still to be skipped, so the stream ends up
                        // positioned exactly at the start of the range and no byte of the range is
                        // consumed here.
                        int n = WaitFor(stream.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, start - skipped)), cts.Token).AsTask(), cts);
                        if (n <= 0)
                        {
                            break;
                        }
                        skipped += n;
                    }

                    // A stream that ends before the range starts cannot supply it, so the whole
                    // requested range is failed.
                    if (skipped < start)
                    {
                        Fail(info, start, end - start);
                        return;
                    }
                }
            }

            long uploaded = start;
            while (uploaded < end)
            {
                int want = (int)Math.Min(ChunkSize, end - uploaded);

                int have = 0;
                // ReadAsync may return fewer bytes than asked for, so the chunk is filled in a
                // loop; only a read of zero or less means the stream has ended.
                while (have < want)
                {
                    int n = WaitFor(stream.ReadAsync(buf.AsMemory(have, want - have), cts.Token).AsTask(), cts);
                    if (n <= 0)
                    {
                        break;
                    }
                    have += n;
                }

                // A short chunk is never transferred: the rest of the range, from the current
                // offset to the end, is failed in one call instead.
                if (have < want)
                {
                    FloSyncLog.WriteWarn($"[FloSync] on-demand source for '{rel}' ended early at {uploaded + have} of {end}");
                    Fail(info, uploaded, end - uploaded);
                    return;
                }

                // When Windows refuses a transfer the fetch stops without sending Fail; the
                // refusal has already been logged by Transfer.
                if (!Transfer(info, uploaded, pin.AddrOfPinnedObject(), have))
                {
                    return;
                }

                uploaded += have;
            }
        }
        finally
        {
            _inFlight.TryRemove(info.TransferKey, out _);
            pin.Free();
            try { stream?.Dispose(); } catch { }
        }
    }

    // Never block the Explorer thread indefinitely: cancel and give up after the configured timeout.
    private T WaitFor<T>(Task<T> task, CancellationTokenSource cts)
    {
        // Task.Wait with a timeout does not stop the task, so the token is cancelled to tell the
        // source to give up, and the thrown TimeoutException goes to OnFetchData, which fails the
        // range.
        if (!task.Wait(_timeout))
        {
            try { cts.Cancel(); } catch { }
            throw new TimeoutException($"source did not answer within {_timeout.TotalSeconds:0.#} s");
        }

        // Result rethrows a faulted task as an AggregateException; OnFetchData unwraps it before
        // logging.
        return task.Result;
    }

    private bool Transfer(CloudFilesNative.CallbackInfo info, long offset, nint pinnedBuffer, int length)
    {
        var op = NewOp(info);
        var ops = new CloudFilesNative.TransferDataParams
        {
            ParamSize = 40,
            Flags = CloudFilesNative.TransferDataFlagNone,
            CompletionStatus = CloudFilesNative.StatusSuccess,
            Buffer = pinnedBuffer,
            Offset = offset,
            Length = length
        };

        int hr = CloudFilesNative.CfExecute(ref op, ref ops);
        if (hr < 0)
        {
            FloSyncLog.WriteWarn($"[FloSync] CfExecute TRANSFER_DATA failed 0x{hr:X8} at {offset}");
            return false;
        }

        return true;
    }

    private void Fail(CloudFilesNative.CallbackInfo info, long offset, long length)
    {
        try
        {
            var op = NewOp(info);
            var ops = new CloudFilesNative.TransferDataParams
            {
                ParamSize = 40,
                Flags = CloudFilesNative.TransferDataFlagNone,
                CompletionStatus = CloudFilesNative.StatusUnsuccessful,
                Buffer = IntPtr.Zero,
                Offset = offset,
                Length = length
            };
            int hr = CloudFilesNative.CfExecute(ref op, ref ops);
            if (hr < 0)
            {
                FloSyncLog.WriteWarn($"[FloSync] CfExecute failure-transfer failed 0x{hr:X8}");
            }
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] could not fail the transfer: " + ex.Message);
        }
    }

    private static CloudFilesNative.OperationInfo NewOp(CloudFilesNative.CallbackInfo info)
    {
        return new CloudFilesNative.OperationInfo
        {
            StructSize = (uint)Marshal.SizeOf<CloudFilesNative.OperationInfo>(),
            Type = CloudFilesNative.OperationTransferData,
            ConnectionKey = info.ConnectionKey,
            TransferKey = info.TransferKey,
            CorrelationVector = IntPtr.Zero,
            SyncStatus = IntPtr.Zero,
            RequestKey = info.RequestKey
        };
    }

    // -----------------------------------------------------------------
    // Validation
    // -----------------------------------------------------------------

    private static long ToFileTime(DateTime utc)
    {
        if (utc.Kind == DateTimeKind.Local)
        {
            utc = utc.ToUniversalTime();
        }
        else if (utc.Kind == DateTimeKind.Unspecified)
        {
            // An unspecified kind is taken to be already UTC rather than converted from local
            // time.
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }

        return utc.ToFileTimeUtc();
    }

    private static string NormalizeRoot(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("root path is empty", nameof(rootPath));
        }

        if (!Path.IsPathRooted(rootPath))
        {
            throw new ArgumentException("root path must be absolute", nameof(rootPath));
        }

        // Any ".." segment, with either separator, is rejected before GetFullPath could resolve
        // it.
        foreach (var seg in rootPath.Split('\\', '/'))
        {
            if (seg == "..")
            {
                throw new ArgumentException("'..' is not allowed in a path", nameof(rootPath));
            }
        }

        // The trailing backslash is removed so the same folder always gives the same string.
        return Path.GetFullPath(rootPath).TrimEnd('\\');
    }

    /// <summary>
    /// Validates a path *relative to the sync root*: rejects rooted paths, drive colons, '..',
    /// and collapses separators. Returns "" for the root itself when allowed.
    /// </summary>
    internal static string NormalizeRelative(string relativePath, bool allowEmpty)
    {
        if (relativePath is null)
        {
            throw new ArgumentNullException(nameof(relativePath));
        }

        if (relativePath.Length == 0)
        {
            if (allowEmpty)
            {
                return "";
            }
            throw new ArgumentException("path is empty", nameof(relativePath));
        }

        // A drive colon would otherwise let a path escape the sync root entirely.
        if (Path.IsPathRooted(relativePath) || relativePath[0] is '\\' or '/' || relativePath.Contains(':'))
        {
            throw new ArgumentException("path must be relative to the sync root", nameof(relativePath));
        }

        var segments = new List<string>();
        foreach (var seg in relativePath.Split('\\', '/'))
        {
            if (seg == "..")
            {
                throw new ArgumentException("'..' is not allowed in a path", nameof(relativePath));
            }
            // Empty and "." segments are dropped, so "a//./b" becomes "a\\b" and "./" becomes "",
            // which is allowed only where allowEmpty is set.
            if (seg.Length == 0 || seg == ".")
            {
                continue;
            }
            segments.Add(seg);
        }

        if (segments.Count == 0)
        {
            if (allowEmpty)
            {
                return "";
            }
            throw new ArgumentException("path is empty", nameof(relativePath));
        }

        return string.Join("\\", segments);
    }

    private string Resolve(string relativePath)
    {
        string rel = NormalizeRelative(relativePath, allowEmpty: false);
        return Path.Combine(_root, rel);
    }
}
