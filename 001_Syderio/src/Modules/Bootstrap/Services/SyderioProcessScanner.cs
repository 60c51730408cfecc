using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Syderio.Modules.Bootstrap.Services;

/// <summary>One running copy of Syderio: its process, the Windows session it runs in and whose it is.</summary>
public sealed record RunningSyderio(int ProcessId, int SessionId, string UserSid);

/// <summary>
/// Finds the running copies of the installed Syderio across every session on this PC, for the
/// desktop updater (which runs as SYSTEM and so can read every session's processes).
/// </summary>
public static class SyderioProcessScanner
{
    private const uint TokenQuery = 0x0008;
    private const int TokenUser = 1;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returned);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Every process started from <paramref name="exePath"/> other than
    /// <paramref name="excludeProcessId"/>. A process whose file or owner cannot be read is
    /// still listed when its name matches, with an empty owner, so it is never missed.
    /// </summary>
    public static IReadOnlyList<RunningSyderio> Find(string exePath, int excludeProcessId)
    {
        var found = new List<RunningSyderio>();
        string fullExe = Path.GetFullPath(exePath);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
        {
            using (process)
            {
                try
                {
                    if (process.Id == excludeProcessId || process.HasExited) continue;
                    string? file = null;
                    try { file = process.MainModule?.FileName; } catch { }
                    if (file != null && !string.Equals(Path.GetFullPath(file), fullExe, StringComparison.OrdinalIgnoreCase))
                        continue;
                    found.Add(new RunningSyderio(process.Id, process.SessionId, OwnerSid(process) ?? ""));
                }
                catch (InvalidOperationException)
                {
                    // The process ended while it was being read.
                }
            }
        }
        return found;
    }

    /// <summary>The SID of the account a process runs as, or null when its token cannot be read.</summary>
    private static string? OwnerSid(Process process)
    {
        IntPtr token = IntPtr.Zero;
        IntPtr buffer = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(process.Handle, TokenQuery, out token)) return null;
            GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out int length);
            if (length <= 0) return null;
            buffer = Marshal.AllocHGlobal(length);
            if (!GetTokenInformation(token, TokenUser, buffer, length, out _)) return null;
            // TOKEN_USER starts with a SID_AND_ATTRIBUTES whose first field points at the SID.
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }
}
