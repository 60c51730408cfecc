using System.Runtime.InteropServices;

namespace Syderio.Services;

/// <summary>
/// What the session this process is running in is, as Windows itself reports it.
/// </summary>
public sealed record RemoteSessionInfo(
    bool IsRemote,
    string ClientMachine,
    string SessionUser,
    string SessionDomain,
    int SessionId,
    int ProtocolType)
{
    /// <summary>
    /// Present only when the session is remote AND Windows named the client machine. A remote
    /// session can report an empty client name, and then this is false - not because the session
    /// is local, but because it is remote without a printable client name.
    /// </summary>
    public bool HasClient => IsRemote && !string.IsNullOrWhiteSpace(ClientMachine);

    /// <summary>A short description of the client and session, for reports.</summary>
    public string Describe() =>
        (ClientMachine.Length > 0 ? ClientMachine : "unnamed client")
        + (SessionUser.Length > 0 ? $" ({SessionUser}, session {SessionId})" : $" (session {SessionId})");
}

/// <summary>
/// Asks Terminal Services which session this process is running in - and, when that session is a
/// remote one, which machine it came from.
/// </summary>
public static class RemoteSessionDetector
{
    // WTS_INFO_CLASS values: WTSClientName belongs to a remote session, WTSClientProtocolType tells
    // RDP from Citrix from the console, WTSUserName and WTSDomainName are who is signed in.
    private const int WtsUserName = 5;
    /// <summary>
    /// Only the three values used below are declared. The protocol type is read as a 16-bit value;
    /// see QueryUInt16.
    /// </summary>
    private const int WtsDomainName = 7;
    private const int WtsClientName = 10;
    private const int WtsClientProtocolType = 16;
    /// <summary>
    /// This is the GetSystemMetrics index for SM_REMOTESESSION. Its value is nonzero when the
    /// process runs in a remote session.
    /// </summary>
    private const int SmRemoteSession = 0x1000;

    /// <summary>WTS_CLIENT_PROTOCOL_TYPE.WTS_PROTOCOL_TYPE_CONSOLE - nothing connected.</summary>
    public const int ProtocolConsole = 0;
    /// <summary>WTS_CLIENT_PROTOCOL_TYPE.WTS_PROTOCOL_TYPE_ICA - Citrix (XenApp/Virtual Apps).</summary>
    public const int ProtocolIca = 1;
    /// <summary>WTS_CLIENT_PROTOCOL_TYPE.WTS_PROTOCOL_TYPE_RDP - Remote Desktop Services.</summary>
    public const int ProtocolRdp = 2;

    // Buffer WTSQuerySessionInformation fills with a WTS_INFO_CLASS'd value; free it with WTSFreeMemory.
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(
        nint hServer, uint sessionId, int infoClass, out nint buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Non-null once the operating system has answered. Null means it could not say, and the
    /// caller must treat that as "this is not a remote session".
    /// </summary>
    public static RemoteSessionInfo? Probe()
    {
        try
        {
            // Without a session id there is nothing to query, so the probe gives up and callers
            // treat the result as not remote.
            if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var session)) return null;

            var client = QueryString(session, WtsClientName);
            var user = QueryString(session, WtsUserName);
            var domain = QueryString(session, WtsDomainName);
            // A failed protocol query is read as the console. Remoteness then depends on the
            // system metric alone.
            var protocol = QueryUInt16(session, WtsClientProtocolType) ?? ProtocolConsole;
            var remoteSession = GetSystemMetrics(SmRemoteSession) != 0;

            return Interpret(client, user, domain, (int)session, protocol, remoteSession);
        }
        catch (Exception)
        {
            // A failed probe only costs the note it would otherwise add.
            return null;
        }
    }

    /// <summary>
    /// Pure, so the protocol values the OS can name can be exercised on a machine that will never
    /// be inside one of them.
    /// </summary>
    public static RemoteSessionInfo Interpret(string? clientName, string? sessionUser, string? sessionDomain,
                                              int sessionId, int protocolType, bool remoteSessionMetric)
    {
        // A session is remote when it names RDP or Citrix, or when SM_REMOTESESSION says so.
        var anyRemoteProtocol = protocolType is ProtocolRdp or ProtocolIca;
        // Either signal is enough. The metric covers a remote session whose protocol query failed
        // or reported the console.
        var remote = anyRemoteProtocol || remoteSessionMetric;

        // The client name is only taken from a remote session, and only as the OS gave it.
        var client = remote
            ? RemoteSessionPolicy.NormaliseMachine(clientName)
            : "";

        // User and domain are kept even for a local session. Null from a failed query becomes an
        // empty string, so Describe can test Length safely.
        return new(remote, client, (sessionUser ?? "").Trim(), (sessionDomain ?? "").Trim(),
                   sessionId, protocolType);
    }

    private static string? QueryString(uint sessionId, int infoClass)
    {
        // The local server handle is nint.Zero. On failure the buffer is not allocated, so nothing
        // needs to be freed.
        if (!WTSQuerySessionInformationW(nint.Zero, sessionId, infoClass, out var buffer, out _))
            return null;
        // The buffer belongs to wtsapi32 and must be released with WTSFreeMemory, even when
        // reading the string throws.
        try { return buffer == nint.Zero ? null : Marshal.PtrToStringUni(buffer); }
        finally { if (buffer != nint.Zero) WTSFreeMemory(buffer); }
    }

    private static int? QueryUInt16(uint sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformationW(nint.Zero, sessionId, infoClass, out var buffer, out var length))
            return null;
        // Fewer than two returned bytes give null rather than a read of memory outside the buffer.
        // The unchecked cast keeps values above 32767 positive.
        try { return buffer != nint.Zero && length >= sizeof(ushort) ? unchecked((ushort)Marshal.ReadInt16(buffer)) : null; }
        finally { if (buffer != nint.Zero) WTSFreeMemory(buffer); }
    }
}
