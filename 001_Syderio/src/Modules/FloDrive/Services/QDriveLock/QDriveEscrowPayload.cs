using System;
using System.Text;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.QDriveLock;

/// <summary>
/// What enrolment escrows with the server, sealed to the server key: the recovery password, the
/// server share and the code key, for one device.
/// </summary>
public sealed record QDriveEscrowPayload(string Device, string RecoveryPassword, byte[] ServerShare, byte[] CodeKey)
{
    public byte[] ToBytes() => Encoding.UTF8.GetBytes(new JsonObject
    {
        ["v"] = 1,
        ["device"] = Device,
        ["recoveryPassword"] = RecoveryPassword,
        ["serverShare"] = Convert.ToBase64String(ServerShare),
        ["codeKey"] = Convert.ToBase64String(CodeKey),
    }.ToJsonString());
}
