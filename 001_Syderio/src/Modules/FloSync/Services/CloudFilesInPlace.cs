using System.IO;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a path is to Cloud Files, in the attribute vocabulary <c>GetFileAttributes</c>
/// answers with, and the in-place conversions between ordinary files and placeholders.
/// </summary>
public static class CloudFilesInPlace
{
    public const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    public const FileAttributes Offline = FileAttributes.Offline;
    public const FileAttributes Unpinned = (FileAttributes)0x00100000;
    public const FileAttributes Pinned = (FileAttributes)0x00080000;

    /// <summary>
    /// True when the bytes aren't on this disk - a cloud placeholder almost certainly.
    /// </summary>
    public static bool IsDataNotOnDisk(FileAttributes attributes)
        => (attributes & (RecallOnOpen | RecallOnDataAccess | Offline)) != 0;

    /// <summary>A single file whose bytes aren't on this disk - a cloud placeholder almost certainly.</summary>
    public static bool IsPlaceholderWithoutData(string path)
    {
        try
        {
            var a = File.GetAttributes(path);
            // Directories never count, even with recall or offline bits set.
            return (a & FileAttributes.Directory) == 0 && IsDataNotOnDisk(a);
        }
        catch { return false; }
    }

    const uint OpenFlagExclusive = 0x1;
    const uint OpenFlagWriteAccess = 0x2;
    const uint RevertFlagNone = 0x0;
    const uint ConvertFlagMarkInSync = 0x1;
    const uint ConvertFlagDehydrate = 0x2;

    /// <summary>
    /// Makes the file an ordinary one where it sits - Cloud Files stops managing it.
    /// Retried with back-off while another process holds the file; throws once the
    /// attempts run out.
    /// </summary>
    public static void RevertToNormalFile(string absolutePath, int attempts = 8)
        => Run(absolutePath, OpenFlagExclusive | OpenFlagWriteAccess, attempts, "CfRevertPlaceholder",
            h => CloudFilesInPlaceNative.CfRevertPlaceholder(h, RevertFlagNone, IntPtr.Zero));

    /// <summary>
    /// Hands a real file back to cloud management, marked in sync, with the given identity -
    /// the converse of <see cref="RevertToNormalFile"/>. Dehydrating unloads its bytes;
    /// left full, it keeps the bytes and is a placeholder the next access never has to
    /// fetch.
    /// </summary>
    public static void ConvertToPlaceholder(string absolutePath, string identityRelativePath,
        bool dehydrate, int attempts = 8)
    {
        // The identity stays allocated across every attempt.
        var id = Marshal.StringToHGlobalUni(identityRelativePath);
        try
        {
            var flags = ConvertFlagMarkInSync | (dehydrate ? ConvertFlagDehydrate : 0);
            Run(absolutePath, OpenFlagExclusive | OpenFlagWriteAccess, attempts, "CfConvertToPlaceholder",
                h => CloudFilesInPlaceNative.CfConvertToPlaceholder(
                    h, id, (uint)(identityRelativePath.Length * 2), flags, IntPtr.Zero, IntPtr.Zero));
        }
        finally { Marshal.FreeHGlobal(id); }
    }

    /// <summary>Open, run, close, with a growing back-off while Windows still holds the file.</summary>
    private static void Run(string path, uint openFlags, int attempts, string function, Func<IntPtr, int> call)
    {
        int hr = 0;
        // At least one attempt is made even when attempts is zero or negative.
        for (int i = 0; i < Math.Max(1, attempts); i++)
        {
            hr = CloudFilesNative.CfOpenFileWithOplock(path, openFlags, out var h);
            if (hr >= 0)
            {
                try
                {
                    hr = call(h);
                    if (hr >= 0) return;
                }
                finally { CloudFilesNative.CfCloseHandle(h); }
            }
            // Back-off grows linearly: 150 ms, 300 ms, and so on, about 5.4 s total over eight
            // attempts, including a sleep after the last failure.
            Thread.Sleep(150 * (i + 1));
        }
        // Carries the last HRESULT, from either the open or the call, whichever failed last.
        throw new CloudFilesException(function, hr);
    }
}
