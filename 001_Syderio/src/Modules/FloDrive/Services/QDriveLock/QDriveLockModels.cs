using System.Text.Json.Serialization;


namespace Syderio.Modules.FloDrive.Services.QDriveLock
{
    /// <summary>
    /// The outcome of asking Windows whether it can keep a volume open on purpose,
    /// without doing anything to a volume yet.
    ///
    /// Available=false ⇒ <see cref="Reason"/> says why and <see cref="EditionId"/> says whether that is an edition limit.
    /// </summary>
    public sealed record QDriveProbeResult(
        bool Available,
        int Code,
        string Reason,
        string EditionId);

    /// <summary>
    /// The outcome of a lock operation: whether it succeeded, its exit code and a detail message.
    /// </summary>
    public sealed record QDriveOpResult(
        bool Ok,
        int ExitCode,
        string Detail);
}
