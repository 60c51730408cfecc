using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

// Folders made a directory junction (an NTFS reparse point) pointing at another folder instead of being
// copied. A junction is not a symlink: it needs no admin rights, and git and Syncthing both follow it.
// CreateSymbolicLink would work too on Windows 10 with Developer Mode on, but that cannot be assumed.
public static class FloSyncJunction
{
    /// <summary>
    /// Windows' reparse tag for mount points, which is the tag junctions carry.
    /// </summary>
    const uint IoReparseTagMountPoint = 0xA0000003;
    const uint FsctlSetReparsePoint = 0x000900A4;
    const uint FsctlGetReparsePoint = 0x000900A8;
    const uint FsctlDeleteReparsePoint = 0x000900AC;
    const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    const uint FileShareAll = 7, OpenExisting = 3;
    const uint FileFlagBackupSemantics = 0x02000000, FileFlagOpenReparsePoint = 0x00200000;
    /// <summary>
    /// Covers the largest reparse buffer Windows allows, so a read never comes back short on space.
    /// </summary>
    const int MaxReparseBuffer = 16 * 1024;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(IntPtr handle, uint code, byte[] inBuffer, int inSize,
        byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    // What a path is. Anything that cannot be read reads as Missing.
    public static LinkKind KindOf(string path)
    {
        try
        {
            var a = File.GetAttributes(path);
            if ((a & FileAttributes.ReparsePoint) != 0)
                return ReadTarget(path) is not null ? LinkKind.Junction : LinkKind.OtherLink;
            return (a & FileAttributes.Directory) != 0 ? LinkKind.Folder : LinkKind.File;
        }
        catch (FileNotFoundException) { return LinkKind.Missing; }
        catch (DirectoryNotFoundException) { return LinkKind.Missing; }
        catch { return LinkKind.Missing; }
    }

    public static bool IsLink(string path)
    {
        var k = KindOf(path);
        return k is LinkKind.Junction or LinkKind.OtherLink;
    }

    // Create linkPath as a folder that is a junction to target. Returns null on success. The target must
    // exist; the link folder must not.
    public static string? Create(string linkPath, string target)
    {
        try
        {
            // Trailing separators are trimmed so "C:\x\" and "C:\x" give the same link and the
            // same stored target.
            var link = Path.GetFullPath(linkPath).TrimEnd('\\');
            var dest = Path.GetFullPath(target).TrimEnd('\\');
            if (!Directory.Exists(dest)) return $"The folder {dest} does not exist.";
            // Refuses any existing entry, even an empty folder, so nothing that is already there
            // gets turned into a link.
            if (KindOf(link) != LinkKind.Missing) return $"{link} is already there.";
            var parent = Path.GetDirectoryName(link);
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                return $"The folder {parent} does not exist.";

            // Create the link folder and put the reparse point on it, so the target folder is untouched.
            Directory.CreateDirectory(link);
            try
            {
                if (!SetTarget(link, dest, out var err))
                {
                    // Non-recursive delete removes only the still-empty folder just created.
                    try { Directory.Delete(link, false); } catch { }
                    return err;
                }
            }
            catch
            {
                // The reparse write itself can fault, and the folder CreateDirectory just made must not
                // survive a half-made link.
                try { Directory.Delete(link, false); } catch { }
                // Rethrown so the outer catch turns it into the returned message.
                throw;
            }
            return null;
        }
        catch (Exception e) { return "Could not make the link: " + e.Message; }
    }

    // The folder a junction points at, or null if this is not one.
    public static string? ReadTarget(string path)
    {
        IntPtr h = IntPtr.Zero;
        try
        {
            // Backup semantics are needed to open a directory, and the open-reparse-point flag
            // opens the link itself rather than its target.
            h = CreateFileW(path, GenericRead, FileShareAll, IntPtr.Zero, OpenExisting,
                FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return null;
            var buf = new byte[MaxReparseBuffer];
            if (!DeviceIoControl(h, FsctlGetReparsePoint, null!, 0, buf, buf.Length, out var got, IntPtr.Zero)
                || got < 8 + 12) return null;
            // Only mount-point (junction) data is read; other reparse kinds return null.
            if (BitConverter.ToUInt32(buf, 0) != IoReparseTagMountPoint) return null;
            var subOff = BitConverter.ToUInt16(buf, 8);
            var subLen = BitConverter.ToUInt16(buf, 10);
            var printOff = BitConverter.ToUInt16(buf, 12);
            var printLen = BitConverter.ToUInt16(buf, 14);
            // print name is the human path, substitute is the "\??\"-prefixed NT path.
            var name = printLen > 0 ? Encoding.Unicode.GetString(buf, 16 + printOff, printLen)
                                    : Encoding.Unicode.GetString(buf, 16 + subOff, subLen);
            // Drops the "\??\" prefix left when falling back to the substitute name, giving a
            // plain "C:\..." path.
            if (name.StartsWith(@"\??\", StringComparison.Ordinal)) name = name[4..];
            return name.TrimEnd('\\');
        }
        catch { return null; }
        finally
        {
            if (h != IntPtr.Zero && h != new IntPtr(-1)) CloseHandle(h);
        }
    }

    // Removes a junction and only a junction, leaving the target folder untouched.
    public static string? Remove(string linkPath)
    {
        try
        {
            if (KindOf(linkPath) != LinkKind.Junction) return $"{linkPath} is not a link.";
            if (!ClearTarget(linkPath, out var err)) return err;
            Directory.Delete(linkPath, false);
            return null;
        }
        catch (Exception e) { return "Could not remove the link: " + e.Message; }
    }

    public static bool PointsAt(string linkPath, string target)
    {
        var t = ReadTarget(linkPath);
        if (t is null) return false;
        // Compared case-insensitively, like Windows paths, and ignoring trailing separators on
        // either side.
        return string.Equals(t.TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    static bool SetTarget(string linkFolder, string target, out string? error)
    {
        error = "";
        var subName = @"\??\" + target;                       // substitute: NT path
        var printName = target;                               // print: the human path
        var sub = Encoding.Unicode.GetBytes(subName);
        var print = Encoding.Unicode.GetBytes(printName);
        // Each name ends in a UTF-16 null of 2 bytes. Example: target "C:\d" gives a sub of 16
        // bytes and a print of 8, so dataLen = 16+2+8+2 = 28.
        var dataLen = sub.Length + 2 + print.Length + 2;      // two UTF-16 nulls
        // For that target, pathBuf = 36, the ReparseDataLength written at byte 4, and the whole
        // buffer is 44 bytes.
        var pathBuf = 8 + dataLen;                              // mount-point header is 8 bytes
        var reparse = new byte[8 + pathBuf];                    // we supply the 8-byte REPARSE_DATA_BUFFER header
        BitConverter.GetBytes(IoReparseTagMountPoint).CopyTo(reparse, 0);
        BitConverter.GetBytes((ushort)pathBuf).CopyTo(reparse, 4);
        BitConverter.GetBytes((ushort)0).CopyTo(reparse, 6);
        BitConverter.GetBytes((ushort)0).CopyTo(reparse, 8);                    // SubstituteNameOffset
        BitConverter.GetBytes((ushort)sub.Length).CopyTo(reparse, 10);          // SubstituteNameLength
        // The print name starts right after the substitute name and its null.
        BitConverter.GetBytes((ushort)(sub.Length + 2)).CopyTo(reparse, 12);   // PrintNameOffset
        BitConverter.GetBytes((ushort)print.Length).CopyTo(reparse, 14);        // PrintNameLength
        sub.CopyTo(reparse, 16);
        print.CopyTo(reparse, 16 + sub.Length + 2);

        // No sharing (share mode 0) while the reparse data is set, so no other handle can touch
        // the new folder during the write.
        var h = CreateFileW(linkFolder, GenericWrite, 0, IntPtr.Zero, OpenExisting,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
        if (h == IntPtr.Zero || h == new IntPtr(-1))
        { error = "Could not open the new link folder: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message; return false; }
        try
        {
            if (!DeviceIoControl(h, FsctlSetReparsePoint, reparse, reparse.Length, null!, 0, out _, IntPtr.Zero))
            { error = "Could not make the link: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message; return false; }
            return true;
        }
        finally { CloseHandle(h); }
    }

    static bool ClearTarget(string linkFolder, out string? error)
    {
        error = "";
        var h = CreateFileW(linkFolder, GenericWrite, FileShareAll, IntPtr.Zero, OpenExisting,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
        if (h == IntPtr.Zero || h == new IntPtr(-1))
        { error = "Could not open the link: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message; return false; }
        try
        {
            // Read the tag first, then delete by tag - the canonical mount-point delete.
            var buf = new byte[MaxReparseBuffer];
            if (!DeviceIoControl(h, FsctlGetReparsePoint, null!, 0, buf, buf.Length, out var got, IntPtr.Zero)
                || got < 8)
            { error = "Could not read the link: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message; return false; }
            // A delete request takes only the 8-byte header: the tag as read, with zero data
            // length and reserved fields.
            var delBuf = new byte[8];
            Array.Copy(buf, 0, delBuf, 0, 4);                   // ReparseTag, ReparseDataLength=0
            if (!DeviceIoControl(h, FsctlDeleteReparsePoint, delBuf, delBuf.Length, null!, 0, out _, IntPtr.Zero))
            { error = "Could not remove the link: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message; return false; }
            return true;
        }
        finally { CloseHandle(h); }
    }
}
