using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Windows' data protection: a secret sealed for this user, or for this computer, so only it can
/// open it again.
/// </summary>
public static class Dpapi
{
    public static byte[] Protect(byte[] data, bool machineScope = false) =>
        ProtectedData.Protect(data, null, machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] data, bool machineScope = false) =>
        ProtectedData.Unprotect(data, null, machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
}
