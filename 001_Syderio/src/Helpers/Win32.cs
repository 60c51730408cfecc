using System;
using System.Runtime.InteropServices;

namespace Syderio.Helpers;

/// <summary>The few Windows calls the activity capture makes: foreground window, idle time, running COM servers.</summary>
public static class Win32
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindowNative();

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        [MarshalAs(UnmanagedType.LPStruct)] Guid clsid,
        IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    public static nint GetForegroundWindow() => GetForegroundWindowNative();

    /// <summary>Time since the last keyboard or mouse input; zero when Windows cannot say.</summary>
    public static TimeSpan GetIdleTime()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both counters wrap at 2^32 ms; unsigned subtraction keeps the difference right across a wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }

    /// <summary>The running instance of a COM server (e.g. "Outlook.Application"), or null when none runs.</summary>
    public static object? GetActiveComObject(string progId)
    {
        try
        {
            var type = Type.GetTypeFromProgID(progId);
            if (type is null) return null;
            GetActiveObject(type.GUID, IntPtr.Zero, out var obj);
            return obj;
        }
        catch
        {
            return null;
        }
    }
}
