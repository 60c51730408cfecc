/*
 * Binds two Windows Cloud Files calls from cldapi.dll that revert or convert a placeholder through
 * an open handle; each returns an HRESULT, zero for success.
 */
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

internal static class CloudFilesInPlaceNative
{
    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfRevertPlaceholder(nint handle, uint flags, nint overlapped);

    [DllImport("cldapi.dll", ExactSpelling = true)]
    internal static extern int CfConvertToPlaceholder(nint handle, nint identity, uint identityLength, uint flags, nint usn, nint overlapped);
}
