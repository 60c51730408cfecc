using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Removes a placeholder without data whose metadata can no longer be read, so the usual
/// delete fails on it.
/// </summary>
public static class PlaceholderDelete
{
    /// <summary>
    /// These are Win32 error codes; they arrive either bare or wrapped in an HRESULT.
    /// </summary>
    public const int ErrorMetadataCorrupt = 363;
    public const int ErrorMetadataTooLarge = 364;

    private const uint Delete = 0x10000;
    private const uint ReadAttributes = 0x80;
    private const uint GenericWrite = 0x40000000;
    private const uint ShareAll = 7;
    private const uint ShareNone = 0;
    private const uint OpenExisting = 3;
    private const uint CreateAlways = 2;
    private const uint FlagOpenReparsePoint = 0x200000;
    private const uint FlagBackupSemantics = 0x2000000;
    private const uint FlagDeleteOnClose = 0x4000000;
    private const int FileDispositionInfo = 4;
    private const int FileDispositionInfoEx = 21;
    private const uint DispositionDelete = 1;
    private const uint DispositionPosix = 2;
    private const uint DispositionIgnoreReadOnly = 16;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFileW(string fileName, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(nint handle, int infoClass, ref uint info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Whether the exception says the placeholder's metadata is corrupt or too large.</summary>
    public static bool IsMetadataUnreadable(Exception ex)
    {
        int hr = ex.HResult;
        // An HRESULT of the form 0x8007xxxx carries a Win32 code in its low 16 bits: 0x8007016B
        // gives 363. Any other value is compared as it is.
        int code = (hr & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? hr & 0xFFFF : hr;
        return code is ErrorMetadataCorrupt or ErrorMetadataTooLarge;
    }

    /// <summary>Whether the path is a file (not a folder) standing in for data that is not on disk.</summary>
    public static bool IsFileWithoutData(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.Directory) == 0
                && (attrs & FileAttributes.ReparsePoint) != 0
                && CloudFilesInPlace.IsDataNotOnDisk(attrs);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the placeholder, first by marking it for delete through its own handle, then by
    /// overwriting it with an empty file that goes away when closed. Reports how it went.
    /// </summary>
    public static string RemoveWithoutMetadata(string path)
    {
        // Anything holding data, or a folder, is refused, so a real file is never removed this
        // way.
        if (!IsFileWithoutData(path))
            throw new InvalidOperationException("'" + path + "' is not a placeholder without data; it is left alone.");

        var handleError = DeleteThroughHandle(path);
        // A successful mark is not trusted alone; the file must also be gone.
        if (handleError is null && !Exists(path)) return "deleted through the file itself";

        if (Exists(path))
        {
            // Checked again before the harsher overwrite, in case the path became a real file in
            // the meantime.
            if (!IsFileWithoutData(path))
                throw new InvalidOperationException("'" + path + "' changed while it was being removed; it is left alone.");
            var overwriteError = OverwriteAndDelete(path);
            if (overwriteError is null && !Exists(path)) return "overwritten with an empty file and deleted";
            throw new IOException("the placeholder could not be removed (through the file itself: "
                + (handleError ?? "no error") + "; overwrite: " + (overwriteError ?? "it is still there") + ")");
        }
        // Reached when marking reported an error yet the file is gone anyway; that still counts as
        // deleted.
        return "deleted through the file itself";
    }

    // When it cannot be told, the file is taken to be still there.
    private static bool Exists(string path)
    {
        try { return File.Exists(path); }
        catch { return true; }
    }

    /// <summary>Marks the file for delete through a handle to the file itself; null when it worked.</summary>
    public static string? DeleteThroughHandle(string path)
    {
        // The reparse point itself is opened rather than what it stands for, so the open does not
        // go through the placeholder's data.
        nint handle = CreateFileW(CloudFilesNative.LongPath(path), Delete | ReadAttributes, ShareAll, 0,
            OpenExisting, FlagOpenReparsePoint | FlagBackupSemantics, 0);
        if (handle == -1)
            return "open: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
        try
        {
            // POSIX semantics removes the name at once even while other handles stay open.
            // Ignore-read-only spares clearing that attribute first.
            uint ex = DispositionDelete | DispositionPosix | DispositionIgnoreReadOnly;
            if (SetFileInformationByHandle(handle, FileDispositionInfoEx, ref ex, 4)) return null;
            // The first error is kept because it is the one reported if the plain fallback also
            // fails.
            int error = Marshal.GetLastWin32Error();

            // Older systems know only the plain disposition.
            uint plain = DispositionDelete;
            if (SetFileInformationByHandle(handle, FileDispositionInfo, ref plain, 4)) return null;
            return "mark for delete: " + new Win32Exception(error).Message;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>Replaces the file with an empty one that is deleted on close; null when it worked.</summary>
    public static string? OverwriteAndDelete(string path)
    {
        FileAttributes attrs;
        try { attrs = File.GetAttributes(path); }
        catch (Exception e) { return e.Message; }

        if ((attrs & FileAttributes.ReadOnly) != 0)
        {
            // Read-only is cleared first, otherwise opening for overwrite is refused.
            try { File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly); }
            catch (Exception e) { return e.Message; }
        }

        // Overwriting a hidden or system file only works when those attributes are asked for again.
        uint keep = (uint)(attrs & (FileAttributes.Hidden | FileAttributes.System));
        // No sharing, so nothing else can hold the file; it is truncated and marked to go when
        // this handle closes.
        nint handle = CreateFileW(CloudFilesNative.LongPath(path), GenericWrite | Delete, ShareNone, 0,
            CreateAlways, keep | FlagDeleteOnClose, 0);
        if (handle == -1)
            return "overwrite: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
        // The delete itself happens at this close.
        CloseHandle(handle);
        return null;
    }
}
