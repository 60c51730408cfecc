#nullable enable
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reads and writes Windows shortcut (.lnk) files through the shell's own ShellLink object.
/// Windows only; on any other system, and on any failure, a read answers null and a write answers
/// the reason.
/// </summary>
public static class ShellShortcut
{
    private const int StgmRead = 0;

    /// <summary>Where the shortcut points, or null when it is missing, unreadable or has no file target.</summary>
    public static string? TargetOf(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return null;
        object? link = null;
        try
        {
            link = new ShellLinkObject();
            ((IPersistFile)link).Load(path, StgmRead);
            var target = new StringBuilder(1024);
            ((IShellLinkW)link).GetPath(target, target.Capacity, IntPtr.Zero, 0);
            return target.Length == 0 ? null : target.ToString();
        }
        catch
        {
            return null;
        }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// Writes a shortcut at <paramref name="path"/> to <paramref name="target"/>, replacing one
    /// already there. Returns null when it worked, or the text of what went wrong.
    /// </summary>
    public static string? Create(string path, string target, string description)
    {
        if (!OperatingSystem.IsWindows()) return "shortcuts are made on Windows only";
        object? link = null;
        try
        {
            link = new ShellLinkObject();
            var shell = (IShellLinkW)link;
            shell.SetPath(target);
            shell.SetDescription(description ?? "");
            ((IPersistFile)link).Save(path, true);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
        }
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkObject
    {
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
