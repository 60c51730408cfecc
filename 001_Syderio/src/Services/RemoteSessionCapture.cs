/*
 * Holds the names and limits that both sides of remote-session capture use, plus the capture
 * decision and the routing choices.
 */
namespace Syderio.Services
{
    /// <summary>The fixed names and limits shared by the server and the remote-session capture helper.</summary>
    public static class RemoteSessionCaptureContract
    {
        /// <summary>
        /// Both ends open the pipe by this exact string, so it must be identical on each side.
        /// </summary>
        public const string PipeName = "Syderio.FloDriveServer.RemoteSessionCapture";
        /// <summary>
        /// The Local\ prefix places this named object in the session's own namespace, so each
        /// session can hold its own marker.
        /// </summary>
        public const string SessionMarkerName = @"Local\Syderio.RemoteSessionCapture.Helper";
        public const string HelperFileName = "FloDriveSessionCapture.exe";
        public const string HelperFolderName = "session-capture";
        /// <summary>
        /// Units are in the names: seconds for the capture interval, minutes for the idle and
        /// service-gone limits.
        /// </summary>
        public const int CaptureIntervalSeconds = 30;
        public const int IdleAfterMinutes = 5;
        public const int ServiceGoneExitMinutes = 3;
        public const int MaxTitleLength = 300;
        public const int MaxDetailLength = 1000;
        public const int MaxProcessNameLength = 200;
        public const int MaxMachineNameLength = 64;
        /// <summary>
        /// These match the Windows Terminal Services protocol types: 0 console, 1 ICA, 2 RDP.
        /// </summary>
        public const int ProtocolConsole = 0;
        public const int ProtocolIca = 1;
        public const int ProtocolRdp = 2;
        /// <summary>
        /// These match the Windows connect-state values, in which 0 is active and 4 is
        /// disconnected.
        /// </summary>
        public const int ConnectStateActive = 0;
        public const int ConnectStateDisconnected = 4;
    }

    /// <summary>
    /// Capture is the only go-ahead; each of the other four names a reason not to capture.
    /// </summary>
    public enum RemoteSessionCaptureDecision { Capture, NotRemote, NotActive, Idle, NoWindow }

    public enum RemoteSessionRoute { Owner, Outbox, ServerPublishes }
}
