using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Syderio.Modules.Bootstrap.Services;

/// <summary>How a start in a user's session went, in words for the update log.</summary>
public sealed record LaunchResult(string Outcome, string Detail);

/// <summary>
/// Starts a program in another person's Windows session, as that person, with no arguments: how
/// the desktop updater (running as SYSTEM) brings Syderio back where it closed it.
/// </summary>
public static class SessionLauncher
{
    private const uint TokenAllAccess = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNewConsole = 0x00000010;
    private const int TokenUser = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existing, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returned);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string? commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Starts <paramref name="exePath"/> on the desktop of session <paramref name="sessionId"/>,
    /// only while the person signed in there is still <paramref name="userSid"/> (when known), so
    /// Syderio never comes back under someone else's name.
    /// </summary>
    public static LaunchResult Launch(int sessionId, string userSid, string exePath)
    {
        IntPtr userToken = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken((uint)sessionId, out userToken))
                return new LaunchResult("not started", $"nobody is signed in to session {sessionId} (error {Marshal.GetLastWin32Error()})");

            string? signedIn = TokenSid(userToken);
            if (!string.IsNullOrEmpty(userSid) && !string.Equals(signedIn, userSid, StringComparison.OrdinalIgnoreCase))
                return new LaunchResult("not started", $"session {sessionId} now belongs to another user");

            if (!DuplicateTokenEx(userToken, TokenAllAccess, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary))
                return new LaunchResult("failed", $"the session's token could not be copied (error {Marshal.GetLastWin32Error()})");
            if (!CreateEnvironmentBlock(out environment, primary, false))
                environment = IntPtr.Zero;

            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            string quoted = "\"" + exePath + "\"";
            if (!CreateProcessAsUser(primary, exePath, quoted, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment | CreateNewConsole, environment, Path.GetDirectoryName(exePath),
                    ref startup, out var info))
                return new LaunchResult("failed", $"Windows refused to start it (error {Marshal.GetLastWin32Error()})");

            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            return new LaunchResult("started", $"process {info.dwProcessId}");
        }
        catch (Exception ex)
        {
            return new LaunchResult("failed", ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    private static string? TokenSid(IntPtr token)
    {
        GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out int length);
        if (length <= 0) return null;
        IntPtr buffer = Marshal.AllocHGlobal(length);
        try
        {
            return GetTokenInformation(token, TokenUser, buffer, length, out _)
                ? new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
