/*
 * Binds the Windows Cloud Files calls that convert, mark in sync, pin, update and inspect
 * placeholders, plus the kernel32 calls that open and close a handle and read its file
 * information. Cf calls return an HRESULT where zero means success; pointer arguments are nint, so
 * callers pass 0 where they give none.
 */
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

internal static class CloudFilesInSyncNative
{
    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfConvertToPlaceholder(nint handle, nint identity, uint identityLength, uint flags, nint usn, nint overlapped);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfSetInSyncState(nint handle, int inSyncState, uint flags, nint usn);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfSetPinState(nint handle, int pinState, uint flags, nint overlapped);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfUpdatePlaceholder(nint handle, nint fsMetadata, nint identity, uint identityLength, nint dehydrateRanges, uint rangeCount, uint flags, nint usn, nint overlapped);

    /// <summary>
    /// Turns a protected handle into a plain Win32 handle that the other calls here can take.
    /// </summary>
    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern nint CfGetWin32HandleFromProtectedHandle(nint protectedHandle);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfGetPlaceholderInfo(nint handle, uint infoClass, nint buffer, uint length, out uint returned);

    /// <summary>
    /// Returns -1 on failure, with the reason from Marshal.GetLastWin32Error; each handle it opens
    /// must later go to CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateFileW(string fileName, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandle(nint handle, out ByHandleFileInformation info);
}
